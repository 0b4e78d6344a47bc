using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using DorraTra.UI.Services;

namespace DorraTra.UI.Controls
{
    /// <summary>접을 수 있는 영역 카드 — Area(색 tier)로 머리글 색 분위를 정한다</summary>
    public class FlowAreaCard : FlowCollapsibleSection
    {
        /// <summary>영역 -> <see cref="FlowArea.Hue"/> 첨부 속성.</summary>
        public static readonly DependencyProperty AreaProperty =
            DependencyProperty.Register(nameof(Area), typeof(FlowAreaHue), typeof(FlowAreaCard),
                new PropertyMetadata(FlowAreaHue.Blue, (d, e) => FlowArea.SetHue(d, (FlowAreaHue)e.NewValue)));

        /// <summary>아이콘 Geometry 속성.</summary>
        public static readonly DependencyProperty IconProperty =
            DependencyProperty.Register(nameof(Icon), typeof(Geometry), typeof(FlowAreaCard), new PropertyMetadata(null));

        /// <summary>역할 뱃지 콘텐츠 속성.</summary>
        public static readonly DependencyProperty RoleProperty =
            DependencyProperty.Register(nameof(Role), typeof(object), typeof(FlowAreaCard), new PropertyMetadata(null));

        /// <summary>내부 꼬리표/버튼 콘텐츠 속성 (읽기전용 <see cref="HasFooter"/> 파생).</summary>
        public static readonly DependencyProperty FooterProperty =
            DependencyProperty.Register(nameof(Footer), typeof(object), typeof(FlowAreaCard),
                new PropertyMetadata(null,
                    (d, e) => d.SetValue(HasFooterPropertyKey, e.NewValue is not null)));

        /// <summary>Footer 존재 여부 읽기전용 속성 키.</summary>
        private static readonly DependencyPropertyKey HasFooterPropertyKey =
            DependencyProperty.RegisterReadOnly(nameof(HasFooter), typeof(bool), typeof(FlowAreaCard), new PropertyMetadata(false));

        /// <summary>Footer 존재 여부 읽기전용 속성.</summary>
        public static readonly DependencyProperty HasFooterProperty = HasFooterPropertyKey.DependencyProperty;

        /// <summary>부제 콘텐츠 속성.</summary>
        public static readonly DependencyProperty SubtitleProperty =
            DependencyProperty.Register(nameof(Subtitle), typeof(object), typeof(FlowAreaCard), new PropertyMetadata(null));

        /// <summary>별도 꼬리표 띠 배경 Brush 속성.</summary>
        public static readonly DependencyProperty FooterBackgroundProperty =
            DependencyProperty.Register(nameof(FooterBackground), typeof(Brush), typeof(FlowAreaCard), new PropertyMetadata(null));

        /// <summary>제목 블록 최소 폭 속성.</summary>
        public static readonly DependencyProperty TitleMinWidthProperty =
            DependencyProperty.Register(nameof(TitleMinWidth), typeof(double), typeof(FlowAreaCard),
                new FrameworkPropertyMetadata(96d,
                    FrameworkPropertyMetadataOptions.AffectsMeasure));
        /// <summary>머리글 빈 영역 드래그로 WPF창을 이동할지(WindowChrome 앱 전용) 속성.</summary>
        public static readonly DependencyProperty DragMovesWindowProperty =
            DependencyProperty.Register(nameof(DragMovesWindow), typeof(bool), typeof(FlowAreaCard), new PropertyMetadata(false));

        /// <summary>접힘 때만 쓰는 요약 콘텐츠 속성.</summary>
        public static readonly DependencyProperty SummaryProperty =
            DependencyProperty.Register(nameof(Summary), typeof(object), typeof(FlowAreaCard), new PropertyMetadata(null));

        /// <summary>접기/펼치기 표식 표시 여부 속성 — false면 항상 펼침 강제.</summary>
        public static readonly DependencyProperty IsCollapsibleProperty =
            DependencyProperty.Register(nameof(IsCollapsible), typeof(bool), typeof(FlowAreaCard),
                new PropertyMetadata(true, (d, _) => d.CoerceValue(IsExpandedProperty)));

        /// <summary>제목 옆 빈 영역 클릭 가능 여부 속성.</summary>
        public static readonly DependencyProperty IsHeaderContentInteractiveProperty =
            DependencyProperty.Register(nameof(IsHeaderContentInteractive), typeof(bool), typeof(FlowAreaCard), new PropertyMetadata(false));

        /// <summary>펼침 상태를 UI 상태 저장소에 기억/복원할 키(예: "editor.group.grid") 속성.</summary>
        public static readonly DependencyProperty StateKeyProperty =
            DependencyProperty.Register(nameof(StateKey), typeof(string), typeof(FlowAreaCard),
                new PropertyMetadata(null, OnStateKeyChanged));

