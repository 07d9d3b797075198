using System;
using System.Collections.Generic;
using System.Linq;

namespace Deadeye.Interop;

/// <summary>A stampede: the nearest animals within <see cref="PickRadius"/> (birds
/// excepted) gallop three abreast in front of the camera, across where it looked when
/// the show started, for <see cref="Run"/> metres centred on the player.</summary>
public sealed class AnimalStampede : AnimalShowBase
{
    public const double PickRadius = 150, Ahead = 16, Run = 150, Speed = 13, RowGap = 4.5, LaneGap = 3.2, Lift = 0.2;

    /// <summary>How many the herd takes, and how many run abreast.</summary>
    public const int MaxAnimals = 15, Lanes = 3;
    private readonly Func<CameraPose?> _view;
    protected override string ThreadName => "Deadeye stampede";
    private readonly List<(ulong Character, int Lane, int Row)> _herd;
    /// <summary>The herd still running — those that haven't covered <see cref="Run"/>
    /// metres yet.</summary>
    public override int Count { get { lock (_herd) return _herd.Count; } }
    public override IReadOnlyList<ulong> Members { get { lock (_herd) return _herd.Select(h => h.Character).ToList(); } }
    private Vec3 _start, _dir, _side;
    /// <summary>How many ran the whole length of the stampede.</summary>
    public int Passed { get; private set; }
    private double _y, _startMs;
    public AnimalStampede(IAnimalMoverIo io, Func<CameraPose?> view) : base(io) { _view = view; _herd = []; _startMs = double.NaN; }

    /// <summary>The herd's heading, fixed when the show started — across where the camera
    /// looked.</summary>
    public Vec3 Heading => _dir;

    /// <summary>Animal (lane, row) at time t: its position and how far along the run it
    /// is.</summary>
    public (Vec3 Position, double Along) Spot(double t, int lane, int row)
    {
        // Rows start RowGap behind one another. Row 4 starts at −18 m and, at 13 m/s, reaches the
        // start after about 1.4 s.
        double along = Speed * t - row * RowGap;
        // Lanes 0, 1 and 2 sit at −3.2, 0 and +3.2 m sideways.
        Vec3 p = _start + _dir * along + _side * ((lane - 1.0) * LaneGap);
        return (new(p.X, _y + Lift, p.Z), along);
    }
    protected override void Start()
    {
        lock (_herd)
        {
            _herd.Clear();
            _startMs = double.NaN;
            Passed = 0;
            if (Io.Me() is not { } me || _view() is not { } view) return;
            Vec3 side = new(view.Forward.X, 0, view.Forward.Z);
            double sl = side.HorizontalLength;
            // Here side is the camera's horizontal forward. A vertical camera falls back to −Z.
            side = sl < 1e-6 ? new(0, 0, -1) : side * (1 / sl);
            _side = side;
            _dir = new(-side.Z, 0, side.X);         // horizontal, perpendicular
            // The run spans −75 to +75 m along _dir, 16 m ahead of the player. Height comes from
            // _y in Spot.
            _start = new Vec3(me.X, 0, me.Z) + side * Ahead - _dir * (Run / 2);   // ahead of the starter, the run centred on them
            _y = me.Y;
            var ordered = Io.Animals().Where(a => a.Group != "birds").Select(a => (a.Character, Dist: a.LastSeen.HorizontalDistanceTo(me)))
                .Where(a => a.Dist <= PickRadius).OrderBy(a => a.Dist).Take(MaxAnimals).ToList();
            // Animals go three per row in pick order, so 15 animals fill rows 0–4.
            for (int i = 0; i < ordered.Count; i++)
                _herd.Add((ordered[i].Character, Lane: i % Lanes, Row: i / Lanes));
        }
    }
    public override void Step(double nowMs, double dt)
    {
        if (!Enabled) return;
        lock (_herd)
        {
            if (double.IsNaN(_startMs)) _startMs = nowMs;
            double t = (nowMs - _startMs) / 1000.0;
            foreach (var h in _herd.ToList())
            {
                var (pos, along) = Spot(t, h.Lane, h.Row);
                // Past the end, the animal is let go at running speed and counted. The last row
                // finishes at (150 + 18)/13 ≈ 12.9 s.
                if (along > Run)
                {
                    Io.Put(h.Character, pos, _dir * Speed);
                    _herd.RemoveAll(x => x.Character == h.Character);
                    Passed++;
                    continue;
                }
                // Until its row reaches the start, an animal waits at its staggered spot with zero
                // velocity.
                if (!Io.Put(h.Character, pos, along >= 0 ? _dir * Speed : default)) _herd.RemoveAll(x => x.Character == h.Character);
            }
        }
    }
    protected override void Release() { lock (_herd) _herd.Clear(); }
}
