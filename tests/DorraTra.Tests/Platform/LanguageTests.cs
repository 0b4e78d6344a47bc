/*
 * Checks LanguageService against the real language.json under FlowFolders.LocalRoot. The test
 * therefore saves that file and the current UI cultures first and restores both in finally.
 */
using System.Globalization;
using DorraTra.Core.Paths;
using DorraTra.Platform.I18n;

namespace DorraTra.Tests.Platform;

public class LanguageTests
{
    [Fact]
    public void Chosen_language_is_applied_saved_and_loaded_back()
    {
        var file = Path.Combine(FlowFolders.LocalRoot, "DorraTra", "language.json");
        var saved = File.Exists(file) ? File.ReadAllText(file) : null;
        var (ui, defaultUi) = (CultureInfo.CurrentUICulture, CultureInfo.DefaultThreadCurrentUICulture);
        try
        {
            // Codes are case-sensitive: "EN" is refused, while "en" is applied as the en-US UI
            // culture and written to the file.
            Assert.False(LanguageService.Set("EN"));
            Assert.True(LanguageService.Set("en"));
            Assert.Equal(("en", "en-US"), (LanguageService.Current, CultureInfo.CurrentUICulture.Name));
            Assert.Contains("\"en\"", File.ReadAllText(file));

            // An unreadable file makes LoadAndApply fall back to DefaultCode instead of throwing.
            File.WriteAllText(file, "{not json");
            LanguageService.LoadAndApply();
            Assert.Equal(LanguageService.DefaultCode, LanguageService.Current);
        }
        finally
        {
            if (saved is null) File.Delete(file); else File.WriteAllText(file, saved);
            (CultureInfo.CurrentUICulture, CultureInfo.DefaultThreadCurrentUICulture) = (ui, defaultUi);
        }
    }
}
