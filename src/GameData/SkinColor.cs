using System.Globalization;

namespace Deadeye.GameData;

/// <summary>A skin colour as the recipes store it: "#RRGGBB".</summary>
public static class SkinColor
{
    /// <summary>Typed or stored text as "#RRGGBB" (upper case), or null when it isn't six hex digits,
    /// with or without the '#'.</summary>
    public static string? Normalize(string? text)
    {
        var hex = text?.Trim().TrimStart('#');
        if (hex is not { Length: 6 } || !hex.All(Uri.IsHexDigit)) return null;
        return "#" + hex.ToUpperInvariant();
    }

    public static bool TryParse(string? text, out byte r, out byte g, out byte b)
    {
        r = g = b = 0;
        if (Normalize(text) is not { } hex) return false;
        var v = int.Parse(hex.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        (r, g, b) = ((byte)(v >> 16), (byte)(v >> 8), (byte)v);
        return true;
    }

    public static string Format(byte r, byte g, byte b) => $"#{r:X2}{g:X2}{b:X2}";
}
