using System;
using System.Collections.Generic;
using System.Linq;

namespace Deadeye.Interop;

/// <summary>Calls the nearest animals (within <see cref="Radius"/> metres, default
/// <see cref="PickRadius"/>) in to <see cref="StopAt"/> metres away. Birds are left alone;
/// a mover that no longer exists is forgotten, not chased. Set <see cref="Only"/> to call
/// exactly those animals instead.</summary>
public sealed class AnimalLure : AnimalShowBase
{
    public const double PickRadius = 300, Speed = 7, StopAt = 25;

    /// <summary>How many the call brings in.</summary>
    public const int MaxAnimals = 6;

    /// <summary>How far the call reaches; defaults to <see cref="PickRadius"/>.</summary>
    public double Radius { get; set; } = PickRadius;
    protected override string ThreadName => "Deadeye lure";
    private readonly List<ulong> _coming = [];
    /// <summary>The animals still coming — those that haven't reached <see cref="StopAt"/>
    /// yet.</summary>
    public override int Count { get { lock (_coming) return _coming.Count; } }
    public override IReadOnlyList<ulong> Members { get { lock (_coming) return [.. _coming]; } }

    /// <summary>How many came within <see cref="StopAt"/>.</summary>
    public int Arrived { get; private set; }
    public AnimalLure(IAnimalMoverIo io) : base(io) { }

    /// <summary>When set, call exactly those animals.</summary>
    public IReadOnlyCollection<ulong>? Only { get; set; }
    protected override void Start()
    {
        lock (_coming)
        {
            _coming.Clear();
            Arrived = 0;
            if (Io.Me() is not { } me) return;
            var only = Only;
            // Only animals beyond StopAt and within Radius are picked, so Arrived counts only
            // animals that were actually pulled in.
            _coming.AddRange(Io.Animals().Where(a => a.Group != "birds" && (only == null || only.Contains(a.Character)))
                .Select(a => (a.Character, Dist: a.LastSeen.HorizontalDistanceTo(me)))
                .Where(a => a.Dist > StopAt && a.Dist <= Radius).OrderBy(a => a.Dist).Take(MaxAnimals).Select(a => a.Character));
        }
    }
    public override void Step(double nowMs, double dt)
    {
        // With no player position, nobody moves this tick.
        if (!Enabled || Io.Me() is not { } me) return;
        lock (_coming)
        {
            foreach (ulong ch in _coming.ToList())
            {
                // An animal that has vanished is forgotten and is not counted as arrived.
                if (Io.AnimalAt(ch) is not { } pos) { _coming.Remove(ch); continue; }
                Vec3 to = new(me.X - pos.X, 0, me.Z - pos.Z);
                double d = to.HorizontalLength;
                // Positions are 32-bit floats: one brought to StopAt may read a fraction of a millimetre beyond it.
                if (d <= StopAt + 0.01) { Io.Put(ch, pos, default); _coming.Remove(ch); Arrived++; continue; }
                // The step never passes StopAt. At d = 26 m and dt = 0.5 s it is min(1, 3.5) = 1
                // m.
                double step = Math.Min(d - StopAt, Speed * dt);
                // d is above StopAt here, so it is never zero.
                Vec3 dir = to * (1 / d);
                // Height closes by the same fraction as the horizontal gap: a 3.5 m step at d = 35
                // m closes 10% of the height difference.
                double ny = pos.Y + (me.Y - pos.Y) * Math.Min(1, step / d);
                if (!Io.Put(ch, new(pos.X + dir.X * step, ny, pos.Z + dir.Z * step), dir * Speed)) _coming.Remove(ch);
            }
        }
    }
    protected override void Release() { lock (_coming) _coming.Clear(); }
}
