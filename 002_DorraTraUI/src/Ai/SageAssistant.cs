using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DorraTra.Core.Logging;
using DorraTra.Platform.Ai;
using DorraTra.Platform.Resources;
using DorraTra.Platform.Shell;
using DorraTra.UI.Controls;
using DorraTra.UI.Resources;

namespace DorraTra.UI.Ai
{
    /// <summary>FlowSage가 설치되고 자연스럽다고 판단된 장에서 도우미 버튼을 더한다.</summary>
    public static class SageAssistant
    {
        private static bool? _installed;

        /// <summary>설치 여부는 수명 중 달라지지 않는 것으로 친다 — 제목줄마다 다시 묻지 않도록 한 번만 판정한다.</summary>
        public static bool IsSageInstalled
        {
            get
            {
                // The result is cached for the whole process, including a false from a failed
                // check; a later install only shows up after a restart.
                if (_installed is { } cached) return cached;
                bool value;
                try
                {
                    // 실행 파일을 못 찾아도 설정이 갖춰져 있으면 설치된 것으로 친다.
                    value = SageLocator.FindExe() != null || SageLocator.ReadSettings().IsComplete;
                }
                catch (Exception ex)
                {
                    // 설치 판정이 깨져도 화면은 뜬다 — 버튼만 숨는다. 숨긴 이유는 진단기록에 남긴다.
                    DiagLog.Warn(nameof(SageAssistant), $"설치 판정 실패: {ex.Message}");
                    value = false;
                }
                _installed = value;
                return value;
            }
        }

        /// <summary>제품별로 Sage를 내밀어도 되는지 판정한다.</summary>
        public static bool ShouldOffer(string appId)
        {
            // An app that is switched off returns false before IsSageInstalled runs, so the
            // installation check never runs for that app.
            if (!SageLink.IsInteractiveAllowed(appId)) return false; // 설치 판정보다 앞 — 명시로 뺀 장은 디스크를 건드리지 않고 우선한다
            return IsSageInstalled;
        }

        /// <summary>FlowWindow 제목줄의 Sage 도우미. 조작면은 창마다 단 하나.</summary>
        public static Button AttachTitleButton(FlowWindow window, ISageContextProvider provider, Func<SageScope> scope = null)
        {
            // Returns null when Sage is not offered, so callers must handle a window with no
            // button.
            if (!ShouldOffer(provider.AppId)) return null;
            // Uses the lowest priority, so a product's own entry attached before or after this one
            // keeps the title button and the shortcut.
            return FlowAiEntry.Attach(window, FlowAiEntry.PrioritySage,
                open: () => SagePanelWindow.Show(window, provider, scope?.Invoke()),
                tooltip: SageUiStrings.TitleTip);
        }

        /// <summary>제품이 가진 입구로 여는 용도.</summary>
        public static Button AttachTitleButton(FlowWindow window, string tooltip, Action open)
            => FlowAiEntry.Attach(window, FlowAiEntry.PriorityAskAi, open, tooltip);

        /// <summary>컨텍스트 메뉴의 Ask 갈래.</summary>
        public static void AttachContextMenu(ContextMenu menu, Window owner, ISageContextProvider provider, Func<SageScope> scope)
        {
            if (!ShouldOffer(provider.AppId)) return;

            var root = new MenuItem
            {
                Header = SageUiStrings.MenuAsk,
                Icon = new FlowIcon { Data = FlowIcons.AiSpark, Size = 16 }
            };
            var sep = new Separator();
            menu.Items.Add(sep);
            menu.Items.Add(root);

            // Opened은 매번 불려 예전 갈래가 쌓인다 — 열릴 때마다 비우고 지금 장에 맞게 다시 만든다.
            menu.Opened += (_, _) =>
            {
                root.Items.Clear();
                // The scope is read on every opening, so the submenu matches the current selection
                // rather than the one present when the menu was built.
                var s = scope();
                // Separator and submenu collapse together when the scope is null, so no stray
                // separator is left at the end of the menu.
                sep.Visibility = root.Visibility = s == null ? Visibility.Collapsed : Visibility.Visible;
                if (s == null) return; // 정해지지 않은 장이면 갈래 자체를 숨긴다
                foreach (var t in provider.Templates(s))
                {
                    var item = new MenuItem { Header = t.Name };
                    var id = t.Id; // 루프 변수 캡처 금지
                    // The scope s is the one taken at this opening, so a click uses the same scope
                    // the submenu was built for.
                    item.Click += (_, _) => SagePanelWindow.Show(owner, provider, s, id);
                    root.Items.Add(item);
                }
                var custom = new MenuItem { Header = SageUiStrings.MenuAskCustom };
                custom.Click += (_, _) => SagePanelWindow.Show(owner, provider, s);
                root.Items.Add(custom);
            };
        }

