using System.IO;
using DorraTra.Core.Logging;

namespace DorraTra.Platform.Autostart;

/// <summary>
/// 자동 시작으로 등록할 실행 파일 경로의 판정.
/// 배포기의 스테이징 폴더(%TEMP%)에서 등록된 경로는 곧 지워져 부팅마다 에러창을 띄운다.
/// 자동 시작 등록은 영구 설치본 경로에만 건다.
/// </summary>
public static class AutostartLocation {
    /// <summary>경로를 비교·저장 형태로 정규화한다(따옴표·환경변수 확장·전체 경로화·끝 구분자 제거). 빈 값은 ""(비교가 항상 거짓).</summary>
    public static string Normalize(string path) {
        if (string.IsNullOrWhiteSpace(path)) return "";
        try {
            // For example, "\"%WINDIR%\\Temp\\\"" becomes the full Windows temp path without the
            // trailing separator, so prefix checks can add one.
            return Path.GetFullPath(Environment.ExpandEnvironmentVariables(path.Trim().Trim('"'))).TrimEnd('\\', '/');
        } catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException or System.Security.SecurityException) {
            DiagLog.Warn(nameof(AutostartLocation) + ".Normalize", path + ": " + ex.Message);
            // The fallback is not a full path, so it can still differ from a normalized form of
            // the same file.
            return path.Trim().Trim('"');              // 정규화에 실패하면 다듬은 원문을 돌려준다
        }
    }

    /// <summary>두 경로가 정규화 후 같은지(대소문자 무시). 빈 경로는 어떤 경로와도 같지 않다.</summary>
    public static bool SamePath(string a, string b) => Normalize(a) is { Length: > 0 } na && string.Equals(na, Normalize(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>사용자·머신 임시 폴더들(정규화된 형태).</summary>
    internal static IEnumerable<string> TempRoots() {
        string localTemp = null, winTemp = null;
        try { localTemp = Path.Combine(Core.Paths.FlowFolders.LocalRoot, "Temp"); }
        catch (Exception ex) { DiagLog.Warn(nameof(AutostartLocation), "LocalAppData: " + ex.Message); }
        try { winTemp = Path.Combine(Core.Paths.FlowFolders.WindowsDir, "Temp"); }
        catch (Exception ex) { DiagLog.Warn(nameof(AutostartLocation), "Windows: " + ex.Message); }
        // Roots that repeat each other are harmless, because a match on any one of them is enough.
        foreach (var cand in new[] { Path.GetTempPath(), Environment.GetEnvironmentVariable("TEMP"), Environment.GetEnvironmentVariable("TMP"), localTemp, winTemp }) {
            var n = Normalize(cand);
            if (n.Length > 0) yield return n;
        }
    }

    /// <summary>
    /// 임시 폴더(%TEMP%) 아래 실행 파일인지. 설치기 사본(스테이징)은 곧 지워질 경로라
    /// 이를 등록하면 부팅마다 고아 경로로 즉시 에러창이 뜬다.
    /// </summary>
    public static bool IsTransient(string exePath) {
        var exe = Normalize(exePath);
        if (exe.Length == 0) return false;
        foreach (var temp in TempRoots()) {
            // The separator is appended so that a sibling such as "Temp2" is not taken as being
            // under "Temp".
            if (exe.StartsWith(temp + "\\", StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// 등록 지점의 가드. 일시 폴더 경로면 거부하고 로그를 남긴다.
    /// </summary>
    /// <param name="exePath">등록하려는 실행 파일 경로.</param>
    /// <param name="origin">로그 출처(호출 지점, 예: FreeFileSyncAutostart).</param>
    /// <param name="name">로그에 쓸 작업·Run 이름.</param>
    internal static bool RejectTransient(string exePath, string origin, string name) {
        if (!IsTransient(exePath)) return false;
        DiagLog.Error(origin, "자동 시작 등록 거부(" + name + ") — 임시 폴더의 실행 파일은 등록하지 않습니다(설치기 사본은 곧 지워짐): " + exePath);
        return true;
    }
}
