using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using DorraTra.Core.Logging;
using DorraTra.UI.Behaviors;
using DorraTra.UI.Resources;
using DorraTra.UI.Views;

namespace DorraTra.UI.Controls
{
    /// <summary>
    /// 옛 big-suite식 곁창 배치와 **같은 배치**.
    ///
    /// [곁창][본창] 넓이를 **고정폭으로 분할**(Star)하지 않고, **본창 minWidth 보존 + 곁창 폭은 패널 폭
    /// (MinPanelWidth~MaxPanelWidth)** 을 쓴다. 곁창을 펼치거나 접을 때 창 폭을 패널 폭만큼 맞춰
    /// 레이아웃이 깨지지 않게 한다.
    ///
    /// 곁창이 2개(좌+우)라 옛 창처럼 경계에 두면 GridSplitter가 2개가 된다 → 본창 **좌·우 외곽**에
    /// 각각 둔다.
    /// </summary>
    [ContentProperty("Content")]
    public class FlowDockLayout : Decorator
    {
        public static readonly DependencyProperty ContentProperty =
            DependencyProperty.Register(nameof(Content), typeof(UIElement), typeof(FlowDockLayout),
                new PropertyMetadata(null, (d, e) =>
                    ((FlowDockLayout)d)._centerHost.Child = (UIElement)e.NewValue));

        public static readonly DependencyProperty LeftPanelProperty =
            DependencyProperty.Register(nameof(LeftPanel), typeof(FlowDockPanel), typeof(FlowDockLayout),
                new PropertyMetadata(null, (d, e) => ((FlowDockLayout)d)._left.SetPanel((FlowDockPanel)e.OldValue, (FlowDockPanel)e.NewValue)));

        public static readonly DependencyProperty RightPanelProperty =
            DependencyProperty.Register(nameof(RightPanel), typeof(FlowDockPanel), typeof(FlowDockLayout),
                new PropertyMetadata(null, (d, e) => ((FlowDockLayout)d)._right.SetPanel((FlowDockPanel)e.OldValue, (FlowDockPanel)e.NewValue)));

        public static readonly DependencyProperty CenterMinWidthProperty =
            DependencyProperty.Register(nameof(CenterMinWidth), typeof(double), typeof(FlowDockLayout),
                new PropertyMetadata(360.0, (d, e) => ((FlowDockLayout)d)._centerCol.MinWidth = (double)e.NewValue));

        public static readonly DependencyProperty ResizeOwnerOnToggleProperty =
            DependencyProperty.Register(nameof(ResizeOwnerOnToggle), typeof(bool), typeof(FlowDockLayout), new PropertyMetadata(false));

        /// <summary>본창 가장자리(곁창이 차지하지 않은 쪽과 위·아래)에 카드 간격을 둔다.</summary>
        public static readonly DependencyProperty CenterEdgeGapProperty =
            DependencyProperty.Register(nameof(CenterEdgeGap), typeof(bool), typeof(FlowDockLayout),
                new PropertyMetadata(false, (d, _) => ((FlowDockLayout)d).UpdateCenterMargin()));

        // CenterEdgeGap이면 본창 가장자리에 카드 간격을 두되, 곁창이 차지한 쪽은 비우지 않는다
        // (곁창 쪽 간격은 곁창 자신의 여백이 맡는다).
        private void UpdateCenterMargin()
        {
            if (!CenterEdgeGap)
            {
                _centerHost.Margin = new Thickness(0);
                return;
            }
            double g = Gap;
            // The side next to an occupying panel gets no gap, because that panel's splitter
            // column already supplies the spacing. Example: with only the left panel open and g =
            // 8, the margin is (0, 8, 8, 8).
            _centerHost.Margin = new Thickness(_left.Occupies ? 0 : g, g, _right.Occupies ? 0 : g, g);
        }

        /// <summary>카드 간격 — 곁창과 본창 사이, 창 가장자리에도 같은 값을 둔다.</summary>
        private double Gap => TryFindResource("AreaCardGap") is double g ? g : 8.0;

