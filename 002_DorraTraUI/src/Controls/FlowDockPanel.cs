using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using DorraTra.UI.Resources;
using DorraTra.UI.Services;
using DorraTra.UI.Views;

namespace DorraTra.UI.Controls
{
    /// <summary>
    /// <see cref="FlowDockLayout"/> 왼쪽·오른쪽에 붙는 곁창 — 영역 카드(<see cref="FlowAreaCard"/>)의 머리글에
    /// 접기 단추와 명령 행을 단다. 펼치고 접으며(접히면 손잡이), 분리창(<see cref="FlowDockFloatingWindow"/>)으로
    /// 띄웠다 되붙인다. 폭은 <see cref="MinPanelWidth"/>~<see cref="MaxPanelWidth"/> 안의 <see cref="PanelWidth"/>.
    ///
    /// <para><see cref="FlowAreaCard.StateKey"/>가 있으면 사용자가 바꾼 열림·분리·폭을 <see cref="FlowDockState"/>에
    /// 기억해 다음 실행에 되살린다. 내용이 <see cref="IFlowDockContent"/>면 붙일 때 그 명령을 머리줄에 싣는다.</para>
    /// </summary>
    [TemplatePart(Name = ActionsHostPartName, Type = typeof(Decorator))]
    [TemplatePart(Name = HideButtonPartName, Type = typeof(ButtonBase))]
    public class FlowDockPanel : FlowAreaCard
    {
        public const string ActionsHostPartName = "ActionsHost";
        public const string HideButtonPartName = "HideButton";

        public static readonly DependencyProperty IsOpenProperty =
            DependencyProperty.Register(nameof(IsOpen), typeof(bool), typeof(FlowDockPanel),
                new PropertyMetadata(true, OnLayoutChanged));

        public static readonly DependencyProperty IsFloatingProperty =
            DependencyProperty.Register(nameof(IsFloating), typeof(bool), typeof(FlowDockPanel),
                new PropertyMetadata(false, OnIsFloatingChanged));

        public static readonly DependencyProperty PanelWidthProperty =
            DependencyProperty.Register(nameof(PanelWidth), typeof(double), typeof(FlowDockPanel),
                new PropertyMetadata(280.0, OnLayoutChanged));

        public static readonly DependencyProperty MinPanelWidthProperty =
            DependencyProperty.Register(nameof(MinPanelWidth), typeof(double), typeof(FlowDockPanel),
                new PropertyMetadata(200.0, OnLayoutChanged));

        public static readonly DependencyProperty MaxPanelWidthProperty =
            DependencyProperty.Register(nameof(MaxPanelWidth), typeof(double), typeof(FlowDockPanel),
                new PropertyMetadata(560.0, OnLayoutChanged));

        /// <summary>접혔을 때 세로 손잡이를 남길지(기본 true). false면 접힌 곁창은 자리를 차지하지 않는다.</summary>
        public static readonly DependencyProperty ShowRailProperty =
            DependencyProperty.Register(nameof(ShowRail), typeof(bool), typeof(FlowDockPanel),
                new PropertyMetadata(true, OnLayoutChanged));

        /// <summary>붙은 쪽 — <see cref="FlowDockLayout"/>이 정한다. 템플릿이 접기 화살표 방향에 쓴다.</summary>
        public static readonly DependencyProperty SideProperty =
            DependencyProperty.Register(nameof(Side), typeof(FlowDockSide), typeof(FlowDockPanel),
                new PropertyMetadata(FlowDockSide.Left));

        private FlowDockHeaderActions? _actions;   // 머리줄 명령 행 — 곁창과 분리창 사이를 오가는 원소 하나
        private FlowButton? _popOut;               // 분리 명령 — 폭과 무관하게 ⋯ 메뉴에 싣는다
        private Decorator? _actionsHost;
        private ButtonBase? _hideButton;
        private bool _actionsTaken;
        private object? _parkedContent;            // 분리창에 가 있는 내용
        private bool _parked;
        private bool _movingContent;

