namespace Deadeye.GameData;

/// <summary>
/// A named, reusable palette for the skin painter.
/// </summary>
public sealed record SkinPattern(string Id, string Name, string[] Palette);
