using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;
using DorraTra.Core.Logging;
using DorraTra.UI.Controls;

namespace DorraTra.UI.Services;

/// <summary>
/// Returns every remembered piece of chrome layout to its first-launch position — the window places,
/// the dock strips, the area cards' expansion state, and the master-detail widths.
///
/// <para>The remembered placement files are deleted, the layout stores are cleared, and every
/// tracked live window, dock, card and master-detail view is put back to the default it was
/// registered with. Holders that keep other layout state register a reset action with
/// <see cref="Register(System.Func{FlowResetOutcome})"/>; the returned token removes it again
/// when disposed.</para>
/// </summary>
public static class FlowLayoutReset
{
    private sealed class WindowDefaults
    {
        /// <summary>
        /// NaN here means the window sized itself, and the restore skips that dimension.
        /// </summary>
        public double Width;             // FrameworkElement.Width as authored — NaN when unauthored
        public double Height;            // FrameworkElement.Height as authored — NaN when unauthored
        // Maximized when the window was registered maximized, Normal otherwise.
        public WindowState State;
    }

    private static readonly object Gate = new();
    /// <summary>
    /// Ids let a token remove exactly its own entry even when the same delegate was registered
    /// twice.
    /// </summary>
    private static readonly List<(int Id, Func<FlowResetOutcome> Reset)> _handlers = new();
    private static int _nextId;

    /// <summary>
    /// A window's as-authored default bounds, keyed weakly — recorded once per window by
    /// <see cref="TrackWindow"/>.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, WindowDefaults> _windows = new();
    private static readonly List<WeakReference<Window>> _windowList = new();

    /// <summary>
    /// The placement state-file paths gathered by <see cref="TrackWindow"/>, compared
    /// case-insensitively.
    /// </summary>
    private static readonly HashSet<string> _placementPaths = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>A dock's default state, keyed weakly — recorded once per dock.</summary>
    private static readonly ConditionalWeakTable<FlowDockPanel, FlowDockStateEntry> _docks = new();
    private static readonly List<WeakReference<FlowDockPanel>> _dockList = new();
    private static readonly ConditionalWeakTable<FlowAreaCard, StrongBox<bool>> _cards = new();
    private static readonly List<WeakReference<FlowAreaCard>> _cardList = new();
    private static readonly List<WeakReference<FlowMasterDetail>> _masterList = new();

    /// <summary>
    /// The default window placement state file, always deleted on reset alongside the tracked paths.
    /// </summary>
    internal static string DefaultPlacementPath { get; set; } = WindowPlacement.DefaultPath;

    /// <summary>
    /// Raised once at the end of <see cref="ResetAll"/>.
    /// </summary>
    public static event EventHandler? LayoutReset;

    /// <summary>Registers a reset action and returns a token that removes it — dispose it on holder close.</summary>
    public static IDisposable Register(Func<FlowResetOutcome> reset)
    {
        ArgumentNullException.ThrowIfNull(reset);
        lock (Gate)
        {
            // Ids start at 1 and grow with each registration; they are never reused.
            int id = ++_nextId;
            _handlers.Add((id, reset));
            return new Unregister(id);
        }
    }

    /// <summary>Void-action registration — the action counts as <see cref="FlowResetOutcome.Applied"/>.</summary>
    public static IDisposable Register(Action reset)
    {
        ArgumentNullException.ThrowIfNull(reset);
        return Register(() => { reset(); return FlowResetOutcome.Applied; });
    }