        static FlowDockPanel()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowDockPanel), new FrameworkPropertyMetadata(typeof(FlowDockPanel)));
        }

        public bool IsOpen { get => (bool)GetValue(IsOpenProperty); set => SetValue(IsOpenProperty, value); }

        public bool IsFloating { get => (bool)GetValue(IsFloatingProperty); set => SetValue(IsFloatingProperty, value); }

        public double PanelWidth { get => (double)GetValue(PanelWidthProperty); set => SetValue(PanelWidthProperty, value); }

        public double MinPanelWidth { get => (double)GetValue(MinPanelWidthProperty); set => SetValue(MinPanelWidthProperty, value); }

        public double MaxPanelWidth { get => (double)GetValue(MaxPanelWidthProperty); set => SetValue(MaxPanelWidthProperty, value); }

        public bool ShowRail { get => (bool)GetValue(ShowRailProperty); set => SetValue(ShowRailProperty, value); }

        public FlowDockSide Side { get => (FlowDockSide)GetValue(SideProperty); set => SetValue(SideProperty, value); }

        /// <summary>배치에 드는 값(열림·분리·폭·손잡이)이 바뀌었다 — 어떤 경로로 바뀌었든.</summary>
        public event Action? LayoutPropertyChanged;

        /// <summary>사용자가 열림·분리를 바꾸기 직전.</summary>
        public event Action? UserChanging;

        /// <summary>사용자가 열림·분리·폭을 바꾼 뒤 — 상태는 이미 저장됐다.</summary>
        public event EventHandler? StateChanged;

        /// <summary>이 곁창의 분리창이 처음 만들어졌다.</summary>
        public event EventHandler<FlowDockFloatingWindow>? FloatingWindowCreated;

        /// <summary>내용이 분리창에 가 있는가.</summary>
        internal bool IsContentParked => _parked;

        /// <summary>사용자 요청으로 펼치거나 접는다.</summary>
        public void RequestOpen(bool open)
        {
            if (IsOpen == open) return;
            UserChanging?.Invoke();
            SetCurrentValue(IsOpenProperty, open);
            RaiseStateChanged();
        }

        /// <summary>사용자 요청으로 분리창에 띄우거나 되붙인다.</summary>
        public void RequestFloating(bool floating)
        {
            if (IsFloating == floating) return;
            UserChanging?.Invoke();
            SetCurrentValue(IsFloatingProperty, floating);
            RaiseStateChanged();
        }

        /// <summary>지금 상태를 저장하고 <see cref="StateChanged"/>를 알린다.</summary>
        internal void RaiseStateChanged()
        {
            if (StateKey is { Length: > 0 } k) FlowDockState.Set(k, CaptureState());
            StateChanged?.Invoke(this, EventArgs.Empty);
        }

        internal void RaiseFloatingWindowCreated(FlowDockFloatingWindow window)
            => FloatingWindowCreated?.Invoke(this, window);

        /// <summary>레이아웃 초기화 — 저장소에 쓰지 않고 기본 상태로 되돌린다.</summary>
        internal void ApplyResetState(FlowDockStateEntry defaults) => ApplyState(defaults);

        /// <summary>내용을 떼어 분리창에 넘긴다. 이미 떼어 냈으면 같은 내용을 다시 준다.</summary>
        internal object? TakeContent()
        {
            if (_parked) return _parkedContent;
            _parkedContent = Content;
            _parked = true;
            MoveContent(null);
            return _parkedContent;
        }

        /// <summary>분리창에서 돌아온 내용을 다시 싣는다.</summary>
        internal void RestoreContent()
        {
            if (!_parked) return;
            var content = _parkedContent;
            _parkedContent = null;
            _parked = false;
            MoveContent(content);
        }

        /// <summary>머리줄 명령 행을 떼어 분리창에 넘긴다. 실을 명령이 없으면 null.</summary>
        internal object? TakeHeaderActions()
        {
            var actions = Actions;
            if (HeaderActions is null && !actions.HasFoldableContent) return null;
            if (_actionsHost is not null && ReferenceEquals(_actionsHost.Child, actions)) _actionsHost.Child = null;
            _actionsTaken = true;
            return actions;
        }

        /// <summary>분리창이 놓아 준 명령 행을 머리줄에 되돌린다.</summary>
        internal void RestoreHeaderActions()
        {
            _actionsTaken = false;
            if (_actionsHost is not null) _actionsHost.Child = Actions;
        }

        private FlowDockHeaderActions Actions => _actions ??= BuildActions();

        private FlowDockHeaderActions BuildActions()
        {
            // 앱이 준 HeaderActions는 맨 앞 칸에, 내용(IFlowDockContent)의 명령은 접히는 칸에 실린다.
            var appHost = new ContentControl { Focusable = false, VerticalAlignment = VerticalAlignment.Center };
            appHost.SetBinding(ContentProperty, new Binding(nameof(HeaderActions)) { Source = this });
            _popOut = new FlowButton { Icon = FlowIcons.WindowPopOut, ToolTip = Strings.FlowDock_PopOutTip };
            _popOut.SetResourceReference(StyleProperty, "FlowAreaIconButton");
            AutomationProperties.SetName(_popOut, Strings.FlowDock_PopOut);
            _popOut.Click += (_, _) => RequestFloating(true);
            return new FlowDockHeaderActions(appHost) { ExtraFolded = IsFloating ? null : _popOut };
        }

        private void MoveContent(object? content)
        {
            // The same content only changes hosts here, so it is not detached from the dock.
            _movingContent = true;
            try { SetCurrentValue(ContentProperty, content); }
            finally { _movingContent = false; }
        }

        protected override void OnContentChanged(object oldContent, object newContent)
        {
            base.OnContentChanged(oldContent, newContent);
            if (_movingContent) return;
            if (oldContent is IFlowDockContent old) old.DetachFromDock(this);
            Actions.SetContentActions(newContent is IFlowDockContent dock ? dock.AttachToDock(this) : null);
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            // The authored state is the reset default, recorded before a saved state is laid on it.
            FlowLayoutReset.TrackDock(this, CaptureState());
            if (StateKey is { Length: > 0 } k && FlowDockState.Get(k) is { } saved) ApplyState(saved);
        }

        public override void OnApplyTemplate()
        {
            if (_hideButton is not null) _hideButton.Click -= OnHideClick;
            if (_actionsHost is not null && ReferenceEquals(_actionsHost.Child, _actions)) _actionsHost.Child = null;
            base.OnApplyTemplate();
            _hideButton = GetTemplateChild(HideButtonPartName) as ButtonBase;
            if (_hideButton is not null) _hideButton.Click += OnHideClick;
            _actionsHost = GetTemplateChild(ActionsHostPartName) as Decorator;
            // While the row sits on the floating window it stays there; DockBack returns it.
            if (_actionsHost is not null && !_actionsTaken) _actionsHost.Child = Actions;
        }

        private void OnHideClick(object sender, RoutedEventArgs e) => RequestOpen(false);

        private FlowDockStateEntry CaptureState() => new(IsOpen, IsFloating, PanelWidth);

        private void ApplyState(FlowDockStateEntry state)
        {
            SetCurrentValue(IsOpenProperty, state.IsOpen);
            SetCurrentValue(IsFloatingProperty, state.IsFloating);
            SetCurrentValue(PanelWidthProperty, state.PanelWidth);
        }

        private static void OnIsFloatingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var p = (FlowDockPanel)d;
            // Popping out is offered only while docked; the floating window has its own dock-back button.
            if (p._actions is not null) p._actions.ExtraFolded = (bool)e.NewValue ? null : p._popOut;
            p.LayoutPropertyChanged?.Invoke();
        }

        private static void OnLayoutChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
            => ((FlowDockPanel)d).LayoutPropertyChanged?.Invoke();
    }
}
