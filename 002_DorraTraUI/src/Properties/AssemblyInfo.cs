using System.Windows;

// The default templates live in this assembly's themes/generic.xaml (src/Themes/Generic.xaml); there
// are no per-OS-theme dictionaries.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
