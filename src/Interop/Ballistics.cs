namespace Deadeye.Interop;

/// <summary>How the practice range's animal moves; <see cref="PracticeRange.Name"/> gives the labels.</summary>
public enum RangeScenario { Standing, Steady, SuddenStop, Turning, ZigZag }

/// <summary>
/// What the shooter is using: the round's muzzle speed (m/s), the distance the sight is zeroed at
/// (0 = the sight looks down the bore line), whether the aim leads a moving animal and holds over
/// for the drop. The fifth value is the round's drag; the flights here are reckoned without it, as its
/// one caller (Tracers) passes 0.
/// </summary>
public sealed record BallisticSetup(double MuzzleSpeed, double ZeroMeters, bool Lead, bool Drop, double Drag = 0)
{
    public string Label => $"{MuzzleSpeed:0} m/s · {(ZeroMeters == 0 ? "bore line" : $"zero {ZeroMeters:0} m")} · "
        + $"{(Lead ? "lead" : "no lead")} · {(Drop ? "drop" : "no drop")}";

    /// <summary>The same setup with every value inside the range the sliders offer.</summary>
    public BallisticSetup Normalized() => this with
    {
        MuzzleSpeed = Math.Clamp(MuzzleSpeed, 300, 1200),
        ZeroMeters = Math.Clamp(ZeroMeters, 0, 400),
    };
}

/// <summary>
/// Where to aim: the point to put the crosshair on, where the vitals are predicted to be when the
/// round arrives, how far away that is, the flight time, how far the aim is led, and the hold over
/// the predicted point in metres (negative holds under).
/// </summary>
public sealed record AimSolution(Vec3 AimAt, Vec3 Predicted, double Distance, double Seconds, double LeadMetres, double Drop);

/// <summary>The flight of a round: straight out along the bore, falling under gravity.</summary>
public static class Ballistics
{
    public const double Gravity = 9.81;

    public static Vec3 Direction(Vec3 from, Vec3 to) => (to - from) * (1 / (to - from).Length);

    /// <summary>Seconds for the round to travel <paramref name="metres"/> along the bore.</summary>
    public static double FlightTime(double metres, BallisticSetup setup) => metres / setup.MuzzleSpeed;

    /// <summary>How far the round has fallen below the bore line after <paramref name="metres"/>.</summary>
    private static double Fall(double metres, BallisticSetup setup)
    {
        var t = FlightTime(metres, setup);
        return 0.5 * Gravity * t * t;
    }

    /// <summary>The bore's rise over the sight line, per metre: it crosses the sight line again at the zero.</summary>
    private static double Rise(BallisticSetup setup) => setup.ZeroMeters > 0 ? Fall(setup.ZeroMeters, setup) / setup.ZeroMeters : 0;

    /// <summary>Where a round fired from <paramref name="from"/> with the sight on <paramref name="sight"/> is after <paramref name="seconds"/>.</summary>
    public static Vec3 At(Vec3 from, Vec3 sight, double seconds, BallisticSetup setup)
    {
        var bore = Direction(default, Direction(default, sight) + new Vec3(0, Rise(setup), 0));
        return from + bore * (setup.MuzzleSpeed * seconds) + new Vec3(0, -0.5 * Gravity * seconds * seconds, 0);
    }

    /// <summary>How far under the sight line the round passes at <paramref name="metres"/>: none at the zero, under it past the zero, over it before.</summary>
    public static double DropBelowSight(double metres, BallisticSetup setup) => Fall(metres, setup) - Rise(setup) * metres;
}

/// <summary>Follows moving things from their sampled positions: a straight-line fit over the last second of each.</summary>
public sealed class MotionTracker
{
    public const double WindowMs = 1000;

    private readonly Dictionary<int, List<(double Ms, Vec3 At)>> _seen = [];

    public void Observe(int id, Vec3 position, double ms)
    {
        if (!_seen.TryGetValue(id, out var samples)) _seen[id] = samples = [];
        samples.Add((ms, position));
        samples.RemoveAll(s => s.Ms < ms - WindowMs);
    }

    /// <summary>Where <paramref name="id"/> is now and its velocity in m/s; null until it has been seen at two moments.</summary>
    public (Vec3 At, Vec3 Velocity)? Estimate(int id)
    {
        if (!_seen.TryGetValue(id, out var samples) || samples.Count < 2) return null;
        double mean = samples.Average(s => s.Ms);
        double spread = samples.Sum(s => (s.Ms - mean) * (s.Ms - mean));
        if (spread <= 0) return null;
        var centre = new Vec3(samples.Average(s => s.At.X), samples.Average(s => s.At.Y), samples.Average(s => s.At.Z));
        var slope = new Vec3(0, 0, 0);
        foreach (var s in samples) slope += (s.At - centre) * ((s.Ms - mean) / spread);
        // The slope is per millisecond; the fit is read at the newest sample.
        return (centre + slope * (samples[^1].Ms - mean), slope * 1000);
    }
}

public static class LeadSolver
{
    /// <summary>
    /// The aim at <paramref name="target"/> seen from <paramref name="eye"/>: led along its motion for
    /// the flight time when the setup leads, held over for the drop when it holds.
    /// </summary>
    public static AimSolution Solve(Vec3 eye, Vec3 target, (Vec3 At, Vec3 Velocity)? motion, BallisticSetup setup)
    {
        var predicted = target;
        double distance = 0, seconds = 0;
        // The flight time depends on the distance to the led point, and the lead on the flight time.
        for (int i = 0; i < 5; i++)
        {
            distance = (predicted - eye).Length;
            seconds = Ballistics.FlightTime(distance, setup);
            if (setup.Lead && motion is { } m) predicted = target + m.Velocity * seconds;
        }
        double hold = setup.Drop ? Ballistics.DropBelowSight(distance, setup) : 0;
        return new AimSolution(predicted + new Vec3(0, hold, 0), predicted, distance, seconds,
            (predicted - target).Length, hold);
    }
}