        /// <summary>본창+곁창 폭을 맞추는 폭 조절(<see cref="FlowDockAutoFold"/>)을 건다.</summary>
        public FlowDockAutoFold AutoFold(Func<double>? centerNeed = null)
            => FlowDockAutoFold.Attach(this, LeftPanel, RightPanel, centerNeed);

        /// <summary>
        /// 본창 폭을 **펼쳐진 곁창 몫만큼** 넓힌다. 있어야 곁창이 본창을 좁히지 않는다.
        /// 왼쪽 곁창 몫은 **창을 왼쪽으로** 이동해 준다. 넓힌 뒤 창을 작업 영역 안에 맞춘다.
        /// </summary>
        public bool WidenOwnerForPanels(double minHeight = 0)
        {
            Window? w = Window.GetWindow(this);
            // Maximized or minimized windows, and windows whose Width is NaN (auto-sized), are
            // left alone, because adding to Left or Width would mean nothing there.
            if (w == null || w.WindowState != WindowState.Normal || double.IsNaN(w.Width)) return false;
            // The amounts come from open, docked panels only. Floating or collapsed panels count
            // 0, and a rail alone never widens the window.
            double l = _left.DockedExtent(), r = _right.DockedExtent();
            // When no open docked panel exists, the window is left as it is and false is returned.
            if (l + r <= 0) return false;                    // 펼쳐진 곁창이 없으면 손대지 않는다
            try
            {
                // The window is moved left before it is widened, so the left panel's share grows
                // outward and the main area stays where it was on screen.
                w.Left -= l;                                 // 왼쪽 곁창 몫만큼 창을 왼쪽으로
                w.Width += l + r;                            // 펼친 곁창 폭만큼 넓힌다
                if (minHeight > 0 && w.Height < minHeight) w.Height = minHeight;
                (w as FlowWindow)?.FitToWorkArea();
                DiagLog.Info(nameof(FlowDockLayout), $"옛 곁창 배치 → 창 안 패널: 창 폭 +{l + r}");
                return true;
            }
            catch (Exception ex) { DiagLog.Warn(nameof(FlowDockLayout), "창 넓히기 실패(그대로 둠): " + ex.Message); return false; }
        }

        /// <summary>곁창 토글(열기·접기) 때 창 폭을 맞출지. 본창 폭이 잠긴 창(예전 런처·검색)에서는 끈다.</summary>
        public bool ResizeOwnerOnToggle
        {
            get => (bool)GetValue(ResizeOwnerOnToggleProperty);
            set => SetValue(ResizeOwnerOnToggleProperty, value);
        }

        public UIElement? Content
        {
            get => (UIElement?)GetValue(ContentProperty);
            set => SetValue(ContentProperty, value);
        }

        public FlowDockPanel? LeftPanel
        {
            get => (FlowDockPanel?)GetValue(LeftPanelProperty);
            set => SetValue(LeftPanelProperty, value);
        }

        public FlowDockPanel? RightPanel
        {
            get => (FlowDockPanel?)GetValue(RightPanelProperty);
            set => SetValue(RightPanelProperty, value);
        }

        public double CenterMinWidth
        {
            get => (double)GetValue(CenterMinWidthProperty);
            set => SetValue(CenterMinWidthProperty, value);
        }

        /// <summary>본창 가장자리(곁창이 차지하지 않은 쪽과 위·아래)에 표준 카드 간격을 둔다.</summary>
        public bool CenterEdgeGap
        {
            get => (bool)GetValue(CenterEdgeGapProperty);
            set => SetValue(CenterEdgeGapProperty, value);
        }

        /// <summary>곁창이 이 창 밖으로 분리됐으면 그 창(없으면 null).</summary>
        public FlowDockFloatingWindow? FloatingWindowOf(FlowDockPanel panel)
            => ReferenceEquals(panel, LeftPanel) ? _left.Floating
             : ReferenceEquals(panel, RightPanel) ? _right.Floating
             : null;

