using System.Globalization;

namespace DorraTra.Core.Versioning;

public readonly partial record struct FlowVersion
{
    /// <summary>
    /// <c>1</c>~<c>1.2.3.4</c> 를 읽는다 — 앞의 <c>v</c>/<c>V</c> 하나는 떼고, <see cref="CutChars"/> 의 첫 글자
    /// (<c>+</c>, <c>-</c>, 공백 …)부터는 버린다. 자리는 1~4개, 각각 0 이상의 10진수이고 빠진 자리는 0 이다.
    /// 그 밖의 글(<c>Preview.38</c> 등)은 <c>false</c>.
    /// </summary>
    public static bool TryParse(string? text, out FlowVersion version)
    {
        version = default;
        var t = text?.Trim();
        if (string.IsNullOrEmpty(t)) return false;
        if (t[0] is 'v' or 'V') t = t[1..];
        var cut = t.IndexOfAny(CutChars);
        if (cut >= 0) t = t[..cut];

        var parts = t.Split('.');
        if (parts.Length > 4) return false;
        var n = new int[4];
        for (int i = 0; i < parts.Length; i++)
            if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out n[i])) return false;
        version = new FlowVersion(n[0], n[1], n[2], n[3]);
        return true;
    }
}
