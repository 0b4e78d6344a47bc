using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using DorraTra.Core.Logging;
using DorraTra.Core.Text;

namespace DorraTra.Core.Diagnostics;

/// <summary>
/// 예외를 사용자에게 보일 한 줄로 바꾼다 — 흔한 원인(권한, 파일 없음, 디스크, 네트워크, 시간 초과 …)은
/// <see cref="LibraryText"/> 의 <c>Core_Err_*</c>·<c>Core_Http_*</c> 문구로, 그 밖에는 예외 메시지의 첫 줄로.
/// </summary>
public static class FriendlyExceptionMessage
{
    private const string LogArea = "FriendlyExceptionMessage";

    /// <summary>
    /// 한 줄 설명. <paramref name="log"/> 가 켜져 있으면 원래 예외를 진단 로그에 남긴다 — 호출부가 따로
    /// 남기는 곳에서는 <c>false</c> 를 준다.
    /// </summary>
    public static string Describe(Exception ex, bool log = true)
    {
        ArgumentNullException.ThrowIfNull(ex);
        if (log) DiagLog.Warn(LogArea, $"{ex.GetType().Name}: {ex.Message}");
        return Text(Unwrap(ex));
    }

    private static Exception Unwrap(Exception ex)
    {
        while (true)
        {
            if (ex is AggregateException { InnerExceptions.Count: 1 } agg) ex = agg.InnerExceptions[0];
            else if (ex is TargetInvocationException { InnerException: { } inner }) ex = inner;
            else return ex;
        }
    }

    private static string Text(Exception ex) => ex switch
    {
        TaskCanceledException { InnerException: TimeoutException } or TimeoutException =>
            LibraryText.Get("Core_Err_Timeout", "시간이 초과되었습니다."),
        OperationCanceledException => LibraryText.Get("Core_Err_Cancelled", "작업이 취소되었습니다."),
        UnauthorizedAccessException => LibraryText.Get("Core_Err_AccessDenied", "접근 권한이 없습니다."),
        FileNotFoundException { FileName: { Length: > 0 } name } =>
            LibraryText.Format("Core_Err_FileNotFoundFormat", "파일을 찾을 수 없습니다: {0}", Path.GetFileName(name)),
        FileNotFoundException => LibraryText.Get("Core_Err_FileNotFound", "파일을 찾을 수 없습니다."),
        DirectoryNotFoundException => LibraryText.Get("Core_Err_PathNotFound", "경로를 찾을 수 없습니다."),
        PathTooLongException => LibraryText.Get("Core_Err_PathTooLong", "경로가 너무 깁니다."),
        // ERROR_HANDLE_DISK_FULL(39)·ERROR_DISK_FULL(112), ERROR_SHARING_VIOLATION(32)·ERROR_LOCK_VIOLATION(33)
        IOException io when (io.HResult & 0xFFFF) is 39 or 112 => LibraryText.Get("Core_Err_DiskFull", "디스크 공간이 부족합니다."),
        IOException io when (io.HResult & 0xFFFF) is 32 or 33 => LibraryText.Get("Core_Err_FileInUse", "다른 프로그램이 파일을 사용 중입니다."),
        JsonException => LibraryText.Get("Core_Err_Json", "데이터 형식이 올바르지 않습니다."),
        OutOfMemoryException => LibraryText.Get("Core_Err_OutOfMemory", "메모리가 부족합니다."),
        HttpRequestException { StatusCode: { } status } => HttpText(status),
        HttpRequestException { InnerException: SocketException } or HttpRequestException { HttpRequestError: HttpRequestError.ConnectionError or HttpRequestError.NameResolutionError } =>
            LibraryText.Get("Core_Err_ServerUnreachable", "서버에 연결할 수 없습니다."),
        SocketException se => LibraryText.Format("Core_Err_SocketFormat", "네트워크 오류({0})", se.SocketErrorCode),
        _ => FirstLine(ex.Message) is { Length: > 0 } line ? line : LibraryText.Get("Core_Err_Unknown", "알 수 없는 오류가 발생했습니다."),
    };

    private static string HttpText(HttpStatusCode status) => (int)status switch
    {
        401 => LibraryText.Get("Core_Http_401", "로그인이 필요합니다."),
        403 => LibraryText.Get("Core_Http_403", "권한이 없습니다."),
        404 => LibraryText.Get("Core_Http_404", "요청한 항목을 찾을 수 없습니다."),
        408 => LibraryText.Get("Core_Http_408", "서버 응답 시간이 초과되었습니다."),
        429 => LibraryText.Get("Core_Http_429", "요청이 너무 많습니다. 잠시 후 다시 시도하세요."),
        >= 500 and < 600 => LibraryText.Format("Core_Http_5xxFormat", "서버 오류가 발생했습니다({0}).", (int)status),
        _ => LibraryText.Format("Core_Http_OtherFormat", "요청이 실패했습니다({0}).", (int)status),
    };

    private static string FirstLine(string? message)
    {
        var m = (message ?? "").Trim();
        var nl = m.IndexOfAny(['\r', '\n']);
        return nl >= 0 ? m[..nl].TrimEnd() : m;
    }
}
