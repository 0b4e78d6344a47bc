/*
 * Fills the input-controls showcase with sample data when it is constructed. A static list of
 * localized country names feeds an autocomplete, and the chosen item is echoed into a label. A
 * hand-built region tree feeds a cascader, and a fixed list of language names feeds a
 * multi-select. Two click handlers edit the inline colour through a modal picker dialog and clear
 * a signature control.
 */
using System.Windows;
using System.Windows.Controls;
using DorraTra.UI.Controls;

namespace DorraTra.UI.Views.Showcase;

public partial class ShowcaseInput : UserControl
{
    /// <summary>
    /// Static, so the forty-one resource strings are read once, when the class is first used, and
    /// shared by every instance. A later change of resource culture does not refresh them.
    /// </summary>
    static readonly string[] SampleCountries = new[]
    {
        DorraTra.UI.Resources.Strings.SouthKorea, DorraTra.UI.Resources.Strings.Japan, DorraTra.UI.Resources.Strings.China, DorraTra.UI.Resources.Strings.UnitedStates, DorraTra.UI.Resources.Strings.UnitedKingdom, DorraTra.UI.Resources.Strings.France, DorraTra.UI.Resources.Strings.Germany, DorraTra.UI.Resources.Strings.Italy, DorraTra.UI.Resources.Strings.Spain, DorraTra.UI.Resources.Strings.Portugal,
        DorraTra.UI.Resources.Strings.Netherlands, DorraTra.UI.Resources.Strings.Belgium, DorraTra.UI.Resources.Strings.Switzerland, DorraTra.UI.Resources.Strings.Austria, DorraTra.UI.Resources.Strings.Sweden, DorraTra.UI.Resources.Strings.Norway, DorraTra.UI.Resources.Strings.Finland, DorraTra.UI.Resources.Strings.Denmark, DorraTra.UI.Resources.Strings.Iceland, DorraTra.UI.Resources.Strings.Ireland,
        DorraTra.UI.Resources.Strings.Poland, DorraTra.UI.Resources.Strings.CzechRepublic, DorraTra.UI.Resources.Strings.Hungary, DorraTra.UI.Resources.Strings.Greece, DorraTra.UI.Resources.Strings.Türkiye, DorraTra.UI.Resources.Strings.Russia, DorraTra.UI.Resources.Strings.Ukraine,
        DorraTra.UI.Resources.Strings.Canada, DorraTra.UI.Resources.Strings.Mexico, DorraTra.UI.Resources.Strings.Brazil, DorraTra.UI.Resources.Strings.Argentina, DorraTra.UI.Resources.Strings.Chile,
        DorraTra.UI.Resources.Strings.Australia, DorraTra.UI.Resources.Strings.NewZealand,
        DorraTra.UI.Resources.Strings.India, DorraTra.UI.Resources.Strings.Vietnam, DorraTra.UI.Resources.Strings.Thailand, DorraTra.UI.Resources.Strings.Malaysia, DorraTra.UI.Resources.Strings.Singapore, DorraTra.UI.Resources.Strings.Indonesia, DorraTra.UI.Resources.Strings.Philippines
    };

    public ShowcaseInput()
    {
        // Must run first, because the generated InitializeComponent is what assigns the named
        // controls used below.
        InitializeComponent();
        CountryAutocomplete.ItemsSource = SampleCountries;
        // Any item that is not a string, null included, shows the none-selected text instead of
        // the prefixed name.
        CountryAutocomplete.ItemSelected += (_, item) =>
            CountryPickedLabel.Text = item is string s ? "선택됨: " + s : DorraTra.UI.Resources.Strings.NoneSelected_2;
        // Leaf nodes leave Children unset. The first root goes three levels deep through two
        // districts, and the second goes three levels deep through one.
        RegionCascader.Roots = new System.Collections.Generic.List<FlowCascaderNode>
        {
            new() {
                Label = DorraTra.UI.Resources.Strings.Seoul,
                Children = new System.Collections.Generic.List<FlowCascaderNode>
                {
                    new() { Label = DorraTra.UI.Resources.Strings.GangnamGu, Children = new System.Collections.Generic.List<FlowCascaderNode>
                    {
                        new() { Label = DorraTra.UI.Resources.Strings.YeoksamDong }, new() { Label = DorraTra.UI.Resources.Strings.SamseongDong }, new() { Label = DorraTra.UI.Resources.Strings.CheongdamDong },
                    }},
                    new() { Label = DorraTra.UI.Resources.Strings.MapoGu, Children = new System.Collections.Generic.List<FlowCascaderNode>
                    {
                        new() { Label = DorraTra.UI.Resources.Strings.HapjeongDong }, new() { Label = DorraTra.UI.Resources.Strings.MangwonDong },
                    }},
                }
            },
            new() {
                Label = DorraTra.UI.Resources.Strings.Busan,
                Children = new System.Collections.Generic.List<FlowCascaderNode>
                {
                    new() { Label = DorraTra.UI.Resources.Strings.HaeundaeGu, Children = new System.Collections.Generic.List<FlowCascaderNode>
                    {
                        new() { Label = DorraTra.UI.Resources.Strings.Udong }, new() { Label = DorraTra.UI.Resources.Strings.MiddleEast },
                    }},
                }
            },
        };
        // These are plain literals, so unlike the other sample data these names are not localized.
        TechMulti.ItemsSource = new[] { "C#", "TypeScript", "Rust", "Go", "Python", "Kotlin", "Swift" };
    }

    private void OnPickColor(object sender, RoutedEventArgs e)
    {
        // Passes the current colour as the starting value and the hosting window as owner. A null
        // result leaves the inline picker unchanged.
        var c = FlowColorPickerDialog.Pick(InlineColorPicker.SelectedColor, DorraTra.UI.Resources.Strings.EditColor, Window.GetWindow(this));
        if (c is { } x) InlineColorPicker.SelectedColor = x;
    }

    /// <summary>
    /// Empties only the signature control; the other inputs on the page keep their values.
    /// </summary>
    private void OnClearSig(object sender, RoutedEventArgs e) => Sig.Clear();
}