        /// <summary>분리된 곁창의 위치를 기준 창에 맞춘다 — 본창이 옮겨졌을 때.</summary>
        public void RefreshFloatingPanels()
        {
            _left.Apply();
            _right.Apply();
        }

        /// <summary>창 안에 붙은(분리되지 않은) 곁창이 키보드 포커스를 가졌는가.</summary>
        public bool IsPanelFocused
        {
            get
            {
                var l = LeftPanel;
                // Floating panels are skipped, because their focus belongs to the separate window.
                if (l != null && !l.IsFloating && l.IsKeyboardFocusWithin) return true;
                var r = RightPanel;
                return r != null && !r.IsFloating && r.IsKeyboardFocusWithin;
            }
        }

        // ------------------------------------------------------------ 구성

        private readonly System.Windows.Controls.Grid _grid = new() { };
        private readonly ColumnDefinition _leftCol = new();
        private readonly ColumnDefinition _leftSplitCol = new();
        private readonly ColumnDefinition _centerCol = new();
        private readonly ColumnDefinition _rightSplitCol = new();
        private readonly ColumnDefinition _rightCol = new();
        private readonly Border _centerHost = new();

        private readonly GridSplitter _leftSplitter;
        private readonly GridSplitter _rightSplitter;
        private readonly Side _left;
        private readonly Side _right;

        public FlowDockLayout()
        {
            _grid.ColumnDefinitions.Add(_leftCol);
            _grid.ColumnDefinitions.Add(_leftSplitCol);
            _grid.ColumnDefinitions.Add(_centerCol);
            _grid.ColumnDefinitions.Add(_rightSplitCol);
            _grid.ColumnDefinitions.Add(_rightCol);

            // 본창: **남는 폭을 전부 가진다**(Star). 최소폭 아래로는 줄지 않는다.
            _centerCol.Width = new GridLength(1, GridUnitType.Star);
            _centerCol.MinWidth = CenterMinWidth;

            // The side and splitter columns start at zero width until a panel is applied.
            _leftCol.Width = _rightCol.Width = new GridLength(0);
            _leftSplitCol.Width = _rightSplitCol.Width = new GridLength(0);

            Grid.SetColumn(_centerHost, 2);
            _grid.Children.Add(_centerHost);

            _leftSplitter = MakeSplitter(1);
            _rightSplitter = MakeSplitter(3);
            _grid.Children.Add(_leftSplitter);
            _grid.Children.Add(_rightSplitter);

            _left = new Side(this, FlowDockSide.Left, _leftCol, _leftSplitCol, _leftSplitter, 0);
            _right = new Side(this, FlowDockSide.Right, _rightCol, _rightSplitCol, _rightSplitter, 4);

            // 곁창이 본창을 가리지 않도록(이 컨테이너 폭 안에 가둠).
            FlowPaneSizing.SetClampColumns(_grid, true);

            Child = _grid;
            // 늦게 박힌 곁창(Loaded)도 적용한다
            Loaded += (_, _) => { _left.Apply(); _right.Apply(); };
        }

        /// <summary>본창과 곁창 사이의 폭 조절 손잡이. 놓으면 곁창 폭을 갱신.</summary>
        private GridSplitter MakeSplitter(int column)
        {
            var s = new GridSplitter
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                Background = Brushes.Transparent,
                Cursor = System.Windows.Input.Cursors.SizeWE,
                ResizeBehavior = GridResizeBehavior.PreviousAndNext,
            };
            // The splitter is not focusable, so it does not take keyboard focus from the panels.
            // This keeps IsPanelFocused meaningful.
            s.Focusable = false;
            s.Visibility = Visibility.Collapsed;
            Grid.SetColumn(s, column);
            // The width is saved only when the drag completes, so a drag stores the width once
            // instead of on every move. Both sides are captured because either splitter can change
            // either column.
            s.DragCompleted += (_, _) =>
            {
                _left.CaptureWidthFromColumn();
                _right.CaptureWidthFromColumn();
            };
            return s;
        }

