using System;
using System.Collections.Generic;
using System.Linq;

namespace Deadeye.Interop;

/// <summary>A whirlwind ahead of the camera. Nearby animals (birds excepted) are caught
/// in a ring that tightens over <see cref="SpiralSeconds"/> seconds while its spin speeds
/// up. The ring is stacked in three tiers that turn in alternating directions. When the
/// show ends, the animals are thrown clear, outward and up.</summary>
public sealed class AnimalVortex : AnimalShowBase
{
    public const double Ahead = 35, PickRadius = 120;

    /// <summary>The ring's radius across the show: it shrinks from <see cref="StartRing"/>
    /// to <see cref="EndRing"/> over <see cref="SpiralSeconds"/>.</summary>
    public const double StartRing = 14, EndRing = 3, SpiralSeconds = 6;

    /// <summary>The spin rate at the starting ring, in rad/s.</summary>
    public const double Omega = 1.4;

    /// <summary>The ring's height above the player, and the height between tiers.</summary>
    public const double Lift = 1.5, TierHeight = 2.2;

    /// <summary>The release shove: outward and upward speed, in m/s.</summary>
    public const double BlastOut = 16, BlastUp = 9;

    /// <summary>How many animals the funnel takes.</summary>
    public const int MaxAnimals = 16;
    private readonly Func<CameraPose?> _view;
    protected override string ThreadName => "Deadeye vortex";
    private readonly List<(ulong Character, double Base, int Tier)> _caught;
    /// <summary>The animals the funnel took (birds are left out); empty until Start.</summary>
    public override int Count { get { lock (_caught) return _caught.Count; } }
    public override IReadOnlyList<ulong> Members { get { lock (_caught) return _caught.Select(c => c.Character).ToList(); } }
    private double _startMs;
    /// <summary>Where the funnel stood: ahead of where Start was pressed, lifted by
    /// <see cref="Lift"/>.</summary>
    public Vec3 Center => _center;
    private Vec3 _center;
    public AnimalVortex(IAnimalMoverIo io, Func<CameraPose?> view) : base(io) { _view = view; _caught = []; _startMs = double.NaN; }

    /// <summary>The ramp at time t: (ring radius, spin rate ω = Omega·√(StartRing/r)).</summary>
    public static (double Radius, double Omega) At(double t)
    {
        // The radius falls linearly from 14 to 3 m, then holds at EndRing. At t = 3 s it is 14 −
        // 11·0.5 = 8.5 m, and from 6 s on it is 3 m.
        double r = Math.Max(EndRing, StartRing - (StartRing - EndRing) * t / SpiralSeconds);
        // The spin quickens as the ring shrinks, from 1.4 rad/s at 14 m to about 1.4·√(14/3) ≈ 3.0
        // rad/s at 3 m.
        return (r, Omega * Math.Sqrt(StartRing / r));
    }

    protected override void Start()
    {
        lock (_caught)
        {
            _caught.Clear();
            _startMs = double.NaN;
            if (Io.Me() is not { } me || _view() is not { } view) return;
            Vec3 fwd = new(view.Forward.X, 0, view.Forward.Z);
            double fl = fwd.Length;
            // A camera looking straight up or down has almost no horizontal heading, so the funnel
            // then sits nearly over the player.
            double g = fl < 1e-6 ? 1 : fl;
            _center = new(me.X + fwd.X / g * Ahead, me.Y + Lift, me.Z + fwd.Z / g * Ahead);
            var ordered = Io.Animals().Where(a => a.Group != "birds").Select(a => (a.Character, Dist: a.LastSeen.HorizontalDistanceTo(_center)))
                .Where(a => a.Dist <= PickRadius).OrderBy(a => a.Dist).Take(MaxAnimals).ToList();
            // Base angles step by 2π/n, so with n = 4 they are i·0.5π. Tiers cycle 0, 1, 2 in
            // pick order; no two animals share an angle.
            for (int i = 0; i < ordered.Count; i++) _caught.Add((ordered[i].Character, Math.PI * 2 * i / Math.Max(1, ordered.Count), i % 3));
        }
    }
    public override void Step(double nowMs, double dt)
    {
        if (!Enabled) return;
        lock (_caught)
        {
            // The clock starts on the first enabled tick, not at Start.
            if (double.IsNaN(_startMs)) _startMs = nowMs;
            double t = (nowMs - _startMs) / 1000.0;
            var (r, rate) = At(t);
            foreach (var c in _caught.ToList())
            {
                bool ccw = c.Tier % 2 == 0;
                double a = c.Base + rate * t * (ccw ? 1 : -1);
                // Each tier is 15% narrower than the one below, so tier 2 runs at 0.7·r.
                double rr = r * (1 - 0.15 * c.Tier);
                // Each animal bobs ±0.4 m at 2 rad/s, offset by its Base.
                Vec3 pos = new(_center.X + Math.Cos(a) * rr, _center.Y + c.Tier * TierHeight + 0.4 * Math.Sin(t * 2 + c.Base), _center.Z + Math.Sin(a) * rr);
                double spd = rate * (ccw ? 1 : -1);
                // Velocity is the tangential ω·rr plus 0.8·cos, the derivative of the 0.4·sin bob.
                Vec3 vel = new(-Math.Sin(a) * spd * rr, 0.8 * Math.Cos(t * 2 + c.Base), Math.Cos(a) * spd * rr);
                // An animal that Put refuses leaves the funnel for good.
                if (!Io.Put(c.Character, pos, vel)) _caught.RemoveAll(x => x.Character == c.Character);
            }
        }
    }

    /// <summary>The goodbye: each animal still in the world is shoved clear, away from the
    /// centre, up and out, before the handback.</summary>
    protected override void Release()
    {
        lock (_caught)
        {
            foreach (var (ch, _, _) in _caught)
                if (Io.AnimalAt(ch) is { } pos)
                {
                    Vec3 off = new(pos.X - _center.X, 0, pos.Z - _center.Z);
                    double l = off.HorizontalLength;
                    // Within 0.1 m of the axis, +X is used instead of dividing by a near-zero
                    // length.
                    Vec3 dir = l > 0.1 ? off * (1 / l) : new(1, 0, 0);
                    Io.Put(ch, pos, new Vec3(dir.X * BlastOut, BlastUp, dir.Z * BlastOut));
                }
            _caught.Clear();
        }
    }
}
