/*
 * FlowNavCard is a headered content control with an icon geometry, a header-actions slot, a footer
 * slot and a compact flag, all plain dependency properties with no change callbacks, so their
 * layout comes entirely from the default style keyed to this type. FlowNav is a separate static
 * set of attached properties (icon, hue, header, card margin, card width) that any element can
 * carry.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DorraTra.UI.Controls;

/// <summary>
/// 갤러리/인덱스 네비게이션 카드. 내부 구조는 <c>HeaderedContentControl</c> 템플릿이 소유하고,
/// 네비 문맥은 <see cref="FlowNav"/> 첨부 속성(아이콘·색조·헤더·카드 여백·카드 폭)으로 받는다.
/// </summary>
public class FlowNavCard : HeaderedContentControl
{
	public static readonly DependencyProperty IconProperty =
		DependencyProperty.Register(nameof(Icon), typeof(Geometry), typeof(FlowNavCard),
			new PropertyMetadata());

	/// <summary>
	/// Typed as object so any content or element can fill the slot; the empty metadata leaves it
	/// null until set.
	/// </summary>
	public static readonly DependencyProperty HeaderActionsProperty =
		DependencyProperty.Register(nameof(HeaderActions), typeof(object), typeof(FlowNavCard),
			new PropertyMetadata());

	public static readonly DependencyProperty FooterProperty =
		DependencyProperty.Register(nameof(Footer), typeof(object), typeof(FlowNavCard),
			new PropertyMetadata());

	/// <summary>
	/// Nothing here reacts to a change; any compact layout has to come from the template.
	/// </summary>
	public static readonly DependencyProperty IsCompactProperty =
		DependencyProperty.Register(nameof(IsCompact), typeof(bool), typeof(FlowNavCard),
			new PropertyMetadata(false));

	static FlowNavCard()
	{
		// Pointing the default style key at FlowNavCard makes WPF use the theme style keyed by
		// this type; without it the card would fall back to the HeaderedContentControl template.
		DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowNavCard),
			new FrameworkPropertyMetadata(typeof(FlowNavCard)));
		// 카드 루트 자체는 포커스받지 않는다: FlowNavCard는 인터랙티브 요소가
		// 아닌 컨테이너다. 필요한 소비처는 인스턴스 값으로 다시 켠다.
		UIElement.FocusableProperty.OverrideMetadata(typeof(FlowNavCard),
			new FrameworkPropertyMetadata(false));
	}

	/// <summary>헤더 좌측 아이콘 지오메트리.</summary>
	public Geometry? Icon
	{
		get => (Geometry?)GetValue(IconProperty);
		set => SetValue(IconProperty, value);
	}

	/// <summary>헤더 영역의 액션 슬롯.</summary>
	public object? HeaderActions
	{
		get => GetValue(HeaderActionsProperty);
		set => SetValue(HeaderActionsProperty, value);
	}

	/// <summary>카드 하단 부가정보 슬롯.</summary>
	public object? Footer
	{
		get => GetValue(FooterProperty);
		set => SetValue(FooterProperty, value);
	}

	/// <summary>컴팩트 배치 여부(기본 False).</summary>
	public bool IsCompact
	{
		get => (bool)GetValue(IsCompactProperty);
		set => SetValue(IsCompactProperty, value);
	}
}

/// <summary>
/// 네비 카드 문맥을 부모에서 받는 첨부 속성 집합: 아이콘, 색조, 헤더, 카드 여백, 카드 폭.
/// </summary>
public static class FlowNav
{
	public static readonly DependencyProperty IconProperty =
		DependencyProperty.RegisterAttached("Icon", typeof(Geometry), typeof(FlowNav),
			new PropertyMetadata());

	/// <summary>
	/// Elements that never set a hue read back Blue, not an unset value.
	/// </summary>
	public static readonly DependencyProperty HueProperty =
		DependencyProperty.RegisterAttached("Hue", typeof(FlowAreaHue), typeof(FlowNav),
			new PropertyMetadata(FlowAreaHue.Blue));

	public static readonly DependencyProperty HeaderProperty =
		DependencyProperty.RegisterAttached("Header", typeof(object), typeof(FlowNav),
			new PropertyMetadata());

	public static readonly DependencyProperty CardMarginProperty =
		DependencyProperty.RegisterAttached("CardMargin", typeof(Thickness), typeof(FlowNav),
			new PropertyMetadata(default(Thickness)));

	/// <summary>
	/// NaN is the WPF value for an automatic width, so an element without a card width still gets
	/// auto sizing if the value is bound to Width.
	/// </summary>
	public static readonly DependencyProperty CardWidthProperty =
		DependencyProperty.RegisterAttached("CardWidth", typeof(double), typeof(FlowNav),
			new PropertyMetadata(double.NaN));

	/// <summary>
	/// These Get/Set pairs are the accessor pattern XAML needs to resolve FlowNav.Icon and the
	/// other attached names; the casts hold because each property is registered with that exact
	/// type.
	/// </summary>
	public static Geometry? GetIcon(DependencyObject d) => (Geometry?)d.GetValue(IconProperty);
	public static void SetIcon(DependencyObject d, Geometry? value) => d.SetValue(IconProperty, value);
	public static FlowAreaHue GetHue(DependencyObject d) => (FlowAreaHue)d.GetValue(HueProperty);
	public static void SetHue(DependencyObject d, FlowAreaHue value) => d.SetValue(HueProperty, value);
	public static object? GetHeader(DependencyObject d) => d.GetValue(HeaderProperty);
	public static void SetHeader(DependencyObject d, object? value) => d.SetValue(HeaderProperty, value);
	public static Thickness GetCardMargin(DependencyObject d) => (Thickness)d.GetValue(CardMarginProperty);
	public static void SetCardMargin(DependencyObject d, Thickness value) => d.SetValue(CardMarginProperty, value);
	public static double GetCardWidth(DependencyObject d) => (double)d.GetValue(CardWidthProperty);
	public static void SetCardWidth(DependencyObject d, double value) => d.SetValue(CardWidthProperty, value);
}
