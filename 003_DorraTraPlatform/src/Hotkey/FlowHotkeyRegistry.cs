/*
 * Records describing hotkey state: one for hotkeys this process tried to register, with derived
 * display text and health flags, and a read-only view of entries published by other apps, whose
 * running flag and conflicting app are set apart from the positional values.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text.Json;
using DorraTra.Core.Logging;

namespace DorraTra.Platform.Hotkey;

/// <summary>
/// 현재 앱/컴포넌트가 FlowHotkeyService 로 등록을 시도한 핫키의 실제 상태(충돌·실패 포함).
/// </summary>
public sealed record FlowHotkeyStatus(
    string Id,
    string DisplayName,
    HotkeyConfig? Combo,
    bool Enabled,
    FlowHotkeyState State,
    string? ConflictApp = null,
    int Win32Error = 0)
{
    /// <summary>
    /// A missing combo gives an empty string, so the formatter is never called with null.
    /// </summary>
    public string ComboText => Combo is null ? "" : FlowGlobalHotkeys.FormatCombo(Combo);
    public bool IsActive => State == FlowHotkeyState.Registered;
    /// <summary>
    /// Conflict, failed registration and an invalid hotkey count as problems; any other
    /// non-registered state is neither active nor a problem.
    /// </summary>
    public bool IsProblem => State is FlowHotkeyState.Conflict or FlowHotkeyState.RegistrationFailed or FlowHotkeyState.InvalidHotkey;
}

/// <summary>다른 앱이 게시한 핫키 상태(read-only 뷰).</summary>
public sealed record FlowHotkeyRegistryEntry(
    string App, string Id, string DisplayName, string Combo, bool Enabled, FlowHotkeyState State,
    int ProcessId, DateTime UpdatedUtc, DateTime ProcessStartUtc = default)
{
    public bool IsRunning { get; init; }
    /// <summary>
    /// Unlike the positional members, this stays settable after construction, so a detected
    /// conflict can be attached to an existing entry.
    /// </summary>
    public string? ConflictApp { get; set; }
}