        /// <summary>곁창 하나의 열·패널·토글·분리를 맡는다.</summary>
        private sealed class Side
        {
            private readonly FlowDockLayout _owner;
            private readonly FlowDockSide _side;
            private readonly ColumnDefinition _col;
            private readonly ColumnDefinition _splitCol;
            private readonly GridSplitter _splitter;
            private readonly int _column;

            private FlowDockPanel? _panel;
            private FrameworkElement? _rail;
            private FlowDockFloatingWindow? _floating;
            private bool _attached;
            private bool _applying;
            private double? _extentBeforeUser;
            private bool _waitingForOwner;

            internal Side(FlowDockLayout owner, FlowDockSide side, ColumnDefinition col,
                ColumnDefinition splitCol, GridSplitter splitter, int column)
            {
                _owner = owner;
                _side = side;
                _col = col;
                _splitCol = splitCol;
                _splitter = splitter;
                _column = column;
            }

            internal FlowDockFloatingWindow? Floating => _floating;

            internal void SetPanel(FlowDockPanel? old, FlowDockPanel? panel)
            {
                if (old != null)
                {
                    old.LayoutPropertyChanged -= Apply;
                    old.UserChanging -= OnUserChanging;
                    old.StateChanged -= OnStateChanged;
                    _owner._grid.Children.Remove(old);
                    if (_rail != null) _owner._grid.Children.Remove(_rail);
                    _rail = null;
                }
                _panel = panel;
                if (panel == null)
                {
                    // With no panel, Apply collapses the columns and the splitter.
                    Apply();
                    return;
                }

                // Side is set before Apply so that the panel knows which edge it docks to when it
                // is first laid out.
                panel.Side = _side;
                Grid.SetColumn(panel, _column);
                _owner._grid.Children.Add(panel);

                _rail = BuildRail(panel);
                Grid.SetColumn(_rail, _column);
                _owner._grid.Children.Add(_rail);

                panel.LayoutPropertyChanged += Apply;
                panel.UserChanging += OnUserChanging;
                panel.StateChanged += OnStateChanged;
                Apply();
            }

            /// <summary>
            /// 사용자가 곁창을 펼치거나 접기 직전 — 지금 차지하는 폭을 재 둔다. 상태가 바뀐 뒤
            /// 그 차이만큼 창 폭을 맞춘다.
            /// </summary>
            private void OnUserChanging()
            {
                if (_owner.ResizeOwnerOnToggle) _extentBeforeUser = CurrentExtent();
            }

            private void OnStateChanged(object? sender, EventArgs e)
            {
                // This only acts on changes that OnUserChanging measured, meaning user toggles
                // while ResizeOwnerOnToggle is on. The value is cleared first so that one
                // measurement is used at most once.
                if (_extentBeforeUser is not double before) return;
                _extentBeforeUser = null;
                var w = Window.GetWindow(_owner);
                if (w == null || w.WindowState != WindowState.Normal
                    || double.IsNaN(w.Width)) return;
                _owner._grid.UpdateLayout();
                // The layout was forced just above so that the rail's measured size and the column
                // reflect the new state. Example: a rail of 40 plus 2×8 opening to 300 plus 2×8
                // gives a delta of 260.
                double delta = CurrentExtent() - before;
                // Differences under one pixel are ignored so that rounding alone does not move the
                // window.
                if (Math.Abs(delta) < 1) return;
                try
                {
                    // 창 최소폭 아래로는 줄이지 않는다. 왼쪽 곁창이면 늘어난 만큼 창을 왼쪽으로 옮긴다.
                    double width = Math.Max(w.MinWidth, w.Width + delta);
                    // This is the width actually applied after clamping to MinWidth. The window is
                    // moved left by this amount and not by the raw delta, so its right edge stays
                    // put even when the clamp has taken hold.
                    double applied = width - w.Width;
                    if (_side == FlowDockSide.Left) w.Left -= applied;
                    w.Width = width;
                    (w as FlowWindow)?.FitToWorkArea();   // 넓어진 폭이 작업 영역을 넘지 않게
                }
                catch (Exception ex) { DiagLog.Warn(nameof(FlowDockLayout), "본창 폭 맞추기 실패: " + ex.Message); }
            }

