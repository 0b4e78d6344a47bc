/*
 * Backs the miscellaneous showcase page with four demos. A drag source records the press point for
 * each element and starts a copy drag with a floating label ghost once the pointer passes the
 * system drag distance. It tears all of this down in a finally block. Mini windows open
 * non-modally in three variants, and a busy overlay is switched on and then cleared by a
 * three-second timer. A file log view is created lazily on first use and fed sample entries or raw
 * lines.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using DorraTra.UI.Controls;

namespace DorraTra.UI.Views.Showcase;

public partial class ShowcaseMisc : UserControl
{
    public ShowcaseMisc()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Keys are the drag source elements, held weakly so that an entry does not keep a removed
    /// element alive. The value is the last left-button press point, relative to that element.
    /// </summary>
    readonly ConditionalWeakTable<FrameworkElement, OriginRef> _dragOrigins = new();

    private void OnDragSourceMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left || sender is not FrameworkElement f) return;
        // Updates an existing entry in place, because Add throws on a key that is already present.
        if (_dragOrigins.TryGetValue(f, out var o)) { o.Point = e.GetPosition(f); return; }
        _dragOrigins.Add(f, new OriginRef { Point = e.GetPosition(f) });
    }

    private void OnDragSourceMouseUp(object sender, MouseButtonEventArgs e)
    {
        // Dropping the origin on release means a later move does nothing until a new press is
        // recorded.
        if (sender is FrameworkElement f) _dragOrigins.Remove(f);
    }

    FlowDragGhost? _ghost;

    private void OnDragSourceMouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed || sender is not FrameworkElement f) return;
        if (_ghost is not null) return;  // 이전 드래그가 아직 진행 중(또는 종료 대기)이면 중첩 드래그 방지
        if (!_dragOrigins.TryGetValue(f, out var origin)) return;
        Point start = origin.Point;
        Point cur = e.GetPosition(f);
        // Returns only while both axes are under their minimum. With minimums of 4, a move from
        // (10,10) to (12,20) starts a drag, because the vertical distance is 10.
        if (Math.Abs(cur.X - start.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(cur.Y - start.Y) < SystemParameters.MinimumVerticalDragDistance)
            return;
        // A missing or non-string Tag falls back to the literal label.
        string label = f.Tag as string ?? "drag";
        // Kept apart from the field so the finally block closes only the ghost made here, and
        // closes nothing if Show threw.
        FlowDragGhost? localGhost = null;
        try
        {
            localGhost = FlowDragGhost.Show(label);
            _ghost = localGhost;
            f.GiveFeedback += OnDragFeedback;
            // Blocks until the drop completes or is cancelled. GiveFeedback fires repeatedly
            // meanwhile, and that is what moves the ghost.
            DragDrop.DoDragDrop(f, new DataObject(DataFormats.StringFormat, label), DragDropEffects.Copy);
        }
        finally
        {
            // Runs after success or an exception alike, so the handler, the origin and the ghost
            // never outlive this drag.
            f.GiveFeedback -= OnDragFeedback;
            _dragOrigins.Remove(f);
            _ghost = null;
            localGhost?.Close();
        }
    }

    void OnDragFeedback(object sender, GiveFeedbackEventArgs e)
    {
        _ghost?.UpdatePosition();
    }

    private void OnOpenMiniWindow(object sender, RoutedEventArgs e)
    {
        OpenMini(false, true);   // 기본 — 리사이즈 가능
    }

    private void OnOpenMiniWindowAccent(object sender, RoutedEventArgs e)
    {
        OpenMini(true, true, true);   // 핀(Always on Top) 으로 연다
    }

    private void OnOpenMiniWindowFixed(object sender, RoutedEventArgs e)
    {
        OpenMini(false, false);  // 고정 — 그립 숨김
    }

    /// <summary>
    /// The accent flag decides the title before the resizable flag does, so the pinned accent
    /// variant gets the accent title whatever its resize setting.
    /// </summary>
    private void OpenMini(bool accent, bool resizable, bool pinned = false)
    {
        var win = new FlowMiniWindow
        {
            Title = accent ? DorraTra.UI.Resources.Strings.AccentPinDemo : resizable ? DorraTra.UI.Resources.Strings.ResizableNote : DorraTra.UI.Resources.Strings.FixedSizeNotice,
            Width = 320, Height = 220,
            IsResizable = resizable,
            IsPinned = pinned,
            Owner = Window.GetWindow(this),
        };
        // A missing resource or an absent application yields null through the as-cast, which
        // leaves Accent null.
        if (accent) win.Accent = System.Windows.Application.Current?.TryFindResource("AccentBrush") as System.Windows.Media.Brush;
        win.Content = new TextBlock
        {
            Text = "이 윈도우는 FlowMiniWindow 베이스 클래스로 만들어졌습니다.\n\n"
                 + "• 타이틀바를 잡고 드래그\n"
                 + "• 우하단 그립으로 리사이즈" + (resizable ? "" : DorraTra.UI.Resources.Strings.ThisDemoIsDisabled) + "\n"
                 + "• 핀 버튼으로 항상 위 토글\n"
                 + "• Esc 또는 X 버튼으로 닫기",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(16),
            Foreground = System.Windows.Application.Current?.TryFindResource("TextPrimaryBrush") as System.Windows.Media.Brush,
        };
        win.KeyDown += (_, ev) => { if (ev.Key == Key.Escape) win.Close(); };
        win.Show();
    }

    private void OnBusyDemo(object sender, RoutedEventArgs e)
    {
        RunBusy("파일을 읽는 중...");
    }

    private void OnBusyDemoNoMessage(object sender, RoutedEventArgs e)
    {
        RunBusy(string.Empty);
    }

    private void OnBusyClear(object sender, RoutedEventArgs e)
    {
        BusyDemo.IsBusy = false;
    }

    /// <summary>
    /// Each call starts its own one-shot timer. A call made 1 s after another is still cleared when
    /// the first timer ticks 2 s later.
    /// </summary>
    private void RunBusy(string message)
    {
        BusyDemo.BusyMessage = message;
        BusyDemo.IsBusy = true;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        timer.Tick += (s, _) => { ((DispatcherTimer)s!).Stop(); BusyDemo.IsBusy = false; };
        timer.Start();
    }

    FlowFileLogView? _fileLogDemo;

    /// <summary>
    /// Builds the view at most once. On failure it logs, shows the error text in the host and
    /// returns null. The field stays null, so the next click tries again.
    /// </summary>
    FlowFileLogView? EnsureFileLogDemo()
    {
        if (_fileLogDemo is not null) return _fileLogDemo;
        try
        {
            var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "DorraTra-Showcase-Demo.log");
            // Creates an empty file only when none exists, so any text already in it is kept.
            if (!System.IO.File.Exists(path)) System.IO.File.WriteAllText(path, "");
            // 파일 추적은 끈 채로 두자 — 쇼케이스는 아래 단추로 예시 줄을 직접 넣는다.
            _fileLogDemo = new FlowFileLogView(path,
                title: "데모 로그",
                statusText: "파일 추적 꺼짐 — 아래 단추로 넣은 줄만 보입니다",
                searchPlaceholder: "검색",
                300, 2000, null, FlowLogLevel.Info, true, null, false);
            FileLogHost.Child = _fileLogDemo;
            return _fileLogDemo;
        }
        catch (Exception ex)
        {
            DorraTra.Core.Logging.DiagLog.Warn($"{nameof(ShowcaseMisc)}.{nameof(EnsureFileLogDemo)}", ex.ToString());
            FileLogHost.Child = new TextBlock { Text = "로그 뷰를 만들지 못했습니다: " + ex.Message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(12) };
            return null;
        }
    }

    private void OnLogViewSeed(object sender, RoutedEventArgs e)
    {
        var v = EnsureFileLogDemo();
        if (v is null) return;
        // Debug 는 기본 최소 레벨(Info) 미만이라 화면에 안 나온다.
        v.Append(new FlowLogEntry(FlowLogLevel.Debug, "Cache", "항목 128개를 다시 읽었습니다. (Info 기준이라 안 보임)"));
        v.Append(new FlowLogEntry(FlowLogLevel.Info, "App", "시작 완료 (1.4초)"));
        v.Append(new FlowLogEntry(FlowLogLevel.Success, "Update", "0.0.0.42 로 갱신됐습니다."));
        v.Append(new FlowLogEntry(FlowLogLevel.Warning, "Net", "응답이 느립니다 — 3회째 재시도"));
        v.Append(new FlowLogEntry(FlowLogLevel.Error, "Settings", "설정을 읽지 못해 저장을 막았습니다."));
    }

    private void OnLogViewRaw(object sender, RoutedEventArgs e)
    {
        var v = EnsureFileLogDemo();
        if (v is null) return;
        // Writes twenty raw lines, each stamped with the current time as HH:mm:ss and numbered
        // 1/20 through 20/20.
        for (int i = 1; i <= 20; i++)
            v.AppendRawLine($"[{DateTime.Now:HH:mm:ss}] [INFO] [Demo] 원시 줄 {i}/20");
    }

    sealed class OriginRef { public Point Point; }  // ConditionalWeakTable 의 값은 참조 형식이어야 해서 Point 를 감싼다
}
