using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Resources;
using DorraTra.Core.Logging;

namespace DorraTra.Platform.I18n
{
    /// <summary>
    /// 지역화된 텍스트 매칭 — 정한 문화권들에서 한 키의 값을 모아, "이 텍스트가 그 키의 번역인가"를 가른다.
    /// <para>
    /// 표시 언어가 바뀌어도 같은 판정이 나오도록 모든 지정 문화권의 값과 비교한다.
    /// </para>
    /// <para>
    /// 키별 값 집합은 처음 조회할 때 만들어 캐시한다.
    /// </para>
    /// </summary>
    public sealed class LocalizedMatcher
    {
        /// <summary>
        /// 기본으로 값을 모을 문화권 이름.
        /// </summary>
        public static readonly IReadOnlyList<string> DefaultCultureNames = new[] { "ko-KR", "en-US" };

        private readonly ResourceManager _resources;
        private readonly string[] _cultureNames;
        private readonly ConcurrentDictionary<string, string[]> _cache =
            new(StringComparer.Ordinal);

        public LocalizedMatcher(ResourceManager resources, IEnumerable<string>? cultureNames = null)
        {
            _resources = resources ?? throw new ArgumentNullException(nameof(resources));
            // Culture names are copied once. Later changes to the caller's sequence do not affect
            // this matcher.
            _cultureNames = (cultureNames ?? DefaultCultureNames).ToArray();
        }

        /// <summary>키의 지역화 값 집합(중복 제거). 어느 문화권에서도 값이 없으면 현재 UI 문화권의 값을 쓴다.</summary>
        public IReadOnlyList<string> ValuesOf(string key)
        {
            // GetOrAdd may run the factory more than once under contention, but only one result is
            // kept. Entries are never evicted or refreshed after the first lookup.
            return _cache.GetOrAdd(key, k =>
            {
                var values = new List<string>();
                foreach (string cn in _cultureNames)
                {
                    try
                    {
                        string? v = _resources.GetString(k, CultureInfo.GetCultureInfo(cn));
                        // Values are de-duplicated with ordinal comparison. A value identical in
                        // ko and en is stored once.
                        if (!string.IsNullOrEmpty(v) && !values.Contains(v, StringComparer.Ordinal))
                            values.Add(v);
                    }
                    catch (Exception ex) when (ex is MissingManifestResourceException or CultureNotFoundException or InvalidOperationException)
                    {
                        // 그 문화권의 리소스를 못 읽으면 건너뛰고 다음 문화권을 본다.
                        DiagLog.Info(nameof(LocalizedMatcher), $"{k}/{cn}: {ex.GetType().Name}");
                    }
                }
                if (values.Count == 0)
                {
                    // This fallback is outside the try block, so resource exceptions here
                    // propagate. If nothing is found, an empty array is cached and every later
                    // match for the key is false.
                    string? v = _resources.GetString(k, CultureInfo.CurrentUICulture);
                    if (!string.IsNullOrEmpty(v)) values.Add(v);
                }
                return values.ToArray();
            });
        }

        /// <summary>텍스트가 키의 지역화 값 중 하나와 정확히 같은가.</summary>
        public bool Is(string? text, string key)
        {
            // Empty or null text never matches, even if a value could be empty.
            if (string.IsNullOrEmpty(text)) return false;
            foreach (string v in ValuesOf(key))
                if (string.Equals(text, v, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>지문에 그 키의 지역화 값 중 하나가 포함되는가.</summary>
        public bool Contains(string? haystack, string key)
        {
            if (string.IsNullOrEmpty(haystack)) return false;
            // This is an ordinal substring test. "Open file" contains "Open", but "open file" does
            // not.
            foreach (string v in ValuesOf(key))
                if (haystack.Contains(v, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>지문에 주어진 키 중 하나라도 그 지역화 값이 포함되는가.</summary>
        public bool ContainsAny(string? haystack, params string[] keys)
        {
            // An empty key list yields false.
            foreach (string k in keys)
                if (Contains(haystack, k)) return true;
            return false;
        }
    }
}
