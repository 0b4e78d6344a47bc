using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using DorraTra.Core.Logging;

namespace DorraTra.Platform.Instance
{
    /// <summary>
    /// 두번째 인스턴스가 받은 파일 경로 목록을 실행 중인 첫 인스턴스에게 넘기는 통로.
    ///
    /// 프레이밍: SingleInstanceGuard 파이프는 "한 메시지=한 줄". JSON 한 줄로 직렬화해 그대로 보낸다.
    /// 중복 받음(같은 요청이 두 번 닿을 수 있다)은 요청 번호로 거른다.
    /// </summary>
    public sealed class FileHandoffChannel : IDisposable
    {
        private const string LogArea = "FileHandoff";

        /// <summary>중복을 거르려고 기억할 최근 요청 번호의 개수.</summary>
        private const int MaxRemembered = 64;

        private readonly SingleInstanceGuard _guard;

        /// <summary>Mutex/파이프 이름의 밑(SingleInstanceGuard 에게 Local\ 과 .FileHandoff 를 붙여 넘긴다).</summary>
        public string Name { get; }

        private readonly LinkedList<string> _recent = new();
        private readonly object _gate = new();

        public FileHandoffChannel(string name)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(name);
            Name = name;
            // The mutex name starts with Local\, so only one holder is allowed per session. The
            // pipe base is name + ".FileHandoff", and the guard adds a session suffix to it.
            _guard = CreateGuard(name);
        }

        private static SingleInstanceGuard CreateGuard(string name) =>
            new("Local\\" + name + ".FileHandoff", name + ".FileHandoff");

        /// <summary>
        /// 이 프로세스가 통로를 쥐고 받기를 켠다. 받은 경로 목록(중복 거른 것·빈 값 뺀 것)은
        /// 파이프 스레드에서 <paramref name="onFiles"/> 로 준다.
        /// 이미 다른 프로세스가 통로를 쥐고 있으면 듣지 않고 false 를 돌려준다.
        /// </summary>
        public bool StartListening(Action<IReadOnlyList<string>> onFiles)
        {
            ArgumentNullException.ThrowIfNull(onFiles);

            // Only the process that wins the mutex serves the pipe. A loser never listens, so it
            // cannot steal or split handoffs.
            if (!_guard.TryAcquire())
            {
                DiagLog.Warn(LogArea, Name + ": 파일 넘김 통로를 다른 인스턴스가 쥐고 있음 — 듣지 않음");
                return false;
            }

            // This runs on the guard's listener thread, not the UI thread. Accept returns null for
            // malformed, incomplete or repeated lines, and those never reach onFiles.
            _guard.StartListening(message =>
            {
                IReadOnlyList<string>? files = Accept(message);
                if (files != null)
                    onFiles(files);
            });
            return true;
        }

        /// <summary>
        /// 실행 중인 인스턴스에게 경로 목록을 건넨다(빈 목록은 보내지 않고 false). 닿지 않음·응답 없음은
        /// 예외가 아니라 false.
        /// </summary>
        public static bool Send(string name, IReadOnlyList<string> paths, int connectTimeoutMs = SingleInstanceGuard.DefaultConnectTimeoutMs)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(name);
            ArgumentNullException.ThrowIfNull(paths);
            if (paths.Count == 0)
                return false;

            using SingleInstanceGuard guard = CreateGuard(name);
            // Each Send creates a fresh request number. Calling Send twice with the same paths is
            // therefore delivered twice. Only a line that arrives again with the same rid is
            // filtered out.
            return guard.SendToRunningInstance(Encode(Guid.NewGuid().ToString("N"), paths), connectTimeoutMs);
        }

        /// <summary>파이프 한 줄로 만든다(요청 번호 + 경로 목록).</summary>
        internal static string Encode(string rid, IReadOnlyList<string> paths) =>
            JsonSerializer.Serialize(new Envelope { Rid = rid, Paths = paths.ToList() });

        /// <summary>
        /// 받은 한 줄에서 경로 목록을 꺼낸다. 요청 번호·경로가 비었거나 번호가 최근 목록에 들어 있으면(중복) null.
        /// </summary>
        internal IReadOnlyList<string>? Accept(string message)
        {
            Envelope? envelope;
            try
            {
                envelope = JsonSerializer.Deserialize<Envelope>(message);
            }
            catch (JsonException ex)
            {
                DiagLog.Warn(LogArea, Name + ": 해석 못 한 메시지 무시: " + ex.Message);
                return null;
            }

            var paths = envelope?.Paths;
            // The rid is checked only after paths are known to be non-empty. A message with paths
            // but a blank rid is still dropped, because deduplication has nothing to key on.
            if (paths is not { Count: > 0 } || string.IsNullOrWhiteSpace(envelope!.Rid))
            {
                DiagLog.Warn(LogArea, Name + ": 요청 번호·경로 없는 메시지 무시");
                return null;
            }

            // _recent is a plain LinkedList, so every read and write of it stays under _gate.
            lock (_gate)
            {
                if (_recent.Contains(envelope.Rid))
                {
                    DiagLog.Info(LogArea, Name + ": 같은 요청(" + envelope.Rid + ") 다시 옴 — 무시");
                    return null;
                }
                _recent.AddLast(envelope.Rid);
                // This is a sliding window of 64 request numbers. The 65th distinct rid evicts the
                // oldest one, so a repeat that arrives after 64 other requests is accepted again.
                while (_recent.Count > MaxRemembered)
                    _recent.RemoveFirst();
            }
            // The rid is already recorded before blank entries are stripped. A message made only
            // of blank paths therefore yields an empty list, and that list is still passed on.
            return paths.Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
        }

        public void Dispose() => _guard.Dispose();

        /// <summary>파이프 한 줄: 중복 거르기 번호(rid)와 경로 목록(속성명은 파이프 계약이라 짧게 고정한다).</summary>
        private sealed class Envelope
        {
            /// <summary>
            /// "rid" and "paths" are the wire names both sides depend on. Renaming them breaks
            /// handoff between instances built from different code.
            /// </summary>
            [JsonPropertyName("rid")]
            public string? Rid { get; set; }

            [JsonPropertyName("paths")]
            public List<string>? Paths { get; set; }
        }
    }
}
