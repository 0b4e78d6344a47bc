using System.Text.Json;
using System.Text.Json.Serialization;

namespace DorraTra.UI.Controls
{
    /// <summary>곁창(<see cref="FlowDockPanel"/>) 하나의 상태 — 열림, 분리, 패널 폭.
    /// 저장값이기도 하고, <see cref="Services.FlowLayoutReset"/>가 되돌릴 기본값이기도 하다.</summary>
    public sealed record FlowDockStateEntry(bool IsOpen, bool IsFloating, double PanelWidth);

    /// <summary>곁창 상태를 창 간에 공유하는 프로세스 전역 정적 진입점(<see cref="FlowAreaCardState"/>와 같은 꼴).</summary>
    public static class FlowDockState
    {
        /// <summary>저장소 접근 시 동기화 기준 락.</summary>
        private static readonly object Gate = new();

        private static IFlowUiStateStore? _store;

        /// <summary>폭이 NaN이어도 기록된다(읽으면 기본 폭으로 돌아간다).</summary>
        private static readonly JsonSerializerOptions Options =
            new() { NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals };

        /// <summary>전역 상태 저장소 — 기본값은 기본 경로의 <c>dock-state.json</c>(<see cref="JsonUiStateStore"/>).</summary>
        public static IFlowUiStateStore Store
        {
            get { lock (Gate) return _store ??= JsonUiStateStore.CreateDefault("dock-state.json"); }
            set { lock (Gate) _store = value; }
        }

        /// <summary>키의 저장된 곁창 상태, 없거나 읽을 수 없으면 null.</summary>
        public static FlowDockStateEntry? Get(string key)
        {
            if (Store.GetString(key) is not { Length: > 0 } json) return null;
            // A hand-edited or truncated value reads as "nothing saved", so the panel keeps its
            // authored state instead of failing to load.
            try { return JsonSerializer.Deserialize<FlowDockStateEntry>(json, Options); }
            catch (JsonException) { return null; }
        }

        /// <summary>키에 곁창 상태 기록 — 한 값(JSON 문자열)으로 저장해 세 값이 함께 바뀐다.</summary>
        public static void Set(string key, FlowDockStateEntry entry)
            => Store.SetString(key, JsonSerializer.Serialize(entry, Options));
    }
}
