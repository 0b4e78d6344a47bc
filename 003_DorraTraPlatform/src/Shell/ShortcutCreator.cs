using System.Text;

namespace DorraTra.Platform.Shell;

/// <summary>바로 가기·재실행 명령줄을 만드는 도움.</summary>
public static class ShortcutCreator
{
    /// <summary>
    /// 인자들을 Windows 명령줄 한 줄로 잇는다 — CommandLineToArgvW 가 같은 인자들로 되읽도록
    /// 공백·따옴표가 있는 인자만 따옴표로 싸고, 따옴표 앞의 역슬래시를 두 배로 한다.
    /// </summary>
    public static string JoinArguments(IEnumerable<string> arguments)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        var sb = new StringBuilder();
        foreach (var arg in arguments)
        {
            if (sb.Length > 0) sb.Append(' ');
            var a = arg ?? "";
            if (a.Length > 0 && a.IndexOfAny([' ', '\t', '\n', '\v', '"']) < 0)
            {
                sb.Append(a);
                continue;
            }
            sb.Append('"');
            var slashes = 0;
            foreach (var c in a)
            {
                if (c == '\\') { slashes++; continue; }
                // 따옴표 앞의 역슬래시는 두 배 + 따옴표 자신도 이스케이프.
                sb.Append('\\', c == '"' ? slashes * 2 + 1 : slashes).Append(c);
                slashes = 0;
            }
            // 끝 따옴표 앞의 역슬래시도 두 배로.
            sb.Append('\\', slashes * 2).Append('"');
        }
        return sb.ToString();
    }
}
