using System.Security.Cryptography;
using DorraTra.Core.IO;

namespace DorraTra.Platform.Security;

/// <summary>
/// AI 서비스 슬롯의 키 상태. 값 자체는 싣지 않는다 —
/// Set/Unreadable/Last4/SetAtUtc/SetBy/SetFromWeb 만 담는다.
/// </summary>
public sealed record AiKeySlotStatus(
    AiKeySlot Slot,
    bool Set,
    bool Unreadable,
    string? Last4,
    DateTime? SetAtUtc,
    string? SetBy,
    bool SetFromWeb);

/// <summary>
/// Last4 holds at most the last characters for display, never the key itself; Cleared marks a
/// removal.
/// </summary>
public sealed record AiKeyChange(AiKeySlot Slot, bool Cleared, string? Last4);

/// <summary>
/// Detail is optional free text; Error and EnvelopeError report the failure category separately
/// from Ok.
/// </summary>
public sealed record AiKeyApplyResult(
    bool Ok,
    AiKeyApplyError Error,
    RemoteSecretError EnvelopeError,
    IReadOnlyList<AiKeyChange> Changes,
    string? Detail = null);