        /// <summary>FlowContextMenuBuilder 메뉴의 Ask 갈래. 아이콘은 PNG가 아니라 FlowIcon의 벡터다.</summary>
        public static void AddToMenu(FlowContextMenuBuilder builder, Window owner, ISageContextProvider provider, SageScope scope,
            FlowMenuGroup group = FlowMenuGroup.Actions, Action<SageScope, string> beforeShow = null)
        {
            if (!ShouldOffer(provider.AppId)) return;

            void Show(string templateId)
            {
                beforeShow?.Invoke(scope, templateId); // 패널이 뜨기 전에 부른다.
                SagePanelWindow.Show(owner, provider, scope, templateId);
            }

            builder.Submenu(group, SageUiStrings.MenuAsk, sub =>
            {
                foreach (var t in provider.Templates(scope))
                {
                    var id = t.Id; // 클로저가 안 바뀌는 복사본을 잡는다
                    sub.Item(FlowMenuGroup.Primary, t.Name, () => Show(id));
                }
                // A null template id opens the panel with no preset prompt, as a free-form
                // question.
                sub.Item(FlowMenuGroup.Actions, SageUiStrings.MenuAskCustom, () => Show(null));
            }, icon: FlowIcons.AiSpark);
        }

        /// <summary>보조 통로 — 오류·자동화 결과에 붙는 "AI에게 설명 요청하기" 용도.</summary>
        public static SagePanelWindow Explain(Window owner, string appId, string message,
            IReadOnlyList<SageContextItem> extra = null)
        {
            var provider = new SageContextProvider(appId)
            {
                Items = _ =>
                {
                    var list = new List<SageContextItem>
                    {
                        SageContextItem.Text("message", SageUiStrings.TplExplain, message)
                    };
                    if (extra != null) list.AddRange(extra);
                    return list;
                },
                TemplateList = _ => new[] { ExplainTemplate, SummarizeTemplate }
            };
            // The message serves as both the target and the text of the item scope, and the panel
            // opens straight on the explain template.
            return SagePanelWindow.Show(owner, provider, SageScope.Item(message, message), ExplainTemplate.Id);
        }

        /// <summary>
        /// A new record is made on each access; the template carries a lower temperature (0.2) than
        /// summarize (0.3).
        /// </summary>
        public static SagePromptTemplate ExplainTemplate => new("common.explain", SageUiStrings.TplExplain,
            SageUiStrings.TplExplainPrompt, Temperature: 0.2);

        public static SagePromptTemplate SummarizeTemplate => new("common.summarize", SageUiStrings.TplSummarize,
            SageUiStrings.TplSummarizePrompt, Temperature: 0.3);

        /// <summary>미설치에서 쓰는 설치로 보낸다 — FlowSage의 자체 주체 카드를 먼저 열어 본다.</summary>
        public static void OpenInstaller(Window owner)
        {
            // Only a card that actually opened gets the install hint; any other result falls
            // through to the not-installed notice.
            if (StationCatalogLauncher.OpenAppCard("FlowSage") == StationOpenResult.Opened)
            {
                FlowMessageBox.Info(SageUiStrings.CardInstallHint, SageUiStrings.Title, owner);
                return;
            }
            // 카드를 열 수 없으면 미설치임을 안내한다.
            FlowMessageBox.Info(SageText.Sage_NotInstalled, SageUiStrings.Title, owner);
        }

        /// <summary>"이 제품에서 FlowSage는 빼고 싶다" — 한 번 누르면 같은 제안은 다시 없다.</summary>
        public static void OfferHideButton(string appId, Window owner)
        {
            // Anything but an explicit Yes, including closing the dialog, leaves the settings
            // untouched.
            if (FlowMessageBox.Question(SageUiStrings.CardHideButtonAsk, SageUiStrings.Title, FlowDialogButtons.YesNo, owner) != FlowDialogResult.Yes)
                return;
            try
            {
                SageLink.Update(s =>
                {
                    // The case-insensitive checks keep the id from being listed twice when it is
                    // added again in different case.
                    if (!s.DisabledApps.Contains(appId, StringComparer.OrdinalIgnoreCase))
                        s.DisabledApps.Add(appId);
                    // The install prompt is dismissed together with the button, so the same offer
                    // does not come back for this app.
                    if (!s.InstallPromptDismissedApps.Contains(appId, StringComparer.OrdinalIgnoreCase))
                        s.InstallPromptDismissedApps.Add(appId);
                });
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or TimeoutException or InvalidOperationException)
            {
                DiagLog.Warn(nameof(SageAssistant), $"Sage 연결 설정 저장 실패: {ex.Message}");
            }
        }

        /// <summary>FlowSage 설치를 여는 인자.</summary>
        public static IReadOnlyList<string> InstallerArgs { get; } = StationCatalogLauncher.ArgsFor("FlowSage");
    }
}
