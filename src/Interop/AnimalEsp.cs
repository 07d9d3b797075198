namespace Deadeye.Interop;

/// <summary>The live animals as the radar sorts and sizes them: each kind's group, its body's size, and the one in
/// the crosshair.</summary>
public static class AnimalEsp
{
    /// <summary>The words of a kind ("red_deer") that put it in a group; a kind in none is in "others".</summary>
    private static readonly (string Group, string[] Words)[] Groups =
    [
        ("birds", ["duck", "goose", "teal", "wigeon", "mallard", "pintail", "goldeneye", "grouse", "ptarmigan", "capercaillie", "pheasant", "turkey", "quail", "dove"]),
        ("bears", ["bear"]),
        ("cats", ["lynx", "bobcat", "puma", "lion"]),
        ("wolves", ["wolf", "coyote", "jackal"]),
        ("deer", ["deer", "whitetail", "blacktail", "elk", "moose", "caribou", "reindeer", "sambar"]),
    ];

    /// <summary>Length, width and height of a body, in metres, by group; a few big kinds are larger.</summary>
    private static readonly Dictionary<string, (double, double, double)> Sizes = new()
    {
        ["birds"] = (0.6, 0.3, 0.4), ["bears"] = (2.0, 0.9, 1.2), ["cats"] = (1.6, 0.4, 0.8),
        ["wolves"] = (1.4, 0.35, 0.8), ["deer"] = (2.0, 0.5, 1.5), ["others"] = (1.5, 0.5, 1.0),
        ["moose"] = (3.0, 0.8, 2.1), ["elk"] = (2.5, 0.7, 1.8), ["bison"] = (3.2, 1.1, 1.9), ["buffalo"] = (3.0, 1.1, 1.7),
    };

    public static string GroupOf(string kind)
    {
        var words = kind.ToLowerInvariant().Split('_', StringSplitOptions.RemoveEmptyEntries);
        return Groups.FirstOrDefault(g => words.Any(w => g.Words.Contains(w))).Group ?? "others";
    }

    /// <summary>The body's length, width and height: the kind's own when it is a big one, else its group's.</summary>
    public static (double Length, double Width, double Height) Size(string kind, string group)
    {
        foreach (var word in kind.ToLowerInvariant().Split('_'))
            if (Sizes.TryGetValue(word, out var own)) return own;
        return Sizes.GetValueOrDefault(group, Sizes["others"]);
    }

    /// <summary>The animal nearest the crosshair within <paramref name="maxAngle"/> degrees and <paramref name="range"/>
    /// metres of the eye; 0 for none.</summary>
    public static ulong Pick(CameraPose cam, IEnumerable<(ulong Character, Vec3 At)> animals, double maxAngle, double range)
    {
        ulong best = 0;
        double bestAngle = maxAngle;
        foreach (var (character, at) in animals)
        {
            var rel = at - cam.Eye;
            double d = rel.Length, f = cam.Forward.Length;
            if (d > range || d < 1e-6 || f < 1e-6) continue;
            double cos = (rel.X * cam.Forward.X + rel.Y * cam.Forward.Y + rel.Z * cam.Forward.Z) / (d * f);
            double angle = Math.Acos(Math.Clamp(cos, -1, 1)) * 180 / Math.PI;
            if (angle <= bestAngle) { best = character; bestAngle = angle; }
        }
        return best;
    }
}

/// <summary>Where an animal's vitals sit: their height above its feet and how far ahead of its middle, in metres.</summary>
public static class Vitals
{
    public static (double Height, double Ahead) For(string kind, string group)
    {
        var size = AnimalEsp.Size(kind, group);
        return (size.Height * 0.55, size.Length * 0.25);
    }
}