    /// <summary>
    /// Deletes the remembered placement files, clears the layout stores, restores every tracked
    /// live window, dock, card and master-detail view to its default, and runs every registered
    /// action. Returns <see cref="FlowResetOutcome.RestartRequired"/> when any action asks for it.
    /// </summary>
    public static FlowResetOutcome ResetAll()
    {
        FlowResetOutcome outcome = FlowResetOutcome.Applied;
        string[] paths;
        lock (Gate)
        {
            // The default file is always included; Distinct drops it when it was also tracked,
            // comparing paths case-insensitively.
            var all = DefaultPlacementPath is not null
                ? _placementPaths.Append(DefaultPlacementPath)
                : _placementPaths;
            // Copied under the lock so file deletion runs without holding Gate.
            paths = all.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        // A missing file is skipped, and a locked or denied one is logged and left in place.
        foreach (string path in paths)
            DeleteQuietly(path);

        // Each clear runs separately: a throw in one must not skip the rest.
        TryClear(() => FlowDockState.Store.Clear());
        TryClear(() => FlowAreaCardState.Store.Clear());
        // WidthStore may be null, in which case there is nothing to clear.
        TryClear(static () => FlowMasterDetail.WidthStore?.Clear());

        // Live instances: windows, dock strips, area cards, master-detail widths.
        foreach (Window w in Alive(_windowList))
        {
            if (!_windows.TryGetValue(w, out WindowDefaults? d)) continue;
            // A window with no recorded defaults is skipped rather than given guessed values.
            OnOwner(w, () => ApplyWindowDefaults(w, d));
        }

        foreach (FlowDockPanel p in Alive(_dockList))
        {
            if (!_docks.TryGetValue(p, out FlowDockStateEntry? d)) continue;
            OnOwner(p, () => p.ApplyResetState(d));
        }
        foreach (FlowAreaCard c in Alive(_cardList))
        {
            if (!_cards.TryGetValue(c, out StrongBox<bool>? d)) continue;
            OnOwner(c, () => c.ApplyResetExpanded(d.Value));
        }
        foreach (FlowMasterDetail md in Alive(_masterList))
            OnOwner(md, md.ResetWidth);

        Func<FlowResetOutcome>[] actions;
        // Actions run from a snapshot, so one that disposes its own token during the reset does
        // not break the loop.
        lock (Gate) actions = _handlers.Select(h => h.Reset).ToArray();
        foreach (Func<FlowResetOutcome> action in actions)
        {
            try
            {
                // One RestartRequired marks the whole reset; a throwing action is logged and the
                // rest still run.
                if (action() == FlowResetOutcome.RestartRequired)
                    outcome = FlowResetOutcome.RestartRequired;
            }
            catch (Exception ex)
            {
                DiagLog.Warn(nameof(FlowLayoutReset), $"앱 배치 되돌리기 실패: {ex.GetType().Name}: {ex.Message}");
            }
        }
        try
        {
            // Raised after the actions run; queued cross-thread applies may still be pending at
            // this point.
            LayoutReset?.Invoke(null, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            DiagLog.Warn(nameof(FlowLayoutReset), $"LayoutReset 처리기 실패: {ex.Message}");
        }

        return outcome;
    }

    internal static void TrackWindow(Window window, string placementPath)
    {
        lock (Gate)
        {
            // The placement path is recorded unconditionally — every file that exists must clear on reset.
            _placementPaths.Add(placementPath);

            // Only the first registration of a window is kept as its default.
            if (_windows.TryGetValue(window, out _)) return;

            _windows.Add(window, new WindowDefaults
            {
                // The window's authored Width/Height — not ActualWidth/ActualHeight, which are
                // still 0 before the first layout.
                Width = window.Width,
                Height = window.Height,
                State = window.WindowState == WindowState.Maximized ? WindowState.Maximized : WindowState.Normal,
            });

            // Drop dead weak references before adding.
            Prune(_windowList);
            // Tracked only weakly, so a tracked window can still be collected after it closes.
            _windowList.Add(new WeakReference<Window>(window));
        }
    }

    internal static void TrackDock(FlowDockPanel panel, FlowDockStateEntry defaults)
    {
        lock (Gate)
        {
            // Only the first registration of a dock is kept as its default.
            if (_docks.TryGetValue(panel, out _)) return;
            _docks.Add(panel, defaults);
            Prune(_dockList);
            _dockList.Add(new WeakReference<FlowDockPanel>(panel));
        }
    }

    internal static void TrackMasterDetail(FlowMasterDetail md)
    {
        lock (Gate)
        {
            // Master-detail views have no first-registration check, so tracking one twice lists it
            // twice and ResetWidth runs once per entry.
            Prune(_masterList);
            _masterList.Add(new WeakReference<FlowMasterDetail>(md));
        }
    }

    internal static void TrackCard(FlowAreaCard card, bool defaultExpanded)
    {
        lock (Gate)
        {
            // Only the first registration of a card is kept as its default.
            if (_cards.TryGetValue(card, out _)) return;
            _cards.Add(card, new StrongBox<bool>(defaultExpanded));
            Prune(_cardList);
            _cardList.Add(new WeakReference<FlowAreaCard>(card));
        }
    }

    private sealed class Unregister : IDisposable
    {
        private int _id;
        public Unregister(int id)
        {
            _id = id;
        }

        public void Dispose()
        {
            // Removing by id makes a repeated Dispose harmless.
            lock (Gate) _handlers.RemoveAll(h => h.Id == _id);
        }
    }



    private static void ApplyWindowDefaults(Window w, WindowDefaults d)
    {
        try
        {
            // The window is brought to Normal first so size and position below apply to its
            // restore bounds.
            if (w.WindowState != WindowState.Normal)
                w.WindowState = WindowState.Normal;

            // A content-sized window keeps its own size; only manually sized windows get their
            // authored dimensions back.
            if (w.SizeToContent == SizeToContent.Manual)
            {
                // Only positive, finite authored dimensions are restored.
                if (double.IsFinite(d.Width) && d.Width > 0) w.Width = d.Width;
                if (double.IsFinite(d.Height) && d.Height > 0) w.Height = d.Height;
            }

            System.Windows.Rect work = MonitorGeometry.GetWorkAreaFor(w);

            // The size is clamped to the work area of the window's monitor, falling back to the
            // actual size when no explicit size is set.
            double width = Math.Min(double.IsFinite(w.Width) && w.Width > 0 ? w.Width : w.ActualWidth,
                                    work.Width);
            double height = Math.Min(double.IsFinite(w.Height) && w.Height > 0 ? w.Height : w.ActualHeight,
                                     work.Height);
            if (w.SizeToContent == SizeToContent.Manual)
            {
                w.Width = width;
                w.Height = height;
            }

            // Centered in the work area.
            w.Left = work.Left + Math.Max(0, (work.Width - width) / 2);
            w.Top = work.Top + Math.Max(0, (work.Height - height) / 2);

            // Maximizing last keeps the centered normal bounds as the restore rectangle.
            if (d.State == WindowState.Maximized)
                w.WindowState = WindowState.Maximized;
        }
        catch (Exception ex)
        {
            DiagLog.Warn(nameof(FlowLayoutReset), $"창 자리 되돌리기 실패: {ex.Message}");
        }
    }

    /// <summary>
    /// Each element is reset on its own dispatcher; a dispatcher that is shutting down is skipped
    /// quietly.
    /// </summary>
    private static void OnOwner(DispatcherObject owner, Action apply)
    {
        try
        {
            Dispatcher dispatcher = owner.Dispatcher;
            if (dispatcher.CheckAccess())
            {
                apply();
            }
            else if (!dispatcher.HasShutdownStarted)
            {
                // Off-thread owners get the apply queued on their own dispatcher; a failure there is logged.
                dispatcher.BeginInvoke(() => { try { apply(); } catch (Exception ex) { DiagLog.Warn(nameof(FlowLayoutReset), $"되돌리기 실패: {ex.GetType().Name}: {ex.Message}"); } });
            }
        }
        catch (Exception ex)
        {
            DiagLog.Warn(nameof(FlowLayoutReset), $"되돌리기 실패: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>The live targets behind the weak registries. Reads under the Gate's lock.</summary>
    private static T[] Alive<T>(List<WeakReference<T>> list) where T : class
    {
        lock (Gate)
            return
                list.Select(r => r.TryGetTarget(out T? t) ? t : null)
                    .OfType<T>()
                    .ToArray();
    }

    /// <summary>Drops the dead weak references so the registries do not grow without bound.</summary>
    private static void Prune<T>(List<WeakReference<T>> list) where T : class
    {
        // Called only under Gate, since the lists are not thread-safe.
        list.RemoveAll(r => !r.TryGetTarget(out _));
    }

    private static void DeleteQuietly(string path)
    {
        try
        {
            // Only IO and access errors are swallowed; any other exception propagates out of
            // ResetAll.
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            DiagLog.Warn(nameof(FlowLayoutReset), $"지우지 못함({path}): {ex.Message}");
        }
    }

    /// <summary>One state object's own reset: a failure is logged and skipped, never the rest of the reset.</summary>
    private static void TryClear(Action clear)
    {
        try { clear(); }
        catch (Exception ex) { DiagLog.Warn(nameof(FlowLayoutReset), $"비우기 실패: {ex.GetType().Name}: {ex.Message}"); }
    }
}