            /// <summary>이 곁창이 차지하는 폭(접힘이면 손잡이, 펼쳤으면 열).</summary>
            private double CurrentExtent()
            {
                var p = _panel;
                if (p == null || p.IsFloating) return 0;
                // This counts two Gaps, one for the outer margin and one for the splitter column.
                // It matches DockedExtent, so the toggle delta and the widening use the same
                // measure.
                if (p.IsOpen) return Clamp(p) + 2 * _owner.Gap;
                if (!p.ShowRail || _rail == null) return 0;
                // The rail may be collapsed or not yet laid out, so it is measured with unbounded
                // space to get its natural width.
                _rail.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                return _rail.DesiredSize.Width + 2 * _owner.Gap;
            }

            /// <summary>접힌 곁창의 손잡이 — 세로 띠. 누르면 펼친다.</summary>
            private Border BuildRail(FlowDockPanel panel)
            {
                // 화살표는 펼침 방향을 가리킨다
                var arrow = new FlowButton
                {
                    Icon = _side == FlowDockSide.Left ? FlowIcons.ChevronRight : FlowIcons.ChevronLeft,
                };
                arrow.SetResourceReference(FrameworkElement.StyleProperty, "FlowAreaIconButton");
                arrow.SetResourceReference(FrameworkElement.MarginProperty, "GapBottomXS");
                arrow.Click += (_, e) => { panel.RequestOpen(true); e.Handled = true; };

                var items = new System.Windows.Controls.StackPanel
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                };
                items.Children.Add(arrow);

                // 종류 아이콘
                var mark = new FlowIcon
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                };
                mark.SetBinding(FlowIcon.DataProperty, new System.Windows.Data.Binding(nameof(FlowDockPanel.Icon)) { Source = panel });
                mark.SetResourceReference(FlowIcon.SizeProperty, "IconSizeSM");
                mark.SetResourceReference(FrameworkElement.WidthProperty, "IconSizeSM");
                mark.SetResourceReference(FrameworkElement.HeightProperty, "IconSizeSM");
                mark.SetResourceReference(FrameworkElement.MarginProperty, "GapBottomSM");
                mark.SetBinding(FlowIcon.StrokeProperty,
                    new System.Windows.Data.Binding { Path = new PropertyPath(FlowArea.InkBrushProperty), Source = panel });
                items.Children.Add(mark);

