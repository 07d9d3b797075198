/*
 * Two animal shows run on the shared threaded base: one orbits nearby animals around the player,
 * the other leads a short line of them along the player's recent path. The base calls Start when a
 * show is enabled, Release when it is disabled, and Step from its loop or by hand when Manual is
 * set. Each show locks its own list, because Step runs on the background thread while Count,
 * Members and the Enabled setter can be called from other threads. An animal is dropped from its
 * show once a move or position read for it fails.
 */
using Deadeye.Core;

namespace Deadeye.Interop;

/// <summary>
/// The nearest animals circle the player in a bobbing ring; turning it off flings them outward.
/// </summary>
public sealed class AnimalTornado : AnimalShowBase
{
    /// <summary>
    /// Ring is the orbit radius in metres and Omega the turn rate in radians per second; FlingOut
    /// and FlingUp are the release speeds.
    /// </summary>
    public const double PickRadius = 60, Ring = 10, Omega = 1.3, Height = 1.2, Bob = 0.6, FlingOut = 7, FlingUp = 3;
    public const int MaxAnimals = 12;

    protected override string ThreadName => "Deadeye tornado";

    /// <summary>
    /// Each caught animal keeps its starting angle on the ring.
    /// </summary>
    private readonly List<(ulong Id, double Angle)> _caught = new();

    /// <summary>
    /// Stays NaN until the first Step, so the orbit clock starts when driving begins rather than
    /// when the animals are picked.
    /// </summary>
    private double _startMs = double.NaN;

    public AnimalTornado(IAnimalMoverIo io) : base(io) { }

    public override int Count
    {
        get { lock (_caught) { return _caught.Count; } }
    }

    public override IReadOnlyList<ulong> Members
    {
        get { lock (_caught) { return _caught.Select(c => c.Id).ToList(); } }
    }

    protected override void Start()
    {
        lock (_caught)
        {
            _caught.Clear();
            _startMs = double.NaN;
            if (Io.Me() is not { } me)
            {
                return;
            }

            var near = Io.Animals().Where(a => a.Group != "birds").Select(a => (a.Character, d: a.LastSeen.HorizontalDistanceTo(me))).Where(a => a.d <= PickRadius).OrderBy(a => a.d).Take(MaxAnimals).ToList();
            for (var i = 0; i < near.Count; i++)
            {
                // Angles are spread evenly: four animals start at 0, π/2, π and 3π/2.
                _caught.Add((near[i].Character, 2 * Math.PI * i / near.Count));
            }
        }
    }

    public override void Step(double nowMs, double dt)
    {
        if (!Enabled || Io.Me() is not { } c)
        {
            return;
        }

        lock (_caught)
        {
            if (double.IsNaN(_startMs))
            {
                _startMs = nowMs;
            }

            var t = (nowMs - _startMs) / 1000;
            // Walks a copy, so RemoveAll inside the loop does not break the enumeration.
            foreach (var (id, a0) in _caught.ToList())
            {
                var ang = a0 + Omega * t;
                var at = new Vec3(c.X + Math.Cos(ang) * Ring, c.Y + Height + Bob * Math.Sin(t * 1.7 + a0), c.Z + Math.Sin(ang) * Ring);
                // The velocity is the time derivative of the position: Bob times 1.7 gives the
                // 1.02, and the tangent speed is Omega times Ring, 13 m/s.
                var vel = new Vec3(-Math.Sin(ang) * Omega * Ring, 1.02 * Math.Cos(t * 1.7 + a0), Math.Cos(ang) * Omega * Ring);
                if (!Io.Put(id, at, vel))
                {
                    _caught.RemoveAll(x => x.Id == id); // the animal's gone (killed, mod-culled): stop driving a husk.
                }
            }
        }
    }

    protected override void Release()
    {
        lock (_caught)
        {
            // On turn-off, throw each one outward from the player with an upward kick.
            var me = Io.Me();
            foreach (var (id, _) in _caught)
            {
                // With no player position nothing is flung, but the list is still cleared below.
                if (me is not { } m || Io.AnimalAt(id) is not { } at)
                {
                    continue;
                }

                var flat = new Vec3(at.X - m.X, 0, at.Z - m.Z);
                var d = flat.HorizontalLength;
                // An animal directly over the player is thrown along +X.
                var dir = d > 0.1 ? flat * (1.0 / d) : new Vec3(1, 0, 0);
                Io.Put(id, at, new Vec3(dir.X * FlingOut, FlingUp, dir.Z * FlingOut));
            }
            _caught.Clear();
        }
    }
}

/// <summary>
/// A short line of animals walking the player's recent trail: each animal takes a spot <see cref="Spacing"/> metres
/// further back along it.
/// </summary>
public sealed class FollowMe : AnimalShowBase
{
    public const double PickRadius = 150, Spacing = 3, Speed = 9, Crumb = 0.5, SettleWithin = 0.4;
    public const int MaxAnimals = 5, MaxCrumbs = 400;

