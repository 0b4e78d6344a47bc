/*
 * Code-behind for a demo tab whose constructor only loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;
using DorraTra.UI.Controls;
using S = DorraTra.UI.Resources.Strings;

namespace DorraTra.UI.Views.Showcase;

public partial class ShowcaseFlowStyle : UserControl
{
    public ShowcaseFlowStyle()
    {
        InitializeComponent();
    }
}
