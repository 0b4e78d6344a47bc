using System.Globalization;
using System.Resources;
using DorraTra.UI.Resources;

namespace DorraTra.UI.Services;

/// <summary>
/// 위젯 여럿이 공유하는 짧은 문구. 리소스에 값이 없으면 현재 언어에 맞춰 인라인 한/영 문구를 쓴다.
/// </summary>
internal static class SharedText
{
    internal static string Get(string key, string ko, string en)
    {
        try
        {
            // Strings.Culture may be null. The ResourceManager then uses the current UI culture,
            // and the fallback below does the same.
            var v = Strings.ResourceManager.GetString(key, Strings.Culture);
            // An empty resource value is treated as missing.
            if (!string.IsNullOrEmpty(v)) return v;
        }
        catch (MissingManifestResourceException)
        {
            // 리소스 누락 시 아래 인라인 폴백.
        }
        string lang = (Strings.Culture ?? CultureInfo.CurrentUICulture).TwoLetterISOLanguageName;
        // Every language but Korean gets the English text.
        return lang == "ko" ? ko : en;
    }
}
