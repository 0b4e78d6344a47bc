using System;
using System.IO;
using System.Reflection;
using System.Text.Json;
using DorraTra.Core.IO;
using DorraTra.Core.Logging;
using DorraTra.Core.Paths;

namespace DorraTra.UI.Controls
{
    /// <summary>FlowAreaCard 펼침/접힘을 창 간에 공유하는 상태 저장소.</summary>
    public interface IFlowUiStateStore
    {
        /// <summary>키의 저장된 불리값을 반환, 없으면 null.</summary>
        bool? GetBool(string key);

        /// <summary>키에 불리값을 저장한다.</summary>
        void SetBool(string key, bool value);

        /// <summary>문자열 상태 획득. 기본 null.</summary>
        string? GetString(string key) => null;

        /// <summary>문자열 상태 기록. 기본 no-op(이전 구현 호환).</summary>
        void SetString(string key, string? value)
        {
        }

        /// <summary>모든 상태 삭제. 기본 no-op(이전 구현 호환).</summary>
        void Clear()
        {
        }
    }

    /// <summary>전체 접힘 상태를 제공하는 프로세스 전역 정적 진입점.</summary>
    public static class FlowAreaCardState
    {
        /// <summary>저장소 접근 시 동기화 기준 락.</summary>
        private static readonly object Gate = new();

        private static IFlowUiStateStore? _store;

        /// <summary>전역 상태 저장소 — 기본값은 기본 경로의 <see cref="JsonUiStateStore"/>.</summary>
        public static IFlowUiStateStore Store
        {
            // Created lazily under the lock, so concurrent first use yields one store and an
            // assigned Store is never replaced.
            get { lock (Gate) return _store ??= JsonUiStateStore.CreateDefault(); }
            set { lock (Gate) _store = value; }
        }

        /// <summary>키의 저장된 불리값 반환 — 위임 호출.</summary>
        public static bool? Get(string key) => Store.GetBool(key);

        /// <summary>키에 불리값 기록 — 위임 호출.</summary>
        public static void Set(string key, bool value) => Store.SetBool(key, value);

        /// <summary>키의 저장된 문자열 반환 — 위임 호출.</summary>
        public static string? GetString(string key) => Store.GetString(key);

        /// <summary>키에 문자열 기록 — 위임 호출.</summary>
        public static void SetString(string key, string? value) => Store.SetString(key, value);
    }

    /// <summary>메모리 전용 상태 저장소(테스트/폴백용).</summary>
    public sealed class MemoryUiStateStore : IFlowUiStateStore
    {
        /// <summary>불리값 상태 맵.</summary>
        private readonly System.Collections.Generic.Dictionary<string, bool> _map = new();

        /// <summary>문자열 상태 맵.</summary>
        private readonly System.Collections.Generic.Dictionary<string, string> _texts = new();

        /// <summary>불리값 획득.</summary>
        public bool? GetBool(string key) { lock (_map) return _map.TryGetValue(key, out var v) ? v : null; }

        /// <summary>불리값 기록.</summary>
        public void SetBool(string key, bool value) { lock (_map) _map[key] = value; }

        /// <summary>문자열 획득.</summary>
        public string? GetString(string key)
        {
            // Both maps share the _map lock, so Clear empties them as one step relative to readers
            // and writers.
            lock (_map)
                return _texts.TryGetValue(key, out var v) ? v : null;
        }

        /// <summary>문자열 기록 — null이면 키 삭제.</summary>
        public void SetString(string key, string? value)
        {
            lock (_map)
            {
                // Null removes the key, so a later read returns null just as for a key never
                // written.
                if (value is null) _texts.Remove(key);
                else _texts[key] = value;
            }
        }

        /// <summary>두 맵 비움.</summary>
        public void Clear()
        {
            lock (_map)
            {
                _map.Clear();
                _texts.Clear();
            }
        }
    }

    /// <summary>JSON 파일 기반 상태 저장소 — 창 간 공유/재시작 유지.</summary>
    public sealed class JsonUiStateStore : IFlowUiStateStore
    {
        private const string LogArea = nameof(FlowAreaCardState);
        private readonly JsonFileStore<UiStateData> _file;

