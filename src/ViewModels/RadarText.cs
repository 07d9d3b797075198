using Deadeye.Domain;

namespace Deadeye.ViewModels;

/// <summary>The companion's plain-text radar, in one place.</summary>
public static class RadarText
{
    static readonly string[] Points = ["N", "NE", "E", "SE", "S", "SW", "W", "NW"];

    /// <summary>The eight compass points, in world coordinates. On the ground world-Y runs south, so -Y is north.</summary>
    public static string Compass(Vec2 from, Vec2 to)
    {
        var dx = to.X - from.X;
        // Flipped so that north (-Y) comes out positive.
        var dy = from.Y - to.Y;
        if (Math.Abs(dx) < 1e-6 && Math.Abs(dy) < 1e-6) return "here";
        // Atan2(dx, dy) gives degrees clockwise from north, and +360 then %360 maps negatives into
        // 0–360. E.g. dx 1, dy 1 → 45 → NE.
        var bearing = (Math.Atan2(dx, dy) * 180 / Math.PI + 360) % 360;
        // Bearings of 337.5 and above round to 8, which % 8 turns back to N.
        return Points[(int)Math.Round(bearing / 45) % 8];
    }

    /// <summary>
    /// The nearest animal for the HUD, birds left out. When a species is asked for, the nearest
    /// of that species wins. <c>Matched</c> says whether the result answers the species asked about.
    /// </summary>
    public static (LiveAnimalMarker? Animal, bool Matched) Nearest(IReadOnlyList<LiveAnimalMarker> animals, Vec2 me, string? species)
    {
        var walking = animals.Where(a => a.Group != "birds").ToList();
        if (species is not null)
        {
            var inHand = walking.Where(a => a.Name == species).OrderBy(a => a.At.DistanceTo(me)).FirstOrDefault();
            if (inHand is not null) return (inHand, true);
        }
        // Matched is false when the species asked for is absent. The nearest of any kind is
        // returned instead, or null when nothing but birds is listed.
        return (walking.OrderBy(a => a.At.DistanceTo(me)).FirstOrDefault(), species is null);
    }

    /// <summary>How fast a type is moving, in the words a stalk is planned with.</summary>
    public static string Pace(double speed) => speed > 3 ? "running" : speed > 0.5 ? "walking" : "calm";

    /// <summary>
    /// The overlay's one line. Null when there is no position or no animal to speak of.
    /// </summary>
    public static string? HudLine(IReadOnlyList<LiveAnimalMarker> animals, Vec2? me, string? species)
    {
        if (me is not { } here || Nearest(animals, here, species).Animal is not { } a) return null;
        return $"Nearest · {a.Name} · {Units.Distance(a.At.DistanceTo(here))} {Compass(here, a.At)} · {Pace(a.Speed)}";
    }
}

public sealed record RadarRow(LiveAnimalMarker Animal, string Name, string Where, string Pace);
