using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using DorraTra.UI.Controls;
using DorraTra.UI.Resources;
using DorraTra.UI.Services;
using DorraTra.UI.Views.Showcase;

namespace DorraTra.UI.Views
{
    /// <summary>
    /// FLOW 디자인 시스템을 한자리에서 보는 가이드북.
    /// 왼쪽 목록으로 구성 요소를 고르고, 컨트롤을 직접 눌러 동작을 확인한다.
    ///
    /// 새 컨트롤을 만들었다면 views/Showcase/에 섹션을 하나 추가하고 <see cref="Resolve"/>에
    /// 한 줄 더하면 된다.
    /// </summary>
    public partial class FlowShowcase : UserControl
    {
        /// <summary>
        /// Views are built once per key and reused, so a section keeps its state when the user
        /// navigates away and back. Closing the window uses this cache to reach the modules
        /// section.
        /// </summary>
        private readonly Dictionary<string, UserControl> _cache = new();

        // ─── 테마 미리보기 ───────────────────────
        // 미리보기로 바꾼 테마는 닫을 때 원래대로 돌려놔, 쇼케이스를 만지작거렸다고 사용자의
        // 설정이 바뀌지 않게 한다.
        private bool _closeHooked;
        /// <summary>
        /// Set while SyncThemeBar writes SelectedIndex, so that write does not re-enter
        /// OnThemeBarChanged and apply a theme the user never picked.
        /// </summary>
        private bool _syncingTheme;
        /// <summary>
        /// Holds the theme as it was before the first preview. It is null until then, and ??= keeps
        /// later previews from overwriting it.
        /// </summary>
        private (AppTheme Theme, bool HighContrast)? _themeBefore;

        public FlowShowcase()
        {
            InitializeComponent();
            // Checked is handled at the sidebar level, so any FlowSidebarItem that becomes
            // checked, by a click or by ShowCategory, swaps the content.
            Nav.AddHandler(ToggleButton.CheckedEvent, new RoutedEventHandler(OnNavChecked));

            Loaded += (_, _) =>
            {
                // Loaded can fire again when the control is re-parented. The null check keeps a
                // section that is already showing from being replaced by the overview.
                if (ContentHost.Content == null)
                    ContentHost.Content = Resolve("overview");
                SyncThemeBar();

                // 창이 닫힐 때 테마를 원래대로 돌린다.
                if (Window.GetWindow(this) is { } w && !_closeHooked)
                {
                    // The flag keeps a second Loaded from adding a second Closed handler, which
                    // would restore the theme twice.
                    _closeHooked = true;
                    w.Closed += (_, _) => OnShowcaseClosed();
                }
            };

            ThemeBar.SelectionChanged += OnThemeBarChanged;
        }

        /// <summary>테마 막대를 현재 테마에 맞춘다. 호스트에 ThemeManager가 없으면 비활성.</summary>
        private void SyncThemeBar()
        {
            var tm = ThemeManager.Current;
            // Without a ThemeManager the bar is disabled, and OnThemeBarChanged also returns
            // early, so no theme is ever touched.
            ThemeBar.IsEnabled = tm != null;
            if (tm == null)
            {
                ThemeNote.Text = "No ThemeManager in this app — theme preview unavailable.";
                return;
            }

            _syncingTheme = true;
            // Index mapping: 0 is Dark, 1 is Light, 2 is High Contrast. High contrast takes
            // priority over the underlying theme. This order must match the strings in the XAML.
            ThemeBar.SelectedIndex = tm.IsHighContrastApplied ? 2
                : (tm.ActualTheme == AppTheme.Dark ? 0 : 1);
            _syncingTheme = false;
        }

