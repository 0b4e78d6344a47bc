using System.Net.Http;
using DorraTra.UI.Resources;
using DorraTra.UI.Services;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using DorraTra.Core.Logging;

namespace DorraTra.UI.Controls;

/// <summary>
/// 트레이 아이콘을 우클릭했을 때 쓰는 상황 메뉴.
/// </summary>
public static class FlowTrayMenu
{
    /// <summary>메뉴 맨 위 — 상태 한 줄. 메뉴를 누르기 전에 무슨 상황인지 먼저 보여준다.</summary>
    public static MenuItem StatusLine(string text)
    {
        var item = new MenuItem { Header = text };
        item.IsEnabled = false;
        return item;
    }

    /// <summary>
    /// 기본 뼈대. 각 앱은 여기에 항목을 덧칠한다.
    /// </summary>
    public static ContextMenu Create(string? status = null)
    {
        var menu = new ContextMenu();
        if (!string.IsNullOrWhiteSpace(status))
        {
            menu.Items.Add(StatusLine(status));
            menu.Items.Add(new Separator());
        }
        return menu;
    }

    /// <summary>
    /// "창 열기 · 설정 열기 · 업데이트 · Exit" 꼬리를 한 번에 붙인다.
    /// 메뉴 끝이 Separator가 아니면 먼저 구분선을 넣고, Exit 앞에는 항상 구분선을 둔다.
    ///
    /// <paramref name="open"/>과 <paramref name="exit"/>는 필수다 — null이면 ArgumentNullException.
    /// <paramref name="settings"/>가 null이면 등록된 <see cref="FlowSettingsNavigator"/>가 있을 때 이를 쓴다.
    ///
    /// <paramref name="updateItem"/>이 있으면 그대로 붙이고, 없고 <paramref name="checkUpdate"/>가 있으면
    /// "UpdPanel_Check" 항목을 붙인다. 확인 실패(네트워크·InvalidOperation 등)는 로그로 남긴다.
    /// </summary>
    public static void AddStandardTail(ItemsControl menu, Action open, Action? settings,
        MenuItem? updateItem, Action exit, Func<Task>? checkUpdate = null)
    {
        ArgumentNullException.ThrowIfNull(menu);
        ArgumentNullException.ThrowIfNull(open);
        ArgumentNullException.ThrowIfNull(exit);

        // Avoids a doubled separator when the menu already ends with one; an empty menu gets none.
        if (menu.Items.Count > 0 && menu.Items[^1] is not Separator)
            menu.Items.Add(new Separator());

        menu.Items.Add(Item("Common_Open", open, FlowIcons.WindowRestore));
        // Without an explicit settings action the entry appears only if a navigator is registered;
        // otherwise it is left out.
        settings ??= FlowSettingsNavigator.IsRegistered
            ? () => FlowSettingsNavigator.TryOpen(null, null) : null; // 기본값 경로(→ FlowSettingsNavigator)
        if (settings != null) menu.Items.Add(Item("Menu_SettingsEllipsis", settings, FlowIcons.Settings));

        if (updateItem != null)
        {
            menu.Items.Add(updateItem);
        }
        else if (checkUpdate != null)
        {
            // Empty action, since the real work is the async Click handler added below.
            var check = Item("UpdPanel_Check", () => { }, FlowCommandIcons.CheckUpdate);
            check.Click += async (_, _) =>
            {
                // Disabled during the check so repeated clicks cannot start overlapping checks;
                // finally re-enables it even on failure.
                check.IsEnabled = false;
                try { await checkUpdate(); }
                catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException or IOException)
                {
                    DiagLog.Warn("FlowTrayMenu", $"업데이트 확인 실패: {ex.Message}");
                }
                finally { check.IsEnabled = true; }
            };
            menu.Items.Add(check);
        }

        menu.Items.Add(new Separator());
        menu.Items.Add(Item("Menu_Exit", exit, FlowIcons.Power));
    }

    /// <summary>표준 꼬리에 붙는 항목 — 라벨은 지역화 문자열에 바인딩한다.</summary>
    private static FlowMenuItem Item(string key, Action run, System.Windows.Media.Geometry icon, bool ellipsis = false)
    {
        // 라벨을 문자열 확정값(Header = Strings.X)으로 넣으면 언어가 바뀔 때마다
        // 메뉴를 새로 만들어야 한다. Binding이면 언어 전환이 일어나도 그 자리에서 바뀐다.
        var item = new FlowMenuItem { IconGeometry = icon };
        // The indexer binding looks up the key on the shared localized-strings source, so the
        // label follows language changes.
        item.SetBinding(HeaderedItemsControl.HeaderProperty, new System.Windows.Data.Binding($"[{key}]") { Source = DorraTra.Platform.I18n.LocalizedStrings.Instance });
        if (ellipsis) item.HeaderStringFormat = "{0}…";
        item.Click += (_, _) => run();
        return item;
    }
}
