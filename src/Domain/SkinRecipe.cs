namespace Deadeye.Domain;

/// <summary>One part's finish: a colour (hex), a finish, an optional pattern name, and the pattern's rotation in degrees and scale.</summary>
public sealed class PartStyle : IEquatable<PartStyle>
{
    public string? Color { get; set; }
    public SkinFinish Finish { get; set; }
    public string? Pattern { get; set; }
    public double PatternRotation { get; set; }
    public double PatternScale { get; set; } = 1;

    /// <summary>Whether this entry says nothing beyond the unstyled part.</summary>
    public bool IsOriginal => Color is null && Finish == SkinFinish.Original && Pattern is null;

    /// <summary>
    /// Every property is a string, enum or double, so the copy shares nothing that can change.
    /// </summary>
    public PartStyle Clone() => (PartStyle)MemberwiseClone();

    /// <summary>
    /// Colour ignores case, so "#FFaa00" equals "#ffAA00". Scale and rotation count as equal within
    /// 1e-9, so the hash leaves them out.
    /// </summary>
    public bool Equals(PartStyle? o) => o is not null
        && string.Equals(Color, o.Color, StringComparison.OrdinalIgnoreCase)
        && Finish == o.Finish && Pattern == o.Pattern
        && Math.Abs(PatternScale - o.PatternScale) < 1e-9 && Math.Abs(PatternRotation - o.PatternRotation) < 1e-9;

    public override bool Equals(object? obj) => Equals(obj as PartStyle);
    public override int GetHashCode() => HashCode.Combine(Color?.ToUpperInvariant(), Finish, Pattern);

    public static PartStyle Of(string? color, SkinFinish finish, string? pattern = null, double scale = 1) =>
        new() { Color = color, Finish = finish, Pattern = pattern, PatternScale = scale };
}

/// <summary>A full look: part name → finish, plus swapped textures.</summary>
public sealed class SkinRecipe : IEquatable<SkinRecipe>
{
    public Dictionary<string, PartStyle> Parts { get; set; } = new();

    /// <summary>Whether this says nothing beyond the unstyled look.</summary>
    public bool IsOriginal => Parts.Values.All(p => p.IsOriginal) && Textures.Count == 0;

    /// <summary>
    /// A part with no entry gets a fresh default that is not stored, so changes to it do not reach
    /// Parts.
    /// </summary>
    public PartStyle StyleOf(string part) => Parts.TryGetValue(part, out var s) ? s : new();

    /// <summary>Swapped textures: original name → the name of the texture to use instead.</summary>
    public Dictionary<string, string> Textures { get; set; } = new();

    /// <summary>An independent copy, leaving out unstyled parts.</summary>
    public SkinRecipe Clone() => new()
    {
        Parts = Parts.Where(kv => !kv.Value.IsOriginal).ToDictionary(kv => kv.Key, kv => kv.Value.Clone()),
        Textures = new(Textures),
    };

    public bool Equals(SkinRecipe? o)
    {
        if (o is null) return false;
        // Unstyled parts are dropped on both sides, so a recipe that lists a part as plain equals
        // one that leaves it out.
        var a = Parts.Where(kv => !kv.Value.IsOriginal).ToDictionary(kv => kv.Key, kv => kv.Value);
        var b = o.Parts.Where(kv => !kv.Value.IsOriginal).ToDictionary(kv => kv.Key, kv => kv.Value);
        // Texture names must match exactly, with case counted.
        return a.Count == b.Count && a.All(kv => b.TryGetValue(kv.Key, out var v) && v.Equals(kv.Value))
            && Textures.Count == o.Textures.Count && Textures.All(kv => o.Textures.TryGetValue(kv.Key, out var v) && v == kv.Value);
    }
    public override bool Equals(object? obj) => Equals(obj as SkinRecipe);
    /// <summary>
    /// Only styled parts are counted, the same filter Equals uses, so equal recipes hash alike.
    /// </summary>
    public override int GetHashCode() => Parts.Values.Count(p => !p.IsOriginal);
}