    protected override string ThreadName => "Deadeye follow me";

    private readonly List<ulong> _line = new();
    /// <summary>
    /// Newest crumb first: Step inserts at index 0, so the last entry is the oldest.
    /// </summary>
    private readonly List<Vec3> _trail = new();

    public FollowMe(IAnimalMoverIo io) : base(io) { }

    public override int Count
    {
        get { lock (_line) { return _line.Count; } }
    }

    public override IReadOnlyList<ulong> Members
    {
        get { lock (_line) { return _line.ToList(); } }
    }

    protected override void Start()
    {
        lock (_line)
        {
            _line.Clear();
            _trail.Clear();
            if (Io.Me() is not { } me)
            {
                return;
            }

            _trail.Add(me);
            var near = Io.Animals().Where(a => a.Group != "birds").Select(a => (a, d: a.LastSeen.HorizontalDistanceTo(me))).Where(x => x.d <= PickRadius).ToList();
            // Deer go first, then the rest, each by distance.
            _line.AddRange(near.OrderBy(x => x.a.Group == "deer" ? 0 : 1).ThenBy(x => x.d).Take(MaxAnimals).Select(x => x.a.Character));
        }
    }

    /// <summary>The trail point <paramref name="back"/> metres behind the newest crumb, extrapolating the last heading past the end — where the player WAS, not where they are.</summary>
    internal Vec3 TrailPoint(double back)
    {
        double walked = 0;
        for (var i = 1; i < _trail.Count; i++)
        {
            var seg = _trail[i - 1].HorizontalDistanceTo(_trail[i]);
            if (walked + seg >= back)
            {
                // Fraction of this segment still to walk: walked 2.5, seg 0.5, back 2.8 gives f =
                // 0.6.
                var f = (back - walked) / seg;
                return _trail[i - 1] + (_trail[i] - _trail[i - 1]) * f;
            }
            walked += seg;
        }
        // Past the oldest crumb the trail keeps going in the second-oldest to oldest direction,
        // flattened; a single crumb extends along +Z.
        var extra = _trail.Count < 2 ? new Vec3(0, 0, 1) : _trail[^1] - _trail[^2];
        var flat = extra.HorizontalLength;
        extra = flat > 0.01 ? new Vec3(extra.X / flat, 0, extra.Z / flat) : new Vec3(0, 0, 1);
        return _trail[^1] + extra * (back - walked);
    }

    public override void Step(double nowMs, double dt)
    {
        if (!Enabled || Io.Me() is not { } me)
        {
            return;
        }

        lock (_line)
        {
            // A crumb is added only once the player has moved 0.5 m horizontally from the newest
            // one.
            if (_trail.Count == 0 || me.HorizontalDistanceTo(_trail[0]) >= Crumb)
            {
                _trail.Insert(0, me);
            }
            if (_trail.Count > MaxCrumbs)
            {
                // Trims the oldest crumbs; at 400 crumbs the trail is at least about 200 m long,
                // more than the 15 m the fifth animal needs.
                _trail.RemoveRange(MaxCrumbs, _trail.Count - MaxCrumbs);
            }

            for (var i = 0; i < _line.Count; i++)
            {
                var id = _line[i];
                if (Io.AnimalAt(id) is not { } at)
                {
                    // Steps i back so the next animal is not skipped.
                    _line.RemoveAt(i--);
                    continue;
                }

                // Animal i aims (i + 1) × 3 m back: the first at 3 m, the fifth at 15 m.
                var target = TrailPoint((i + 1) * Spacing);
                var delta = new Vec3(target.X - at.X, 0, target.Z - at.Z);
                var dist = delta.HorizontalLength;
                if (dist < SettleWithin)
                {
                    // Held in place horizontally, taking the target's height and no velocity.
                    Io.Put(id, new Vec3(at.X, target.Y, at.Z), new Vec3());
                    continue;
                }

                // At most Speed × dt per pass: with dt = 0.015 the move is 0.135 m, and dt never
                // counts below 5 ms.
                var step = Math.Min(dist, Speed * Math.Max(dt, 0.005));
                var dir = delta * (1.0 / dist);
                // The reported speed drops below Speed when the animal is closer than one full
                // step.
                var speed = Math.Min(Speed, dist / Math.Max(dt, 0.005));
                // Height moves by the same fraction as the horizontal step.
                var y = at.Y + (target.Y - at.Y) * Math.Min(1.0, step / dist);
                if (!Io.Put(id, new Vec3(at.X + dir.X * step, y, at.Z + dir.Z * step), new Vec3(dir.X * speed, 0, dir.Z * speed)))
                {
                    _line.RemoveAt(i--);
                }
            }
        }
    }

    protected override void Release()
    {
        lock (_line)
        {
            // Releasing only forgets the line and trail; the animals are not moved.
            _line.Clear();
            _trail.Clear();
        }
    }
}
