using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DorraTra.UI.Controls;

namespace DorraTra.UI.Views.Showcase;

/// <summary>
/// 조절쇠로 모서리 둥글기 자원(<c>RadiusXS</c>부터 <c>RadiusPill</c>까지)을 손으로
/// 바꿔 보는 자리.
///
/// <para>
/// 값은 테마 파일을 고치지 않고, 같은 이름의 자원을 이 화면을 담은 범위에
/// <b>덧씌운다</b>. 되돌리기를 누르면 덧씌운 자원을 치운다.
/// </para>
/// </summary>
public partial class ShowcaseRadiusKnob : UserControl
{
    private static readonly string[] RadiusKeys =
        ["RadiusXS", "RadiusSM", "RadiusBase", "RadiusMD", "RadiusLG", "RadiusPill"];

    private const double RestingValue = 8d;
    private bool _suppress;

    public ShowcaseRadiusKnob()
    {
        InitializeComponent();
        Slider.ValueChanged += OnSliderChanged;
    }

    private void OnSliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppress) return;
        // The slider value is truncated toward zero, so 7.9 gives a radius of 7.
        var value = (int)e.NewValue;
        ValueLabel.Text = value.ToString(System.Globalization.CultureInfo.CurrentCulture);
        var scope = FindScope();
        if (scope is null) return;
        // One uniform radius goes to every key, so XS through Pill all look alike until reset.
        var overlay = new CornerRadius(value);
        foreach (var key in RadiusKeys)
            scope.Resources[key] = overlay;
    }

    /// <summary>초깃값으로 되돌리고, 이 화면이 덮어쓴 자원을 치운다.</summary>
    private void OnReset(object sender, RoutedEventArgs e)
    {
        // Without the flag, setting Slider.Value would raise ValueChanged and write the overrides
        // again just before they are removed.
        _suppress = true;
        try
        {
            Slider.Value = RestingValue;
            ValueLabel.Text = ((int)RestingValue).ToString(System.Globalization.CultureInfo.CurrentCulture);
        }
        finally
        {
            _suppress = false;
        }
        var scope = FindScope();
        if (scope is null) return;
        foreach (var key in RadiusKeys)
            scope.Resources.Remove(key);
    }

    /// <summary>
    /// 이 조절쇠를 담은 바깥 <c>UserControl</c>을 자원 덧씌움 자리로 삼는다.
    /// 그런 컨트롤이 없으면 이 화면을 담은 창으로 간다.
    /// </summary>
    private FrameworkElement? FindScope()
    {
        DependencyObject? current = this;
        while (current is not null)
        {
            // Starts from the parent, so this control itself is never returned as the scope.
            current = VisualTreeHelper.GetParent(current);
            if (current is UserControl uc && !ReferenceEquals(uc, this)) return uc;
        }
        // Null when the control is not in a window yet; callers then change nothing.
        return Window.GetWindow(this);
    }
}
