using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using DorraTra.UI.Controls;
using DorraTra.UI.Services;

namespace DorraTra.UI.Views.Showcase;

/// <summary>
/// Parameterized FlowAnimations.* on/off switches. `Flags` is a
/// comma-separated list of <see cref="FlowAnimations"/> property names (e.g. "Hover,Interactive");
/// an unknown name is not checked — a typo shows up as a toggle that does nothing.
/// </summary>
public partial class ShowcaseAnimationToggle
{
    public static readonly DependencyProperty FlagsProperty = DependencyProperty.Register(
        nameof(Flags), typeof(string), typeof(ShowcaseAnimationToggle),
        new PropertyMetadata(string.Empty, OnFlagsChanged));

    public string Flags
    {
        get => (string)GetValue(FlagsProperty);
        set => SetValue(FlagsProperty, value);
    }

    public ShowcaseAnimationToggle()
    {
        InitializeComponent();
    }

    private static void OnFlagsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ShowcaseAnimationToggle ctl) ctl.Rebuild();
    }

    // Two-way bind happens BEFORE the row is added to the items list.
    private void Rebuild()
    {
        // Each Flags change rebuilds every row from scratch; old rows and their bindings are
        // dropped with the items.
        TogglesHost.Items.Clear();
        // Empty or whitespace-only entries are dropped, so "Hover,,Interactive " yields two
        // toggles, and a null or empty Flags yields none.
        var names = (Flags ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        for (var i = 0; i < names.Length; i++)
        {
            var name = names[i];
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(i == 0 ? 0 : 14, 0, 0, 0),
            };
            var toggle = new FlowToggleSwitch { VerticalAlignment = VerticalAlignment.Center };
            // Binding by path on the shared FlowAnimations.Default means every toggle with the
            // same name flips the same global setting.
            BindingOperations.SetBinding(toggle, ToggleButton.IsCheckedProperty,
                new Binding(name) { Source = FlowAnimations.Default, Mode = BindingMode.TwoWay });
            row.Children.Add(toggle);
            row.Children.Add(new TextBlock
            {
                Text = name,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0),
                FontSize = 12,
            });
            TogglesHost.Items.Add(row);
        }
    }
}
