namespace Deadeye.Interop;

/// <summary>
/// Stacks the nearest animals head to tail in a single upright column a little
/// ahead of the player and holds them there for <see cref="HoldSeconds"/>.
/// <para>
/// The tallest animals go at the bottom. Each member is placed at
/// <c>base + (0, offset, 0)</c>, where the offset is the summed body heights
/// (plus <see cref="Gap"/>) of the members below it.
/// </para>
/// </summary>
public sealed class AnimalTotem : AnimalShowBase
{
    public const double PickRadius = 150;
    public const double Ahead = 18;
    public const double HoldSeconds = 25;
    public const double Gap = 0.05;
    public const double GroundNear = 30;
    public const int MaxAnimals = 8;

    private readonly List<(ulong, double)> _stack = [];
    private Vec3 _base;
    private double _startMs;
    private readonly Func<CameraPose?> view;

    public AnimalTotem(IAnimalMoverIo io, Func<CameraPose?> view) : base(io)
    {
        this.view = view;
        _startMs = double.NaN;
    }
    protected override string ThreadName => "Deadeye animal totem";

    public override int Count { get { lock (_stack) return _stack.Count; } }
    public override IReadOnlyList<ulong> Members
    {
        get { lock (_stack) return _stack.Select(s => s.Item1).ToList(); }
    }
    public Vec3 Base => _base;
    public double Height { get; private set; }

    /// <summary>
    /// How tall the animal's body is, for the spacing, as given by the ESP's size
    /// table for the species and group.
    /// </summary>
    public static double BodyHeight(string name, string group) =>
        AnimalEsp.Size(name.ToLowerInvariant().Replace(' ', '_'), group).Height;

    /// <summary>
    /// Builds the column once: it picks the members and fixes each one's offset, and Step only
    /// repeats those writes. With no player or no camera pose, the show starts empty.
    /// </summary>
    protected override void Start()
    {
        lock (_stack)
        {
            _stack.Clear();
            _startMs = double.NaN;
            Height = 0;
            if (Io.Me() is not { } me || view() is not { } pose) return;

            // The column stands ahead along the horizontal part of where the
            // player looks. A player looking straight down or up gets a fixed
            // direction rather than a column at their own feet.
            var flat = new Vec3(pose.Forward.X, 0, pose.Forward.Z);
            var magnitude = flat.HorizontalLength;
            // The vector is unit length, so Ahead is in metres. Looking along (3, -4, 4) gives
            // (0.6, 0, 0.8), which puts the base 10.8 and 14.4 off the player.
            flat = magnitude < 1e-6 ? new Vec3(0, 0, -1) : flat * (1 / magnitude);
            _base = new Vec3(me.X + (flat.X * Ahead), me.Y, me.Z + (flat.Z * Ahead));

            // The animals nearest the player, tallest at the bottom so the
            // column does not lean. Birds are left out.
            var chosen = Io.Animals()
                .Where(animal => animal.Group != "birds")
                .Select(animal =>
                    (animal.Character, animal.LastSeen.HorizontalDistanceTo(me),
                        Height: BodyHeight(animal.Name, animal.Group)))
                .Where(animal => animal.Item2 <= PickRadius)
                .OrderBy(animal => animal.Item2)
                .Take(MaxAnimals)
                .OrderByDescending(animal => animal.Height)
                .ToList();

            // The foot of the column takes the height of the nearest non-bird
            // animal standing near the column's spot, as long as that is close
            // to the player's own height; otherwise the player's height is used.
            var ground = Io.Animals()
                .Where(animal => animal.Group != "birds" && animal.LastSeen.HorizontalDistanceTo(_base) <= GroundNear)
                .OrderBy(animal => animal.LastSeen.HorizontalDistanceTo(_base))
                .Select(animal => (double?)animal.LastSeen.Y).FirstOrDefault();
            // The 15-unit tolerance stops an animal standing much higher or lower than the player
            // from moving the foot. With no match, the player's height is kept.
            if (ground is { } beneath && Math.Abs(beneath - me.Y) < 15)
                _base = _base with { Y = beneath };
            // Offsets run from the bottom up. Heights 1.5 and 1.0 give offsets 0 and 1.55, and a
            // Height of 2.6, which also counts the Gap above the top member.
            var offset = 0.0;
            foreach (var (member, _, height) in chosen)
            {
                _stack.Add((member, offset));
                offset += height + Gap;
            }
            Height = offset;
        }
    }

