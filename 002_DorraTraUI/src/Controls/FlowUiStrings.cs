/*
 * Localized string source for bindings. The indexer looks keys up in the resource strings under
 * the current UI culture, and a language change raises a property change for every indexer value
 * so that bindings on "[key]" read again. BindDefault attaches such a binding to a property only
 * when it holds no local value.
 */
using System;
using System.ComponentModel;
using System.Threading;
using DorraTra.Core.Logging;
using DorraTra.Platform.I18n;
using DorraTra.UI.Resources;
using System.Windows;
using System.Windows.Data;


namespace DorraTra.UI.Controls;


public sealed class FlowUiStrings : INotifyPropertyChanged
{
    public static FlowUiStrings Instance { get; } = new FlowUiStrings();


    public event PropertyChangedEventHandler? PropertyChanged;


    public string this[string key]
    {
        get
        {
            // A null or empty key yields an empty string. A key with no resource, or an empty one,
            // yields the key itself, e.g. an unknown "Foo" displays as "Foo".
            if (string.IsNullOrEmpty(key))
            {
                return string.Empty;
            }
            try
            {
                string @string = Strings.ResourceManager.GetString(key, Thread.CurrentThread.CurrentUICulture);
                return string.IsNullOrEmpty(@string) ? key : @string;
            }
            catch (Exception ex) when (ex is System.Resources.MissingManifestResourceException || ex is InvalidOperationException)
            {
                DiagLog.Warn("FlowUiStrings", "'" + key + "' 읽기 실패: " + ex.Message);
                return key;
            }
        }
    }


    private FlowUiStrings()
    {
        LanguageService.LanguageChanged += delegate
        {
            // "Item[]" is the name WPF uses for a change to all indexer values.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        };
    }


    public static void BindDefault(DependencyObject target, DependencyProperty property, string key)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(property);
        // A binding set earlier also counts as a local value, so a repeated call leaves the
        // existing binding in place.
        if (target.ReadLocalValue(property) != DependencyProperty.UnsetValue)
        {
            return;
        }
        BindingOperations.SetBinding(target, property, new Binding("[" + key + "]")
        {
            Source = Instance,
            Mode = BindingMode.OneWay
        });
    }
}
