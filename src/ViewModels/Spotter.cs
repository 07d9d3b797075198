using Deadeye.Domain;
using Deadeye.Interop;

namespace Deadeye.ViewModels;

/// <summary>One animal for the Spotter, already the nearest of its kind.</summary>
public readonly record struct SpotterAnimal(
    ulong Character, string Name, string Group,
    Vec3 At, bool? Female, double Speed);

/// <summary>What the Spotter has to say about one animal, and what to SAY.</summary>
public sealed record SpotterCall(
    ulong Character, string Hud, string Spoken, bool Warning)
{
    /// <summary>Several of the same animal that were called as one.</summary>
    public int Count { get; init; } = 1;
}

/// <summary>
/// The <b>Spotter</b> looks at every animal near you, picks the nearest one
/// worth calling, and says what it is, how far, which way, whether to be
/// careful, and whether it is a male or female.
///
/// A snapshot of the field in, at most one call out. Apart from remembering
/// which animals were already called and when the last call was, it keeps no
/// state — no native memory, no window, no timer — so the decisions are
/// unit-tested with plain numbers.
/// </summary>
public sealed class Spotter
{
    /// <summary>Further away than this the Spotter doesn't bother — metres.</summary>
    public const double Range = 250;

    /// <summary>Inside this a threat is said with a warning in the voice, not a bare name.</summary>
    public const double WarnRange = 120;

    /// <summary>Minimum gap between calls.</summary>
    public const double GapSeconds = 3.5;

    /// <summary>After this long an animal you were told about can be told about again.</summary>
    public const double ForgetSeconds = 90;

    /// <summary>Animals within this of the one chosen are called as one ("five deer").</summary>
    public const double HerdRadius = 40;

    /// <summary>
    /// Animal id to the last time it was called or seen while remembered.
    /// </summary>
    private readonly Dictionary<ulong, double> _called = [];
    /// <summary>
    /// Negative infinity lets the very first call through the gap.
    /// </summary>
    private double _lastMs = double.NegativeInfinity;

    public void Reset()
    {
        _called.Clear();
        _lastMs = double.NegativeInfinity;
    }

    /// <summary>
    /// One snapshot in, at most one call out. <paramref name="animals"/> is
    /// already the nearest animal of each named type, and anything further
    /// than <see cref="Range"/> is ignored again here regardless.
    ///
    /// The choice is deliberately <b>threat first</b>, then nearest: a
    /// predator inside <see cref="WarnRange"/> outranks a closer deer, because
    /// the Spotter exists to keep you alive, not to be a wildlife counter.
    /// Otherwise the nearest thing of any kind is called at normal volume.
    /// </summary>
    public SpotterCall? Next(Vec3 me, Vec3 forward,
                             IReadOnlyList<SpotterAnimal> animals, double nowMs)
    {
        // An animal that stays in the snapshot keeps being refreshed below. It is only called
        // again after 90 s absent.
        foreach (var id in _called
            .Where(kv => nowMs - kv.Value > ForgetSeconds * 1000)
            .Select(kv => kv.Key)
            .ToList())
            _called.Remove(id);

        // An animal still in the snapshot stays remembered by its id, so one
        // that left and came back much later is a new one.
        foreach (var a in animals)
            if (_called.ContainsKey(a.Character))
                _called[a.Character] = nowMs;

        // The gap is about INTERRUPTING you, so it's a timer — not "nothing new
        // was seen". A close threat doesn't bypass it either.
        if (nowMs - _lastMs < GapSeconds * 1000) return null;

        // Character 0 is never called. An animal already called is left out, so a new arrival wins
        // over it.
        var seen = animals
            .Where(a => a.Character != 0 && !_called.ContainsKey(a.Character))
            .Select(a => (A: a, Metres: a.At.HorizontalDistanceTo(me),
                          Threat: PredatorGuard.PredatorGroups.Contains(a.Group)))
            .Where(x => x.Metres <= Range)
            .ToList();
        if (seen.Count == 0) return null;

        // One ordering, and the item with threat/distance keeps the whole
        // herd decision together rather than recomputing predicates.
        var ordered = seen
            .OrderByDescending(x => x.Threat && x.Metres <= WarnRange) // close threats outrank everything
            .ThenBy(x => x.Metres)
            .ToList();
        var pick = ordered[0].A;
        var pickMetres = ordered[0].Metres;
        var isThreat = ordered[0].Threat;

        // Call a handful of the same animal as a handful, not as five
        // separate interruptions.
        var herd = ordered
            .Where(x => x.A.Name == pick.Name && x.A.At.HorizontalDistanceTo(pick.At) <= HerdRadius)
            .ToList();

        // Every herd member counts as called, so none is announced again on its own next time.
        foreach (var x in herd) _called[x.A.Character] = nowMs;
        // The gap restarts only when something is actually called.
        _lastMs = nowMs;

        var count = herd.Count;
        var warn = isThreat && pickMetres <= WarnRange;

        // Sex only when the whole called group agrees on it: a guessed sex is
        // worse than none.
        var sexes = herd.Select(x => x.A.Female).Distinct().ToList();
        // An unknown sex is a value of its own: a male with an unknown gives no sex, and all
        // unknown gives none.
        var sex = sexes.Count == 1 && sexes[0] is { } fem
            ? (fem ? "female" : "male")
            : null;

        var label = count > 1 ? $"{count} {pick.Name}" : pick.Name;

        var where = Bearing(me, forward, pick.At);
        // Over 3.0 is running, over 0.5 walking, otherwise nothing is said.
        var how = pick.Speed > 3.0 ? "running"
                : pick.Speed > 0.5 ? "walking"
                : "";

        var hud = $"Spotter · {label}{(sex == null ? "" : " (" + sex + ")")} · {Units.Distance(pickMetres)} {where}{(how.Length > 0 ? " · " + how : "")}";
        // Movement is spoken only with a warning; the HUD always shows it.
        var spoken = $"{(warn ? "Watch out. " : "")}{label}{(sex == null ? "" : ", " + sex)}, {Words(pickMetres)}, {where}{(how.Length > 0 && warn ? ", " + how : "")}.";

        return new SpotterCall(pick.Character, hud, spoken, warn) { Count = count };
    }

