/*
 * Global hotkeys are parsed and printed as a virtual-key code plus modifier flags. TryParse splits
 * the text on '+', reads every part but the last as a modifier, and hands the last part to
 * TryParseKey. That method accepts single letters and digits, F1–F24, or a fixed name table.
 * ToString rebuilds the text through KeyName in a fixed modifier order. Aliases such as "escape",
 * "return" and "control" come back in their short forms "esc", "enter" and "ctrl".
 */
namespace Lorbeza.Core;

/// <summary>
/// Each value is a distinct bit, so modifiers combine with |; for example, Control|Shift is 6.
/// </summary>
[Flags]
public enum HotkeyModifiers
{
    None = 0,
    Alt = 1,
    Control = 2,
    Shift = 4,
    Windows = 8,
}

/// <summary>
/// Платформенно-независимое описание глобальной клавиши: виртуальный код клавиши
/// и набор модификаторов. Разбирается из текста вида <c>F8</c>, <c>ctrl+shift+f6</c>,
/// <c>alt+1</c>.
/// </summary>
public sealed record HotkeySpec(int VirtualKey, HotkeyModifiers Modifiers)
{
    // Клавиши считаются по VK-кодам: для Alt+digit/эскейп/стрелок нужен именно
    // виртуальный код, а не разбор строки или локаль.
    public static bool TryParse(string? text, out HotkeySpec? hotkey)
    {
        hotkey = null;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // TrimEntries allows spaces around '+'. Any empty part, as in "ctrl++a" or a trailing '+',
        // rejects the whole text.
        var parts = text.Split('+', StringSplitOptions.TrimEntries);
        if (parts.Length == 0 || parts.Any(string.IsNullOrEmpty))
        {
            return false;
        }

        var modifiers = HotkeyModifiers.None;
        // The last part is skipped here because it is always the key, so plain "F8" leaves
        // modifiers at None.
        for (var index = 0; index < parts.Length - 1; index++)
        {
            var modifier = parts[index].ToLowerInvariant() switch
            {
                "alt" => HotkeyModifiers.Alt,
                "ctrl" or "control" => HotkeyModifiers.Control,
                "shift" => HotkeyModifiers.Shift,
                "win" or "windows" => HotkeyModifiers.Windows,
                _ => (HotkeyModifiers?)null,
            };
            // An unknown modifier is rejected, and so is a repeated one: "ctrl+control+a" fails
            // because both names map to Control.
            if (modifier is null || modifiers.HasFlag(modifier.Value))
            {
                return false;
            }

            modifiers |= modifier.Value;
        }

        if (!TryParseKey(parts[^1], out var virtualKey))
        {
            return false;
        }

        hotkey = new HotkeySpec(virtualKey, modifiers);
        return true;
    }

    private static bool TryParseKey(string text, out int virtualKey)
    {
        virtualKey = 0;
        // A single letter or digit maps to its uppercase character code, so "a" gives 0x41. Other
        // single characters fall through and end up returning false.
        if (text.Length == 1)
        {
            var ch = char.ToUpperInvariant(text[0]);
            // VK-коды цифровой строки и латиницы совпадают с их ASCII-кодами.
            if (ch is >= 'A' and <= 'Z' or >= '0' and <= '9')
            {
                virtualKey = ch;
                return true;
            }
        }

        if (text.StartsWith('f') || text.StartsWith('F'))
        {
            if (int.TryParse(text.AsSpan(1), out var functionNumber)
                && functionNumber is >= 1 and <= 24)
            {
                // For example, "f8" gives 0x70 + 8 - 1 = 0x77. int.TryParse also accepts "F08",
                // while "f0", "f25" or a bare "f" fall through to the name table and fail.
                virtualKey = 0x70 + functionNumber - 1; // VK_F1..VK_F24
                return true;
            }
        }

        // Names match case-insensitively. Anything not listed leaves 0, which signals failure to
        // TryParse.
        virtualKey = text.ToLowerInvariant() switch
        {
            "esc" or "escape" => 0x1B,
            "space" => 0x20,
            "tab" => 0x09,
            "return" or "enter" => 0x0D,
            "backspace" => 0x08,
            "insert" => 0x2D,
            "delete" => 0x2E,
            "home" => 0x24,
            "end" => 0x23,
            "pageup" => 0x21,
            "pagedown" => 0x22,
            "up" => 0x26,
            "down" => 0x28,
            "left" => 0x25,
            "right" => 0x27,
            "lwin" => 0x5B,
            "rwin" => 0x5C,
            "lctrl" => 0xA2,
            "rctrl" => 0xA3,
            "lalt" => 0xA4,
            "ralt" => 0xA5,
            "lshift" => 0xA0,
            "rshift" => 0xA1,
            _ => 0,
        };
        return virtualKey != 0;
    }

    public override string ToString()
    {
        // The order is fixed regardless of input, so "shift+ctrl+a" prints as "ctrl+shift+a".
        var parts = new[]
        {
            Modifiers.HasFlag(HotkeyModifiers.Control) ? "ctrl" : null,
            Modifiers.HasFlag(HotkeyModifiers.Alt) ? "alt" : null,
            Modifiers.HasFlag(HotkeyModifiers.Shift) ? "shift" : null,
            Modifiers.HasFlag(HotkeyModifiers.Windows) ? "windows" : null,
        }.Where(value => value is not null);
        var key = KeyName(VirtualKey);
        var prefix = string.Join('+', parts);
        return prefix.Length == 0 ? key : $"{prefix}+{key}";
    }

    /// <summary>
    /// The range 0x70..0x87 covers F1..F24, since 0x87 - 0x70 + 1 = 24. Codes with no name print as
    /// hex, such as "0x5D", and TryParse cannot read that form back.
    /// </summary>
    public static string KeyName(int virtualKey) => virtualKey switch
    {
        >= 0x70 and <= 0x87 => $"f{virtualKey - 0x70 + 1}",
        >= 'A' and <= 'Z' => char.ToLowerInvariant((char)virtualKey).ToString(),
        >= '0' and <= '9' => ((char)virtualKey).ToString(),
        0x1B => "esc",
        0x20 => "space",
        0x09 => "tab",
        0x0D => "enter",
        0x08 => "backspace",
        0x2D => "insert",
        0x2E => "delete",
        0x24 => "home",
        0x23 => "end",
        0x21 => "pageup",
        0x22 => "pagedown",
        0x26 => "up",
        0x28 => "down",
        0x25 => "left",
        0x27 => "right",
        0x5B => "lwin",
        0x5C => "rwin",
        0xA2 => "lctrl",
        0xA3 => "rctrl",
        0xA4 => "lalt",
        0xA5 => "ralt",
        0xA0 => "lshift",
        0xA1 => "rshift",
        _ => $"0x{virtualKey:X2}",
    };
}