        /// <summary>기본 스타일 키와 펼침 속성 메타데이터 override.</summary>
        static FlowAreaCard()
        {
            // The template is looked up by this type, so a derived card without its own style
            // still gets the card template.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowAreaCard), new FrameworkPropertyMetadata(typeof(FlowAreaCard)));
            // The default stays expanded and binds two-way; the coerce callback is what keeps
            // non-collapsible cards open whatever value is set or bound.
            Expander.IsExpandedProperty.OverrideMetadata(typeof(FlowAreaCard),
                new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnIsExpandedChanged, CoerceIsExpanded));
        }

        /// <summary>기본 생성자 — 초기 hue를 첨부 속성에 동기화한다.</summary>
        public FlowAreaCard()
        {
            // The Area changed callback only runs on a change from the default, so a card left at
            // Blue would otherwise never push its hue to the attached property.
            FlowArea.SetHue(this, Area);
        }

        /// <summary>색 tier.</summary>
        public FlowAreaHue Area { get => (FlowAreaHue)GetValue(AreaProperty); set => SetValue(AreaProperty, value); }

        /// <summary>아이콘 Geometry.</summary>
        public Geometry? Icon { get => (Geometry?)GetValue(IconProperty); set => SetValue(IconProperty, value); }

        /// <summary>역할 뱃지 콘텐츠.</summary>
        public object? Role { get => GetValue(RoleProperty); set => SetValue(RoleProperty, value); }

        /// <summary>내부 꼬리표/버튼 콘텐츠.</summary>
        public object? Footer { get => GetValue(FooterProperty); set => SetValue(FooterProperty, value); }

        /// <summary>Footer 존재 여부(읽기전용, ControlTemplate 트리거 전용).</summary>
        public bool HasFooter => (bool)GetValue(HasFooterProperty);

        /// <summary>부제 콘텐츠.</summary>
        public object? Subtitle { get => GetValue(SubtitleProperty); set => SetValue(SubtitleProperty, value); }

        /// <summary>별도 배경 Brush를 지정한 경우에만 쓰는 꼬리표 띠 배경.</summary>
        public Brush? FooterBackground { get => (Brush?)GetValue(FooterBackgroundProperty); set => SetValue(FooterBackgroundProperty, value); }

        /// <summary>제목 블록이 이 폭보다 좁아지지 않도록 확보하는 최소 폭.</summary>
        public double TitleMinWidth { get => (double)GetValue(TitleMinWidthProperty); set => SetValue(TitleMinWidthProperty, value); }

        /// <summary>머리글 빈 영역 드래그로 창 이동 허용 여부(WindowChrome 앱, 기본 false).</summary>
        public bool DragMovesWindow { get => (bool)GetValue(DragMovesWindowProperty); set => SetValue(DragMovesWindowProperty, value); }

        /// <summary>접힘 때만 표시하는 요약 콘텐츠.</summary>
        public object? Summary { get => GetValue(SummaryProperty); set => SetValue(SummaryProperty, value); }

        /// <summary>펼침/접힘 경험 여부 — false면 항상 펼침으로 강제, 기본 true.</summary>
        public bool IsCollapsible { get => (bool)GetValue(IsCollapsibleProperty); set => SetValue(IsCollapsibleProperty, value); }

        /// <summary>제목·부제 옆에 남은 빈 영역지도 클릭할 수 있게 하는지(기본 false).</summary>
        public bool IsHeaderContentInteractive { get => (bool)GetValue(IsHeaderContentInteractiveProperty); set => SetValue(IsHeaderContentInteractiveProperty, value); }

        /// <summary>펼침 상태를 기억할 UI 상태 키(선택, 예: "editor.group.grid").</summary>
        public string? StateKey { get => (string?)GetValue(StateKeyProperty); set => SetValue(StateKeyProperty, value); }

        /// <summary>펼침 상태 일시 복원 중임을 표시해 재귀 기록을 막는다.</summary>
        private bool _restoring;

        /// <summary>OnInitialized에서 뒤늦게 저장/복원하기 위해 캐시한 기본(코드) 펼침 상태.</summary>
        private bool? _defaultExpanded;

        private FrameworkElement? _clipHost;

        private FrameworkElement? _headerBg;

        /// <summary>레이아웃 초기화 시 펼침 상태를 저장소 기록 없이 되돌린다.</summary>
        internal void ApplyResetExpanded(bool expanded)
        {
            // Non-collapsible cards are coerced open anyway, and an unchanged value needs no
            // write; either way nothing is stored.
            if (!IsCollapsible || IsExpanded == expanded) return;
            // While _restoring is set, OnIsExpandedChanged skips the store write, so a reset
            // leaves the saved file untouched.
            _restoring = true;
            // SetCurrentValue keeps any binding or local value source in place, unlike SetValue
            // which would replace a two-way binding.
            try { SetCurrentValue(IsExpandedProperty, expanded); }
            finally { _restoring = false; }
        }

        /// <summary>접힘 경험 강제 시 펼침을 true로 고정.</summary>
        private static object CoerceIsExpanded(DependencyObject d, object value)
        {
            // Collapsible cards pass the value through; non-collapsible ones always read true,
            // even when false is bound.
            if (d is not FlowAreaCard c || c.IsCollapsible) return value;
            return true;
        }

