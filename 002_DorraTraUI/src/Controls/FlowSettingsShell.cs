/*
 * Builds a WPF settings screen with a section list on one side, the chosen section's page beside
 * it, and a fixed command bar (defaults, status line, cancel, save) underneath. Initialize takes a
 * host and builds the standard sections from its hooks, plus the product sections in AppSections.
 * It gathers every savable part into one edit session in a fixed order: the host part, the Track'd
 * parts, then the standard section values. Save, Cancel and the defaults command act on that
 * session. Bubbling input events are merged into a single background refresh that recomputes dirty
 * state and redraws the bar. When the screen owns its window, it hooks the window's Closing event
 * to ask about unsaved edits, and a finished settings reset runs Initialize again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using DorraTra.Platform.I18n;
using DorraTra.Platform.Settings;
using DorraTra.Platform.Shell;
using DorraTra.UI.Dialogs;
using DorraTra.UI.Services;
using DorraTra.UI.Resources;
using DorraTra.Core.Logging;
using DorraTra.Core.Versioning;
using DorraTra.Core.Diagnostics;

namespace DorraTra.UI.Controls
{
    /// <summary>
    /// Flow의 공용 설정 화면 껍질이다.
    ///
    /// 왼쪽에 설정 구역 목록, 오른쪽에 선택한 구역 화면을 같은 창 안에 보여 준다.
    /// 표준 구역은 <see cref="BuildSections"/>가 만들고, 제품마다 다른 옵션 화면은
    /// <see cref="IFlowSettingsShellHost"/>의 <c>CreateStartupOptions</c>, <c>CreateNotificationsExtra</c>,
    /// <c>CreateResetExtra</c>, <c>CreateAboutExtra</c> 같은 후크와 <see cref="AppSections"/>로 받는다.
    ///
    /// 저장·취소·기본값은 화면 안의 <b>단일</b> 편집 묶음(<see cref="Session"/>)이 모든 구역의 값을 모아
    /// 처리하고, 결과는 하단 명령 띠(저장 · 취소 · 기본값)로 낸다. 제품은 <see cref="Track"/>으로
    /// 자기 저장 부품을 같은 묶음에 더할 수 있다.
    /// </summary>
    [ContentProperty(nameof(AppSections))]
    public class FlowSettingsShell : UserControl
    {
        // ─── 구역 ID (제품이 특정 구역을 고르거나 다시 여는 이름표다) ────
        public const string GeneralId = "general";
        public const string StartupId = "startup";
        public const string NotificationsId = "notifications";
        public const string UpdateId = "update";
        public const string AccountId = "account";
        public const string ShortcutsId = "shortcuts";
        public const string ResetId = "reset";
        public const string AboutId = "about";

        /// <summary>
        /// Holds the sections as items; its selection is the current section, and selection changes
        /// drive remembered-section state and SelectedSectionChanged.
        /// </summary>
        private readonly FlowTabControl _tabs;
        /// <summary>
        /// One session for the whole screen; the instance lives as long as the control, and
        /// RebuildSession only empties and refills it.
        /// </summary>
        private readonly FlowSettingsEditSession _session = new FlowSettingsEditSession();
        /// <summary>
        /// Parts added through Track; Initialize does not clear this list, so product parts survive
        /// every rebuild of the sections.
        /// </summary>
        private readonly List<IFlowSettingsEditable> _tracked = new List<IFlowSettingsEditable>();
        /// <summary>
        /// Parts created by the standard section builders; emptied at the start of each Initialize
        /// and refilled while BuildSections runs.
        /// </summary>
        private readonly List<IFlowSettingsEditable> _standard = new List<IFlowSettingsEditable>();

        /// <summary>
        /// Wraps the host's own save callbacks; null until the first Initialize, and replaced on
        /// each later one.
        /// </summary>
        private IFlowSettingsEditable _hostPart;
        private IFlowSettingsShellHost _host;
        /// <summary>
        /// True only while Initialize restores a selection, so OnTabChanged does not write that
        /// restore back as a user choice.
        /// </summary>
        private bool _restoring;

        // ─── 하단 명령 띠 (저장 · 취소 · 기본값 · 상태 줄) ───────
        private readonly Border _bar;
        private readonly FlowButton _defaultsButton;
        private readonly FlowButton _cancelButton;
        private readonly FlowButton _saveButton;
        private readonly TextBlock _statusText;
        /// <summary>
        /// One-shot message for the status line, such as "saved" or "defaults filled"; null means
        /// there is none, and user edits clear it.
        /// </summary>
        private string _notice;
        private bool _noticeIsSuccess;
        /// <summary>
        /// Guards QueueRefresh so that any number of edits in one dispatcher turn post a single
        /// refresh.
        /// </summary>
        private bool _refreshQueued;
        /// <summary>
        /// The window whose Closing and key events are hooked right now; OnLoaded swaps it and
        /// OnUnloaded may drop it.
        /// </summary>
        private Window _window;
        /// <summary>
        /// Set only while Cancel closes the window itself, so OnWindowClosing lets that close
        /// through without asking again.
        /// </summary>
        private bool _closeConfirmed;
        /// <summary>
        /// Kept so that theme and density changes made outside this screen can be pushed into the
        /// matching pending values; null when the host hides the theme.
        /// </summary>
        private FlowSettingsValue<AppTheme> _themePart;
        private FlowSettingsValue<Density> _densityPart;

        /// <summary>제품이 더한 구역들.</summary>
        public ObservableCollection<FlowSettingsSection> AppSections { get; } = new ObservableCollection<FlowSettingsSection>();

        public FlowSettingsShell()
        {
            // The property is read only so its getter runs before any localized string below is
            // used; the value is discarded.
            _ = SettingsShellStrings.ResourceManager;

            _tabs = new FlowTabControl();
            // Starts with the nav card style; setting TabStripPlacement to anything other than
            // Left later removes it.
            UseNavCard(true);

            // 설정 화면 제목은 탭 헤더에 바로 올려 별도 타이틀 영역을 두지 않는다.
            _tabs.SetBinding(FlowNav.HeaderProperty, new System.Windows.Data.Binding("[Settings_2]")
            { Source = DorraTra.Platform.I18n.LocalizedStrings.Instance });
            // OnTabChanged also sees selection events that bubble up from selectors inside the
            // pages, and filters them by source.
            _tabs.SelectionChanged += OnTabChanged;

            // 기본값은 하단 명령 줄 왼쪽의 낮은 명령으로 둔다.
            _defaultsButton = new FlowButton
            {
                Variant = FlowButtonVariant.Ghost,
                Icon = FlowIcons.Restart,
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            Bind(_defaultsButton, ContentProperty, nameof(SettingsShellStrings.SS_Defaults));
            Bind(_defaultsButton, ToolTipProperty, nameof(SettingsShellStrings.SS_DefaultsTip));
            // The command bar's button always asks first; the public FillDefaults() overload fills
            // without asking.
            _defaultsButton.Click += (_, _) => FillDefaults(confirm: true);

            _statusText = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(12, 0, 12, 0),
            };
            _statusText.SetResourceReference(TextBlock.FontSizeProperty, "FontSizeSM");

            _cancelButton = new FlowButton { Variant = FlowButtonVariant.Secondary, Margin = new Thickness(0, 0, 8, 0) };
            _cancelButton.Click += (_, _) => Cancel();
            _saveButton = new FlowButton { Variant = FlowButtonVariant.PrimarySoft, Icon = FlowCommandIcons.Save };
            Bind(_saveButton, ContentProperty, nameof(SettingsShellStrings.SS_Save));
            ToolTipService.SetShowOnDisabled(_saveButton, true); // 저장 막힘 이유가 비활성일 때 보이도록
            _saveButton.Click += (_, _) => Save();

            var actions = new StackPanel { Orientation = Orientation.Horizontal };
            actions.Children.Add(_cancelButton);
            actions.Children.Add(_saveButton);

            var barGrid = new Grid();
            barGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            barGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            barGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Column 0 (the default) holds the defaults button at its natural width, the status
            // text takes the star column and trims with an ellipsis, and the actions sit at their
            // natural width on the right.
            Grid.SetColumn(_statusText, 1);
            Grid.SetColumn(actions, 2);
            barGrid.Children.Add(_defaultsButton);
            barGrid.Children.Add(_statusText);
            barGrid.Children.Add(actions);

            // 명령 줄은 탭 묶음과 형제로 두어 맨 아래에 고정한다.
            _bar = new Border
            {
                BorderThickness = new Thickness(0, 1, 0, 0),
                Child = barGrid,
                Tag = "flow-settings-bar",
            };
            _bar.SetResourceReference(Border.BorderBrushProperty, "BorderSubtleBrush");
            _bar.SetResourceReference(Border.PaddingProperty, "PadPageSM");

            DockPanel.SetDock(_bar, Dock.Bottom);

            // The bar must be added before the tabs, because with LastChildFill the last child
            // takes all the space left after the docked bar.
            var frame = new DockPanel { LastChildFill = true };
            frame.Children.Add(_bar);
            frame.Children.Add(_tabs);
            Content = frame;

            // 화면 안의 단일 편집 묶음. 상태가 바뀌면 하단 명령 줄을 갱신한다.
            _session.StateChanged += (_, _) => UpdateBar();

            // 입력이 바뀌면 저장 가능 여부를 다시 본다(버블링 이벤트).
            AddHandler(TextBoxBase.TextChangedEvent, new RoutedEventHandler(OnFieldEdited));
            AddHandler(ToggleButton.CheckedEvent, new RoutedEventHandler(OnFieldEdited));
            AddHandler(ToggleButton.UncheckedEvent, new RoutedEventHandler(OnFieldEdited));
            // The tab control is itself a Selector, so switching sections also reaches
            // OnFieldEdited, which clears the notice and queues a refresh.
            AddHandler(Selector.SelectionChangedEvent, new RoutedEventHandler(OnFieldEdited));
            AddHandler(RangeBase.ValueChangedEvent, new RoutedEventHandler(OnFieldEdited));
            AddHandler(PasswordBox.PasswordChangedEvent, new RoutedEventHandler(OnFieldEdited));
            // 포커스가 떠날 때도 다시 본다.
            AddHandler(LostKeyboardFocusEvent, new RoutedEventHandler(OnFieldEdited));

            // Catches Ctrl+S for keys that start inside this control, whether or not the control
            // owns its window.
            PreviewKeyDown += OnPreviewKeyDown;
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            // Paints the bar once with the session still empty, so the buttons start in their
            // nothing-changed state.
            UpdateBar();
        }

        // ─── 측정 맞춤 ─────────────────────────────────────────

        /// <summary>탭 목록에 내비 카드 스타일을 입히거나 뗀다.</summary>
        private void UseNavCard(bool on)
        {
            // The card style and its margin belong only to a left-side list; any other placement
            // clears the style back to the default.
            if (on)
            {
                _tabs.SetResourceReference(StyleProperty, "FlowNavTabControl");
                FlowNav.SetCardMargin(_tabs, new Thickness(8, 8, 0, 8));
            }
            else
            {
                _tabs.ClearValue(StyleProperty);
            }
        }

        public Dock TabStripPlacement
        {
            get => _tabs.TabStripPlacement;
            set
            {
                // The style is chosen before the placement is applied, so the card style is never
                // active for a top or bottom strip, even briefly.
                UseNavCard(value == Dock.Left);
                _tabs.TabStripPlacement = value;
            }
        }

        /// <summary>
        /// Prefix for the remembered-section flags; null or blank turns both remembering and
        /// restoring off.
        /// </summary>
        public string StateKey { get; set; }

        /// <summary>
        /// 껍질이 창을 맡을 때 켠다. 켜지면 취소 단추는 고칠 내용이 없을 때 「닫기」가 되어 창을 닫고,
        /// 창의 단축 키도 받는다.
        /// </summary>
        public bool OwnsWindow { get; set; }

        /// <summary>맨 아래 명령 줄을 보일지 정한다.</summary>
        public bool ShowCommandBar
        {
            // Only changes visibility; with the bar collapsed, Save and Cancel can still be called
            // from code, and Ctrl+S still saves.
            get => _bar.Visibility == Visibility.Visible;
            set => _bar.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        }

        // ─── 제품이 읽는 자리 값 ────────────────────────────────

        public FlowTabControl Tabs => _tabs;

        /// <summary>
        /// 화면 안의 단일 편집 묶음. 저장·취소·기본값을 모든 구역의 값에 한꺼번에 건다.
        /// </summary>
        public FlowSettingsEditSession Session => _session;

        /// <summary>고칠 내용이 남아 있는가 (입력 오류를 포함한다).</summary>
        public bool IsDirty => HasUnsavedEdits(out _);

        public FlowButton SaveButton => _saveButton;
        public FlowButton CancelButton => _cancelButton;
        public FlowButton DefaultsButton => _defaultsButton;
        public TextBlock StatusText => _statusText;

        /// <summary>화면에 깔린 구역(탭)들.</summary>
        public IReadOnlyList<FlowSettingsSection> Sections =>
            _tabs.Items.OfType<FlowSettingsSection>().ToList();

        /// <summary>지금 고른 설정 구역 이름표.</summary>
        public string SelectedSectionId => (_tabs.SelectedItem as FlowSettingsSection)?.Id;

        /// <summary>설정 구역이 바뀌었을 때 일어난다.</summary>
        public event EventHandler<string> SelectedSectionChanged;

        /// <summary>저장이 끝났을 때 일어난다.</summary>
        public event EventHandler Saved;

        // ─── 표준 구역의 컨트롤 ──────────────────────────────────

        /// <summary>초기화 구역의 부품.</summary>
        public FlowResetSection ResetSection { get; private set; }
        public FlowLanguageThemeSection LanguageTheme { get; private set; }
        public FlowDensitySelector DensitySelector { get; private set; }
        public FlowTimedConfirmSection TimedConfirm { get; private set; }

        /// <summary>시작 구역의 패널.</summary>
        public FlowStartupSettingsPanel StartupPanel { get; private set; }
        /// <summary>알림 구역의 효과음 체크다.</summary>
        public FlowCheckBox ToastSoundCheck { get; private set; }
        /// <summary>통합 갱신 구역의 패널. 통합 갱신 구역을 쓰는 제품에서만 값이 있다.</summary>
        public FlowUpdatePanel UpdatePanel { get; private set; }

        /// <summary>제품이 일반 구역 아래에 넣을 옵션 슬롯.</summary>
        public FrameworkElement GeneralExtra { get; set; }
        /// <summary>제품이 시작 화면 아래에 넣을 옵션 슬롯.</summary>
        public FrameworkElement StartupExtra { get; set; }
        /// <summary>제품이 알림 구역 아래에 넣을 옵션 슬롯.</summary>
        public FrameworkElement NotificationsExtra { get; set; }
        /// <summary>제품이 초기화 구역 아래에 넣을 옵션 슬롯.</summary>
        public FrameworkElement ResetExtra { get; set; }
        /// <summary>제품이 정보 구역 아래에 넣을 옵션 슬롯.</summary>
        public FrameworkElement AboutExtra { get; set; }

        // ─── 부품 ────────────────────────────────────────────────

        /// <summary>
        /// 이미 부모가 있는 화면을 그 부모에서 떼어 옮길 수 있게 한다(옵션 슬롯).
        /// </summary>
        private static FrameworkElement Adopt(FrameworkElement el)
        {
            // WPF lets an element have only one logical parent, so a slot element reused across
            // Initialize calls is detached from its old panel, content host or decorator first.
            // Any other parent type is left untouched, and null comes back as null.
            if (el?.Parent is Panel panel)
            {
                panel.Children.Remove(el);
            }
            else if (el?.Parent is ContentControl content)
            {
                content.Content = null;
            }
            else if (el?.Parent is Decorator decorator)
            {
                decorator.Child = null;
            }
            return el;
        }

        /// <summary>
        /// 화면 안의 단일 편집 묶음에 부품을 더한다. 제품이 자기 저장 부품을 끌어들일 때 쓴다.
        /// </summary>
        public void Track(IFlowSettingsEditable part)
        {
            // A part added twice is ignored; otherwise the session is rebuilt at once, so the new
            // part sits after the host part and before the standard parts.
            ArgumentNullException.ThrowIfNull(part, nameof(part));
            if (_tracked.Contains(part))
            {
                return;
            }
            _tracked.Add(part);
            RebuildSession();
        }

        /// <summary>
        /// 제품 부품과 표준 구역을 묶어 구역을 만든다. 다시 부르면 구역을 지우고 새로 만들며,
        /// 고르던 구역은 유지한다.
        /// 부품은 제품 → 추적 부품 → 표준 구역 순으로 묶인다.
        /// </summary>
        public void Initialize(IFlowSettingsShellHost host)
        {
            // A null host throws before anything is cleared, so the current sections stay as they
            // are.
            _host = host ?? throw new ArgumentNullException(nameof(host));

            // Captured before the items are cleared, so a rebuild such as the one after a settings
            // reset reopens the same section.
            var selected = SelectedSectionId;
            _tabs.Items.Clear();
            _standard.Clear();
            // Each builder sets only the properties for sections the host enables; for example,
            // UpdatePanel stays null when the host uses the simple update check.
            ResetSection = null;
            LanguageTheme = null;
            StartupPanel = null;
            UpdatePanel = null;
            DensitySelector = null;
            TimedConfirm = null;
            ToastSoundCheck = null;

            // The lambdas read HasPendingChanges and ValidationError every time the session asks,
            // not once at build time.
            _hostPart = new FlowSettingsEditable(
                () => host.HasPendingChanges,
                host.SaveSettings,
                host.RevertSettings,
                host.FillDefaultSettings,
                () => host.ValidationError,
                $"{host.AppName} 앱 구역")
            { StopOnFailure = true };

            // BuildSections fills _standard through AddStandard as a side effect, which is why
            // RebuildSession must run after it.
            foreach (var section in BuildSections(host))
            {
                _tabs.Items.Add(section);
            }
            RebuildSession();

            // 고르던 구역이 없으면 저장된 선택을, 그것도 없으면 첫 구역을 연다.
            _restoring = true;
            try
            {
                // Tried in order: the section open before the rebuild, then the remembered one,
                // then the first tab. If the earlier section no longer exists, the remembered one
                // is skipped and the first tab opens.
                var restore = selected ?? RestoreSelection();
                if (restore == null || !SelectSection(restore))
                {
                    _tabs.SelectedIndex = 0;
                }
            }
            finally
            {
                // Cleared in finally so that a throwing selection handler cannot leave remembering
                // switched off for good.
                _restoring = false;
            }
        }

        private void RebuildSession()
        {
            // The parts are re-added in a fixed order: host, tracked, standard. Before the first
            // Initialize the host part is null, so only tracked parts take part.
            _session.Clear();
            if (_hostPart != null)
            {
                _session.Add(_hostPart);
            }
            foreach (var part in _tracked)
            {
                _session.Add(part);
            }
            foreach (var part in _standard)
            {
                _session.Add(part);
            }
            // Refreshes right away instead of queueing, so the bar matches the new set of parts
            // before control returns.
            RefreshNow();
        }

        /// <summary>설정 구역을 이름표로 고른다. 없으면 건드리지 않는다.</summary>
        public bool SelectSection(string id)
        {
            // Ids are compared without regard to case, so "Update" selects the "update" section.
            // The first match wins, and the selection is left alone when nothing matches.
            if (Sections.FirstOrDefault(s => string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase)) is { } section)
            {
                _tabs.SelectedItem = section;
                return true;
            }
            return false;
        }

        /// <summary>
        /// <paramref name="element"/>가 사는 설정 구역을 고르고 참을 돌려준다. 사는 곳이 없으면 거짓.
        /// </summary>
        public bool Reveal(DependencyObject element)
        {
            // Walks the logical parent first and falls back to the visual parent only for Visual
            // or Visual3D, the only types VisualTreeHelper accepts. The walk stops at the first
            // section that is still one of the tab items.
            for (var cur = element; cur != null; cur = LogicalTreeHelper.GetParent(cur)
                ?? (cur is Visual || cur is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(cur) : null))
            {
                if (cur is FlowSettingsSection section && _tabs.Items.Contains(section))
                {
                    _tabs.SelectedItem = section;
                    return true;
                }
            }
            return false;
        }

        // ─── 구역 추가 ────────────────────────────────────────────

        /// <summary>
        /// 제품 구역을 <see cref="AppSections"/>에 넣고 돌려준다.
        /// </summary>
        public FlowSettingsSection AddSection(string id, string header, object content,
            Geometry icon = null, FlowSettingsSaveMode saveMode = FlowSettingsSaveMode.Save,
            FlowSettingsPlacement placement = FlowSettingsPlacement.AfterGeneral, bool scroll = true)
        {
            // Only adds to AppSections; BuildSections reads that collection, so the new section
            // appears after the next Initialize call.
            var section = new FlowSettingsSection
            {
                Id = id,
                Header = header,
                Content = content,
                Icon = icon,
                SaveMode = saveMode,
                Placement = placement,
                Scroll = scroll,
            };
            AppSections.Add(section);
            return section;
        }

        /// <summary>
        /// 화면 밖에서 설정값이 바뀌었을 때 제품이 부른다. 명령 줄을 다시 그린다.
        /// </summary>
        public void NotifyChanged()
        {
            // Checks the dirty state from the last refresh; a notice is cleared only when edits
            // were already pending, and the redraw itself is queued.
            if (_session.IsDirty)
            {
                _notice = null; // 고치는 동안에는 이전 안내를 지운다
            }
            QueueRefresh();
        }

        private void OnFieldEdited(object sender, RoutedEventArgs e)
        {
            // Focus loss re-checks validity but keeps the notice, so "saved" survives simply
            // tabbing out of a field.
            if (!ReferenceEquals(e.RoutedEvent, LostKeyboardFocusEvent))
            {
                _notice = null; // 고치는 동안에는 이전 안내를 지운다
            }
            QueueRefresh();
        }

        /// <summary>
        /// 입력이 연달아 바뀌어도 저장 버튼이 깜박이지 않도록 갱신을 한 번만 예약한다.
        /// </summary>
        private void QueueRefresh()
        {
            // For example, three TextChanged events in one burst of typing produce one RefreshNow,
            // posted at Background priority so it runs after input and rendering work.
            if (_refreshQueued)
            {
                return;
            }
            _refreshQueued = true;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Cleared before the refresh runs, so an edit raised during the refresh can queue
                // another one.
                _refreshQueued = false;
                RefreshNow();
            }), DispatcherPriority.Background);
        }

        /// <summary>단일 편집 묶음을 굴려 하단 명령 줄을 갱신한다.</summary>
        public void RefreshNow()
        {
            // The session is refreshed first so that UpdateBar reads dirty and error state from
            // the current values.
            _session.Refresh();
            UpdateBar();
        }

        // ─── 공용 저장 묶음 ───────────────────────────────────────

        /// <summary>
        /// 화면의 모든 입력 칸에서 첫 검증 오류를 찾는다. 이유가 비었으면 범용 문구를 돌려준다.
        /// <paramref name="field"/>는 그 칸이다.
        /// </summary>
        internal string FindFieldError(out FrameworkElement field)
        {
            // Sections are searched in tab order, and the first invalid element found wins. For
            // each element the checks run in order: numeric box, text box, then WPF binding
            // validation.
            field = null;
            foreach (var section in Sections)
            {
                // A section whose body is not a dependency object has no fields to search.
                if (section.Body is not DependencyObject body)
                {
                    continue;
                }
                foreach (var d in Descendants(body))
                {
                    if (d is FlowNumericBox numeric && !numeric.IsValid)
                    {
                        field = numeric;
                        // The effective error text is preferred, then the plain error text, then
                        // the generic invalid-value text when both are blank.
                        return NonEmpty(string.IsNullOrWhiteSpace(numeric.EffectiveErrorText)
                            ? numeric.ErrorText : numeric.EffectiveErrorText);
                    }
                    if (d is FlowTextBox text && text.HasError)
                    {
                        field = text;
                        // The reason comes from the text box's ToolTip; a tooltip that is not a
                        // string gives the generic text.
                        return NonEmpty(text.ToolTip as string);
                    }
                    // WPF 바인딩 검증 오류도 같은 문구로 잡는다.
                    if (d is FrameworkElement fe && Validation.GetHasError(fe))
                    {
                        field = fe;
                        var errs = Validation.GetErrors(fe);
                        // Only the first binding error is reported; an empty collection or null
                        // content falls back to the generic text.
                        return NonEmpty(errs.Count > 0 ? errs[0].ErrorContent?.ToString() : null);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Blank or whitespace reasons become the shared invalid-value string, so callers never get
        /// an empty message for a real error.
        /// </summary>
        private static string NonEmpty(string reason) =>
            string.IsNullOrWhiteSpace(reason) ? SettingsShellStrings.SS_InvalidValue : reason;

        /// <summary>
        /// <paramref name="root"/>와 그 논리 트리 하위 객체를 스택으로 펼쳐 돌려준다.
        /// 접힌(Collapsed) 요소와 그 아래는 건너뛴다.
        /// </summary>
        private static IEnumerable<DependencyObject> Descendants(DependencyObject root)
        {
            // Children are pushed in order and popped last-first, so siblings are visited in
            // reverse order. For two invalid boxes A and then B in one panel, B is reported.
            var stack = new Stack<DependencyObject>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                var current = stack.Pop();
                // Only Collapsed elements are pruned, together with their subtree; Hidden ones are
                // still searched. Being logical-tree only, the walk does not enter template parts.
                if (current is UIElement uiElement && uiElement.Visibility == Visibility.Collapsed)
                {
                    continue;
                }
                yield return current;
                foreach (var child in LogicalTreeHelper.GetChildren(current).OfType<DependencyObject>())
                {
                    stack.Push(child);
                }
            }
        }

        /// <summary>
        /// 화면의 검증 오류. 입력 칸 오류를 먼저, 없으면 단일 편집 묶음의 오류를 돌려준다.
        /// </summary>
        public string CurrentValidationError => FindFieldError(out _) ?? _session.ValidationError;

        /// <summary>
        /// The screen counts as dirty when the session has changes, when any field is invalid, or
        /// when a focused edit is still uncommitted. The error is filled only when dirty, and a
        /// field error wins over the session's. For example, an invalid numeric box with nothing
        /// else changed gives dirty with an error: save disabled, cancel enabled.
        /// </summary>
        private bool HasUnsavedEdits(out string error)
        {
            var fieldError = FindFieldError(out _);
            var dirty = _session.IsDirty || fieldError != null
                || FlowPendingEdit.HasUncommitted(this);
            error = dirty ? (fieldError ?? _session.ValidationError) : null;
            return dirty;
        }

        /// <summary>하단 명령 띠와 상태 줄을 그린다.</summary>
        private void UpdateBar()
        {
            // Save is enabled only when there is something to save and nothing blocks it; the
            // tooltip then shows the blocking reason, the save hint, or the no-changes text.
            var dirty = HasUnsavedEdits(out var error);
            _saveButton.IsEnabled = dirty && error == null;
            _saveButton.ToolTip = error != null
                ? SettingsShellStrings.F(SettingsShellStrings.SS_SaveBlockedFormat, error)
                : dirty ? SettingsShellStrings.SS_SaveTip : SettingsShellStrings.SS_NoChanges;
            // When the screen owns the window, cancel is always enabled: with no edits it closes
            // the window, and with edits it discards them and then closes.
            if (OwnsWindow)
            {
                // 고칠 내용이 없으면 닫기, 있으면 바꾼 것 버리기다.
                _cancelButton.Content = dirty ? SettingsShellStrings.SS_Cancel : SettingsShellStrings.SS_Close;
                _cancelButton.IsEnabled = true;
                _cancelButton.ToolTip = dirty ? SettingsShellStrings.SS_CancelTip : null;
            }
            else
            {
                // When embedded, cancel only discards, so it is disabled while there is nothing to
                // discard.
                _cancelButton.Content = SettingsShellStrings.SS_Cancel;
                _cancelButton.IsEnabled = dirty;
                _cancelButton.ToolTip = SettingsShellStrings.SS_CancelTip;
            }

            string text;
            string roleKey;
            // The status line shows one thing, in this order: error, then notice, then unsaved
            // marker, then nothing. For example, after a save the green saved notice stays until
            // the next edit clears it.
            if (error != null)
            {
                text = SettingsShellStrings.F(SettingsShellStrings.SS_SaveBlockedFormat, error);
                roleKey = "StatusErrorBrush";
            }
            else if (_notice != null)
            {
                text = _notice;
                roleKey = _noticeIsSuccess ? "StatusSuccessBrush" : "TextSecondaryBrush";
            }
            else if (dirty)
            {
                text = "● " + SettingsShellStrings.SS_Unsaved;
                roleKey = "StatusWarningBrush";
            }
            else
            {
                text = "";
                roleKey = "TextSecondaryBrush";
            }
            _statusText.Text = text;
            _statusText.ToolTip = string.IsNullOrEmpty(text) ? null : text;
            // A resource reference rather than a fixed brush, so a theme switch recolours the
            // status line.
            _statusText.SetResourceReference(TextBlock.ForegroundProperty, roleKey);
        }

        /// <summary>고치는 중인 칸의 입력을 확정한다.</summary>
        private void FlushFocusedEdit()
        {
            // Makes a value that is typed but not yet committed count before the screen checks or
            // saves.
            FlowPendingEdit.Commit(this);
        }

        /// <summary>
        /// 저장한다. 입력 오류가 있으면 그 칸이 있는 구역을 열고 초점을 옮긴 뒤 막는다.
        /// 반환값은 실제로 된 일이다.
        /// </summary>
        public FlowSettingsSaveOutcome Save()
        {
            // Flushed first, so the number still being typed in a focused box is the one validated
            // and saved.
            FlushFocusedEdit();

            _session.Refresh();

            // Field errors block the save before any part writes. The section holding the bad
            // field is opened and the field focused, so the user lands on it.
            if (FindFieldError(out var field) != null)
            {
                if (field != null)
                {
                    Reveal(field);
                    field.Focus();
                }
                _notice = null;
                UpdateBar();
                return FlowSettingsSaveOutcome.Blocked;
            }

            // Only the Saved and Failed outcomes need extra handling below; any other outcome
            // leaves the notice as it was and just redraws the bar.
            var outcome = _session.Save();
            switch (outcome)
            {
                case FlowSettingsSaveOutcome.Saved:
                    // The settings are already written at this point, so a failing after-save hook
                    // is logged, persistence failures are also reported to the user, and the saved
                    // notice still shows.
                    try
                    {
                        _host?.OnSettingsSaved();
                    }
                    catch (Exception ex)
                    {
                        DiagLog.Warn("SettingsShell", $"저장 뒤 처리 실패: {ex.Message}");
                        if (FlowPersist.IsPersistFailure(ex))
                        {
                            FlowPersist.NotifyFailure(ex);
                        }
                    }
                    _notice = SettingsShellStrings.SS_Saved;
                    _noticeIsSuccess = true;
                    Saved?.Invoke(this, EventArgs.Empty);
                    break;
                case FlowSettingsSaveOutcome.Failed:
                    // 실패하면 이전 안내를 지운다.
                    _notice = null;
                    // 일부라도 저장됐으면 저장 뒤 처리를 한다.
                    if (_session.LastCommittedCount > 0)
                    {
                        try
                        {
                            _host?.OnSettingsSaved();
                        }
                        catch (Exception ex)
                        {
                            DiagLog.Warn("SettingsShell", $"부분 저장 뒤 처리 실패: {ex.Message}");
                            if (FlowPersist.IsPersistFailure(ex))
                            {
                                FlowPersist.NotifyFailure(ex);
                            }
                        }
                    }
                    // The error toast is shown whether or not some parts committed before the
                    // failure.
                    FlowToastHost.Show(
                        SettingsShellStrings.F(SettingsShellStrings.SS_SaveFailedFormat, _session.LastError),
                        FlowToastType.Error, 6);
                    break;
            }

            // The bar is redrawn first; for a failure it would show only the unsaved state,
            // because the notice was cleared.
            UpdateBar();

            // 저장 실패는 상태 줄에 남긴다.
            if (outcome == FlowSettingsSaveOutcome.Failed)
            {
                // Overwrites what UpdateBar just drew, so the failure reason stays on the status
                // line until the next redraw.
                _statusText.Text = SettingsShellStrings.F(SettingsShellStrings.SS_SaveFailedFormat, _session.LastError);
                _statusText.SetResourceReference(TextBlock.ForegroundProperty, "StatusErrorBrush");
            }
            return outcome;
        }

        /// <summary>
        /// 취소한다. 고친 것이 있으면 단일 편집 묶음을 되돌리고, 창을 맡은 경우 창을 닫는다.
        /// </summary>
        public void Cancel()
        {
            // The session is reverted only when something is pending; an invalid field alone also
            // counts as pending here.
            _notice = null;
            if (HasUnsavedEdits(out _))
            {
                _session.Revert();
            }
            UpdateBar();
            if (OwnsWindow)
            {
                // The hooked window is preferred, and the window is looked up only when none is
                // hooked.
                var window = _window ?? Window.GetWindow(this);
                if (window != null)
                {
                    // Marks this close as already settled, so OnWindowClosing does not ask again
                    // about edits that were just discarded. It is reset in finally so that later
                    // closes ask as usual.
                    _closeConfirmed = true;
                    try
                    {
                        window.Close();
                    }
                    finally
                    {
                        _closeConfirmed = false;
                    }
                }
            }
        }

        /// <summary>기본값으로 되돌린다(화면에만 채워지고 저장할 때 반영된다).</summary>
        public void FillDefaults() => FillDefaults(false);

        /// <summary>
        /// 기본값으로 되돌린다. <paramref name="confirm"/>이면 먼저 묻고, 거절되면 거짓을 돌려준다.
        /// </summary>
        public bool FillDefaults(bool confirm)
        {
            // Any answer other than Yes, including closing the dialog, returns false and changes
            // nothing; the dialog is owned by the hooked window when there is one.
            if (confirm
                && FlowMessageBox.Question(
                    SettingsShellStrings.SS_DefaultsConfirm,
                    SettingsShellStrings.SS_Defaults,
                    FlowDialogButtons.YesNo,
                    _window ?? Window.GetWindow(this)) != FlowDialogResult.Yes)
            {
                return false;
            }
            FillDefaultsCore();
            return true;
        }

        private void FillDefaultsCore()
        {
            // Defaults only fill the screen; the notice uses the neutral colour, not the success
            // colour, because nothing has been saved yet.
            _session.FillDefaults();
            _notice = SettingsShellStrings.SS_DefaultsFilled;
            _noticeIsSuccess = false;
            UpdateBar();
        }

        /// <summary>
        /// 떠나기 전에 미저장 변경을 묻는다. 떠나도 되면 참을 돌려준다.
        /// </summary>
        public bool ConfirmLeave()
        {
            // Flushes and refreshes as Save does, so a value still in a focused box counts as an
            // unsaved edit.
            FlushFocusedEdit();

            _session.Refresh();
            if (!HasUnsavedEdits(out _))
            {
                return true;
            }
            // Yes saves, and leaving is allowed once the save either succeeded or failed. A
            // Blocked save keeps the user on the screen with the bad field focused. No reverts and
            // leaves, and any other answer stays.
            var r = FlowMessageBox.AskSaveChanges(null, null, _window ?? Window.GetWindow(this));
            switch (r)
            {
                case FlowDialogResult.Yes:
                    var outcome = Save();
                    return outcome is FlowSettingsSaveOutcome.Saved
                        or FlowSettingsSaveOutcome.Failed;
                case FlowDialogResult.No:
                    _session.Revert();
                    _notice = null;
                    UpdateBar();
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// 다른 곳에서 테마 선호가 바뀌었을 때 화면 값을 맞춘다.
        /// </summary>
        private void OnExternalTheme(AppTheme t)
        {
            // Posted through the Dispatcher and applied later. The screen refreshes only when the
            // theme part reports that it took the value, and when the theme is hidden the part is
            // null and nothing happens.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_themePart?.AcceptExternal(t) ?? false)
                {
                    RefreshNow();
                }
            }));
        }

        private void OnExternalDensity(Density d)
        {
            // Works like the theme case for density; the density part always exists after
            // Initialize, but is null before it.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_densityPart?.AcceptExternal(d) ?? false)
                {
                    RefreshNow();
                }
            }));
        }

        // ─── 창 연결·단축 키 ──────────────────────────────────────

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Removing before adding means repeated Loaded events never subscribe twice to these
            // static events.
            ThemeManager.PreferenceChanged -= OnExternalTheme;
            ThemeManager.PreferenceChanged += OnExternalTheme;
            ThemeManager.DensityPreferenceChanged -= OnExternalDensity;
            ThemeManager.DensityPreferenceChanged += OnExternalDensity;

            // Nothing is rehooked when the window is unchanged; otherwise the old window's
            // handlers are removed before the new ones are added.
            var window = Window.GetWindow(this);
            if (ReferenceEquals(window, _window))
            {
                return;
            }
            if (_window != null)
            {
                _window.Closing -= OnWindowClosing;
                _window.PreviewKeyDown -= OnWindowPreviewKeyDown;
            }
            _window = window;
            if (_window != null)
            {
                _window.Closing += OnWindowClosing;
                // OwnsWindow is read only while hooking, so turning it on after the window is
                // hooked adds no key handler until the screen moves to another window.
                if (OwnsWindow)
                {
                    // 창을 맡은 경우에만 창 단축 키를 잡는다.
                    _window.PreviewKeyDown += OnWindowPreviewKeyDown;
                }
            }
            // Redraws because the cancel button's label and enabled state depend on the window now
            // hooked.
            UpdateBar();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // The static events are always dropped on unload, so they do not keep calling into a
            // screen that is off-screen.
            ThemeManager.PreferenceChanged -= OnExternalTheme;
            ThemeManager.DensityPreferenceChanged -= OnExternalDensity;
            // 담은 창이 내려갔거나 숨었으면 창 연결도 푼다.
            if (_window is { IsLoaded: false } or { IsVisible: false })
            {
                // The window stays hooked while it is still loaded and visible, so unloading the
                // screen alone, for example by switching tabs in a host, keeps the close prompt. A
                // null window matches neither pattern.
                _window.Closing -= OnWindowClosing;
                _window.PreviewKeyDown -= OnWindowPreviewKeyDown;
                _window = null;
            }
        }

        /// <summary>
        /// 창을 닫을 때 미저장 변경을 묻는다. 앱 종료 중이면 묻지 않는다.
        /// </summary>
        private void OnWindowClosing(object sender, CancelEventArgs e)
        {
            // Skips when another handler has already cancelled the close, or when Cancel is
            // closing the window itself.
            if (e.Cancel || _closeConfirmed)
            {
                return;
            }
            // While the app is shutting down the window closes without asking, and unsaved edits
            // are dropped.
            if (IsAppShuttingDown())
            {
                return;
            }
            // ConfirmLeave is false when the user picked cancel or a Yes save was blocked; either
            // case keeps the window open.
            if (!ConfirmLeave())
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// 제품이 앱 전체 종료 중인지 알려 주는 판정. 참이면 창 닫기에서 묻지 않는다.
        /// </summary>
        public static Func<bool> IsAppExiting { get; set; }

        /// <summary>
        /// 지금 과정이 FlowStation 과정인지. <see cref="StationProcessOverride"/>가 있으면 그 값을 쓴다.
        /// </summary>
        public static bool IsStationProcess =>
            StationProcessOverride ?? s_isStation.Value;

        /// <summary>
        /// <see cref="IsStationProcess"/> 판정을 덮어쓰는 값. 없으면 과정 이름으로 판정한다.
        /// </summary>
        public static bool? StationProcessOverride { get; set; }

        /// <summary>
        /// 앱이 종료 중인지 판정한다. 제품 판정, 종료 선언, 디스패처 종료, 마지막으로
        /// <see cref="Application"/>의 비공개 종료 속성을 차례로 본다.
        /// </summary>
        internal static bool IsAppShuttingDown()
        {
            // Any exception counts as not shutting down, so the close prompt still appears.
            try
            {
                if (IsAppExiting?.Invoke() ?? false)
                {
                    return true;
                }
                // A pending exit that is still being confirmed falls through, so this screen can
                // still ask about its edits.
                if (DorraTra.Platform.AppShutdown.IsExiting
                    && !DorraTra.Platform.AppShutdown.IsConfirmingExit)
                {
                    return true;
                }
                if (Application.Current?.Dispatcher.HasShutdownStarted ?? false)
                {
                    return true;
                }
                // The property lookup is done once; when no such property exists it is null, and
                // the result is false.
                return s_isShuttingDownProp?.GetValue(null) is bool shuttingDown && shuttingDown;
            }
            catch (Exception ex)
            {
                DiagLog.Warn(nameof(FlowSettingsShell), $"종료 중 판정 실패: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Computed on first use and cached for the life of the process; the process name is
        /// compared without regard to case, and an InvalidOperationException from the process query
        /// counts as false.
        /// </summary>
        private static readonly Lazy<bool> s_isStation = new(() =>
        {
            try
            {
                return string.Equals(Process.GetCurrentProcess().ProcessName, "FlowStation",
                    StringComparison.OrdinalIgnoreCase);
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        });

        /// <summary>
        /// Looked up with both public and non-public flags; the result may be null, and
        /// IsAppShuttingDown handles that.
        /// </summary>
        private static readonly PropertyInfo s_isShuttingDownProp =
            typeof(Application).GetProperty("IsShuttingDown", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

        private void OnWindowPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Keys that start inside this control already reach HandleKey through
            // OnPreviewKeyDown, so here only keys from elsewhere in the window are handled, which
            // avoids saving twice.
            if (e.Handled || IsAncestorOf(e.OriginalSource as DependencyObject ?? this))
            {
                return; // 화면 안의 키는 OnPreviewKeyDown이 맡는다
            }
            HandleKey(e);
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e) => HandleKey(e);

        private void HandleKey(KeyEventArgs e)
        {
            if (e.Handled)
            {
                return;
            }
            // Only Ctrl by itself counts, so Ctrl+Shift+S is left alone; Handled is set before
            // Save so that other handlers skip the key.
            if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control)
            {
                e.Handled = true;
                Save();
            }
        }

        // ─── 구역 조립 (일반 → 제품 → 시작 → 알림 → 갱신 → 계정 → 단축 키 → 제품 → 초기화 → 정보) ──

        /// <summary>표준 구역과 제품 구역을 순서대로 만든다.</summary>
        internal List<FlowSettingsSection> BuildSections(IFlowSettingsShellHost host)
        {
            // The general section always comes first and reset and about always come last. Product
            // sections appear only when their Placement is AfterGeneral or BeforeReset.
            var list = new List<FlowSettingsSection> { BuildGeneral(host) };

            foreach (var custom in AppSections.Where(x => x.Placement == FlowSettingsPlacement.AfterGeneral))
            {
                list.Add(Prepare(custom));
            }

            // Startup appears only when the host returns options for it.
            var startup = host.CreateStartupOptions();
            if (startup != null)
            {
                list.Add(BuildStartup(host, startup));
            }

            if (host.ShowNotifications)
            {
                list.Add(BuildNotifications(host));
            }

            // The full update panel wins over the simple check button; with neither, there is no
            // update section.
            var updatePanel = host.CreateUpdatePanelOptions();
            if (updatePanel != null)
            {
                list.Add(BuildUpdatePanel(updatePanel));
            }
            else if (host.CheckForUpdate is { } updateCheck)
            {
                list.Add(BuildUpdate(host, updateCheck));
            }

            // The host's account content is used as it is, under the account id and icon.
            if (host.CreateAccountSection() is { } account)
            {
                list.Add(Standard(AccountId, FlowSettingsSectionKind.Account, nameof(SettingsShellStrings.SS_Account),
                    FlowIcons.Login, account, FlowSettingsSaveMode.Save));
            }
            if (BuildShortcuts(host) is { } shortcuts)
            {
                list.Add(shortcuts);
            }

            foreach (var custom in AppSections.Where(x => x.Placement == FlowSettingsPlacement.BeforeReset))
            {
                list.Add(Prepare(custom));
            }

            list.Add(BuildReset(host));
            list.Add(BuildAbout(host));
            return list;
        }

        private static FlowSettingsSection Prepare(FlowSettingsSection s)
        {
            // Product sections get the App kind and the same side-list icon binding as the
            // standard ones.
            s.Kind = FlowSettingsSectionKind.App;
            ApplyHeaderTemplate(s);
            s.WrapOnce();
            return s;
        }

        /// <summary>
        /// 표준 구역의 저장 부품을 묶음 대상에 넣는다.
        /// </summary>
        private void AddStandard(IFlowSettingsEditable part)
        {
            // Only collects the part; the session sees it when RebuildSession runs after
            // BuildSections.
            _standard.Add(part);
        }

        private FlowSettingsSection BuildGeneral(IFlowSettingsShellHost host)
        {
            var stack = new StackPanel();

            // Both changes are held instead of applied at once, so theme and language change only
            // when the session saves.
            var langTheme = new FlowLanguageThemeSection
            {
                ShowTheme = host.ShowTheme,
                ShowLanguage = host.ShowLanguage,
                ApplyImmediately = false,
                LanguageDeferred = true,
            };
            AppTheme theme;
            // If reading the host's theme throws, the screen shows Dark and keeps going.
            try
            {
                theme = host.Theme;
            }
            catch (Exception ex)
            {
                DiagLog.Warn(nameof(FlowSettingsShell), $"테마 읽기 실패: {ex.Message}");
                theme = AppTheme.Dark;
            }
            langTheme.ThemePreference = theme;
            LanguageTheme = langTheme;

            if (host.ShowTheme)
            {
                // Saving applies the theme and then stores it on the host; the third delegate
                // writes a value back into the selector. Dark is passed as the default value.
                var theme2 = new FlowSettingsValue<AppTheme>(
                    theme,
                    t =>
                    {
                        host.ApplyTheme(t);
                        host.Theme = t;
                    },
                    t => langTheme.ThemePreference = t,
                    AppTheme.Dark, true, null);
                // 사용자가 화면에서 고른 테마만 보류 값으로 올린다.
                langTheme.ThemePreferenceChanged += (_, t) => { theme2.Pending = t; QueueRefresh(); };
                AddStandard(theme2);
                _themePart = theme2;
            }

            if (host.ShowLanguage)
            {
                // The language starts from the current service language with "ko" as the default,
                // and a case-insensitive comparer so that a change only in letter case is not
                // treated as an edit.
                var lang = new FlowSettingsValue<string>(
                    LanguageService.Current,
                    code => LanguageService.Set(code),
                    code => langTheme.LanguageSelector.SelectCode(code),
                    "ko", true, StringComparer.OrdinalIgnoreCase);
                langTheme.LanguageSelector.SelectedCodeChanged += (_, code) => { lang.Pending = code; QueueRefresh(); };
                AddStandard(lang);
            }

            // The language and theme block is added to the page only when it shows at least one of
            // its parts; otherwise it still exists but stays off the page.
            if (host.ShowLanguage || host.ShowTheme)
            {
                stack.Children.Add(langTheme);
            }

            // 밀도: 기본은 넓게이고 저장할 때 적용된다.
            var densitySelector = new FlowDensitySelector { Margin = new Thickness(0, 12, 0, 0), Deferred = true };
            DensitySelector = densitySelector;
            // The starting value comes from the selector itself; saving runs the selector's static
            // Apply, and Comfortable is the default.
            var densityPart = new FlowSettingsValue<Density>(
                densitySelector.SelectedDensity,
                FlowDensitySelector.Apply,
                densitySelector.Select,
                Density.Comfortable, true, null);
            densitySelector.SelectedDensityChanged += (_, d) => { densityPart.Pending = d; QueueRefresh(); };
            AddStandard(densityPart);
            _densityPart = densityPart;
            stack.Children.Add(densitySelector);

            // With timed confirm enabled the section gets its header and editor; otherwise a note
            // takes its place.
            if (host.ShowTimedConfirm)
            {
                var tcHeader = SubHeader("TC_Section_Title");
                tcHeader.Margin = new Thickness(0, 20, 0, 6);
                stack.Children.Add(tcHeader);

                var tc = new FlowTimedConfirmSection { Deferred = true };
                TimedConfirm = tc;
                tc.Changed += (_, _) => QueueRefresh();
                // The section commits, reverts and fills its own defaults; with null for
                // validation it never blocks a save.
                AddStandard(new FlowSettingsEditable(
                    () => tc.IsDirty,
                    tc.Commit,
                    tc.Revert,
                    tc.FillDefaults,
                    null,
                    "시간 제한 확인 상자"));
                stack.Children.Add(tc);
            }
            else
            {
                var note = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 20, 0, 0),
                };
                note.SetResourceReference(FrameworkElement.StyleProperty, "HintText");
                Bind(note, TextBlock.TextProperty, nameof(SettingsShellStrings.SS_TimedConfirmElsewhere));
                stack.Children.Add(note);
            }

            // The host's hook wins over the GeneralExtra property; Adopt detaches the element so
            // it can move into this new page.
            var extra = Adopt(host.CreateGeneralExtra() ?? GeneralExtra);
            if (extra != null)
            {
                extra.Margin = new Thickness(0, 16, 0, 0);
                stack.Children.Add(extra);
            }

            return Standard(GeneralId, FlowSettingsSectionKind.General, nameof(SettingsShellStrings.SS_General),
                FlowIcons.Settings, stack, FlowSettingsSaveMode.Save);
        }

        /// <summary>
        /// 시작(Startup) 구역. 패널은 껍질이 만들어 단일 편집 묶음에 넣는다.
        /// </summary>
        private FlowSettingsSection BuildStartup(IFlowSettingsShellHost host, FlowStartupSettingsOptions options)
        {
            var stack = new StackPanel();

            // Deferred, so the panel holds its edits until the session commits them.
            var panel = new FlowStartupSettingsPanel { Deferred = true };
            panel.Configure(options);
            panel.Changed += (_, _) => QueueRefresh();
            StartupPanel = panel;
            AddStandard(new FlowSettingsEditable(
                () => panel.IsDirty,
                panel.Commit,
                panel.Revert,
                panel.FillDefaults,
                null,
                "시작·트레이"));
            stack.Children.Add(panel);

            // The same slot rule applies as for general: the hook first, then the property, then
            // nothing.
            var extra = Adopt(host.CreateStartupExtra() ?? StartupExtra);
            if (extra != null)
            {
                extra.Margin = new Thickness(0, 12, 0, 0);
                stack.Children.Add(extra);
            }
            return Standard(StartupId, FlowSettingsSectionKind.Startup, nameof(SettingsShellStrings.SS_Startup),
                FlowIcons.Power, stack, FlowSettingsSaveMode.Save);
        }

        /// <summary>
        /// 알림 구역. 효과음 값을 읽지 못하면 현재 재생 설정으로 대신한다.
        /// </summary>
        private FlowSettingsSection BuildNotifications(IFlowSettingsShellHost host)
        {
            var stack = new StackPanel();

            var toast = new FlowCheckBox { Margin = new Thickness(0, 0, 0, 10) };
            Bind(toast, ContentProperty, nameof(SettingsShellStrings.SS_ToastSound));
            Bind(toast, ToolTipProperty, nameof(SettingsShellStrings.SS_ToastSoundTip));
            bool play;
            // If the host's value cannot be read, the current toast playback setting is used
            // instead.
            try
            {
                play = host.ToastSound;
            }
            catch (Exception ex)
            {
                DiagLog.Warn(nameof(FlowSettingsShell), $"효과음 읽기 실패: {ex.Message}");
                play = FlowToastHost.PlaySounds;
            }
            // Setting IsChecked raises Checked or Unchecked. The flag keeps changes made in code,
            // such as a revert or filled defaults through the third delegate, from becoming user
            // edits.
            var syncing = true;
            toast.IsChecked = play;
            syncing = false;
            // Saving writes the value back to the host; the default is true.
            var toastPart = new FlowSettingsValue<bool>(
                play,
                v => host.ToastSound = v,
                v =>
                {
                    syncing = true;
                    try { toast.IsChecked = v; }
                    finally { syncing = false; }
                },
                true, true, null);
            // 사용자가 클릭한 값만 보류 값으로 올린다.
            void OnToastEdited(bool v)
            {
                if (syncing)
                {
                    return;
                }
                toastPart.Pending = v;
                QueueRefresh();
            }
            toast.Checked += (_, _) => OnToastEdited(true);
            toast.Unchecked += (_, _) => OnToastEdited(false);
            ToastSoundCheck = toast;
            AddStandard(toastPart);
            stack.Children.Add(toast);

            var feedback = new FlowSoundFeedbackToggle { Deferred = true };
            // The starting value is read from the toggle; saving goes to the sound feedback
            // settings, and the toggle's Changed event feeds the pending value.
            var feedbackPart = new FlowSettingsValue<bool>(feedback.IsOn,
                SoundFeedbackSettings.SetEnabled, v => feedback.IsOn = v, true, true, null);
            feedback.Changed += (_, v) => { feedbackPart.Pending = v; QueueRefresh(); };
            AddStandard(feedbackPart);
            stack.Children.Add(feedback);

            var extra = Adopt(host.CreateNotificationsExtra() ?? NotificationsExtra);
            if (extra != null)
            {
                extra.Margin = new Thickness(0, 16, 0, 0);
                stack.Children.Add(extra);
            }
            return Standard(NotificationsId, FlowSettingsSectionKind.Notifications,
                nameof(SettingsShellStrings.SS_Notifications), FlowIcons.Bell, stack, FlowSettingsSaveMode.Save);
        }

        private static FlowSettingsSection BuildUpdate(IFlowSettingsShellHost host, Func<Task> check)
        {
            // This simple section has no session part; its button acts at once.
            var stack = new StackPanel();

            var version = new TextBlock
            {
                Text = SettingsShellStrings.F(SettingsShellStrings.SS_CurrentVersionFormat,
                    host.AboutVersion ?? AppVersion.Display),
            };
            version.SetResourceReference(FrameworkElement.StyleProperty, "FieldLabel");
            stack.Children.Add(version);
            var hint = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 12),
            };
            hint.SetResourceReference(FrameworkElement.StyleProperty, "HintText");
            Bind(hint, TextBlock.TextProperty, nameof(SettingsShellStrings.SS_UpdateHint));
            stack.Children.Add(hint);

            var btn = new FlowButton
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                Variant = FlowButtonVariant.PrimarySoft,
                Icon = FlowCommandIcons.CheckUpdate,
            };
            Bind(btn, ContentProperty, nameof(Strings.UpdPanel_Check));
            btn.Click += async (_, _) =>
            {
                // Disabled while the check runs, so a second click cannot start a second check.
                // Errors become a warning toast, and finally turns the button back on either way.
                btn.IsEnabled = false;
                try { await check(); }
                catch (Exception ex) { FlowToastHost.Show(FriendlyExceptionMessage.Describe(ex, false), FlowToastType.Warning, 6); }
                finally { btn.IsEnabled = true; }
            };
            stack.Children.Add(btn);

            return Standard(UpdateId, FlowSettingsSectionKind.Update, nameof(SettingsShellStrings.SS_Update),
                FlowIcons.Download, stack, FlowSettingsSaveMode.None);
        }

        /// <summary>
        /// 통합 갱신 구역. 자동 확인 체크는 단일 편집 묶음으로 저장하고, 나머지 행위는 제품의 콜백을 그대로 쓴다.
        /// </summary>
        private FlowSettingsSection BuildUpdatePanel(FlowUpdatePanelOptions options)
        {
            var panel = new FlowUpdatePanel();
            // Saving hands the value to the product's callback; the default is false.
            var autoPart = new FlowSettingsValue<bool>(
                options.AutoCheck,
                v => options.AutoCheckChanged?.Invoke(v),
                panel.SetAutoCheck,
                false, false, null);
            // A copy of the options in which only AutoCheckChanged is replaced, so clicks become a
            // pending value. The other actions go to the product unchanged and take effect at
            // once.
            var wired = new FlowUpdatePanelOptions
            {
                CurrentVersion = options.CurrentVersion,
                ShowForce = options.ShowForce,
                ForceText = options.ForceText,
                ShowAutoCheck = options.ShowAutoCheck,
                AutoCheck = options.AutoCheck,
                // 사용자의 클릭은 보류 값으로만 올리고 저장 때 제품 콜백에 넘긴다.
                AutoCheckChanged = v =>
                {
                    autoPart.Pending = v;
                    QueueRefresh();
                },
                OnCheck = options.OnCheck,
                OnForce = options.OnForce,
                ShowRollback = options.ShowRollback,
                OnRollback = options.OnRollback,
                ShowResetIgnored = options.ShowResetIgnored,
                OnResetIgnored = options.OnResetIgnored,
            };
            panel.Configure(wired);
            // The auto-check value joins the session only when the box is shown and the product
            // can receive the value; otherwise clicks update a part that nothing saves.
            if (options.ShowAutoCheck && options.AutoCheckChanged != null)
            {
                AddStandard(autoPart);
            }
            UpdatePanel = panel;

            object body = panel;
            // Outside the FlowStation process, a hint is placed above the panel in its own stack.
            if (!IsStationProcess)
            {
                var stack = new StackPanel();
                var note = new System.Windows.Controls.TextBlock
                {
                    TextWrapping = System.Windows.TextWrapping.Wrap,
                    Margin = new System.Windows.Thickness(0, 0, 0, 12),
                };
                note.SetResourceReference(FrameworkElement.StyleProperty, "HintText");
                Bind(note, TextBlock.TextProperty, nameof(SettingsShellStrings.SS_UpdateManagedHint));
                stack.Children.Add(note);
                stack.Children.Add(panel);
                body = stack;
            }

            return Standard(UpdateId, FlowSettingsSectionKind.Update, nameof(SettingsShellStrings.SS_Update),
                FlowIcons.Download, body, FlowSettingsSaveMode.Save);
        }

        /// <summary>단축 키 편집기와 목록. 아무것도 없으면 구역 자체가 없다.</summary>
        private static FlowSettingsSection BuildShortcuts(IFlowSettingsShellHost host)
        {
            // Null groups and groups without items are dropped before the count is checked.
            var sections = host.GetShortcuts()?
                .Where(s => s != null && s.Items.Count > 0)
                .ToList();
            var editor = host.CreateShortcutEditor();
            // With no listed shortcuts and no editor, null is returned and BuildSections adds no
            // section.
            if ((sections == null || sections.Count == 0) && editor == null)
            {
                return null;
            }

            var stack = new StackPanel();
            if (editor != null)
            {
                stack.Children.Add(SubHeader(nameof(SettingsShellStrings.SS_ShortcutsEditHeader)));
                editor.Margin = new Thickness(0, 0, 0, 16);
                stack.Children.Add(editor);
            }
            if (sections != null && sections.Count > 0)
            {
                if (editor != null)
                {
                    stack.Children.Add(SubHeader(nameof(SettingsShellStrings.SS_ShortcutsListHeader)));
                }
                stack.Children.Add(FlowShortcutsDialog.BuildList(sections));
            }
            // The section is marked Save only when an editor is present; a list alone is
            // read-only.
            return Standard(ShortcutsId, FlowSettingsSectionKind.Shortcuts, nameof(SettingsShellStrings.SS_Shortcuts),
                FlowIcons.Keyboard, stack, editor != null ? FlowSettingsSaveMode.Save : FlowSettingsSaveMode.None);
        }

        private FlowSettingsSection BuildReset(IFlowSettingsShellHost host)
        {
            // The reset section gets the host's reset action, options and restart callback.
            var reset = new FlowResetSection
            {
                SettingsReset = host.SettingsReset,
                ShowLayoutReset = host.ShowLayoutReset,
                KeptExtra = host.ResetKeptExtra,
                Restart = host.Restart,
            };
            // 초기화가 끝나면 보류 값을 버리고 제품에 알린 뒤 구역을 다시 만든다.
            reset.SettingsResetCompleted += (_, o) =>
            {
                // Each step has its own try, so a failed revert does not stop the host from
                // hearing about the reset.
                try
                {
                    _session.Revert();
                }
                catch (Exception ex)
                {
                    DiagLog.Warn(nameof(FlowSettingsShell), $"초기화 뒤 되돌리기 실패: {ex.Message}");
                }
                try
                {
                    host.OnSettingsReset(o);
                }
                catch (Exception ex)
                {
                    DiagLog.Warn(nameof(FlowSettingsShell), $"초기화 뒤 처리 실패: {ex.Message}");
                }
                // The rebuild is posted rather than run here, so the reset section is not replaced
                // while it is still raising its own event.
                Dispatcher.BeginInvoke(new Action(() => Initialize(host)));
            };
            ResetSection = reset;
            object body = reset;
            // Extra content is stacked under the reset controls; without it the reset section is
            // the whole page.
            if (Adopt(host.CreateResetExtra() ?? ResetExtra) is { } extra)
            {
                var stack = new StackPanel { Children = { reset } };
                extra.Margin = new Thickness(0, 20, 0, 0);
                stack.Children.Add(extra);
                body = stack;
            }
            return Standard(ResetId, FlowSettingsSectionKind.Reset, nameof(SettingsShellStrings.SS_Reset),
                FlowIcons.Restart, body, FlowSettingsSaveMode.None);
        }

        private FlowSettingsSection BuildAbout(IFlowSettingsShellHost host)
        {
            var stack = new StackPanel();

            var name = new TextBlock { Text = host.AppName, FontWeight = FontWeights.SemiBold };
            name.SetResourceReference(TextBlock.FontSizeProperty, "FontSizeLG");
            name.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
            stack.Children.Add(name);

            // A blank version hides the whole row, copy button included.
            var version = host.AboutVersion ?? AppVersion.Display;
            if (!string.IsNullOrWhiteSpace(version))
            {
                // 버전 줄은 복사할 수 있도록 읽기 전용 TextBox와 복사 단추로 만든다.
                var version_row = new DockPanel { Margin = new Thickness(0, 4, 0, 0), LastChildFill = false };
                var version_text = new TextBox
                {
                    Text = version,
                    IsReadOnly = true,
                    BorderThickness = new Thickness(0),
                    Background = Brushes.Transparent,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                version_text.SetResourceReference(Control.ForegroundProperty, "TextSecondaryBrush");
                version_row.Children.Add(version_text);
                var copy = new FlowButton
                {
                    Icon = FlowIcons.Copy,
                    Margin = new Thickness(6, 0, 0, 0),
                    MinWidth = 0,
                };
                Bind(copy, ToolTipProperty, nameof(SettingsShellStrings.SS_AboutCopyVersion));
                AutomationProperties.SetName(copy, SettingsShellStrings.SS_AboutCopyVersion);
                copy.Click += (_, _) =>
                {
                    // Copies the app name and version joined by a space, and confirms with a short
                    // toast only when the copy succeeds.
                    if (FlowClipboard.TrySetText($"{host.AppName} {version}", 9))
                    {
                        FlowToastHost.Show(SettingsShellStrings.SS_Copied, FlowToastType.Success, 2);
                    }
                };
                version_row.Children.Add(copy);
                stack.Children.Add(version_row);
            }

            if (!string.IsNullOrWhiteSpace(host.AboutDescription))
            {
                var desc = new TextBlock
                {
                    Text = host.AboutDescription,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 12, 0, 0),
                };
                desc.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
                stack.Children.Add(desc);
            }

            // Read into a list once, so each entry becomes one grid row with a label column and a
            // wrapping value column.
            var details = host.AboutDetails?.ToList();
            if (details is { Count: > 0 })
            {
                var grid = new Grid { Margin = new Thickness(0, 12, 0, 0) };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                for (var i = 0; i < details.Count; i++)
                {
                    grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    var label = new TextBlock { Text = details[i].Label, Margin = new Thickness(0, 2, 16, 2) };
                    label.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
                    var value = new TextBlock { Text = details[i].Value, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2) };
                    value.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
                    Grid.SetRow(label, i);
                    Grid.SetRow(value, i);
                    Grid.SetColumn(value, 1);
                    grid.Children.Add(label);
                    grid.Children.Add(value);
                }
                stack.Children.Add(grid);
            }

            // A null link collection gives no links; a URL that is not absolute leaves NavigateUri
            // null.
            foreach (var link in host.AboutLinks ?? Array.Empty<FlowAboutLink>())
            {
                var tb = new TextBlock { Margin = new Thickness(0, 8, 0, 0) };
                var hyper = new Hyperlink(new Run(link.Label))
                {
                    NavigateUri = Uri.TryCreate(link.Url, UriKind.Absolute, out var uri) ? uri : null,
                };
                hyper.RequestNavigate += (_, e) =>
                {
                    // http·https 링크만 연다.
                    if (e.Uri is { } u && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps))
                    {
                        ShellLauncher.TryOpenUrl(u.AbsoluteUri, out var _, false);
                    }
                    e.Handled = true;
                };
                tb.Inlines.Add(hyper);
                stack.Children.Add(tb);
            }

            if (Adopt(host.CreateAboutExtra() ?? AboutExtra) is { } extra)
            {
                extra.Margin = new Thickness(0, 16, 0, 0);
                stack.Children.Add(extra);
            }

            return Standard(AboutId, FlowSettingsSectionKind.About, nameof(SettingsShellStrings.SS_About),
                FlowIcons.Info, stack, FlowSettingsSaveMode.None);
        }

        /// <summary>
        /// The header is bound to the localized strings by key, so a language change renames the
        /// section without a rebuild.
        /// </summary>
        private static FlowSettingsSection Standard(string id, FlowSettingsSectionKind kind, string headerKey,
            Geometry icon, object content, FlowSettingsSaveMode mode)
        {
            var section = new FlowSettingsSection
            {
                Id = id,
                Kind = kind,
                Icon = icon,
                SaveMode = mode,
                Content = content,
            };
            section.SetBinding(HeaderedContentControl.HeaderProperty,
                new System.Windows.Data.Binding("[" + headerKey + "]") { Source = DorraTra.Platform.I18n.LocalizedStrings.Instance });
            ApplyHeaderTemplate(section);
            section.WrapOnce();
            return section;
        }

        private static TextBlock SubHeader(string key)
        {
            var tb = new TextBlock();
            tb.SetResourceReference(FrameworkElement.StyleProperty, "SectionHeader");
            // The key is looked up as it is; callers pass either a name from the string class or a
            // literal key.
            Bind(tb, TextBlock.TextProperty, key);
            return tb;
        }

        private static void Bind(DependencyObject target, DependencyProperty dp, string key)
        {
            // Binds to the indexer "[key]" on the shared localized-strings instance, so the text
            // follows the current language.
            BindingOperations.SetBinding(target, dp, new System.Windows.Data.Binding("[" + key + "]")
            { Source = DorraTra.Platform.I18n.LocalizedStrings.Instance });
        }

        /// <summary>
        /// 「다시 연결」 안내 문구를 만든다. 제품이 시작 구역 아래 등에 넣어 쓴다.
        /// </summary>
        public static TextBlock CreateReconnectNote()
        {
            // The Tag gives the note a fixed marker value; its text follows the language like the
            // other bound strings.
            var note = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0),
                Tag = "flow-settings-reconnect-note",
            };
            note.SetResourceReference(FrameworkElement.StyleProperty, "HintText");
            Bind(note, TextBlock.TextProperty, nameof(SettingsShellStrings.SS_ReconnectNote));
            return note;
        }

        // ─── 사이드 목록 ────────────────────────────────────────

        /// <summary>
        /// 사이드 항목(표준 구역 + 제품 구역)에 아이콘 바인딩과 늘림 정렬을 붙인다.
        /// </summary>
        private static void ApplyHeaderTemplate(FlowSettingsSection s)
        {
            // The binding's source is the section itself, so the side list's icon follows any
            // later change to the section's Icon.
            BindingOperations.SetBinding(s, FlowNav.IconProperty,
                new System.Windows.Data.Binding("Icon") { Source = s });
            s.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            s.VerticalContentAlignment = VerticalAlignment.Stretch;
        }

        // ─── 본문 감싸기 ─────────────────────────────────────────

        /// <summary>
        /// 설정 본문을 감싼다. <paramref name="scroll"/>이면 여백을 둔 세로 스크롤로,
        /// 아니면 포커스를 받지 않는 ContentControl로 감싼다.
        /// </summary>
        internal static FrameworkElement WrapBody(object body, bool scroll)
        {
            // The scrolling form turns off horizontal scrolling so wide content wraps. The plain
            // form neither takes focus nor stops the Tab key.
            if (scroll)
            {
                return new ScrollViewer
                {
                    Content = body,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    Padding = new Thickness(20, 16, 20, 12),
                };
            }
            var cc = new ContentControl { Content = body };
            cc.Focusable = false;
            cc.IsTabStop = false;
            return cc;
        }

        private void OnTabChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection events from combo boxes or lists inside a page bubble through the tab
            // control and are ignored here.
            if (!ReferenceEquals(e.OriginalSource, _tabs))
            {
                return;
            }
            var id = SelectedSectionId;
            if (id == null)
            {
                return;
            }

            // 고른 구역을 기억해 다음에 다시 연다.
            if (!_restoring && !string.IsNullOrWhiteSpace(StateKey))
            {
                try
                {
                    // Writes one flag per section: true for the chosen one, false for the rest.
                    // For example, with StateKey "s" and "update" chosen, "s.update" becomes true
                    // and "s.general" false.
                    foreach (var s in Sections)
                    {
                        FlowAreaCardState.Set(StateKey + "." + s.Id, s.Id == id);
                    }
                }
                catch (Exception ex)
                {
                    DiagLog.Warn(nameof(FlowSettingsShell), $"선택 기억 실패: {ex.Message}");
                }
            }

            // Raised even during a restore, so listeners see the first selection too.
            SelectedSectionChanged?.Invoke(this, id);
        }

        /// <summary>마지막에 열린 구역을 되살린다.</summary>
        private string RestoreSelection()
        {
            // A blank key or a failed read gives null; otherwise the first section in tab order
            // whose flag is true is chosen.
            if (string.IsNullOrWhiteSpace(StateKey))
            {
                return null;
            }
            try
            {
                return Sections.FirstOrDefault(s => FlowAreaCardState.Get(StateKey + "." + s.Id) == true)?.Id;
            }
            catch (Exception ex)
            {
                DiagLog.Warn(nameof(FlowSettingsShell), $"선택 되살리기 실패: {ex.Message}");
                return null;
            }
        }
    }
}
