namespace DorraTra.Core.Mvvm;

/// <summary>
/// 커맨드 공용 헬퍼: 생성 위치 서식화와 CanExecute 예외 보고를 한 곳에서 맡는다.
/// 보고 경로는 <see cref="DorraTra.Core.Logging.DiagLog"/>.
/// </summary>
public static class CommandOrigin
{
    public static string Format(string? member, string? filePath, int line)
    {
        // Both separator kinds are normalised before taking the last segment. Example:
        // "C:\src\MainViewModel.cs", "Load", 42 gives "MainViewModel.Load:42".
        var file = string.IsNullOrEmpty(filePath) ? "" : Path.GetFileNameWithoutExtension(filePath.Replace('\\', '/').Split('/')[^1]);
        var owner = file.Length > 0
            ? (!string.IsNullOrEmpty(member) ? $"{file}.{member}" : file)
            : (!string.IsNullOrEmpty(member) ? member : "");
        // With no line (0) there is no suffix. With neither file nor member the result is "" even
        // when a line is given.
        return line > 0 && owner.Length > 0 ? $"{owner}:{line}" : owner;
    }

    public static bool SafeCan(Func<object?, bool>? can, object? parameter, string? origin)
    {
        // A missing predicate means the command is always executable.
        if (can is null) return true;
        try { return can(parameter); }
        catch (Exception ex) { ReportCanExecuteError(ex, origin); return false; } // CanExecute 예외 → 로그 후 실행 불가.
    }

    internal static void ReportCanExecuteError(Exception ex, string? origin)
    {
        const string Tag = "RelayCommand";
        // The tag is "RelayCommand" for every caller, including AsyncRelayCommand.
        DorraTra.Core.Logging.DiagLog.Warn(Tag, $"CanExecute 예외 → 실행 불가로 봄{(string.IsNullOrEmpty(origin) ? "" : " @" + origin)}: {ex.GetType().Name}: {ex.Message}", ex);
    }
}
