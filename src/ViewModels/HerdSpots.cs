using Deadeye.Domain;

namespace Deadeye.ViewModels;

/// <summary>
/// Where in the world a herd is to be drawn: a few spots ahead of whoever made the sighting,
/// spread round a circle, so the marker reads as a herd and not as one animal.
/// The game world is in metres, so the radius here is in metres.
/// </summary>
public static class HerdSpots
{
    /// <summary>How far ahead of the observer the centre of the band is put, so the marker is on the ground and not on top of them.</summary>
    public const double Ahead = 30;
    /// <summary>The radius the band is spread over. Wide enough to read as a band on a radar this size, narrow enough to stay around one herd.</summary>
    public const double Max = 6;

    /// <summary>
    /// The spots for a herd of <paramref name="count"/>, in order, round a centre placed ahead of
    /// the observer along the facing direction.
    /// </summary>
    public static List<Vec2> For(Vec2 me, Vec2 facing, int count)
    {
        var len = Math.Sqrt(facing.X * facing.X + facing.Y * facing.Y);
        // A zero facing falls back to +X, so the centre still lands Ahead metres away.
        var unit = len < 1e-6 ? new Vec2(1, 0) : new Vec2(facing.X / len, facing.Y / len);
        var centre = new Vec2(me.X + unit.X * Ahead, me.Y + unit.Y * Ahead);

        var spots = new List<Vec2>();
        for (var i = 0; i < count; i++)
        {
            // Evenly round the circle, turned a little off the axis, alternating two radii.
            var angle = i * 2 * Math.PI / Math.Max(1, count) + 0.4;
            // A single animal sits on the centre. Otherwise even indices are at 3 m and odd ones
            // at 5.5 m. A count of 0 or less gives an empty list.
            var r = count == 1 ? 0 : i % 2 == 0 ? Max / 2 : Max - 0.5;
            spots.Add(new Vec2(centre.X + Math.Cos(angle) * r, centre.Y + Math.Sin(angle) * r));
        }
        return spots;
    }
}
