using Deadeye.Domain;

namespace Deadeye.GameData;

/// <summary>One part of a subject as the editor shows it.</summary>
public sealed record SkinPartInfo(string Key, string Name, string Role, bool Metal, string Hint);

/// <summary>A material's textures: the files they point at, the textures themselves where they can be
/// edited, and their preview pixels.</summary>
public sealed class SkinTextureSet
{
    /// <summary>The package path of the colour texture — the one a skin recolours, and the one its
    /// mask picture is keyed by.</summary>
    public required string DifPath { get; init; }
    /// <summary>
    /// Null when the material has no metallic texture. The installer rewrites Mpm only when both
    /// this and Mpm are present.
    /// </summary>
    public string? MpmPath { get; init; }
    public string? MaskPath { get; init; }
    public GameTexture? Dif { get; init; }
    public GameTexture? Mpm { get; init; }
    public GameTexture? Mask { get; init; }
    public DecodedImage? PreviewDif { get; set; }
    public DecodedImage? PreviewMpm { get; set; }
    /// <summary>
    /// Empty until the preview is built.
    /// </summary>
    public byte[] PreviewParts { get; set; } = [];
    public bool Editable { get; init; }
    /// <summary>
    /// 0 until PreviewDif is set. Only the width is read.
    /// </summary>
    public int PreviewSize => PreviewDif?.Width ?? 0;
}

/// <summary>One mesh of the subject, positioned the way it's drawn.</summary>
public sealed class SkinPiece
{
    public required string Name { get; init; }
    public required GameMesh Mesh { get; init; }
    public required float[] World { get; init; }
    public required int[] SectionSets { get; init; }
}
