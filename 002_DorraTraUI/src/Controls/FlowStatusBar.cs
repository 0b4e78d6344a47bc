using System.Windows;
using System.Windows.Controls;
using DorraTra.Core.Versioning;

namespace DorraTra.UI.Controls;

/// <summary>
/// 앱 하단 상태바 — 좌/가운데/우 3 슬롯. 좌측은 <c>ContentControl</c>의 기본 Content,
/// 가운데는 <c>CenterContent</c> DP, 우측은 <c>RightContent</c> DP.
/// </summary>
public class FlowStatusBar : ContentControl
{
    /// <summary>
    /// Null leaves the slot empty; the template decides how an empty slot is laid out.
    /// </summary>
    public static readonly DependencyProperty CenterContentProperty =
        DependencyProperty.Register(nameof(CenterContent), typeof(object), typeof(FlowStatusBar),
            new PropertyMetadata(null));

    public static readonly DependencyProperty RightContentProperty =
        DependencyProperty.Register(nameof(RightContent), typeof(object), typeof(FlowStatusBar),
            new PropertyMetadata(null));

    /// <summary>
    /// 우측 버전 표시 — opt-in(false=숨김).
    /// </summary>
    public static readonly DependencyProperty ShowAppVersionProperty =
        DependencyProperty.Register(nameof(ShowAppVersion), typeof(bool), typeof(FlowStatusBar),
            new PropertyMetadata(false));

    /// <summary>
    /// The default is read once when the type initializes and is shared by every instance; setting
    /// the property replaces it per instance.
    /// </summary>
    public static readonly DependencyProperty AppVersionTextProperty =
        DependencyProperty.Register(nameof(AppVersionText), typeof(string), typeof(FlowStatusBar),
            new PropertyMetadata(GetCurrentAppVersion()));

    /// <summary>
    /// Keyed by FlowStatusBar's own type, so the themed style must target this type to fill all
    /// three slots.
    /// </summary>
    static FlowStatusBar()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowStatusBar), new FrameworkPropertyMetadata(typeof(FlowStatusBar)));
    }

    /// <summary>가운데 슬롯 콘텐츠.</summary>
    public object? CenterContent
    {
        get => GetValue(CenterContentProperty);
        set => SetValue(CenterContentProperty, value);
    }

    /// <summary>우측 슬롯 콘텐츠(기본 Content와 별개 DP — 좌/우 슬롯을 각각 채울 수 있게).</summary>
    public object? RightContent
    {
        get => GetValue(RightContentProperty);
        set => SetValue(RightContentProperty, value);
    }

    /// <summary>
    /// 우측 버전 표시(opt-in, 기본 false=숨김).
    /// </summary>
    public bool ShowAppVersion
    {
        get => (bool)GetValue(ShowAppVersionProperty);
        set => SetValue(ShowAppVersionProperty, value);
    }

    /// <summary>버전 표시 텍스트 — 기본은 현재 앱 버전.</summary>
    public string AppVersionText
    {
        get => (string)GetValue(AppVersionTextProperty);
        set => SetValue(AppVersionTextProperty, value);
    }

    /// <summary>
    /// Only called for the property's default value, not on each read.
    /// </summary>
    private static string GetCurrentAppVersion() => AppVersion.Display;
}
