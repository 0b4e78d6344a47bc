using System.Globalization;
using System.Runtime.InteropServices;

namespace DorraTra.Core.Text;

/// <summary>
/// 자연 정렬(natural sort) 문자열 비교기.
/// Windows에서는 shlwapi StrCmpLogicalW로 탐색기와 맞추고, 그 외(또는 호출 실패)에는 순수 C#으로
/// 비교한다: 숫자 부분끼리는 수치 크기로(자리수가 달라도), 나머지는 현재 문화권 대소문자 무시 비교 —
/// "findings9.json"이 "findings10.json" 앞에 온다. null은 가장 앞.
/// </summary>
public sealed class NaturalComparer : IComparer<string?>
{
    public static readonly NaturalComparer Instance = new();

    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int StrCmpLogicalW(string a, string b);

    public int Compare(string? x, string? y)
    {
        // Equal references, including both null, compare as equal; otherwise null sorts first.
        if (ReferenceEquals(x, y)) return 0;
        if (x is null) return -1;
        if (y is null) return 1;
        if (OperatingSystem.IsWindows())
        {
            // StrCmpLogicalW keeps the order consistent with Explorer; the managed path is used
            // only if the DLL or entry point is missing.
            try { return StrCmpLogicalW(x, y); }
            catch (DllNotFoundException) { /* 아래 폴백 */ }
            catch (EntryPointNotFoundException) { /* 동일 */ }
        }
        return CompareManaged(x, y);
    }

    private static int CompareManaged(string x, string y)
    {
        int i = 0, j = 0;
        CompareInfo ci = CultureInfo.CurrentCulture.CompareInfo;
        while (i < x.Length && j < y.Length)
        {
            if (char.IsDigit(x[i]) && char.IsDigit(y[j]))
            {
                int si = i; int sj = j;
                while (i < x.Length && char.IsDigit(x[i])) i++;
                while (j < y.Length && char.IsDigit(y[j])) j++;
                // 선행 0 제거 후 길이, 같으면 자리별 비교
                ReadOnlySpan<char> a = x.AsSpan(si, i - si).TrimStart('0');
                ReadOnlySpan<char> b = y.AsSpan(sj, j - sj).TrimStart('0');
                // After trimming leading zeros, a longer digit run is numerically larger, so 9
                // sorts before 10 without parsing numbers of any length.
                if (a.Length != b.Length) return a.Length - b.Length;
                int c = a.SequenceCompareTo(b);
                if (c != 0) return c;
                // 수치가 같으면 선행 0이 더 많은(긴) 숫자열이 앞 — "01"·"1"의 순서를 입력 순서와
                // 무관하게 고정한다
                int cd = (j - sj) - (i - si);
                if (cd != 0) return cd;
            }
            else
            {
                int c = ci.Compare(x[i].ToString(), y[j].ToString(), CompareOptions.IgnoreCase);
                if (c != 0) return c;
                i++; j++;
            }
        }
        // When one string is a prefix of the other, the shorter sorts first.
        return (x.Length - i) - (y.Length - j);
    }
}
