using System;
using System.Collections.Generic;
using System.Linq;

namespace Deadeye.Interop;

/// <summary>A clay shoot. Nearby animals within <see cref="PickRadius"/> are thrown one
/// at a time, every <see cref="LaunchEvery"/> seconds. Each follows an arc ahead of the
/// camera, sideways from −<see cref="Out"/> to +<see cref="Out"/> and peaking
/// <see cref="Peak"/> metres up, and each flight lasts <see cref="FlightSeconds"/>. Birds
/// go first, then the nearest.</summary>
public sealed class ClayShoot : AnimalShowBase
{
    private readonly Func<CameraPose?> _view;
    public const double PickRadius = 150, Ahead = 45, Out = 35, Peak = 10, FlightSeconds = 3.2, LaunchEvery = 3.5, Lift = 1.5;

    /// <summary>How many animals the shoot takes.</summary>
    public const int MaxClays = 12;
    protected override string ThreadName => "Deadeye clay shoot";
    private readonly Queue<ulong> _queue;
    private readonly List<(ulong Character, double At)> _flying;
    /// <summary>Clays still waiting their turn or still in the air.</summary>
    public override int Count { get { lock (_flying) return _queue.Count + _flying.Count; } }
    public override IReadOnlyList<ulong> Members { get { lock (_flying) return _queue.Concat(_flying.Select(f => f.Character)).ToList(); } }
    /// <summary>Animals that have been thrown so far.</summary>
    public int Launched { get; private set; }
    /// <summary>The earliest-launched animal still in the air; null when none is.</summary>
    public ulong? InFlight { get { lock (_flying) return _flying.Count > 0 ? _flying[0].Character : null; } }
    private Vec3 _origin, _forward, _right;
    private double _nextMs;
    public ClayShoot(IAnimalMoverIo io, Func<CameraPose?> view) : base(io) { _view = view; _queue = []; _flying = []; _nextMs = double.NaN; }

    /// <summary>One clay along its arc at normalised time u: (position, velocity).</summary>
    public (Vec3 Position, Vec3 Velocity) Flight(double u)
    {
        double wide = -Out + 2 * Out * u;                      // out and back
        // The term 4·Peak·u(1−u) is 0 at both ends and Peak at u = 0.5, so the top is 11.5 m above
        // the player.
        double rise = Lift + 4 * Peak * u * (1 - u);           // dome
        Vec3 pos = _origin + _forward * Ahead + _right * wide + new Vec3(0, rise, 0);
        // This is the time derivative of the arc, d/du divided by FlightSeconds: about 21.9 m/s
        // sideways, and vertically 12.5 m/s at launch falling to −12.5 m/s at landing.
        Vec3 vel = _right * (2 * Out / FlightSeconds) + new Vec3(0, 4 * Peak * (1 - 2 * u) / FlightSeconds, 0);
        return (pos, vel);
    }
    protected override void Start()
    {
        lock (_flying)
        {
            _queue.Clear();
            _flying.Clear();
            _nextMs = double.NaN;
            Launched = 0;
            if (Io.Me() is not { } me || _view() is not { } view) return;
            Vec3 fwd = new(view.Forward.X, 0, view.Forward.Z);
            double fl = fwd.HorizontalLength;
            _forward = fl < 1e-6 ? new(0, 0, -1) : fwd * (1 / fl);
            _right = new(-_forward.Z, 0, _forward.X);   // sideways, horizontal
            // The arc stays anchored to where the player stood and looked at Start.
            _origin = me;
            // Birds go first, then the nearest.
            foreach (ulong ch in Io.Animals().Select(a => (a.Character, a.Group, Dist: a.LastSeen.HorizontalDistanceTo(me)))
                .Where(a => a.Dist <= PickRadius).OrderBy(a => a.Group == "birds" ? 0 : 1).ThenBy(a => a.Dist).Take(MaxClays).Select(a => a.Character))
                _queue.Enqueue(ch);
        }
    }
    public override void Step(double nowMs, double dt)
    {
        if (!Enabled) return;
        lock (_flying)
        {
            // The first clay is thrown on the first enabled tick.
            if (double.IsNaN(_nextMs)) _nextMs = nowMs;
            if (_queue.Count > 0 && nowMs >= _nextMs)
            {
                // At most one launch happens per tick. With 3.5 s gaps and 3.2 s flights, normally
                // only one clay is airborne.
                _flying.Add((_queue.Dequeue(), nowMs));
                Launched++;
                // The next launch is timed from this tick, so a late tick delays every later
                // throw.
                _nextMs = nowMs + LaunchEvery * 1000.0;
            }
            foreach (var (ch, at) in _flying.ToList())
            {
                double u = ((nowMs - at) / 1000.0) / FlightSeconds;
                // At u ≥ 1 the clay is placed at the arc's end with its landing velocity and
                // dropped, whatever Put returns.
                if (u >= 1) { var t = Flight(1); Io.Put(ch, t.Position, t.Velocity); _flying.RemoveAll(x => x.Character == ch); continue; }
                var (pos, vel) = Flight(Math.Max(0, u));
                if (!Io.Put(ch, pos, vel)) _flying.RemoveAll(x => x.Character == ch);
            }
        }
    }
    protected override void Release() { lock (_flying) { _queue.Clear(); _flying.Clear(); } }
}