    public override void Step(double nowMs, double dt)
    {
        if (!Enabled) return;
        lock (_stack)
        {
            // The hold clock starts at the first enabled Step, not at Start.
            if (double.IsNaN(_startMs)) _startMs = nowMs;
            var giveUp = (nowMs - _startMs) / 1000 >= HoldSeconds;
            // Snapshot: a refused write removes the row it failed on inside the
            // loop.
            foreach (var (character, offset) in _stack.ToList())
            {
                var spot = new Vec3(_base.X, _base.Y + offset, _base.Z);
                // On the last tick every member is written once more whatever the result, and then
                // the stack is emptied, which ends the show.
                if (giveUp)
                    Io.Put(character, spot, default);
                else if (!Io.Put(character, spot, default))
                    _stack.RemoveAll(s => s.Item1 == character);
            }
            if (giveUp) _stack.Clear();
        }
    }

    protected override void Release() { lock (_stack) _stack.Clear(); }
}

/// <summary>
/// Lifts the animals near the player off the ground.
/// <para>
/// For <see cref="RiseSeconds"/> each animal rises smoothly, then drifts and
/// bobs gently in place for <see cref="FloatSeconds"/> more, after which it is
/// let go wherever it drifted to.
/// </para>
/// </summary>
public sealed class ZeroGravity : AnimalShowBase
{
    public const double PickRadius = 80;
    public const double RiseSeconds = 4;
    public const double FloatSeconds = 20;
    public const double MinLift = 3;
    public const double MaxLift = 8;
    public const double Drift = 0.8;
    public const double Bob = 0.4;
    public const int MaxAnimals = 16;

    private readonly List<(ulong Character, Vec3 From, double Lift, double Phase)> _floating = [];
    private double _startMs = double.NaN;

    public ZeroGravity(IAnimalMoverIo io) : base(io) { }
    protected override string ThreadName => "Deadeye zero gravity";

    public override int Count { get { lock (_floating) return _floating.Count; } }
    public override IReadOnlyList<ulong> Members
    {
        get { lock (_floating) return _floating.Select(f => f.Character).ToList(); }
    }

    /// <summary>Where an animal that was taken at <paramref name="from"/> is at
    /// <paramref name="t"/> seconds into the hold.</summary>
    public static Vec3 Float(Vec3 from, double lift, double phase, double t)
    {
        // Smoothstep over the first RiseSeconds. At t = 0, eased is 0, so the animal sits exactly
        // at from; at t = 2 it is 0.5; from t = 4 on it stays 1, so the drift and bob reach full
        // size only once the rise ends.
        var rising = Math.Clamp(t / RiseSeconds, 0, 1);
        var eased = rising * rising * (3 - 2 * rising);
        return @from with
        {
            X = from.X + (Drift * Math.Sin(0.5 * t + phase) * eased),
            Y = from.Y + (lift * eased) + (Bob * Math.Sin(0.9 * t + phase) * eased),
            Z = from.Z + (Drift * Math.Cos(0.5 * t + phase) * eased),
        };
    }

    protected override void Start()
    {
        lock (_floating)
        {
            _floating.Clear();
            _startMs = double.NaN;
            if (Io.Me() is not { } me) return;
            var picked = Io.Animals()
                .Where(animal => animal.Group != "birds")
                .Select(animal => (animal.Character, animal.LastSeen, DistanceM: animal.LastSeen.HorizontalDistanceTo(me)))
                .Where(animal => animal.DistanceM <= PickRadius)
                .OrderBy(animal => animal.DistanceM)
                .Take(MaxAnimals)
                .ToList();
            for (var i = 0; i < picked.Count; i++)
            {
                // Each one rises a different amount between the two, so a herd
                // hangs at staggered heights rather than in one flat layer.
                var fraction = (i * 0.618034) % 1.0;
                // A phase of i * 1.7 starts each animal at its own point in the drift and bob.
                _floating.Add((picked[i].Character, picked[i].LastSeen,
                    MinLift + ((MaxLift - MinLift) * fraction), i * 1.7));
            }
        }
    }

    public override void Step(double nowMs, double dt)
    {
        if (!Enabled) return;
        lock (_floating)
        {
            if (double.IsNaN(_startMs)) _startMs = nowMs;
            var seconds = (nowMs - _startMs) / 1000;
            var giveUp = seconds >= RiseSeconds + FloatSeconds;
            foreach (var item in _floating.ToList())
            {
                // Clamping t means every write at 24 seconds or later puts each animal where it
                // was at exactly 24 seconds.
                var spot = Float(item.From, item.Lift, item.Phase, Math.Min(seconds, RiseSeconds + FloatSeconds));
                // A refused write drops the animal from the float.
                if (giveUp)
                    Io.Put(item.Character, spot, default);
                else if (!Io.Put(item.Character, spot, default))
                    _floating.RemoveAll(f => f.Character == item.Character);
            }
            if (giveUp) _floating.Clear();
        }
    }

    protected override void Release() { lock (_floating) _floating.Clear(); }
}

