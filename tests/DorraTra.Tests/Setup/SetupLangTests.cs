/*
 * Checks SetupLang lookups: the built-in English and Korean texts, and a language file placed in
 * the lang folder beside the test binaries.
 */
using PelbeDexSetup;

namespace DorraTra.Tests.Setup;

public class SetupLangTests
{
    [Fact]
    public void Embedded_languages_answer_in_their_own_words()
    {
        Assert.Equal("Install", new SetupLang("en")["btn.install"]);
        Assert.Equal("설치", new SetupLang("ko")["btn.install"]);
    }

    [Fact]
    public void A_missing_key_falls_back_to_Korean_then_to_the_key()
    {
        var dir = Path.Combine(AppContext.BaseDirectory, "lang");
        Directory.CreateDirectory(dir);
        var file = Path.Combine(dir, "zz.json");
        // The zz file defines only two keys. btn.cancel therefore comes from Korean, and an
        // unknown key returns itself.
        File.WriteAllText(file, """{"btn.install":"Zet","dur.hour":"{0}h{1}m"}""");
        try
        {
            var L = new SetupLang("zz");
            Assert.Equal("Zet", L["btn.install"]);
            Assert.Equal("취소", L["btn.cancel"]);
            Assert.Equal("no.such.key", L["no.such.key"]);
            // Too few arguments for the placeholders: the label comes back unformatted.
            Assert.Equal("{0}h{1}m", L.F("dur.hour", 1));
        }
        finally { File.Delete(file); }
    }
}
