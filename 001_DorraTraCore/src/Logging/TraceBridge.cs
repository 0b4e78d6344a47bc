using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.Text;

namespace DorraTra.Core.Logging;

/// <summary>
/// 코어/UI가 쓰는 <see cref="System.Diagnostics.Trace.WriteLine(string)"/> 행을 진단 로그로 잇는
/// 다리(bridge).
/// <para>이 다리가 없으면 <see cref="Trace"/>로만 출력된 진단 행은 파일에 남지 않는다. 잡은 줄은
/// <c>DiagLog</c>에 실어, 실패처럼 보이는 줄은 경고로, 나머지는 정보로 기록한다.</para>
/// </summary>
public static class TraceBridge
{
    private static FlowTraceListener? _listener;

    private static readonly object _gate = new();

    /// <summary>DiagLog가 억제한 누적 건수를 그대로 돌려준다.</summary>
    public static long SuppressedCount => DiagLog.SuppressedCount;

    private static readonly string[] _failureWords =
        { "실패", "오류", "예외", "fail", "error", "exception", "denied", "거부" };

    public static bool IsInstalled => _listener != null;

    /// <summary>
    /// <see cref="System.Diagnostics.Trace"/> 청취자를 추가한다. 이미 설치돼 있으면 아무것도 하지 않고,
    /// 실패는 경고 로그로 남긴다.
    /// </summary>
    public static void Install(string category = "Trace", int dedupWindowMs = 2000,
        int maxLinesPerMinute = 600, int repeatWindowMinutes = 15)
    {
        lock (_gate)
        {
            if (_listener != null) return;
            try
            {
                var l = new FlowTraceListener(category);
                Trace.Listeners.Add(l);
                // The listener is recorded only after Add succeeds, so a failed Install can be
                // retried.
                _listener = l;
            }
            catch (Exception ex)
            {
                DiagLog.Warn("TraceBridge", "Install 실패: " + ex.GetType().Name + ": " + ex.Message);
            }
        }
    }

    public static void Uninstall()
    {
        lock (_gate)
        {
            if (_listener == null) return;
            try { Trace.Listeners.Remove(_listener); }
            catch (Exception ex) { DiagLog.Warn("TraceBridge", "Uninstall 실패: " + ex.Message); }
            _listener = null;
        }
    }

    // 재진입 보호 — DiagLog 기록 중 Trace로 되돌아온 줄은 _inWrite 스레드 정적 플래그로 무시한다.
    private sealed class FlowTraceListener : TraceListener
    {
        [ThreadStatic] private static bool _inWrite;

        // Write로 들어온 조각은 다음 WriteLine이나 Flush 때 한 줄로 모아 보낸다.
        private readonly string _category;
        private readonly object _sync = new();
        private readonly StringBuilder _partial = new();

        public FlowTraceListener(string category)
        {
            _category = string.IsNullOrWhiteSpace(category) ? "Trace" : category;
        }

        public override void Write(string? message)
        {
            // Fragments written while forwarding on this thread are dropped rather than buffered.
            if (message == null || _inWrite) return;
            lock (_sync) _partial.Append(message);
        }

        public override void WriteLine(string? message)
        {
            if (_inWrite) return;
            string text;
            lock (_sync)
            {
                if (_partial.Length > 0)
                {
                    // Pending fragments are joined with this message into a single log line.
                    _partial.Append(message);
                    text = _partial.ToString();
                    _partial.Clear();
                }
                else
                {
                    text = message ?? string.Empty;
                }
            }

            // Empty lines are not forwarded.
            if (text.Length == 0) return;

            // Any Trace output that DiagLog produces on this thread while logging is ignored,
            // which prevents a loop.
            _inWrite = true;
            try
            {
                if (LooksLikeFailure(text))
                    DiagLog.Warn(_category, text);
                else
                    DiagLog.Info(_category, text);
            }
            catch
            {
                // TraceBridge는 진단 경로입니다. 여기서 실패가 다시 Trace.WriteLine으로 되돌아오면 안 됩니다.
            }
            finally
            {
                _inWrite = false;
            }
        }

        public override void Flush()
        {
            string? leftover = null;
            lock (_sync)
            {
                if (_partial.Length > 0) { leftover = _partial.ToString(); _partial.Clear(); }
            }
            // The leftover goes through WriteLine, so an empty buffer and _partial are handled the
            // same way.
            if (leftover != null) WriteLine(leftover);
        }
    }

    internal static bool LooksLikeFailure(string line)
    {
        foreach (var word in _failureWords)
            if (line.Contains(word, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }
}
