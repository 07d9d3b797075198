namespace Deadeye.Interop;

/// <summary>
/// A key with its modifiers, as the key boxes write it: "Layer+Ctrl+Shift+Alt+F5", the key named as
/// WPF names it ("D9", "OemComma", "NumPad1"...). <see cref="Vk"/> is the key's Windows virtual-key code.
/// </summary>
public sealed record HotkeyChord(bool Layer, bool Ctrl, bool Shift, bool Alt, string Key, int Vk)
{
    /// <summary>The keys a chord can end in, by name, with their virtual-key codes.</summary>
    private static readonly Dictionary<string, int> Keys = BuildKeys();

    private static Dictionary<string, int> BuildKeys()
    {
        var keys = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["Back"] = 0x08, ["Tab"] = 0x09, ["Return"] = 0x0D, ["Enter"] = 0x0D, ["Pause"] = 0x13, ["CapsLock"] = 0x14, ["Capital"] = 0x14,
            ["Space"] = 0x20, ["PageUp"] = 0x21, ["Prior"] = 0x21, ["PageDown"] = 0x22, ["Next"] = 0x22, ["End"] = 0x23,
            ["Home"] = 0x24, ["Left"] = 0x25, ["Up"] = 0x26, ["Right"] = 0x27, ["Down"] = 0x28, ["PrintScreen"] = 0x2C,
            ["Snapshot"] = 0x2C, ["Insert"] = 0x2D, ["Delete"] = 0x2E, ["Apps"] = 0x5D, ["Multiply"] = 0x6A, ["Add"] = 0x6B,
            ["Subtract"] = 0x6D, ["Decimal"] = 0x6E, ["Divide"] = 0x6F, ["Scroll"] = 0x91,
            ["OemSemicolon"] = 0xBA, ["Oem1"] = 0xBA, ["OemPlus"] = 0xBB, ["OemComma"] = 0xBC, ["OemMinus"] = 0xBD,
            ["OemPeriod"] = 0xBE, ["OemQuestion"] = 0xBF, ["Oem2"] = 0xBF, ["OemTilde"] = 0xC0, ["Oem3"] = 0xC0,
            ["OemOpenBrackets"] = 0xDB, ["Oem4"] = 0xDB, ["OemPipe"] = 0xDC, ["Oem5"] = 0xDC,
            ["OemCloseBrackets"] = 0xDD, ["Oem6"] = 0xDD, ["OemQuotes"] = 0xDE, ["Oem7"] = 0xDE,
        };
        for (char c = 'A'; c <= 'Z'; c++) keys[c.ToString()] = c;
        for (int d = 0; d <= 9; d++) { keys["D" + d] = 0x30 + d; keys["NumPad" + d] = 0x60 + d; }
        for (int f = 1; f <= 24; f++) keys["F" + f] = 0x6F + f;
        return keys;
    }

    /// <summary>What a key part shows as: "9" for D9, "," for OemComma, "Num 1" for NumPad1; others as written.</summary>
    public static string KeyName(string part) => part switch
    {
        _ when part.Length == 2 && part[0] == 'D' && char.IsDigit(part[1]) => part[1..],
        _ when part.StartsWith("NumPad", StringComparison.OrdinalIgnoreCase) => "Num " + part[6..],
        "OemComma" => ",", "OemPeriod" => ".", "OemMinus" => "-", "OemPlus" => "=", "OemSemicolon" or "Oem1" => ";",
        "OemQuestion" or "Oem2" => "/", "OemTilde" or "Oem3" => "`", "OemOpenBrackets" or "Oem4" => "[",
        "OemPipe" or "Oem5" => "\\", "OemCloseBrackets" or "Oem6" => "]", "OemQuotes" or "Oem7" => "'",
        "Return" => "Enter", "Back" => "Backspace", "Prior" => "PageUp", "Next" => "PageDown", "Capital" => "CapsLock",
        _ => part,
    };

    /// <summary>Reads a chord; throws FormatException when it is empty, names an unknown key, or has only modifiers.</summary>
    public static HotkeyChord Parse(string text)
    {
        var parts = (text ?? "").Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0) throw new FormatException("No key given.");
        bool layer = false, ctrl = false, shift = false, alt = false;
        foreach (var mod in parts[..^1])
        {
            switch (mod.ToLowerInvariant())
            {
                case "layer": layer = true; break;
                case "ctrl": ctrl = true; break;
                case "shift": shift = true; break;
                case "alt": alt = true; break;
                default: throw new FormatException($"\"{mod}\" isn't a modifier.");
            }
        }
        var key = parts[^1];
        if (!Keys.TryGetValue(key, out var vk)) throw new FormatException($"\"{key}\" isn't a key that can be bound.");
        return new HotkeyChord(layer, ctrl, shift, alt, key, vk);
    }

    /// <summary>Null for an empty or unusable chord.</summary>
    public static HotkeyChord? TryParse(string? text)
    {
        try { return Parse(text ?? ""); }
        catch (FormatException) { return null; }
    }

    /// <summary>Whether the press is this chord.</summary>
    public bool Matches(KeyPress p) => p.Vk == Vk && p.Layer == Layer && p.Ctrl == Ctrl && p.Shift == Shift && p.Alt == Alt;
}
