/*
 * Watches the owner's window for a mouse press that lands outside one element and then runs a
 * callback. Attach hooks the window's PreviewMouseDown. The handler walks up from the clicked
 * element through visual and logical parents to decide whether the press was inside. An outside
 * press detaches the hook before the callback runs, so the callback fires at most once per Attach.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using DorraTra.Core.Logging;

namespace DorraTra.UI.Controls;

public sealed class OutsideClickWatch : IDisposable
{
    private readonly FrameworkElement _owner;
    private readonly Action _onOutsideClick;
    private Window? _host;

    public OutsideClickWatch(FrameworkElement owner, Action onOutsideClick)
    {
        _owner = owner ?? throw new ArgumentNullException(nameof(owner));
        _onOutsideClick = onOutsideClick ?? throw new ArgumentNullException(nameof(onOutsideClick));
    }

    public bool IsAttached => _host is not null;

    public void Attach()
    {
        // Detaching first keeps repeated Attach calls from adding the handler twice or leaving it
        // hooked on a previous window.
        Detach();

        _host = Window.GetWindow(_owner);
        if (_host is not null)
            _host.PreviewMouseDown += OnHostPreviewMouseDown;
        else
            // 소유 Window 를 못 찾으면 바깥 클릭 감시가 걸리지 않으므로 기록해 둔다.
            DiagLog.Warn("DorraTra.UI", $"OutsideClickWatch: {_owner.GetType().Name} 의 소유 Window 를 찾지 못해 바깥 클릭 감시를 걸지 못했다.");
    }

    public void Detach()
    {
        if (_host is null) return;
        _host.PreviewMouseDown -= OnHostPreviewMouseDown;
        _host = null;
    }

    public void Dispose() => Detach();

    private void OnHostPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // OriginalSource 는 실제 클릭이 맞은 요소다.
        if (e.OriginalSource is DependencyObject origin && IsInside(origin, _owner))
            return;

        // Detach runs before the callback so that a callback which calls Attach again is not
        // undone afterwards.
        Detach();
        _onOutsideClick();
    }

    public static bool IsInside(DependencyObject start, DependencyObject root)
    {
        for (DependencyObject? current = start; current is not null; current = VisualOrLogicalParent(current))
            if (ReferenceEquals(current, root))
                return true;
        return false;
    }

    private static DependencyObject? VisualOrLogicalParent(DependencyObject d)
    {
        // Elements that are neither Visual nor Visual3D have no visual parent. Where the visual
        // chain ends, the logical parent continues the walk.
        DependencyObject? parent = d is Visual or Visual3D ? VisualTreeHelper.GetParent(d) : null;
        return parent ?? LogicalTreeHelper.GetParent(d);
    }
}
