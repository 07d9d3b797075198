using Deadeye.GameData;
using Deadeye.Interop;

namespace Deadeye.ViewModels;

/// <summary>
/// Work out <b>what spooked what</b>. A calm animal bolting is the whole
/// finding: something large is moving near it.
///
/// Pure decision logic — no native-memory reads, no clock, no I/O — so the
/// burst joining, the cause and the prune are tested with made-up positions.
/// <see cref="Step"/> is handed named functions for "did you shoot it" and
/// "did Deadeye move it", so this stays ignorant of where hits and moves come
/// from.
/// </summary>
public sealed class SpookWatch
{
    /// <summary>Nothing that ran this fast counts as calm.</summary>
    public const double CalmSpeed = 2.5;

    /// <summary>Speed from which an animal counts as bolting.</summary>
    public const double BoltSpeed = 5.0;

    /// <summary>Don't narrate animals from the other end of the valley.</summary>
    public const double Range = 400.0;

    /// <summary>A shot blamed for a scare holds for this long — bullets travel.</summary>
    public const double ShotSeconds = 4.0;

    /// <summary>A recognised predator this close is the cause.</summary>
    public const double PredatorNear = 70.0;

    /// <summary>Metres: too close to be anything else.</summary>
    public const double TooClose = 45.0;

    /// <summary>Metres: close enough to your body to count as the cause.</summary>
    public const double YouNear = 160.0;

    /// <summary>Metres/second: brisk enough to be blamed. A walking player isn't.</summary>
    public const double RunningSpeed = 3.5;

    /// <summary>One stampede is one event, not twenty.</summary>
    public const double HerdMetres = 60.0;
    /// <summary>
    /// A burst stays open this long after its first bolt, not its latest. A bolt at 10000 ms opens
    /// it, one at 11400 ms joins, and by 11600 ms it is pruned.
    /// </summary>
    public const double HerdSeconds = 1.5;

    /// <summary>
    /// Last speed seen per animal; a bolt is only the change between two snapshots.
    /// </summary>
    private readonly Dictionary<ulong, double> _speeds = [];
    private readonly List<(double Ms, SpookEvent Event, Vec3 At)> _recent = [];

    /// <summary>Last shot you took, for blaming gunfire. Set by the caller.</summary>
    public double? LastShotMs { get; set; }

    /// <summary>
    /// Compare this snapshot with the last one and report any animal that was
    /// calm and is now bolting. Bolts of the same kind of animal close together
    /// in a short span join one event instead of starting a new one.
    /// </summary>
    /// <param name="nowMs">Monotonic clock, for gaps and tidying the memory.</param>
    /// <param name="now">Wall clock, for "3:52:08" on each row.</param>
    /// <param name="inVehicle">Only a vehicle counts as you when this is set.</param>
    /// <param name="hitByYou">Was this animal shot by you recently?</param>
    /// <param name="movedByDeadeye">Did Deadeye move it this recently?</param>
    public IReadOnlyList<SpookEvent> Step(
        double nowMs, DateTime now,
        Vec3 me, double mySpeed, bool inVehicle,
        IReadOnlyList<SpookAnimal> animals,
        Func<ulong, bool> hitByYou,
        Func<ulong, bool> movedByDeadeye)
    {
        var fired = new List<SpookEvent>();

        // Prune before matching, so an expired burst can't absorb a fresh bolt.
        _recent.RemoveAll(r => nowMs - r.Ms > HerdSeconds * 1000);

        foreach (var a in animals)
        {
            var was = _speeds.TryGetValue(a.Character, out var s) ? (double?)s : null;
            // Stored before any skip, so every animal's speed stays current. One seen for the
            // first time has no previous speed and never fires, even if already running.
            _speeds[a.Character] = a.Speed;
            // Calm is strictly under 2.5 and bolting is 5.0 or more. A change into the band
            // between them is neither.
            if (was is not { } w || w >= CalmSpeed || a.Speed < BoltSpeed) continue;
            if (movedByDeadeye(a.Character)) continue;

            var d = a.At.HorizontalDistanceTo(me);
            if (d > Range) continue;

            // Matched against where the burst's first animal stood, which stays fixed as others
            // join.
            var openBurst = _recent.FindIndex(r => r.Event.Name == a.Name && r.At.HorizontalDistanceTo(a.At) <= HerdMetres);
            if (openBurst >= 0)
            {
                var (ms, ev, at) = _recent[openBurst];
                var bumped = ev with { Count = ev.Count + 1 };
                _recent[openBurst] = (ms, bumped, at);
                // Found by value equality. If the burst fired earlier in this call, its row is
                // replaced; if it fired in an earlier call, the raised count is reported again.
                var ri = fired.IndexOf(ev);
                if (ri >= 0) fired[ri] = bumped;
                else fired.Add(bumped);
                continue;
            }
            // Only a burst's first bolt gets a cause; joiners count towards it.
            var (cause, known) = Cause(a, d, nowMs, me, mySpeed, inVehicle, animals, hitByYou);
            var ev2 = new SpookEvent(now, a.Name, 1, d, cause, known);
            _recent.Add((nowMs, ev2, a.At));
            fired.Add(ev2);
        }

        // Forgotten only past 400 entries. Below that, an animal that leaves and returns keeps its
        // old speed.
        if (_speeds.Count > 400)
            foreach (var gone in _speeds.Keys.Except(animals.Select(a => a.Character)).ToList())
                _speeds.Remove(gone);

        return fired;
    }

    /// <summary>You, a shot you took, or a predator too close to have bolted otherwise.</summary>
    private (string Cause, bool Known) Cause(SpookAnimal a, double d, double nowMs,
                                             Vec3 me, double mySpeed, bool inVehicle,
                                             IReadOnlyList<SpookAnimal> all,
                                             Func<ulong, bool> hitByYou)
    {
        if (hitByYou(a.Character)) return ("your shot hit it", true);
        // The shot window is 0 to 4000 ms inclusive; a shot time ahead of now is not blamed.
        if (LastShotMs is { } shot && nowMs - shot <= ShotSeconds * 1000 && nowMs >= shot)
            return ($"your shot (it heard the gunfire {Domain.Units.Distance(d)} off)", true);

        // Only when this isn't one — a wolf stalking a wolf is just predation.
        if (!PredatorGuard.PredatorGroups.Contains(a.Group))
        {
            var pred = all.Where(p => p.Character != a.Character && PredatorGuard.PredatorGroups.Contains(p.Group))
                          .Select(p => (p, Gap: p.At.HorizontalDistanceTo(a.At)))
                          .Where(x => x.Gap <= PredatorNear)
                          .OrderBy(x => x.Gap)
                          .FirstOrDefault();
            // With no predator in reach, FirstOrDefault gives a default tuple whose Character is
            // 0.
            if (pred.p.Character != 0)
                return ($"a {pred.p.Name} {Domain.Units.Distance(pred.Gap)} from it", true);
        }

        // Within 45 m you are blamed whatever your speed or vehicle.
        if (d <= TooClose) return ("you: only " + Domain.Units.Distance(d) + " away", true);
        // Checked before running, so a fast vehicle still reads as the vehicle.
        if (d <= YouNear && inVehicle) return ("your vehicle", true);
        if (d <= YouNear && mySpeed >= RunningSpeed) return ("you, running " + Domain.Units.Distance(d) + " away", true);

        return ("Cause unknown", false);
    }
}