        /// <summary>파일 경로 기반 생성자.</summary>
        public JsonUiStateStore(string path)
        {
            _file = new JsonFileStore<UiStateData>(path);
        }

        /// <summary>현재 보관 파일 경로(진단 로그용).</summary>
        public string FilePath => _file.FilePath;

        /// <summary>기본 경로에 작성한 상태 파일(곁창 상태는 <c>dock-state.json</c>).</summary>
        internal static JsonUiStateStore CreateDefault(string fileName = "ui-state.json")
        {
            // The entry assembly name separates state files per app under the same root; without
            // an entry assembly it falls back to the suite name.
            var company = Assembly.GetEntryAssembly()?.GetName().Name ?? "DorraTra";
            // A non-empty environment value moves the root; an empty one is treated as unset.
            var overrideRoot = Environment.GetEnvironmentVariable("FLOWRPA_SUITE_DIR");
            var suiteRoot = (overrideRoot is { Length: > 0 })
                ? Path.Combine(overrideRoot, "DorraTra")
                : Path.Combine(FlowFolders.RoamingRoot, "DorraTra");
            return new JsonUiStateStore(Path.Combine(suiteRoot, company, fileName));
        }

        /// <summary>불리값 획득.</summary>
        public bool? GetBool(string key)
        {
            try
            {
                // Every read loads the file, so changes written by another window are seen.
                return _file.Load().Flags.TryGetValue(key, out var v) ? v : null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                DiagLog.Warn(LogArea, $"읽기 실패({ex.GetType().Name}): {ex.Message} — {FilePath}");
                return null;
            }
        }

        /// <summary>불리값 기록.</summary>
        public void SetBool(string key, bool value)
        {
            try
            {
                // Writes go through Update as a read-modify-write, so other keys already in the
                // file survive.
                _file.Update(d => { d.Flags[key] = value; return d; });
            }
            catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException)
            {
                DiagLog.Warn(LogArea, $"저장 실패({ex.GetType().Name}): {ex.Message} — {FilePath}");
            }
        }

        /// <summary>문자열 획득.</summary>
        public string? GetString(string key)
        {
            try
            {
                var d = _file.Load();
                // Files written before Texts existed deserialize with Texts null, so it is checked
                // before lookup.
                return d.Texts is not null && d.Texts.TryGetValue(key, out var v) ? v : null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                DiagLog.Warn(LogArea, $"읽기 실패({ex.GetType().Name}): {ex.Message} — {FilePath}");
                return null;
            }
        }

        /// <summary>문자열 기록 — null이면 키 삭제.</summary>
        public void SetString(string key, string? value)
        {
            try
            {
                _file.Update(d =>
                {
                    // Created on first string write, for files that have no Texts yet.
                    d.Texts = (d.Texts ??= new());
                    if (value is null) d.Texts.Remove(key);
                    else d.Texts[key] = value;
                    return d;
                });
            }
            catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException)
            {
                DiagLog.Warn(LogArea, $"저장 실패({ex.GetType().Name}): {ex.Message} — {FilePath}");
            }
        }

        /// <summary>상태 파일의 모든 키·값 전체 삭제.</summary>
        public void Clear()
        {
            try
            {
                // Texts may be null in older files, hence the null-conditional clear.
                _file.Update(d => { d.Flags.Clear(); d.Texts?.Clear(); return d; });
            }
            catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException)
            {
                DiagLog.Warn(LogArea, $"비우기 실패({ex.GetType().Name}): {ex.Message} — {FilePath}");
            }
        }

        /// <summary>상태 파일 영속 데이터(Flags/Texts).</summary>
        public sealed class UiStateData
        {
            /// <summary>키별 불리값 상태 맵.</summary>
            public System.Collections.Generic.Dictionary<string, bool> Flags { get; set; } = new();

            /// <summary>문자열 상태 맵 — Flags와 별도(역호환). 기존 파일엔 키 없음.</summary>
            public System.Collections.Generic.Dictionary<string, string>? Texts { get; set; } = new();
        }
    }
}
