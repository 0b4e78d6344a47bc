using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Interop;
using DorraTra.Core.Logging;
using DorraTra.UI.Interop;
using DorraTra.UI.Services;

namespace DorraTra.UI.Controls;

/// <summary>
/// Deterministic owner selection for the FlowDialog family.
///
/// <para><b>Pick rule:</b> the first window that is <i>active AND usable</i>; else
/// <c>Application.MainWindow</c> when usable; else the largest (area) usable window.
/// "Usable" is the caller's predicate, normally <see cref="FlowDialogHelpers.IsUsableOwner"/>;
/// "active" defaults to <see cref="Window.IsActive"/>.</para>
///
/// <para><b>Eligibility:</b> windows marked <see cref="IsIneligibleProperty"/>, toast windows and
/// any window carrying <c>WS_EX_NOACTIVATE</c> are never eligible, so a dialog cannot be parented
/// to a click-through overlay.</para>
/// </summary>
public static class FlowDialogOwner
{
    /// <summary>
    /// Marks an application window that dialogs must never reparent themselves into, even when its own
    /// rect is perfectly valid.
    /// </summary>
    public static readonly DependencyProperty IsIneligibleProperty = DependencyProperty.RegisterAttached(
        "IsIneligible",
        typeof(bool),
        typeof(FlowDialogOwner),
        new PropertyMetadata(false));

    public static bool GetIsIneligible(DependencyObject d) => (bool)d.GetValue(IsIneligibleProperty);

    public static void SetIsIneligible(DependencyObject d, bool value) => d.SetValue(IsIneligibleProperty, value);

    #region Eligibility

    /// <summary>
    /// True when a window may be used as a FlowDialog owner: not one of our toast
    /// overlays, not explicitly marked ineligible, and not a <c>WS_EX_NOACTIVATE</c> window.
    /// </summary>
    public static bool IsEligible(Window? w)
    {
        if (w is null) return false;

        // Toast windows are rejected by type before any native query, whether or not their handle
        // exists yet.
        if (w is FlowToastHost.ToastWindow) return false;

        if (GetIsIneligible(w)) return false;

        try
        {
            // A window that has not been shown has no handle (zero); its style cannot be read, so
            // it stays eligible.
            var handle = new WindowInteropHelper(w).Handle;
            // WS_EX_NOACTIVATE windows never take focus, so a modal dialog owned by one could not
            // be reached or raised properly.
            if (handle != nint.Zero && (NativeWindowing.GetExStyle(handle) & NativeWindowing.WS_EX_NOACTIVATE) != 0)
                return false;
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
            // The style query failed; log it and treat the window as eligible.
            DiagLog.Warn("FlowDialogOwner.IsEligible", ex.Message);
        }

        // Windows are eligible by default; only the three rules above exclude them.
        return true;
    }

    /// <summary>True when the window is non-null and usable as a dialog owner.</summary>
    public static bool IsUsable(Window? w) => w is not null && FlowDialogHelpers.IsUsableOwner(w);

    /// <summary>Resolves the preferred dialog owner, or null when nothing is usable.</summary>
    public static Window? Resolve() => FlowDialogHelpers.ResolveOwner();
    #endregion

    #region Pick

    /// <summary>
    /// Active window that is also usable → main window when usable → largest usable window.
    /// </summary>
    /// <param name="isActive">Caller's activeness check; defaults to <see cref="Window.IsActive"/>.</param>
    internal static Window? Pick(IReadOnlyList<Window> windows, Window? main, Func<Window, bool> usable, Func<Window, bool>? isActive = null)
    {
        // isActive is a parameter so callers can supply their own activeness test in place of
        // Window.IsActive.
        isActive ??= w => w.IsActive;

        // The active window must also pass usable, so an active but minimized or off-screen window
        // falls through to the main window.
        var active = System.Linq.Enumerable.FirstOrDefault(windows, w => isActive(w) && usable(w));
        if (active is not null) return active;
        if (main is not null && usable(main)) return main;
        // Ties on area keep the list order, since OrderByDescending is a stable sort; an empty
        // usable set gives null.
        return System.Linq.Enumerable.FirstOrDefault(
            System.Linq.Enumerable.OrderByDescending(
                System.Linq.Enumerable.Where(windows, usable),
                w => w.ActualWidth * w.ActualHeight));
    }
    #endregion

    #region Ownerless preparation

    /// <summary>
    /// Centers an ownerless dialog on screen and, when it is shown activated, brings it to the
    /// front once its content has rendered. Dialogs that already have an owner are left alone.
    /// </summary>
    public static void PrepareOwnerless(Window dialog)
    {
        // An owned dialog is positioned and raised relative to its owner, so it is left untouched.
        if (dialog.Owner is not null) return;

        dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // A dialog shown without activation must not be brought forward and steal focus.
        if (!dialog.ShowActivated) return;

        // Raising is deferred until ContentRendered because before the first render the window has
        // no laid-out content to bring forward.
        dialog.ContentRendered += OnDialogContentRenderedRaise;
    }

    private static void OnDialogContentRenderedRaise(object? sender, EventArgs e)
    {
        var dialog = (Window)sender!;
        // Unsubscribing first makes the raise one-shot and releases the static handler's hold on
        // the dialog.
        dialog.ContentRendered -= OnDialogContentRenderedRaise;
        try
        {
            WindowActivation.BringToFront(dialog);
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
            DiagLog.Warn("FlowDialogOwner.PrepareOwnerless", ex.Message);
        }
    }
    #endregion
}