/// <summary>
/// Fireworks from animals: the animals near the player are thrown one at a
/// time, every <see cref="Every"/> seconds, from a spot ahead of the player in
/// an arc up and out, each in its own direction, and let go with their flight
/// velocity after <see cref="FlightSeconds"/>.
/// </summary>
public sealed class AnimalFireworks : AnimalShowBase
{
    public const double PickRadius = 100;
    public const double Ahead = 30;
    public const double Up = 16;
    public const double Out = 6;
    public const double Every = 0.35;
    /// <summary>
    /// This is just before the top of the arc. Up / Gravity is about 1.63 s, so at 1.6 s an animal
    /// is about 13 up and 9.6 out, still rising at about 0.3 per second when it is let go.
    /// </summary>
    public const double FlightSeconds = 1.6;
    public const double Gravity = 9.81;
    public const int MaxAnimals = 12;

    private readonly List<(ulong, double, Vec3)> _shells;
    private Vec3 _base;
    private double _startMs;
    private readonly Func<CameraPose?> view;

    public AnimalFireworks(IAnimalMoverIo io, Func<CameraPose?> view) : base(io)
    {
        this.view = view;
        _shells = [];
        _startMs = double.NaN;
    }
    protected override string ThreadName => "Deadeye animal fireworks";

    public override int Count { get { lock (_shells) return _shells.Count; } }
    public override IReadOnlyList<ulong> Members
    {
        get { lock (_shells) return _shells.Select(s => s.Item1).ToList(); }
    }
    public Vec3 Base => _base;

    /// <summary>Where an animal that was thrown at <paramref name="from"/>,
    /// heading along <paramref name="dir"/>, is at <paramref name="t"/> seconds:
    /// up and out, then down, the way a firework shell goes, and its velocity at
    /// that moment.</summary>
    public static (Vec3 Spot, Vec3 Velocity) Arc(Vec3 from, Vec3 dir, double t) => (
        new Vec3(
            from.X + (dir.X * Out * t),
            from.Y + (Up * t) - (Gravity * t * t / 2),
            from.Z + (dir.Z * Out * t)),
        new Vec3(dir.X * Out, Up - (Gravity * t), dir.Z * Out));

    protected override void Start()
    {
        lock (_shells)
        {
            _shells.Clear();
            _startMs = double.NaN;
            if (Io.Me() is not { } me || view() is not { } pose) return;
            var flat = new Vec3(pose.Forward.X, 0, pose.Forward.Z);
            var magnitude = flat.HorizontalLength;
            flat = magnitude < 1e-6 ? new Vec3(0, 0, -1) : flat * (1 / magnitude);
            // Unlike the totem, the launch spot keeps the player's own height.
            _base = new Vec3(me.X + (flat.X * Ahead), me.Y, me.Z + (flat.Z * Ahead));
            var chosen = Io.Animals()
                .Where(animal => animal.Group != "birds")
                .Select(animal => (animal.Character, DistanceM: animal.LastSeen.HorizontalDistanceTo(me)))
                .Where(animal => animal.DistanceM <= PickRadius)
                .OrderBy(animal => animal.DistanceM)
                .Take(MaxAnimals)
                .ToList();
            for (var index = 0; index < chosen.Count; index++)
            {
                double angle = index * 2.399963; // golden angle: spread evenly, no two alike
                // Launch times step by Every, so with twelve animals the last goes at 3.85 s and
                // is let go at 5.45 s. Each direction is unit length and flat, so Out is the
                // horizontal speed.
                _shells.Add((chosen[index].Character, index * Every,
                    new Vec3(Math.Cos(angle), 0, Math.Sin(angle))));
            }
        }
    }

    public override void Step(double nowMs, double dt)
    {
        if (!Enabled) return;
        lock (_shells)
        {
            if (double.IsNaN(_startMs)) _startMs = nowMs;
            var clock = (nowMs - _startMs) / 1000;
            // Snapshot: a shell is removed where it lands or where it was lost,
            // inside this loop.
            foreach (var shell in _shells.ToList())
            {
                var age = clock - shell.Item2;
                // Shells that are not yet due are not written, so those animals stay where they
                // are until their turn.
                if (age < 0) continue;
                var (spot, velocity) = Arc(_base, shell.Item3, Math.Min(age, FlightSeconds));
                // A landing shell is written once with its flight velocity, whatever the result,
                // and is removed below. A refused write before then drops the shell early.
                if (age >= FlightSeconds) Io.Put(shell.Item1, spot, velocity);
                else if (!Io.Put(shell.Item1, spot, velocity))
                    _shells.RemoveAll(x => x.Item1 == shell.Item1);
                if (age >= FlightSeconds)
                    _shells.RemoveAll(x => x.Item1 == shell.Item1);
            }
        }
    }

    protected override void Release() { lock (_shells) _shells.Clear(); }
}
