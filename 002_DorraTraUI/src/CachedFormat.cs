using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using DorraTra.Core.Logging;

namespace DorraTra.UI;

/// <summary>
/// 서식 문자열의 컴파일 결과(CompositeFormat)를 캐시하는 문자열 서식.
/// 캐시는 <see cref="MaxEntries"/> 개에 이르면 비우고 다시 채운다.
/// 잘못된 서식은 기록을 남기고 원문을 그대로 반환한다.
/// </summary>
public static class CachedFormat
{
    internal const int MaxEntries = 512;

    /// <summary>
    /// Keyed by the exact format text; the same text always maps to the same parsed
    /// CompositeFormat.
    /// </summary>
    private static readonly ConcurrentDictionary<string, CompositeFormat> _cache = new();

    internal static int CacheCount => _cache.Count;

    public static string Format(string? format, params object?[] args)
    {
        if (format == null) return string.Empty;
        try
        {
            if (!_cache.TryGetValue(format, out var cf))
            {
                cf = CompositeFormat.Parse(format);
                // The whole cache is cleared instead of evicting single entries. At 512 entries
                // the next new format empties it, then refills from 1.
                if (_cache.Count >= MaxEntries) _cache.Clear();
                // TryAdd returns false when another thread added the same key first; the locally
                // parsed value is still used for this call.
                _cache.TryAdd(format, cf);
            }
            // Formatting follows the current culture, so numbers and dates change with the user's
            // locale.
            return string.Format(CultureInfo.CurrentCulture, cf, args);
        }
        catch (FormatException ex)
        {
            // A parse error or a placeholder index larger than args both end up here; the raw
            // format text is shown instead of throwing into the UI.
            DiagLog.Warn("CachedFormat", $"잘못된 포맷 — 원문으로 대체: \"{format}\" ({ex.Message})");
            return format;
        }
    }
}