    /// <summary>
    /// Which way, from where you're standing and the way you're facing, as a
    /// few named directions and nothing finer.
    ///
    /// <c>forward</c> is the flattened camera direction, so "ahead" means ahead
    /// across the ground, not up at the sky.
    /// </summary>
    public static string Bearing(Vec3 me, Vec3 forward, Vec3 at)
    {
        // Flatten both: you aiming at the sky or the ground must not change
        // what "ahead" means.
        var fx = forward.X;
        // Y is left out, so only the X/Z plane counts.
        var fz = forward.Z;
        var flat = Math.Sqrt(fx * fx + fz * fz);
        var dx = at.X - me.X;
        var dz = at.Z - me.Z;
        // Facing straight up or down, or standing on the target, has no direction.
        if (flat < 1e-6 || dx * dx + dz * dz < 1e-6) return "here";

        fx /= flat;
        fz /= flat;

        // Clockwise from dead ahead: +90° is to your right.
        var ahead = dx * fx + dz * fz;
        // With forward (1,0,0) and a target 10 m along +Z, ahead is 0 and sideways is 10, so 90°:
        // "to your right".
        var sideways = dx * -fz + dz * fx;
        var degrees = Math.Atan2(sideways, ahead) * 180 / Math.PI;

        var side = degrees >= 0 ? "right" : "left";
        var away = Math.Abs(degrees);

        // Bands by angle off ahead: up to 25°, 70°, 110°, 155°, then behind. Each boundary falls
        // in the nearer-ahead band.
        return away switch
        {
            <= 25 => "ahead",
            <= 70 => "ahead to your " + side,
            <= 110 => "to your " + side,
            <= 155 => "behind you on the " + side,
            _ => "behind you",
        };
    }

    /// <summary>
    /// How far, as a distance heard and not read: nobody standing in
    /// sagebrush hears "268 m" and knows what to do with it, but "270
    /// metres" and "1.2 kilometres" they do.
    /// </summary>
    public static string Words(double metres)
    {
        // 1234 m reads "1.2 kilometres"; 999 m rounds to "1000 metres" below.
        if (metres >= 1000)
            return $"{metres / 1000:0.0} kilometres";

        // Rounds to tens with a floor of 10: 3 m is "10 metres", 268 m is "270". Midpoints go to
        // even, so 265 m is "260".
        var rounded = Math.Max(10, Math.Round(metres / 10) * 10);
        return $"{rounded:0} metres";
    }
}
