using System.Linq;

namespace Deadeye.Interop;

/// <summary>
/// Trophy X-ray: a floating name tag riding on every animal within range, so a player can
/// tell what's in view at a glance. Pure math, no Windows: the caller feeds the camera pose,
/// the field of view, the window size and the animals around the camera, and gets pixel
/// positions back.
/// </summary>
public readonly record struct TrophyTag(ulong Character, double X, double Y, string Text, TrophyTone Tone, double Distance);

public static class TrophyXray
{
    /// <summary>Tags only that close: past this, an animal is a speck and a tag is noise.</summary>
    public const double MaxDistance = 400;

    /// <summary>
    /// Also the vertical overlap threshold and the step for moving a tag up.
    /// </summary>
    public const double TagHeight = 22;

    /// <summary>
    /// A great one outranks a rare coat, which outranks male. Male false or unknown counts as
    /// female.
    /// </summary>
    public static TrophyTone ToneOf(AnimalLook l) =>
        l.GreatOne ? TrophyTone.GreatOne : l.RareCoat ? TrophyTone.Rare : l.Male == true ? TrophyTone.Male : TrophyTone.Female;

    /// <summary>The tags with the scene's own look: name, sex, rarity, trophy grade.</summary>
    public static IReadOnlyList<TrophyTag> Layout(CameraPose cam, double vfov, double w, double h,
        IEnumerable<(ulong Character, Vec3 Center, AnimalLook Look)> animals, double maxDistance = MaxDistance) =>
        Tags(cam, vfov, w, h,
            animals.Select(a => (a.Character, a.Center, a.Look.Label, ToneOf(a.Look))), maxDistance);

    /// <summary>
    /// Pixel positions for every animal within <paramref name="maxDistance"/> in front of the
    /// camera (near the viewport, nothing behind it). Tags are placed nearest first and
    /// returned farthest first.
    /// </summary>
    public static IReadOnlyList<TrophyTag> Tags(CameraPose cam, double vfov, double w, double h,
        IEnumerable<(ulong Character, Vec3 Center, string Text, TrophyTone Tone)> animals, double maxDistance = MaxDistance)
    {
        List<TrophyTag> list = [];
        // A degenerate window or a non-positive field of view gives no tags.
        if (w <= 1 || h <= 1 || vfov <= 0) return list;
        // Focal length in pixels, with vfov in radians. h = 1080 and vfov = π/3 give 540 /
        // tan(π/6) ≈ 935.
        double focal = h / 2 / Math.Tan(vfov / 2);
        foreach (var (character, center, text, tone) in animals)
        {
            var rel = center - cam.Eye;
            double dist = rel.Length;
            if (dist > maxDistance) continue;
            double depth = Dot(rel, cam.Forward);
            if (depth < 0.5) continue;  // behind the camera, or hugging the lens
            double x = w / 2 + Dot(rel, cam.Right) / depth * focal;
            double y = h / 2 - Dot(rel, cam.Up) / depth * focal;
            // Keeps tags up to 50 px outside the window, so one sliding off an edge doesn't vanish
            // abruptly.
            if (x < -50 || x > w + 50 || y < -50 || y > h + 50) continue;
            list.Add(new TrophyTag(character, x, y - TagHeight / 2, text, tone, dist));
        }
        list.Sort((a, b) => a.Distance.CompareTo(b.Distance));

        // Tags that stack on top of each other are worse than no tag: the nearest tag keeps
        // its position, and each farther one that overlaps a nearer tag moves up one tag
        // height at a time, at most six times.
        for (int i = 1; i < list.Count; i++)
        {
            var tag = list[i];
            int shifts = 0;
            // Tested only against tags already placed, which are all nearer. After six shifts a
            // tag may still overlap.
            while (shifts < 6 && list.Take(i).Any(o => Overlaps(o, tag)))
            {
                tag = tag with { Y = tag.Y - TagHeight };
                shifts++;
            }
            list[i] = tag;
        }
        // Farthest first, so drawing in list order paints nearer tags over farther ones.
        list.Reverse();
        return list;
    }

    public static bool Overlaps(TrophyTag a, TrophyTag b) =>
        Math.Abs(a.X - b.X) < (Width(a) + Width(b)) / 2 && Math.Abs(a.Y - b.Y) < TagHeight;

    /// <summary>
    /// Estimated width: 7.5 px per character plus 14 px padding, so "Moose" is 51.5 px.
    /// </summary>
    internal static double Width(TrophyTag t) => t.Text.Length * 7.5 + 14;

    static double Dot(Vec3 a, Vec3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
}