        private void OnThemeBarChanged(object sender, RoutedEventArgs e)
        {
            if (_syncingTheme || ThemeManager.Current is not { } tm)
                return;

            // The capture runs before any change is applied, so the saved state is the user's real
            // setting and not an earlier preview.
            _themeBefore ??= (tm.CurrentPreference, tm.HighContrast);

            switch (ThemeBar.SelectedIndex)
            {
                case 0: // Dark
                    // High contrast is switched off first. While it stays applied, choosing Dark
                    // or Light would not show the chosen theme.
                    if (tm.HighContrast) tm.SetHighContrast(false);
                    tm.ApplyTheme(AppTheme.Dark);
                    break;
                case 1: // Light
                    if (tm.HighContrast) tm.SetHighContrast(false);
                    tm.ApplyTheme(AppTheme.Light);
                    break;
                case 2: // High Contrast — 기존 일반 테마 선호는 잃지 않는다
                    // Only the flag changes here. CurrentPreference stays as it was, so it can
                    // still be restored when the window closes.
                    tm.SetHighContrast(true);
                    break;
            }
        }

        /// <summary>쇼케이스가 바꾼 테마를 원래대로 돌린다. 창이 닫힐 때 호출된다.</summary>
        private void OnShowcaseClosed()
        {
            if (_themeBefore is { } before && ThemeManager.Current is { } tm)
            {
                // The flag is restored before the theme. ApplyTheme is always called, because a
                // Dark or Light preview may have changed the preference even when the flag did not
                // move.
                if (tm.HighContrast != before.HighContrast)
                    tm.SetHighContrast(before.HighContrast);
                tm.ApplyTheme(before.Theme);
                // Cleared so that a second close path cannot restore again over the user's later
                // changes.
                _themeBefore = null;
            }

            // 모듈 섹션이 만들어 둔 샌드박스를 돌려보낸다.
            if (_cache.TryGetValue("modules", out var modules) && modules is ShowcaseModules pipe)
                pipe.ReleaseSandbox();
        }

        // ─── 셸 연동 ─────────────────────────

        /// <summary>가이드북이 가진 섹션 키.</summary>
        public IReadOnlyList<string> CategoryKeys
        {
            get
            {
                var keys = new List<string>();
                // Keys come from the sidebar items' Tag values, in sidebar order. Items whose Tag
                // is not a string are skipped.
                foreach (var item in Nav.Items)
                    if (item is FlowSidebarItem sb && sb.Tag is string k)
                        keys.Add(k);
                return keys;
            }
        }

        /// <summary>지정한 섹션을 보여 준다.</summary>
        public UserControl ShowCategory(string key)
        {
            // Checking the item raises CheckedEvent, and OnNavChecked then resolves and sets the
            // same cached view again. This is harmless because Resolve returns the cached
            // instance.
            foreach (var item in Nav.Items)
                if (item is FlowSidebarItem sb && sb.Tag is string k && k == key)
                    sb.IsChecked = true;

            var view = Resolve(key);
            ContentHost.Content = view;
            return view;
        }

        /// <summary>
        /// This sets the index, so OnThemeBarChanged runs exactly as it would for a user click,
        /// including saving the theme for restore.
        /// </summary>
        public void PreviewTheme(int index) => ThemeBar.SelectedIndex = index;

        // ─── 내비게이션 ──────────────────────

        private void OnNavChecked(object sender, RoutedEventArgs e)
        {
            // OriginalSource is checked because Checked also bubbles up from other toggle buttons
            // inside the sidebar's content.
            if (e.OriginalSource is not FlowSidebarItem item || item.Tag is not string key) return;
            ContentHost.Content = Resolve(key);
        }

        // ─── 화면 캐시 ───────────────────────

        private UserControl Resolve(string key)
        {
            // The first resolve creates the view and every later one returns the same instance. An
            // unknown key is cached under its own key as a separate overview.
            if (_cache.TryGetValue(key, out var cached)) return cached;

            UserControl view = key switch
            {
                "overview"   => new ShowcaseOverview(),
                "flowstyle"  => new ShowcaseFlowStyle(),
                "button"     => new ShowcaseButton(),
                "input"      => new ShowcaseInput(),
                "choice"     => new ShowcaseChoice(),
                "display"    => new ShowcaseDisplay(),
                "feedback"   => new ShowcaseFeedback(),
                "collection" => new ShowcaseCollection(),
                "navigation" => BuildNavigation(),
                "ribbon"     => new ShowcaseRibbon(),
                "file"       => new ShowcaseFile(),
                "viewer"     => new ShowcaseViewer(),
                "patterns"   => new ShowcasePatterns(),
                "modules"    => new ShowcaseModules(),
                "misc"       => new ShowcaseMisc(),
                _            => new ShowcaseOverview()
            };

            _cache[key] = view;
            return view;
        }

