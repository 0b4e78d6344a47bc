using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DorraTra.UI.Behaviors;

/// <summary>
/// Options for converting a non-selecting WPF ItemsControl to a full selection
/// surface.<br/>
/// <see cref="Items"/>: item visuals in VISUAL ORDER (index i ⇔ selection
/// int).<br/>
/// <see cref="IsBlocked"/>: the block gate for a hit element; true → the surface
/// does nothing.<br/>
/// <see cref="OnItemSelectedChanged"/>: per-item IsSelected bridge.
/// </summary>
public sealed class FlowSelectionSurfaceOptions
{
    /// <summary>
    /// The Items and IsBlocked defaults only silence the null warnings, so both must be set before
    /// use.
    /// </summary>
    public Func<IReadOnlyList<FrameworkElement>> Items { get; set; } = null!;
    public Func<DependencyObject, bool> IsBlocked { get; set; } = null!;
    /// <summary>
    /// This one may stay null, so any call must allow for that.
    /// </summary>
    public Action<FrameworkElement, bool> OnItemSelectedChanged { get; set; }
    public bool SelectOnClick { get; set; } = true;
    public bool ClearOnEmptyClick { get; set; } = true;
    public bool Marquee { get; set; } = true;
    public bool Keyboard { get; set; } = true;
}
