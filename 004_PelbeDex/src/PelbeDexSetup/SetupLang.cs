using System.IO;
using System.Reflection;
using System.Text.Json;

namespace PelbeDexSetup;

/// <summary>셋업 UI 언어 — 실행 폴더의 lang/*.json 을 우선 사용하고, 없으면 내장 리소스(lang.*.json)를 사용.</summary>
public sealed class SetupLang
{
    private readonly Dictionary<string, string> _main;
    private readonly Dictionary<string, string> _ko;
    public string Code { get; }

    public SetupLang(string code)
    {
        Code = code;
        _ko = Load("ko") ?? new Dictionary<string, string>();
        // For "ko" both fields point at the same dictionary, so the Korean fallback in the indexer
        // finds nothing new.
        _main = code == "ko" ? _ko : Load(code) ?? new Dictionary<string, string>();
    }

    private static string ExtDir => Path.Combine(AppContext.BaseDirectory, "lang");

    private static Dictionary<string, string>? Load(string code)
    {
        try
        {
            string ext = Path.Combine(ExtDir, code + ".json");
            // A file in the lang folder takes precedence over the built-in resource with the same
            // code, so a shipped file can override the built-in translations.
            if (File.Exists(ext)) return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(ext));
            using Stream? s = Assembly.GetExecutingAssembly().GetManifestResourceStream("lang." + code + ".json");
            return s == null ? null : JsonSerializer.Deserialize<Dictionary<string, string>>(s);
        }
        catch { return null; }
    }

    /// <summary>지원 codes(표시명). ko/en 내장 + external lang/*.json(+lang.name 메타) 자동 인식.</summary>
    public static List<(string Code, string Name)> Available()
    {
        var list = new List<(string, string)> { ("ko", "한국어"), ("en", "English") };
        try
        {
            if (Directory.Exists(ExtDir))
                foreach (string f in Directory.EnumerateFiles(ExtDir, "*.json"))
                {
                    string codeLower = Path.GetFileNameWithoutExtension(f).ToLowerInvariant();
                    // Built-in ko/en entries and earlier files win, so an external ko.json keeps
                    // the fixed display name.
                    if (list.Any(x => x.Item1 == codeLower)) continue;
                    Dictionary<string, string>? d = Load(codeLower);
                    list.Add((codeLower, d != null && d.TryGetValue("lang.name", out string? n) ? n : codeLower));
                }
        }
        catch { }
        return list;
    }

    /// <summary>실행 인자로 언어 코드가 있으면 그 코드(소문자), 없으면 Windows 표시 언어에서 유도(한국어면 ko, 그 외 en).</summary>
    public static string Pick(string? arg)
    {
        if (!string.IsNullOrWhiteSpace(arg)) return arg.Trim().ToLowerInvariant();
        return System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ko" ? "ko" : "en";
    }

    /// <summary>UI 라벨. 현재 언어 → 없으면 한국어 → 없으면 키 자체(값 누락을 티나게 노출).</summary>
    public string this[string key] =>
        _main.TryGetValue(key, out string? v) ? v : (_ko.TryGetValue(key, out string? k) ? k : key);

    public bool Has(string key) => _main.ContainsKey(key) || _ko.ContainsKey(key);

    /// <summary>서식 라벨. 서식이 맞지 않으면 라벨 원문을 그대로 반환.</summary>
    public string F(string key, params object[] args)
    {
        // A format error, for example too few arguments for the placeholders, returns the
        // unformatted label instead of throwing.
        try { return string.Format(this[key], args); }
        catch (FormatException) { return this[key]; }
    }

    /// <summary>소요 시간 표기 — 초/분/시간 단위.</summary>
    public string Dur(double sec)
    {
        if (sec < 0) return this["dur.unknown"];
        // Rounds to whole seconds with a floor of 1, so 0.2 s shows as 1 second.
        if (sec < 60) return F("dur.sec", Math.Max(1, (int)Math.Round(sec)));
        if (sec < 3600) return F("dur.min", (int)Math.Ceiling(sec / 60));
        // Minutes are the remainder after whole hours, rounded; e.g. 7290 s gives 2 h and 2 min. A
        // remainder of 3570 s or more rounds to 60 minutes rather than carrying into the hour.
        return F("dur.hour", (int)(sec / 3600), (int)Math.Round((sec % 3600) / 60));
    }

    /// <summary>용량 표기 — GB(소수 1자리)/MB/KB.</summary>
    public static string Size(long bytes)
    {
        if (bytes >= 1L << 30) return (bytes / 1073741824.0).ToString("0.0") + "GB";
        if (bytes >= 1L << 20) return (bytes >> 20) + "MB";
        // Below 1 MiB the result is whole KiB with a floor of 1, so 0 bytes shows as 1KB.
        return Math.Max(1, bytes >> 10) + "KB";
    }
}
