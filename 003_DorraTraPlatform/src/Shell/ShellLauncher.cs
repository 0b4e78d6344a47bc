using System;
using System.Buffers;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using DorraTra.Core.Diagnostics;
using DorraTra.Core.Logging;
using DorraTra.Core.Paths;
using DorraTra.Core.Process;
using DorraTra.Core.Text;
using DorraTra.Platform.Security;

namespace DorraTra.Platform.Shell;

/// <summary>
/// Opens URLs and folders via the Shell. Failures (missing app, cancelled prompt) are
/// logged, not thrown — opening a browser is best-effort.
/// </summary>
public static class ShellLauncher
{
    /// <summary>경고 로그 훅 — 없으면 DiagLog.Info 로 남긴다.</summary>
    public static Action<string, string>? WarnLogger { get; set; }

    private static void Warn(string message)
    {
        // 훅이 꽂혀 있으면 훅으로, 없으면 DiagLog 로 남긴다.
        var hook = WarnLogger;
        if (hook is not null)
        {
            hook("Shell", message);
        }
        else
        {
            // When no hook is set, warnings are written at Info level, not Warn.
            DiagLog.Info("Shell", message ?? "");
        }
    }

    public static void OpenUrl(string url)
    {
        // Only absolute http/https URLs pass; empty or unparsable values are rejected before
        // anything is launched.
        if (!IsAllowedUrl(url))
        {
            // Reject non-web schemes and empty values so a bad href can't drag in
            // a local file or arbitrary command.
            Warn($"OpenUrl 거부 (허용된 스킴 아님 — http/https만): {url}");
            return;
        }

        try
        {
            StartShell(url);
        }
        catch (Win32Exception ex)
        {
            Warn($"OpenUrl 실패 ({url}): {ex.Message}");
        }
    }

    /// <summary>
    /// Opens an http/https URL (or, when <paramref name="allowMailto"/> is true, a mailto: link)
    /// and reports whether it launched — for user-initiated actions where silence on failure
    /// would leave the user wondering (unlike <see cref="OpenUrl"/>'s fire-and-forget).
    /// </summary>
    public static bool TryOpenUrl(string url, out string? error, bool allowMailto = false)
    {
        error = null;
        if (!IsAllowedUrl(url, allowMailto))
        {
            error = $"허용되지 않은 주소입니다(http/https{(allowMailto ? "/mailto" : "")}만): {url}";
            Warn($"TryOpenUrl 거부: {url}");
            return false;
        }

        try
        {
            // When elevation is unknown it is treated as elevated, so the URL goes through
            // explorer at normal rights rather than opening with a possibly elevated browser.
            if (ProcessElevation.IsElevatedOrUnknown)
            {
                // 상승된 프로세스에서는 브라우저를 일반 권한으로 띄우려고 탐색기에 URL 을 넘긴다.
                if (UnelevatedLauncher.TryStart(
                        Path.Combine(FlowFolders.WindowsDir, "explorer.exe"),
                        Quote(url),
                        null,
                        false))
                {
                    return true;
                }

                error = "일반 권한으로 브라우저를 열지 못했습니다.";
                Warn($"TryOpenUrl 일반 권한 경유 실패: {url}");
                return false;
            }

            StartShell(url);
            return true;
        }
        catch (Win32Exception ex)
        {
            error = ex.Message;
            Warn($"TryOpenUrl 실패 ({url}): {error}");
            return false;
        }
        catch (InvalidOperationException ex)
        {
            error = ex.Message;
            Warn($"TryOpenUrl 실패 ({url}): {error}");
            return false;
        }
    }

