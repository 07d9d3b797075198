using Deadeye.Domain;

namespace Deadeye.GameData;

/// <summary>A square area in world coordinates: its top-left corner and its side length.</summary>
public sealed record MapBounds(double Left, double Top, double Span)
{
    /// <summary>
    /// Both edges are inclusive, so a point exactly on the right or bottom edge counts as inside.
    /// </summary>
    public bool Contains(Vec2 p) => p.X >= Left && p.X <= Left + Span && p.Y >= Top && p.Y <= Top + Span;
}

/// <summary>
/// Where each reserve sits in the game's world coordinates: the overview square every map
/// image covers, and the playable area inside it for the reserves whose position is known.
/// </summary>
public static class ReserveMaps
{
    public const double WorldHalf = 16384;

    /// <summary>16 384 m: the width and height of every reserve's overview image.</summary>
    public const double MapSpan = 16384;

    /// <summary>The playable area's span — 8 192 m for every reserve. What differs per
    /// reserve is its position.</summary>
    public const double PlayAreaSpan = 8192;

    /// <summary>Reserves with a known playable area, by its top-left corner in world X/Z.</summary>
    private static readonly Dictionary<int, (double Left, double Top)> PlayAreas = new()
    {
        [18] = (6144, -10239), [19] = (5696, 4296),
        [11] = (-11682, 4412), [13] = (-11682, 4723),
        [9] = (-8692, -13544),
        [14] = (4025, 2883),
        [3] = (4608, -12800), [6] = (-12600, -12800),
        [4] = (-12280, 4096), [8] = (-12280, 4096),
        [16] = (-12288, -12288), [17] = (-12288, 0),
        [10] = (4008, 4892),  [12] = (4297, 4300),
        [20] = (4096, -12288), [21] = (4096, -12288),
    };

    /// <summary>An island's overview: its origin in game coordinates and the square it spans.
    /// The playable area's centre, or the given position when the reserve isn't listed,
    /// decides which half of the world frame each axis falls in.
    /// </summary>
    public static MapBounds Bounds(int reserve, Vec2? known)
    {
        // Each axis is decided by the play area's centre. Reserve 18: (6144 + 4096, -10239 + 4096)
        // = (10240, -6143), which gives Left 0 and Top -16384.
        var origin = PlayAreas.TryGetValue(reserve, out var pa)
            ? new Vec2(pa.Left + PlayAreaSpan / 2, pa.Top + PlayAreaSpan / 2) : known;
        // An unlisted reserve with no known position returns null even though the return type says
        // otherwise.
        if (origin is not { } o) return null!; // unknown position: no bounds
        // Snap each axis to the halves of the 16 384 m world frame.
        return new MapBounds(
            Left: o.X < 0 ? -WorldHalf : 0,
            Top: o.Y < 0 ? -WorldHalf : 0,
            Span: MapSpan);
    }

    /// <summary>The playable area alone.</summary>
    public static MapBounds PlayArea(int reserve)
    {
        // Returns null for reserves not in the table.
        if (!PlayAreas.TryGetValue(reserve, out var pa)) return null!;
        return new MapBounds(pa.Left, pa.Top, PlayAreaSpan);
    }

    /// <summary>The world-map image path for a reserve.</summary>
    public static string WorldMapPath(int reserve) =>
        $"textures/ui/map_reserve_{reserve}/world_map.ddsc";

    /// <summary>
    /// A tile within its zoom level's grid, by index.
    /// </summary>
    public static string TilePath(int reserve, int level, int index) =>
        $"textures/ui/map_reserve_{reserve}/zoom{level}/{index}.ddsc";

    public const int TileSize = 512;
    /// <summary>Tiles across the square at each zoom level.</summary>
    public static readonly int[] TilesAcross = [1, 4, 8, 16];

    /// <summary>The coarsest level whose images still carry at least as many screen pixels as
    /// world map pixels we're showing — sharp when zoomed in, cheap when zoomed out.</summary>
    public static int LevelFor(double screenPixelsPerMetre)
    {
        for (int i = 0; i < TilesAcross.Length; i++)
        {
            // Level 0 is a single 1024 px image, and the other levels are tiles × 512 px. Level 0
            // gives 1024 / 16384 = 0.0625 px/m, level 1 gives 2048 / 16384 = 0.125 px/m, and level
            // 3 gives 0.5 px/m.
            double imagePixPerMetre = (i == 0 ? 1024 : TilesAcross[i] * TileSize) / MapSpan;
            // The 0.9 factor accepts a level up to about 10% short of the screen's density before
            // moving to a finer one.
            if (imagePixPerMetre >= screenPixelsPerMetre * 0.9) return i;
        }
        // Zoomed in past the finest level, the finest level is still used.
        return TilesAcross.Length - 1;
    }
}
