/*
 * Maps a bound value to a brush resource or to a text by looking up its string form in a
 * "key=value|key=value" table. The table comes from ConverterParameter or, failing that, the Map
 * property. EnumMapSpec parses each distinct table string once and caches the dictionary, and both
 * converters share that lookup; neither converts back.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace DorraTra.UI.Controls;

/// <summary>
/// "키=값|키=값" 매핑 표를 파싱해 캐시하고 값에 맞는 항목을 찾는다. 브러시·텍스트 변환기가 함께 쓴다.
/// </summary>
internal static class EnumMapSpec
{
    /// <summary>
    /// Keyed by the raw table string, so each distinct table text is parsed once and kept for the
    /// life of the process.
    /// </summary>
    static readonly ConcurrentDictionary<string, Dictionary<string, string>> Cache = new();

    public static string? Resolve(object? value, string? map)
    {
        if (string.IsNullOrEmpty(map)) return null;
        var table = Cache.GetOrAdd(map, static m =>
        {
            var d = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var pair in m.Split('|'))
            {
                var eq = pair.IndexOf('=');
                // Pairs without '=' or starting with '=' are skipped, and a repeated key keeps its
                // last value. For example, "A=Red| B = Blue|*=Gray" yields A→Red, B→Blue, *→Gray.
                if (eq > 0) d[pair[..eq].Trim()] = pair[(eq + 1)..].Trim();
            }
            return d;
        });
        // A null value is looked up as the empty string and anything else by ToString, so an enum
        // matches by its member name.
        var key = value?.ToString() ?? string.Empty;
        if (table.TryGetValue(key, out var found)) return found;
        // 표에 없는 값은 "*" 항목으로 대신한다.
        return table.TryGetValue("*", out var fallback) ? fallback : null;
    }
}

/// <summary>ConverterParameter(없으면 Map)의 "키=값|키=값" 표로 값을 브러시 리소스로 바꾼다. 찾지 못하면 투명.</summary>
public sealed class EnumToBrushConverter : IValueConverter
{
    public string? Map { get; set; }

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A string ConverterParameter takes precedence over Map. If there is no application, no
        // resource or the resource is not a Brush, the result is transparent.
        var resource = EnumMapSpec.Resolve(value, parameter as string ?? Map);
        if (resource is not null && Application.Current?.TryFindResource(resource) is Brush brush)
            return brush;
        return Brushes.Transparent;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}

/// <summary>ConverterParameter(없으면 Map)의 "키=값|키=값" 표로 값을 표시 문자열로 바꾼다.</summary>
public sealed class EnumToTextConverter : IValueConverter
{
    public string? Map { get; set; }

    /// <summary>
    /// A value with no matching key and no "*" entry shows as the empty string.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => EnumMapSpec.Resolve(value, parameter as string ?? Map) ?? string.Empty;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}