        private static void OnStateKeyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var c = (FlowAreaCard)d;

            // A null or empty key means the card does not remember its state, so nothing is
            // tracked or restored.
            if (e.NewValue is not string k || k.Length == 0) return;

            // Captured before the saved value is applied, so a layout reset returns to the markup
            // or code value and not to the stored one.
            c._defaultExpanded = c.IsExpanded;

            // Before initialization the card is tracked later in OnInitialized, once the final
            // default from markup is known.
            if (c.IsInitialized) FlowLayoutReset.TrackCard(c, c.IsExpanded);
            // A key with no stored value leaves the current expansion as it is.
            if (FlowAreaCardState.Get(k) is { } saved)
            {
                c._restoring = true;
                try { c.SetCurrentValue(IsExpandedProperty, saved); }
                finally { c._restoring = false; }
            }
        }

        private static void OnIsExpandedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var c = (FlowAreaCard)d;

            // While XAML is still setting properties, changes are treated as the default and never
            // saved.
            if (!c.IsInitialized)
            {
                // A value restored from the store must not become the default, or a reset would
                // return to the saved state.
                if (!c._restoring) c._defaultExpanded = (bool)e.NewValue;
                return;
            }
            // Restores, cards without a key and non-collapsible cards do not write; only user or
            // code changes after initialization are stored.
            if (c._restoring || c.StateKey is not { Length: > 0 } k || !c.IsCollapsible) return;
            FlowAreaCardState.Set(k, (bool)e.NewValue);
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            // The default is tracked here because StateKey may have been set before IsExpanded in
            // markup, leaving the tracked value stale until now.
            if (StateKey is { Length: > 0 } && _defaultExpanded is bool d) FlowLayoutReset.TrackCard(this, d);
            // Restored again because IsExpanded set after StateKey in markup would have
            // overwritten the value applied in OnStateKeyChanged.
            if (StateKey is { Length: > 0 } k && FlowAreaCardState.Get(k) is { } saved && saved != IsExpanded)
            {
                _restoring = true;
                try { SetCurrentValue(IsExpandedProperty, saved); }
                finally { _restoring = false; }
            }
        }

        /// <summary>템플릿 파트(ClipHost, HeaderBg)의 이벤트 연결을 새 템플릿으로 옮긴다.</summary>
        public override void OnApplyTemplate()
        {
            // Detach from the old template parts first, so a re-templated card does not keep
            // handlers on elements it no longer shows.
            if (_clipHost is not null) _clipHost.SizeChanged -= OnClipHostSizeChanged;
            if (_headerBg is not null) _headerBg.MouseLeftButtonDown -= OnHeaderMouseLeftButtonDown;
            base.OnApplyTemplate();
            _clipHost = GetTemplateChild("ClipHost") as FrameworkElement;
            if (_clipHost is not null) _clipHost.SizeChanged += OnClipHostSizeChanged;
            _headerBg = GetTemplateChild("HeaderBg") as FrameworkElement;
            if (_headerBg is not null) _headerBg.MouseLeftButtonDown += OnHeaderMouseLeftButtonDown;
        }

        private void OnHeaderMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Handled events mean a child already reacted to the press; only an unhandled left
            // press in an empty header area moves the window.
            if (!DragMovesWindow || e.Handled || e.ChangedButton != MouseButton.Left) return;
            // Presses that land in a button, text box or combo box keep their own behavior instead
            // of starting a drag.
            if (e.OriginalSource is DependencyObject src && IsInteractive(src)) return;
            var window = Window.GetWindow(this);
            // A card not hosted in a window has nothing to move.
            if (window is null) return;
            FlowWindowHelpers.SafeDragMove(window);
            // Marked handled so the header does not also act on the press.
            e.Handled = true;
        }

        internal static bool IsInteractive(DependencyObject src)
        {
            // The header's own toggle button is excluded, so pressing the header itself can still
            // drag.
            if (FlowVisualTree.FindAncestor<ButtonBase>(src, true) is { Name: not HeaderSitePartName }) return true;
            if (FlowVisualTree.FindAncestor<TextBoxBase>(src, true) is not null) return true;
            return FlowVisualTree.FindAncestor<ComboBox>(src, true) is not null;
        }

        /// <summary>모서리 반경과 테두리 두께 차이만큼 둥근 clip을 body에 적용한다.</summary>
        private void OnClipHostSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (_clipHost is null) return;

            // Example: a radius of 8 with a left border of 1 clips the body with a radius of 7, so
            // content stays inside the curved border; a thicker border than radius yields 0, a
            // square clip.
            var inset = Math.Max(0, CornerRadius.TopLeft - BorderThickness.Left);

            // Rebuilt on every size change because the clip rectangle must match the new body
            // size.
            _clipHost.Clip = new RectangleGeometry(new Rect(e.NewSize), inset, inset);
        }
    }
}