    /// <summary>
    /// OS 설정의 깊은 링크(ms-settings:*)나 Defender(windowsdefender:) 를 연다.
    /// 허용 스킴은 이 둘로 고정 — http 는 허용하지 않는다.
    /// </summary>
    public static bool TryOpenSettingsUri(string uri, out string? error)
    {
        error = null;
        if (!IsAllowedSettingsUri(uri))
        {
            error = $"허용되지 않은 주소입니다(ms-settings/windowsdefender 만): {uri}";
            Warn($"TryOpenSettingsUri 거부: {uri}");
            return false;
        }

        try
        {
            StartShell(uri);
            return true;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            error = FriendlyExceptionMessage.Describe(ex, false);
            Warn($"TryOpenSettingsUri 실패 ({uri}): {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// ms-settings: / windowsdefender: 스킴만 허용 — 따옴표·줄바꿈·공백이 있으면 거부.
    /// </summary>
    public static bool IsAllowedSettingsUri(string? uri)
    {
        if (string.IsNullOrWhiteSpace(uri))
        {
            return false;
        }

        ReadOnlySpan<char> s = uri;
        // Quotes, line breaks and spaces are refused so the value cannot be read as more than one
        // shell token.
        if (s.IndexOfAny(SettingsUriBadChars) >= 0)
        {
            return false;
        }

        // The prefix is compared ignoring case, and anything else, including http, is refused.
        return uri.StartsWith("ms-settings:", StringComparison.OrdinalIgnoreCase)
            || uri.StartsWith("windowsdefender:", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// http/https 링크와 (허용하면) mailto 링크를 통과시킨다.
    /// </summary>
    public static bool IsAllowedUrl(string? url, bool allowMailto) =>
        IsAllowedUrl(url) || (allowMailto && Uri.TryCreate(url, UriKind.Absolute, out var p) && p.Scheme == Uri.UriSchemeMailto);

    /// <summary>
    /// 명령줄 인자 하나로 넘길 값: 값 전체를 따옴표로 감싸고, 안의 따옴표는 %22 로 바꾼다.
    /// </summary>
    private static string Quote(string s) => "\"" + s.Replace("\"", "%22", StringComparison.Ordinal) + "\"";

    /// <summary>
    /// 웹 링크(http/https)만 허용한다.
    /// </summary>
    private static bool IsAllowedUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return false;
        }

        if (!Uri.TryCreate(url, UriKind.Absolute, out var parsed))
        {
            return false;
        }

        return parsed.Scheme == Uri.UriSchemeHttp || parsed.Scheme == Uri.UriSchemeHttps;
    }

    /// <summary>
    /// 설정 URI 에 있으면 안 되는 문자.
    /// </summary>
    private static readonly SearchValues<char> SettingsUriBadChars = SearchValues.Create("\"\r\n ");

    /// <summary>
    /// 폴더를 (없으면 만들어) 탐색기로 연다.
    /// </summary>
    public static void OpenFolder(string path)
    {
        try
        {
            // CreateDirectory does nothing if the folder already exists, so opening an existing
            // folder is unaffected.
            Directory.CreateDirectory(path);
            StartShell(path);
        }
        catch (Win32Exception ex)
        {
            Warn($"OpenFolder 실패 ({path}): {ex.Message}");
        }
        catch (IOException ex)
        {
            Warn($"OpenFolder IO 실패 ({path}): {ex.Message}");
        }
    }

    /// <summary>
    /// 탐색기에서 파일을 선택한 채로 연다(/select,).
    /// </summary>
    public static void SelectInExplorer(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            Warn("SelectInExplorer 거부 (빈 경로)");
            return;
        }

        try
        {
            StartShell(
                SystemExecutable.Explorer,
                $"/select,\"{filePath}\"");
        }
        catch (Win32Exception ex)
        {
            Warn($"SelectInExplorer 실패 ({filePath}): {ex.Message}");
        }
    }

    /// <summary>
    /// 폴더를 탐색기로 열고 성공 여부를 알린다.
    /// </summary>
    /// <param name="path">폴더 경로.</param>
    /// <param name="createIfMissing">true 면 없는 폴더를 만들어 연다. false 면 폴더가 없을 때 오류를 준다.</param>
    public static bool TryOpenFolder(string path, bool createIfMissing, out string? error)
    {
        error = null;
        // A blank path reports the same not-found text as a missing folder.
        if (string.IsNullOrWhiteSpace(path))
        {
            error = LibraryText.Get("Core_Err_DirNotFound", "폴더를 찾을 수 없습니다.");
            return false;
        }

        try
        {
            if (createIfMissing)
            {
                Directory.CreateDirectory(path);
            }
            else if (!Directory.Exists(path))
            {
                error = LibraryText.Get("Core_Err_DirNotFound", "폴더를 찾을 수 없습니다.");
                return false;
            }

            StartShell(path);
            return true;
        }
        catch (Exception ex) when (ex is Win32Exception or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Warn($"TryOpenFolder 실패 ({path}): {ex.Message}");
            error = FriendlyExceptionMessage.Describe(ex, false);
            return false;
        }
    }

    /// <summary>
    /// 파일을 연결된 프로그램으로 열고 성공 여부를 알린다.
    /// </summary>
    public static bool TryOpenFile(string path, out string? error)
    {
        error = null;
        // The file's existence is checked first so the caller gets a clear not-found message
        // rather than a shell error.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            error = LibraryText.Get("Core_Err_FileNotFound", "파일을 찾을 수 없습니다.");
            return false;
        }

        try
        {
            StartShell(path);
            return true;
        }
        catch (Exception ex) when (ex is Win32Exception or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Warn($"TryOpenFile 실패 ({path}): {ex.Message}");
            error = FriendlyExceptionMessage.Describe(ex, false);
            return false;
        }
    }

    /// <summary>
    /// "폴더에서 보기" — SelectInExplorer 와 달리 파일 또는 폴더 경로 모두 허용하고,
    /// 없거나 열지 못하면 false 와 오류 문구를 돌려준다.
    /// </summary>
    public static bool TryRevealInExplorer(string filePath, out string? error)
    {
        error = null;
        if (string.IsNullOrWhiteSpace(filePath)
            || (!File.Exists(filePath) && !Directory.Exists(filePath)))
        {
            error = LibraryText.Get("Core_Err_FileNotFound", "파일을 찾을 수 없습니다.");
            return false;
        }

        try
        {
            StartShell(
                SystemExecutable.Explorer,
                $"/select,\"{filePath}\"");
            return true;
        }
        catch (Exception ex) when (ex is Win32Exception or IOException or InvalidOperationException)
        {
            Warn($"TryRevealInExplorer 실패 ({filePath}): {ex.Message}");
            error = FriendlyExceptionMessage.Describe(ex, false);
            return false;
        }
    }

    private static void StartShell(string fileName, string? arguments = null)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = fileName,
            Arguments = arguments ?? string.Empty,
            UseShellExecute = true
        };
        // Shell launches may return null when an existing process handles the request; the handle
        // is disposed either way since nothing waits on it.
        Process.Start(startInfo)?.Dispose();
    }
}