        private ShowcaseNavigation BuildNavigation()
        {
            var demo = new ShowcaseNavigation();
            // The navigation demo opens this view's drawer, so the handler is wired when the view
            // is built. Caching keeps it from being subscribed more than once.
            demo.OpenDrawerRequested += (_, _) => DemoDrawer.IsCollapsed = false;
            return demo;
        }
    }

    /// <summary>
    /// 쇼케이스를 여는 단축키. 창에 부착해 두고 F12(또는 직접 바꾼 조합)로 연다.
    ///
    ///     FlowShowcaseHotkey.Install(this);   // 창 생성자에서, 한 번만
    ///
    /// PreviewKeyDown에 걸리므로 창 안의 어느 컨트롤에 포커스가 있든 동작한다.
    /// 수식키는 정확히 일치해야 한다.
    /// </summary>
    public static class FlowShowcaseHotkey
    {
        // Window마다 따로 부착돼 있는지 기록용으로 둔다. GC되면 자동으로 빠진다.
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Window, Binding>
            _installed = new();

        /// <summary>
        /// The binding is kept per window so Install can detect that a window already has a
        /// handler. The handler closure reads Key and Modifiers from here.
        /// </summary>
        private sealed class Binding
        {
            public Key Key;
            public ModifierKeys Modifiers;
            public KeyEventHandler Handler;
        }

        public static void Install(Window window,
                                   Key key = Key.F12,
                                   ModifierKeys modifiers = ModifierKeys.None)
        {
            if (window == null) return;

            // 이미 부착된 창에는 다시 달지 않는다 — 핸들러가 두 번 달리지 않게 한다.
            if (_installed.TryGetValue(window, out _)) return;

            var binding = new Binding { Key = key, Modifiers = modifiers };
            binding.Handler = (_, e) =>
            {
                // The modifiers must match exactly. With the F12 default, Ctrl+F12 does nothing.
                if (e.Key == binding.Key && Keyboard.Modifiers == binding.Modifiers)
                {
                    // Each key press opens a new showcase window. No existing one is reused.
                    FlowShowcaseWindow.Open(window);
                    e.Handled = true;
                }
            };
            window.PreviewKeyDown += binding.Handler;
            // The table holds windows weakly, so recording a window here does not keep a closed
            // window alive.
            _installed.Add(window, binding);
        }
    }

    /// <summary>쇼케이스를 별도 창으로 여는 도우미.</summary>
    public static class FlowShowcaseWindow
    {
        /// <summary>
        /// 쇼케이스를 별도 창으로 연다.
        ///
        /// 닫을 때 테마를 되돌리는 것(미리보기)은 <see cref="FlowShowcase"/>가 직접 한다.
        /// </summary>
        public static Window Open(Window? owner = null)
        {
            // MinWidth and MinHeight stop the sidebar and content columns from being squeezed
            // below a usable layout.
            var window = new FlowWindow
            {
                Title   = Strings.Showcase_WindowTitle,
                Width   = 1180,
                Height  = 820,
                MinWidth  = 960,
                MinHeight = 640,
                Owner   = owner,
                WindowStartupLocation = owner != null
                    ? WindowStartupLocation.CenterOwner
                    : WindowStartupLocation.CenterScreen,
                Content = new FlowShowcase()
            };

            // ShowDialog를 쓰지 않는다 — 소유 창은 쇼케이스를 여는 동안에도 쓸 수 있어야 한다.
            window.ResizeMode = ResizeMode.CanResize;
            // Show, not ShowDialog, so the call returns right away and the owner stays usable.
            window.Show();
            return window;
        }
    }
}