                // 제목 — 세로 글씨
                var title = new FlowVerticalText
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                };
                title.SetBinding(FlowVerticalText.TextProperty,
                    new System.Windows.Data.Binding(nameof(FlowDockPanel.Header)) { Source = panel });
                TextElement.SetFontWeight(title, FontWeights.SemiBold);
                title.SetResourceReference(TextElement.FontSizeProperty, "FontSizeXS");
                title.SetResourceReference(TextElement.ForegroundProperty, "TextSecondaryBrush");
                items.Children.Add(title);

                var rail = new Border
                {
                    Child = items,
                    BorderThickness = new Thickness(1),
                    Cursor = System.Windows.Input.Cursors.Hand,
                };
                rail.SetResourceReference(Border.PaddingProperty, "PadBoxXS");
                rail.SetResourceReference(Border.CornerRadiusProperty, "AreaCardRadius");
                rail.SetResourceReference(Border.BorderBrushProperty, "BorderDefaultBrush");
                rail.SetBinding(Border.BackgroundProperty,
                    new System.Windows.Data.Binding { Path = new PropertyPath(FlowArea.TintBrushProperty), Source = panel });
                rail.MouseLeftButtonUp += (_, e) => { panel.RequestOpen(true); e.Handled = true; };
                rail.SetBinding(FrameworkElement.ToolTipProperty,
                    new System.Windows.Data.Binding(nameof(FlowDockPanel.Header))
                    { Source = panel, StringFormat = Strings.FlowDock_ShowTipFormat });
                return rail;
            }

            /// <summary>배치를 반영한다. 반영 중 다시 불리는 연쇄 호출은 무시한다.</summary>
            internal void Apply()
            {
                // The guard stops re-entrant calls, for example when setting Margin or Visibility
                // raises LayoutPropertyChanged and calls back in. The second call is dropped, not
                // queued.
                if (_applying) return;
                _applying = true;
                try
                {
                    ApplyCore();
                    // The centre margin depends on whether either side occupies space, so it is
                    // recomputed after every side change.
                    _owner.UpdateCenterMargin();   // 곁창 사이·창 가장자리 카드 간격
                }
                catch (Exception ex)
                {
                    DiagLog.Warn(nameof(FlowDockLayout), $"{_side} 패널 배치 실패: {ex.Message}");
                }
                finally { _applying = false; }
            }

            /// <summary>이 곁창이 실제 공간을 차지하는가 — 열림, 또는 손잡이 보임. 그래야 카드 간격도 차지
            /// 위치에만 둔다(본창↔손잡이, 본창↔창 가장자리). 접히고 손잡이도 없으면 간격을 두지 않는다.</summary>
            internal bool Occupies
            {
                get { var p = _panel; return p != null && !p.IsFloating && (p.IsOpen || p.ShowRail); }
            }

            private void ApplyCore()
            {
                var p = _panel;
                if (p == null)
                {
                    Hide(_col, _splitCol);
                    _splitter.Visibility = Visibility.Collapsed;
                    return;
                }

                // 분리되지 않은 곁창은 내용을 창 안으로 되돌리고 분리창을 숨긴다
                bool embedded = p.IsOpen && !p.IsFloating;
                // Every panel that is not floating pulls its content back from the floating window
                // on each Apply. DockBack returns early when nothing is parked, so calling it
                // repeatedly is harmless.
                if (!p.IsFloating) DockBack();

                double gap = _owner.Gap;   // 토큰 카드 간격 — 곁창 바깥쪽과 위·아래에 줌
                var edge = _side == FlowDockSide.Left
                    ? new Thickness(gap, gap, 0, gap) : new Thickness(0, gap, gap, gap);   // 위·아래도 구석에 닿지 않게
                p.Margin = edge;

                // 손잡이도 같은 간격을 둔다
                if (_rail != null) _rail.Margin = edge;

                if (embedded)
                {
                    // 열림: 컬럼을 패널 폭(+간격)으로 두고, 최소·최대 패널 폭 안에서만 조절되게 한다.
                    _col.MinWidth = Math.Min(p.MinPanelWidth, p.MaxPanelWidth) + gap;
                    _col.MaxWidth = Math.Max(p.MinPanelWidth, p.MaxPanelWidth) + gap;
                    _col.Width = new GridLength(Clamp(p) + gap);
                    // The splitter column is one Gap wide, and this forms the gap between the
                    // panel and the main area.
                    _splitCol.Width = new GridLength(_owner.Gap);
                    _splitter.Visibility = Visibility.Visible;
                    p.Visibility = Visibility.Visible;
                    if (_rail != null) _rail.Visibility = Visibility.Collapsed;
                }
                else if (!p.IsOpen && p.ShowRail)
                {
                    // 접힘 = 손잡이: 좁은 컬럼에 세로 띠
                    _col.MinWidth = 0;
                    _col.MaxWidth = double.PositiveInfinity;
                    // Auto lets the column take the rail's measured width plus its margin.
                    _col.Width = GridLength.Auto;
                    _splitCol.Width = new GridLength(_owner.Gap);
                    _splitter.Visibility = Visibility.Collapsed;
                    p.Visibility = Visibility.Collapsed;
                    if (_rail != null) _rail.Visibility = Visibility.Visible;
                }
                else
                {
                    Hide(_col, _splitCol);
                    _splitter.Visibility = Visibility.Collapsed;
                    p.Visibility = Visibility.Collapsed;
                    if (_rail != null) _rail.Visibility = Visibility.Collapsed;
                }

                // This runs after the column is set. A floating panel has already been hidden in
                // the grid by the else branch, so only the separate window shows it.
                if (p.IsFloating)
                {
                    // 분리: 내용을 분리창으로 옮겨 본창에 붙여 띄운다
                    ApplyFloating(p);
                }
            }

            private static void Hide(ColumnDefinition col, ColumnDefinition split)
            {
                col.MinWidth = 0;
                col.MaxWidth = double.PositiveInfinity;
                col.Width = new GridLength(0);
                split.Width = new GridLength(0);
            }

            /// <summary>
            /// PanelWidth falls back to 280 when it is NaN, infinite or not positive. The result is
            /// then held between MinPanelWidth and the larger of the two bounds, so a reversed pair
            /// (Max below Min) still gives Min. Example: Min 200, Max 150 and PanelWidth 400 give
            /// 200.
            /// </summary>
            private static double Clamp(FlowDockPanel p)
                => Math.Max(p.MinPanelWidth, Math.Min(Math.Max(p.MinPanelWidth, p.MaxPanelWidth),
                    double.IsNaN(p.PanelWidth) || double.IsInfinity(p.PanelWidth) || p.PanelWidth <= 0
                        ? 280 : p.PanelWidth));

            private void ApplyFloating(FlowDockPanel p)
            {
                // Without a host window there is nothing to attach to. The floating window is
                // created only once a host window exists.
                if (Window.GetWindow(_owner) is not { } owner) return;
                if (_floating == null)
                {
                    _floating = new FlowDockFloatingWindow(p);
                    var floating = _floating;
                    // 본창이 닫힐 때 아직 붙지 않은 분리창은 직접 닫는다
                    owner.Closed += (_, _) => { if (!_attached) floating.ForceClose(); };
                    p.RaiseFloatingWindowCreated(floating);
                }

                _floating.Body = p.TakeContent();
                // 분리창의 제목바에 이 곁창의 머리줄 동작을 달아준다(원소 하나를 곁창·분리창
                // 사이로 옮겨다닌다)
                if (_floating.Actions == null) _floating.Actions = p.TakeHeaderActions();
                // The floating window width follows the same clamped panel width as the docked
                // column, but it is never below the window's own MinWidth.
                _floating.Width = Math.Max(_floating.MinWidth, Clamp(p));

                if (!p.IsOpen)
                {
                    // 접힘 — 분리창은 숨긴다.
                    if (_floating.IsVisible) _floating.Hide();
                    return;
                }
                if (!_attached)
                {
                    // **본창이 실제로 보일 때까지** 붙이지도 띄우지도 않는다.
                    if (!IsReallyShown(owner))
                    {
                        WaitUntilShown(owner);
                        return;   // 보이는 순간 Apply로 다시 불려 정상 경로를 탄다
                    }
                    _floating.AttachTo(owner, _side == FlowDockSide.Left ? "Left" : "Right");
                    _attached = true;
                }
                if (IsReallyShown(owner) && owner.WindowState != WindowState.Minimized && !_floating.IsVisible)
                {
                    _floating.Show();   // 숨긴 뒤 다시 펴질 때. 위치를 본창에 다시 맞춘다.
                    _floating.SyncPosition();
                }
            }

            /// <summary>창이 **실제로 보이는가** — 가시 플래그(IsVisible)와 불투명도(Opacity)를 함께 본다.</summary>
            private static bool IsReallyShown(Window w)
                => w.IsVisible && w.Opacity > 0;

            /// <summary>본창이 보이지도 않는 채 곁창을 띄우지 않도록,
            /// **창이 보이게 된 순간**에 다시 시도한다(대기는 한 번만 건다).</summary>
            private void WaitUntilShown(Window owner)
            {
                // Only one pair of handlers is registered per Side at a time. Later calls while
                // waiting add nothing.
                if (_waitingForOwner) return;
                _waitingForOwner = true;
                DependencyPropertyDescriptor? opacity =
                    DependencyPropertyDescriptor.FromProperty(UIElement.OpacityProperty, typeof(Window));
                EventHandler? onOpacity = null;
                DependencyPropertyChangedEventHandler? onVisible = null;
                void Promote()
                {
                    // Visibility and opacity can change in either order, so each handler checks
                    // both and waits for the one that has not yet changed.
                    if (!IsReallyShown(owner)) return;
                    owner.IsVisibleChanged -= onVisible;
                    opacity?.RemoveValueChanged(owner, onOpacity!);
                    _waitingForOwner = false;
                    // Apply is queued at Loaded priority rather than called inside the change
                    // handler, so the window has finished showing before it is attached.
                    owner.Dispatcher.BeginInvoke(new Action(Apply), System.Windows.Threading.DispatcherPriority.Loaded);
                }
                onOpacity = (_, _) => Promote();
                onVisible = (_, _) => Promote();
                owner.IsVisibleChanged += onVisible;
                opacity?.AddValueChanged(owner, onOpacity);
            }

            /// <summary>도킹 복귀. 분리창의 머리줄 단추는 곁창에 돌려주고(원소 하나가 곁창과
            /// 분리창 사이를 왕복), 분리창은 버리지 않고 숨기기만 한다 — 다시 분리할 때 재사용.</summary>
            private void DockBack()
            {
                var p = _panel;
                // The header actions are handed back first, whether or not the content is parked,
                // so they never stay on a hidden floating window.
                if (_floating != null && _floating.Actions != null)
                {
                    _floating.Actions = null;
                    p?.RestoreHeaderActions();
                }
                if (p == null || !p.IsContentParked)
                {
                    if (_floating?.IsVisible == true) _floating.Hide();   // 이미 도킹된 상태면 숨김은 멱등
                    return;
                }
                if (_floating != null)
                {
                    // Body is cleared before RestoreContent so that the content element is not
                    // still the child of the floating window when the panel takes it back.
                    _floating.Body = null;
                    if (_floating.IsVisible) _floating.Hide();
                }
                p.RestoreContent();
            }

            /// <summary>폭 조절 결과를 곁창 폭으로 옮긴다 — 사용자가 잰 폭이 곧 곁창 크기다
            /// (<see cref="FlowDockPanel"/>). 손잡이를 놓은 뒤에만 저장한다.</summary>
            internal void CaptureWidthFromColumn()
            {
                var p = _panel;
                if (p == null || !p.IsOpen || p.IsFloating) return;
                // 칸 폭은 배치가 준 폭(곁창 폭+카드 간격)이라 그대로 저장하면 매번 갭만큼 벌어진다.
                // 하한 밑이거나 바뀌지 않았으면 저장하지 않는다.
                double w = Math.Round(_col.ActualWidth - _owner.Gap);
                if (w < p.MinPanelWidth || Math.Abs(w - p.PanelWidth) < 0.5) return;
                // _applying is set so that a LayoutPropertyChanged raised by this write does not
                // run Apply again and undo the drag result while it is being stored.
                _applying = true;
                try { p.SetCurrentValue(FlowDockPanel.PanelWidthProperty, w); }
                finally { _applying = false; }
                // This is raised after _applying is cleared so that listeners see the finished
                // width. _extentBeforeUser is null here, so OnStateChanged returns without
                // resizing the window.
                p.RaiseStateChanged();   // 환경 저장으로
            }

            /// <summary>펼친 곁창이 차지하는 폭(카드 간격 포함) — 본창 폭 맞추기에 쓴다.</summary>
            internal double DockedExtent()
            {
                var p = _panel;
                if (p == null || p.IsFloating) return 0;
                if (!p.IsOpen) return 0;
                return Clamp(p) + 2 * _owner.Gap;
            }
        }
    }
}
