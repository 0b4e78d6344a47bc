namespace DorraTra.Core.Time;

/// <summary>이번 실행(세션)에 대한 사실.</summary>
public static class AppSession
{
    private static readonly Lazy<DateTime?> _startedUtc = new(ReadStart);

    /// <summary>이 프로세스가 시작한 시각(UTC). 운영체제가 알려 주지 않으면 <c>null</c>.</summary>
    public static DateTime? StartedUtc => _startedUtc.Value;

    private static DateTime? ReadStart()
    {
        try
        {
            using var self = System.Diagnostics.Process.GetCurrentProcess();
            return self.StartTime.ToUniversalTime();
        }
        catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException
                                   or System.ComponentModel.Win32Exception)
        {
            return null;
        }
    }
}
