using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DorraTra.Platform.Bus;

/// <summary>프로그램 버스(v1) 메시지 — ND-JSON(UTF-8) 한 줄에 한 개.</summary>
/// <remarks>
/// 한 줄이 메시지 하나다. v 가 1 이 아니거나 종류가 없는 줄, 깨진 줄은 버린다.
/// </remarks>
internal static class FlowBusWire {
    /// <summary>
    /// Null members are left out of the JSON, so an absent optional field and a null one look the
    /// same on the wire.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new() {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>메시지 한 개를 줄 본문(개행 없는 JSON)으로 만든다.</summary>
    public static string Serialize(FlowBusMessage m) => JsonSerializer.Serialize(m, Json);

    /// <summary>줄 본문을 메시지로 읽는다. 알 수 없는 종류도 읽힌다(핸들러는 무시한다).</summary>
    public static FlowBusMessage? Parse(string line) {
        // The over-long marker starts with NUL, so it can never be a valid JSON line; it is
        // dropped here like a blank one.
        if (string.IsNullOrWhiteSpace(line) || line == FlowBusLineReader.TooLong) return null;
        try {
            var m = JsonSerializer.Deserialize<FlowBusMessage>(line, Json);
            // A message is accepted only when V is exactly 1 and Kind is non-empty; anything else
            // is dropped, not thrown.
            if (m is null || m.V != 1 || string.IsNullOrEmpty(m.Kind)) return null;
            // A null key or value in Params rejects the whole message, so handlers never see a
            // partial parameter map.
            if (m.Params is not null && m.Params.Any(kv => kv.Key is null || kv.Value is null)) return null;
            return m;
        } catch (JsonException) {
            return null;                                // 깨진 줄 하나가 파이프 전체를 끊지 않는다
        }
    }

    /// <summary>한 줄 쓰기. gate 를 넘기면 쓰기를 한 줄 단위로 직렬화한다(여러 작성자가 있어도 줄이 섞이지 않게).</summary>
    /// <remarks>개행은 이스케이프되지만 방어적으로 본문 안의 개행을 공백으로 바꿔 프레이밍을 지킨다.</remarks>
    public static async Task WriteAsync(Stream s, FlowBusMessage m, SemaphoreSlim? gate, CancellationToken ct) {
        // The newline is appended after the replacement, so every message ends up as exactly one
        // framed line.
        var bytes = System.Text.Encoding.UTF8.GetBytes(Serialize(m).Replace("\n", " ", StringComparison.Ordinal) + "\n");
        // The bytes are encoded before taking the gate, so the lock is held only for the write and
        // flush.
        if (gate is not null) await gate.WaitAsync(ct).ConfigureAwait(false);
        try { await s.WriteAsync(bytes, ct).ConfigureAwait(false); await s.FlushAsync(ct).ConfigureAwait(false); }
        finally { gate?.Release(); }
    }

    /// <summary>
    /// 버스 파이프 보안:
    /// SYSTEM 전권 · Administrators 전권 · 현재 사용자 허용 · NETWORK 거부.
    /// </summary>
    /// <remarks>
    /// Everyone 을 넓히지 않는다. <paramref name="userMayCreateInstances"/>=true 면 현재 사용자에게
    /// 읽기·쓰기 전체와 새 인스턴스 생성을, false(기본)면 데이터 읽기·쓰기·속성 읽기·동기화만 준다.
    /// </remarks>
    public static PipeSecurity CreateSecurity(bool userMayCreateInstances) {
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        // With no user SID no user rule is added, and only SYSTEM and Administrators can open the
        // pipe.
        var user = WindowsIdentity.GetCurrent().User;                 // 이 로그온 세션의 사용자
        if (user is not null) {
            security.AddAccessRule(new PipeAccessRule(
                user,
                userMayCreateInstances ? PipeAccessRights.ReadWrite | PipeAccessRights.CreateNewInstance
                                       : PipeAccessRights.ReadData | PipeAccessRights.WriteData
                                         | PipeAccessRights.ReadAttributes | PipeAccessRights.Synchronize,
                AccessControlType.Allow));
        }
        // The Deny rule for NETWORK applies to remote callers even when they are in the
        // Administrators group.
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.NetworkSid, null),
            PipeAccessRights.FullControl, AccessControlType.Deny));
        return security;
    }

    /// <summary>짧은 상관 키(요청↔응답 매칭).</summary>
    public static string NewId() => Guid.NewGuid().ToString("N")[..12];
}
