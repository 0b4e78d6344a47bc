using System.IO;
using System.Text;

namespace DorraTra.Platform.Bus;

/// <summary>스트림에서 개행(\n)으로 끝나는 UTF-8 줄을 하나씩 읽는다. 너무 긴 줄은 <see cref="TooLong"/> 표지로 돌려준다.</summary>
internal sealed class FlowBusLineReader {
    /// <summary>한도를 넘는 줄의 표지(정상 JSON 줄과 겹치지 않게 NUL 로 시작).</summary>
    public const string TooLong = "\0too-long";

    private readonly Stream _stream;
    private readonly int _max;
    private int _start;
    private int _end;
    private readonly byte[] _buf = new byte[4096];

    public FlowBusLineReader(Stream s, int maxBytes = 256 * 1024) {
        _stream = s;
        _max = maxBytes;
    }

    /// <summary>다음 줄(끝의 \r 제거). 스트림이 끝났고 남은 바이트가 없으면 null.</summary>
    public async Task<string?> ReadLineAsync(CancellationToken ct) {
        using var acc = new MemoryStream();
        while (true) {
            // The search resumes from _start, so bytes left over after the previous line are read
            // first.
            for (var i = _start; i < _end; i++) {
                if (_buf[i] == (byte)'\n') {
                    acc.Write(_buf, _start, i - _start);
                    _start = i + 1;
                    return Decode(acc);
                }
            }
            // Partial bytes with no newline are moved into acc and the buffer is reused from the
            // start.
            acc.Write(_buf, _start, _end - _start);
            _start = _end = 0;
            // The limit is checked only between reads, so a line can go up to one buffer (4096
            // bytes) past _max before TooLong is returned.
            if (acc.Length > _max) return TooLong;
            var read = await _stream.ReadAsync(_buf.AsMemory(0, _buf.Length), ct).ConfigureAwait(false);
            // At end of stream a final line without a newline is still returned, and null only
            // when nothing is left.
            if (read == 0) return acc.Length == 0 ? null : Decode(acc);
            _end = read;
        }
    }

    private static string Decode(MemoryStream acc) {
        var line = Encoding.UTF8.GetString(acc.GetBuffer(), 0, (int)acc.Length);
        // This strips one trailing CR, so CRLF framing reads the same as LF framing.
        return line.EndsWith('\r') ? line[..^1] : line;
    }
}
