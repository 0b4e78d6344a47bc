/*
 * Lets the user choose between comfortable and compact density in a combo box, with an optional
 * header text above it. The starting choice comes from the live theme manager or, when there is
 * none, from the saved preference. A user pick either applies and saves the density at once or,
 * when Deferred is set, only raises SelectedDensityChanged so the caller can apply it later, for
 * example through the static Apply. Select changes the combo without starting either path, because
 * the selection handler checks a flag that Select sets.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using DorraTra.UI.Resources;
using DorraTra.UI.Services;

namespace DorraTra.UI.Controls;

public sealed class FlowDensitySelector : StackPanel
{
    private readonly ComboBox _combo;
    /// <summary>
    /// True only while Select changes the combo, so the SelectionChanged handler ignores that
    /// change.
    /// </summary>
    private bool _syncing;

    public FlowDensitySelector()
        : this(showHeader: true)
    {
    }

    public FlowDensitySelector(bool showHeader)
    {
        Orientation = System.Windows.Controls.Orientation.Vertical;

        if (showHeader)
        {
            Children.Add(new TextBlock
            {
                Text = Strings.Density_Header,
                FontWeight = System.Windows.FontWeights.SemiBold,
                FontSize = 12,
                Margin = new Thickness(0, 6, 0, 4)
            });
        }

        _combo = new ComboBox
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            MinWidth = 200,
            Margin = new Thickness(0, 0, 0, 14),
            ToolTip = Strings.Density_Tooltip
        };
        // Tags hold enum names that the handler maps back. Index 0 is Comfortable and index 1 is
        // Compact, an order that SelectedDensity and Select also depend on.
        _combo.Items.Add(new ComboBoxItem { Content = Strings.Density_Comfortable, Tag = nameof(Density.Comfortable) });
        _combo.Items.Add(new ComboBoxItem { Content = Strings.Density_Compact, Tag = nameof(Density.Compact) });

        Density initial = ThemeManager.Current?.CurrentDensity ?? ThemeManager.LoadDensityPref();
        // The index is set before the handler is attached, so the initial choice raises no event
        // and saves nothing.
        _combo.SelectedIndex = initial == Density.Compact ? 1 : 0;

        _combo.SelectionChanged += (_, _) =>
        {
            try
            {
                if (_syncing) return;
                string? tag = (_combo.SelectedItem as ComboBoxItem)?.Tag as string;
                if (tag is null) return;
                // Any tag other than the Compact name falls back to Comfortable.
                var candidate = tag == nameof(Density.Compact) ? Density.Compact : Density.Comfortable;
                if (Deferred)
                {
                    SelectedDensityChanged?.Invoke(this, candidate);
                    return;
                }

                // The density is applied only when a current theme manager exists, but the
                // preference is saved either way.
                ThemeManager.Current?.ApplyDensity(candidate);
                ThemeManager.SaveDensityPref(candidate);
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so the combo keeps the new selection even if
                // the apply or the save failed.
                DorraTra.Core.Logging.DiagLog.Warn("FlowDensitySelector", ex.Message ?? "");
            }
        };

        Children.Add(_combo);
    }

    /// <summary>When true, emits <see cref="SelectedDensityChanged"/> instead of applying immediately.</summary>
    public bool Deferred { get; set; }

    /// <summary>Emits when the user (not <see cref="Select"/>) picks a density and Deferred is true.</summary>
    public event EventHandler<Density>? SelectedDensityChanged;

    /// <summary>
    /// Any index other than 1, including -1 for no selection, reports Comfortable.
    /// </summary>
    public Density SelectedDensity => _combo.SelectedIndex == 1 ? Density.Compact : Density.Comfortable;

    public void Select(Density density)
    {
        _syncing = true;
        try { _combo.SelectedIndex = density == Density.Compact ? 1 : 0; }
        finally { _syncing = false; }
    }

    /// <summary>
    /// Performs the same apply-and-save as the immediate path, for callers that use Deferred and
    /// commit later.
    /// </summary>
    public static void Apply(Density density)
    {
        ThemeManager.Current?.ApplyDensity(density);
        ThemeManager.SaveDensityPref(density);
    }
}
