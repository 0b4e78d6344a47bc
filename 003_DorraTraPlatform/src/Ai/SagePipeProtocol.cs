using System.IO.Pipes;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Text;

namespace DorraTra.Platform.Ai;

/// <summary>
/// Newline-delimited UTF-8 JSON wire format for the Flow Sage local channel.
/// The pipe name is derived from the current user's SID, so client and server
/// must compute it the same way.
/// </summary>
public static class SagePipeProtocol
{
    public const int Version = 1;

    /// <summary>
    /// Maximum accepted length, in CHARS, of one reply line (48 Mi chars). Large enough for a
    /// legitimate reply carrying an encoded image, while still bounding an abusive one: an
    /// oversized line fails the single offending call instead of exhausting memory.
    /// </summary>
    public const int MaxLineChars = 48 * 1024 * 1024;

    // ---- server -> client event names ----
    public const string EvStatus = "status";
    public const string EvStage = "stage";
    public const string EvDelta = "delta";
    public const string EvDone = "done";
    public const string EvError = "error";
    public const string EvProgress = "progress";

    // ---- error codes ----
    public const string ErrBusy = "busy";
    public const string ErrNoModel = "no_model";
    public const string ErrCloud = "cloud_refused";
    public const string ErrTimeout = "timeout";
    public const string ErrImage = "image_not_supported";
    public const string ErrFailed = "failed";
    public const string ErrBadRequest = "bad_request";
    public const string ErrUnsupported = "unsupported";
    public const string ErrPolicy = "policy_disabled";

    /// <summary>Per-user pipe name; falls back to the user name when the SID is unavailable.</summary>
    public static string PipeName
    {
        get
        {
            string user;
            // Prefers the SID because it is unique per account; User can be null, so the user name
            // is the fallback in both that case and the security exception.
            try { user = WindowsIdentity.GetCurrent().User?.Value ?? Environment.UserName; }
            catch (System.Security.SecurityException) { user = Environment.UserName; }
            // Both ends must build this exact string, or the client looks for a pipe the server
            // never created.
            return "FlowSage.Suite." + user;
        }
    }

    /// <summary>
    /// No BOM, because a preamble would corrupt the first JSON line on the wire.
    /// </summary>
    public static readonly Encoding Utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

    /// <summary>
    /// Builds a UTF-8 StreamReader over <paramref name="s"/> that leaves the underlying stream open,
    /// so the caller can dispose the reader without closing the pipe.
    /// </summary>
    public static StreamReader CreateReader(Stream s) => new StreamReader(s, Utf8, false, 65536, leaveOpen: true);

    /// <summary>
    /// Public callers always get the 48 Mi char cap; only internal code may pass another bound.
    /// </summary>
    public static Task<string?> ReadLineAsync(StreamReader reader, CancellationToken ct) =>
        ReadLineAsync(reader, MaxLineChars, ct);

    /// <summary>
    /// Per-reader accumulation state: the char buffer, the read position and the end-of-stream flag.
    /// Kept per reader so characters read past one line's terminator are not lost for the next line.
    /// </summary>
    private sealed class LineState
    {
        public readonly char[] Buf = new char[16 * 1024];
        public int Pos, Len;
        public bool Eof;
    }

    /// <summary>
    /// Weak keys let the buffered state be collected with its reader, and characters read past one
    /// line's newline survive to the next call.
    /// </summary>
    private static readonly ConditionalWeakTable<StreamReader, LineState> LineStates = new();

    /// <summary>
    /// Reads ONE line (terminator trimmed), or whatever was accumulated / null at EOF.
    ///
    /// Chunked <see cref="StreamReader.ReadAsync(Memory{char}, CancellationToken)"/> keeps exactly one
    /// read in flight at a time, and a short read simply loops until the terminator is found.
    /// Accumulation is bounded by <paramref name="maxChars"/>: exceeding it throws an
    /// <see cref="InvalidDataException"/> with the "line too long" marker.
    /// </summary>
    internal static async Task<string?> ReadLineAsync(StreamReader reader, int maxChars, CancellationToken ct)
    {
        // Calls on the same reader must not overlap, since they share Pos, Len and Buf.
        var st = LineStates.GetValue(reader, _ => new LineState());

        StringBuilder? sb = null;
        while (true)
        {
            if (st.Pos >= st.Len)
            {
                // Once EOF is seen, every later call returns null without reading again.
                if (st.Eof) return sb?.ToString(); // (null only if nothing was read at all → true EOF)
                // A short read is fine; the loop keeps reading until a newline or EOF.
                st.Len = await reader.ReadAsync(st.Buf.AsMemory(), ct).ConfigureAwait(false);
                st.Pos = 0;
                // A partial last line with no terminator is still returned; a following call then
                // yields null.
                if (st.Len == 0)
                {
                    st.Eof = true;
                    return sb?.ToString();
                }
            }

            // Searches only the unread window [Pos, Len), so stale characters from an earlier fill
            // are never matched.
            int nl = Array.IndexOf(st.Buf, '\n', st.Pos, st.Len - st.Pos);
            int segLen = (nl < 0 ? st.Len : nl) - st.Pos;

            sb ??= new StringBuilder();
            // Checked before appending, so at most maxChars characters are ever buffered; the
            // newline itself does not count.
            if (sb.Length + segLen > maxChars)
                throw new System.IO.InvalidDataException("line too long");
            sb.Append(st.Buf, st.Pos, segLen);

            // Anything after the newline stays in Buf for the next call.
            st.Pos = nl < 0 ? st.Len : nl + 1; // consume the terminator too
            if (nl >= 0) break;
        }

        // Strips a CRLF ending, so "abc\r\n" gives "abc"; a lone "\r" mid-line is kept.
        if (sb.Length > 0 && sb[^1] == '\r') sb.Length--;
        return sb.ToString();
    }

    /// <summary>Writes <paramref name="json"/> followed by a newline and flushes the stream.</summary>
    public static async Task WriteLineAsync(Stream s, string json, CancellationToken ct)
    {
        // Appending here means json must not contain a raw newline, or the reader splits it into
        // two lines.
        byte[] bytes = Utf8.GetBytes(json + "\n");
        await s.WriteAsync(bytes, ct).ConfigureAwait(false);
        await s.FlushAsync(ct).ConfigureAwait(false);
    }
}
