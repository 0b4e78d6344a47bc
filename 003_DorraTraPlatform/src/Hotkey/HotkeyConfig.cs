/*
 * Represents a hotkey as modifier flags plus a WPF key, supplies the Win32 virtual-key code, and
 * converts to and from "Mod+Mod+Key" text. ToString writes modifiers in the fixed order Ctrl, Alt,
 * Shift, Win and then the key name. TryParse matches modifiers case-insensitively, treats every
 * token but the last as a modifier and the last as the key, and IsValid just discards its result.
 */
using System.Linq;
using System.Windows.Input;

namespace DorraTra.Platform.Hotkey;

/// <summary>단축키 조합(수식자 + 키).<br/>문자열 표현은 "Ctrl+Shift+Space", "Alt+T".</summary>
public sealed record HotkeyConfig(HotkeyModifiers Modifiers, Key Key)
{
    /// <summary>Win32 RegisterHotKey가 요구하는 virtual key 코드.</summary>
    public uint VirtualKey => (uint)KeyInterop.VirtualKeyFromKey(Key);

    public override string ToString()
    {
        var parts = new System.Collections.Generic.List<string>();
        if (Modifiers.HasFlag(HotkeyModifiers.Control))
            parts.Add("Ctrl");
        if (Modifiers.HasFlag(HotkeyModifiers.Alt))
            parts.Add("Alt");
        if (Modifiers.HasFlag(HotkeyModifiers.Shift))
            parts.Add("Shift");
        if (Modifiers.HasFlag(HotkeyModifiers.Win))
            parts.Add("Win");
        // Prints the enum name, so a digit key shows as "D1", which TryParse reads back through
        // Enum.TryParse.
        parts.Add(Key.ToString());
        return string.Join("+", parts);
    }

    /// <summary>"Ctrl+Shift+Space" 형식의 문자열을 파싱한다.</summary>
    public static bool TryParse(string? text, out HotkeyConfig config)
    {
        // Set first so every failing return leaves None/None in the out parameter.
        config = new HotkeyConfig(HotkeyModifiers.None, Key.None);
        if (string.IsNullOrWhiteSpace(text))
            return false;

        // Empty pieces are dropped, so "Ctrl++A" parses like "Ctrl+A".
        var tokens = text.Split('+', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
        if (tokens.Length == 0)
            return false;

        var modifiers = HotkeyModifiers.None;
        // A lone token such as "F5" skips this loop; a repeated modifier just sets the same flag
        // again.
        for (var i = 0; i < tokens.Length - 1; i++)
        {
            var modifier = tokens[i].ToLowerInvariant() switch
            {
                "ctrl" or "control" => HotkeyModifiers.Control,
                "alt" => HotkeyModifiers.Alt,
                "shift" => HotkeyModifiers.Shift,
                "win" or "windows" => HotkeyModifiers.Win,
                _ => (HotkeyModifiers?)null,
            };

            if (modifier is null)
                return false;

            modifiers |= modifier.Value;
        }

        var keyToken = tokens[^1];
        Key key;

        // "1","2","3" 같은 숫자 row 키는 Key 열거형에서 D0~D9로 표현된다(System.Windows.Input.Key.D1).
        if (keyToken.Length > 0 && keyToken.All(char.IsDigit))
        {
            if (keyToken.Length != 1)
                return false;
            // Offset from D0, e.g. "3" gives D0 + 3 = D3.
            key = Key.D0 + (keyToken[0] - '0');
        }
        else if (!System.Enum.TryParse(keyToken, ignoreCase: true, out key) || key == Key.None || !System.Enum.IsDefined(key))
        {
            return false;
        }

        config = new HotkeyConfig(modifiers, key);
        return true;
    }

    public static bool IsValid(string? text) => TryParse(text, out _);
}
