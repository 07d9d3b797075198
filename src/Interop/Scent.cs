namespace Deadeye.Interop;

/// <summary>Where a hunter's scent carries on the wind, and a way round a herd that stays out of it.</summary>
public static class Scent
{
    /// <summary>Half the cone's width in degrees.</summary>
    public const double HalfAngle = 25;

    /// <summary>The shortest the cone ever gets, in still air.</summary>
    public const double MinReach = 60;

    /// <summary>How much further the cone reaches for each metre per second of wind.</summary>
    public const double ReachPerMs = 60;

    /// <summary>The furthest any wind carries it.</summary>
    public const double MaxReach = 250;

    /// <summary>How far out from a herd, along the wind, the walk round it ends.</summary>
    public const double StandOff = 130;

    /// <summary>How far out to the herd's side the walk swings round it.</summary>
    public const double SideOff = 220;

    /// <summary>How far a scent is carried on a wind of that speed.</summary>
    ///
    /// <param name="windSpeed">m/s.</param>
    public static double Reach(double windSpeed) =>
        Math.Clamp(MinReach + ReachPerMs * Math.Max(0, windSpeed), MinReach, MaxReach);

    /// <summary>Whether an animal at <paramref name="at" /> smells a hunter at <paramref name="me" />,
    /// with the scent carried along <paramref name="toward" /> on a wind of that speed.</summary>
    public static bool Smells(Vec3 me, Vec3 at, Vec3 toward, double windSpeed)
    {
        var rel = new Vec3(at.X - me.X, 0, at.Z - me.Z);
        var dist = rel.HorizontalLength;
        // The reach grows by 60 for each m/s of wind and caps at 250. For example, 1 m/s gives
        // 120, and anything from about 3.2 m/s up gives 250. A negative speed counts as still air
        // and gives 60.
        if (dist > Reach(windSpeed)) return false;
        if (dist < 8) return true; // close enough that the wind has nothing to carry
        // This assumes toward has unit horizontal length. A longer or shorter vector scales along,
        // which shifts the cone test.
        var along = (rel.X * toward.X + rel.Z * toward.Z) / dist; // 1 dead ahead, -1 behind it
        // cos 25° is about 0.906, so the animal must lie within 25° either side of the downwind
        // line.
        return along >= Math.Cos(HalfAngle * Math.PI / 180);
    }

    /// <summary>The cone from <paramref name="me" /> along <paramref name="toward" /> on today's wind: its
    /// two edges and the arc across its far end.</summary>
    public static (IReadOnlyList<Vec3> Left, IReadOnlyList<Vec3> Right, IReadOnlyList<Vec3> Far) Fan(
        Vec3 me, Vec3 toward, double windSpeed, int pieces = 10, double from = 0)
    {
        // Angles run from -Z toward +X, which matches the Atan2(X, -Z) below, so At(centre, r)
        // lies along toward.
        Vec3 At(double ang, double r) => new(me.X + Math.Sin(ang) * r, me.Y, me.Z - Math.Cos(ang) * r);

        var reach = Reach(windSpeed);
        var centre = Math.Atan2(toward.X, -toward.Z);
        var half = HalfAngle * Math.PI / 180;
        var left = new List<Vec3>();
        var right = new List<Vec3>();
        var arc = new List<Vec3>();
        // Each list gets pieces + 1 points. If pieces is 0, the division by zero makes every
        // radius NaN.
        for (var i = 0; i <= pieces; i++)
        {
            // From the origin itself when `from` is 0, or from `from` out.
            var r = from + (reach - from) * i / pieces;
            left.Add(At(centre - half, r));
            right.Add(At(centre + half, r));
            // The arc sweeps at full reach from the left edge round to the right edge.
            arc.Add(At(centre - half + (2 * half * i / pieces), reach));
        }
        return (left, right, arc);
    }

    /// <summary>The walk from a hunter at <paramref name="me" /> to the point <see cref="StandOff" /> out
    /// from a herd at <paramref name="herd" /> along <paramref name="toward" />: out round its side first
    /// when the hunter is not already that far along, instead of straight through the middle.
    ///
    /// The points carry no height; their Y is NaN.</summary>
    public static IReadOnlyList<Vec3> Route(Vec3 me, Vec3 herd, Vec3 toward)
    {
        // Which side the hunter is on and how far from the herd, in a frame that runs along
        // <paramref name="toward" /> and across it, so a herd facing any way comes out the same.
        var t = new Vec3(toward.X, 0, toward.Z);
        var tl = t.HorizontalLength;
        // A zero or vertical toward falls back to -Z so the frame stays defined.
        t = tl < 1e-6 ? new Vec3(0, 0, -1) : t * (1 / tl);
        Vec3 n = new(-t.Z, 0, t.X); // 90 degrees round from it

        Vec3 P(double side, double down) => new(
            herd.X + n.X * side + t.X * down, double.NaN, herd.Z + n.Z * side + t.Z * down);

        var rel = me - herd;
        var sideNow = rel.X * n.X + rel.Z * n.Z;
        var downNow = rel.X * t.X + rel.Z * t.Z;
        var standPoint = P(0, StandOff);

        var points = new List<Vec3>();
        // 97.5 is three quarters of StandOff (130). A hunter already that far downwind walks
        // straight to the stand point.
        if (downNow < 97.5)
        {
            // Round whichever side the hunter is already on, which is the shortest way round.
            var side = sideNow >= 0 ? 1.0 : -1.0;
            var flank = Math.Max(Math.Abs(sideNow), SideOff);
            // The sideways leg is added only when the hunter is more than 30 inside the flank
            // line. For example, side 150 gives flank 220, a gap of 70, so the walk first goes out
            // to 220 at the current depth.
            if (flank - Math.Abs(sideNow) > 30) points.Add(P(side * flank, downNow));
            points.Add(P(side * SideOff, StandOff));
        }
        points.Add(standPoint);
        return points;
    }

    /// <summary>The compass point opposite <paramref name="toward" />.</summary>
    public static string From(Vec3 toward) => HerdHeadings.Compass(new(-toward.X, 0, -toward.Z));
}
