using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;

namespace DorraTra.Platform.I18n
{
    /// <summary>
    /// XAML에서 Strings 리소스를 고정 문자열이 아닌 <b>동적 바인딩</b>으로 건다:
    /// <c>Text="{Binding [Key], Source={x:Static loc:LocalizedStrings.Instance}}"</c>.
    /// 이 확장 메서드는 코드비하인드에서 같은 바인딩을 한 줄로 건다 — 런타임 문화권 교체 때 값을 다시 대입할 필요가 없다.
    /// <para>
    /// 대상 속성 값이 한 번이라도 직접 대입되면 그 바인딩은 끊어지고 이후 문화권 교체를 따르지 않는다.
    /// </para>
    /// </summary>
    public static class LocalizedBindingExtensions
    {
        /// <summary>
        /// Text 속성을 받는 대상(<see cref="TextBlock"/>·<see cref="TextBox"/>·<see cref="Run"/>)에 해당 키 바인딩을 건다.
        /// 그 밖의 대상은 바인딩 없이 그대로 돌려준다.
        /// </summary>
        public static DependencyObject BindText(this DependencyObject target, string key)
        {
            // Only these three types are bound. Any other target comes back unchanged, with no
            // binding and no error.
            if (target is TextBlock tb) return tb.Bind(TextBlock.TextProperty, key);
            if (target is TextBox tbox) return tbox.Bind(TextBox.TextProperty, key);
            if (target is Run run) return run.Bind(Run.TextProperty, key);
            return target;
        }

        /// <summary>콘텐츠 속성을 받는 대상(<see cref="ContentControl"/>)에 해당 키 바인딩을 건다.</summary>
        public static T BindContent<T>(this T target, string key) where T : ContentControl => target.Bind(ContentControl.ContentProperty, key);

        /// <summary>헤더 속성을 받는 대상(<see cref="HeaderedContentControl"/>)에 해당 키 바인딩을 건다.</summary>
        public static T BindHeader<T>(this T target, string key) where T : HeaderedContentControl => target.Bind(HeaderedContentControl.HeaderProperty, key);

        /// <summary>헤더 속성을 받는 항목-컨트롤 대상(<see cref="HeaderedItemsControl"/>)에 해당 키 바인딩을 건다.</summary>
        public static T BindHeaderItems<T>(this T target, string key) where T : HeaderedItemsControl => target.Bind(HeaderedItemsControl.HeaderProperty, key);

        /// <summary>도구 설명 속성(<see cref="FrameworkElement.ToolTip"/>)에 해당 키 바인딩을 건다.</summary>
        public static T BindToolTip<T>(this T target, string key) where T : FrameworkElement => target.Bind(FrameworkElement.ToolTipProperty, key);

        /// <summary>창 제목(<see cref="Window.Title"/>)에 해당 키 바인딩을 건다.</summary>
        public static System.Windows.Window BindTitle(this System.Windows.Window window, string key) => window.Bind(System.Windows.Window.TitleProperty, key);

        /// <summary>
        /// <paramref name="key"/>를 <see cref="LocalizedStrings"/>에 묶어 <paramref name="target"/>의 <paramref name="property"/>에 바인딩한다.
        /// 표시 문자열은 읽기 전용이므로 <c>OneWay</c>로 건다. null 대상은 그대로 돌려준다.
        /// </summary>
        public static T Bind<T>(this T target, DependencyProperty property, string key) where T : DependencyObject
        {
            if (target == null) return target;
            // This uses indexer path syntax, so key "Save" becomes the path "[Save]" on
            // LocalizedStrings.Instance.
            var b = new Binding("[" + key + "]")
            {
                Source = LocalizedStrings.Instance,
                Mode = BindingMode.OneWay,
            };
            // SetBinding replaces any existing binding or local value on that property.
            BindingOperations.SetBinding(target, property, b);
            return target;
        }
    }
}
