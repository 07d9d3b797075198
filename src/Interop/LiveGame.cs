using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using Deadeye.GameData;

namespace Deadeye.Interop;

/// <summary>What the game knows of a trophy: species, sex, Great One, weight, score and coat.</summary>
public readonly record struct KillFacts(uint SpeciesKeyHash, bool Male, bool GreatOne, float Weight, float Score, uint CoatIndex);

/// <summary>One of an animal type's coats as the game keeps it: its place in the type's list, its key's hash, its rarity (0-3).</summary>
public readonly record struct CoatEntry(int Index, uint KeyHash, int Rarity);

/// <summary>The hunter's money and points as the running game has them.</summary>
public sealed record LiveProgress(long Cash, int SkillPoints, int PerkPoints);

/// <summary>
/// Deadeye's link to the running game, over its memory opened for reading and writing. Nothing is at a fixed
/// address: <see cref="Find"/> looks for the hunter, the animals around it, the reserve's population and the progress
/// with the scanners, starting from what the save says; <see cref="LiveLayout"/> holds what is assumed beyond that.
/// Reads give null where there is nothing readable.
/// </summary>
public sealed class LiveGame : IDisposable
{
    /// <summary>The game's process.</summary>
    public const string ProcessName = "theHunterCotW_F";

    /// <summary>How far from the hunter a found animal may be; farther ones are taken for stray matches.</summary>
    public const double RadarRange = 2000;

    private readonly ProcessMemory _mem;
    private readonly MemoryFreezer _freezer;
    private readonly object _gate = new();
    private FloatSearch? _player;
    private Dictionary<ulong, Domain.Vec2> _playerFound = new();
    private bool _playerSure;
    private volatile ulong[] _characters = [];
    private Dictionary<ulong, int> _records = new();
    private IReadOnlyList<AnimalRecord>? _saveAnimals;
    private ulong _progress;
    private bool _progressMissing;
    private FloatSearch? _clock;
    private bool _clockSure;
    private readonly ConcurrentDictionary<uint, ulong> _types = new();

    private LiveGame(ProcessMemory mem)
    {
        _mem = mem;
        _freezer = new MemoryFreezer(mem);
        Camera = new LiveCamera(mem, PlayerPosition);
    }

    /// <summary>The running game's process id; null when it isn't running.</summary>
    public static int? FindProcess()
    {
        foreach (var p in Process.GetProcessesByName(ProcessName))
            using (p) return p.Id;
        return null;
    }

    /// <summary>The running game's own folder; null when it isn't running or can't be read.</summary>
    public static string? RunningGameDir()
    {
        try
        {
            // A process whose main module can't be named is skipped. The next one is tried, and failing
            // all, null.
            foreach (var p in Process.GetProcessesByName(ProcessName))
                using (p)
                    if (p.MainModule?.FileName is { } path)
                        return Path.GetDirectoryName(path);
        }
        catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // Not running, or not readable.
        }
        return null;
    }

    /// <summary>Opens the game's memory for reading and writing. Throws InvalidOperationException when Windows refuses,
    /// ArgumentException when the game has gone.</summary>
    public static LiveGame Attach(int pid) => new(ProcessMemory.Open(pid, write: true));

    public int Pid => _mem.Pid;

    /// <summary>What the live controls keep set (the hunter's health in a ride, an animal held still).</summary>
    public MemoryFreezer Freezer => _freezer;
    public bool IsAlive => _mem.IsAlive;
    public LiveCamera Camera { get; }

    /// <summary>Copies of the hunter's position are found.</summary>
    public bool PlayerFound { get { lock (_gate) return _player is { Count: > 0 }; } }

    /// <summary>The live copies are told apart from stale ones (the hunter has moved since they were found).</summary>
    public bool PlayerSure => _playerSure;

    /// <summary>A scan for the animals around the hunter has run.</summary>
    public bool AnimalsFound { get; private set; }

    /// <summary>False once a search for the save's money and points found nothing.</summary>
    public bool ProgressSupported => !_progressMissing;

    // ---- finding: the slow part, off the UI thread ----

    /// <summary>Looks for what isn't found yet, and for the animals around the hunter again.</summary>
    public void Find(GameSnapshot? save)
    {
        if (save != null)
        {
            if (!PlayerFound && save.PlayerPosition is { } at) FindPlayer(at);
            if (_progress == 0 && save.Profile is { } profile) FindProgress(profile);
            if (!ReferenceEquals(_saveAnimals, save.Animals)) FindPopulation(save.Animals);
            if (save.TimeOfDayHours is { } hour) FindClock(hour);
        }
        FindAnimals();
        Camera.Find();
    }

    /// <summary>Every X Y Z of floats within 2 m of where the save last put the hunter (any height), but a pose matrix's
    /// position row.</summary>
    private void FindPlayer(Domain.Vec2 saved)
    {
        var hits = _mem.Scan((span, start, hit) =>
        {
            for (int i = 0; i + 12 <= span.Length; i += 4)
                if (Math.Abs(F32(span, i) - saved.X) <= 2 && Math.Abs(F32(span, i + 8) - saved.Y) <= 2 && Math.Abs(F32(span, i + 4)) < 5000)
                    hit(start + (ulong)i);
        }, 12);
        // The camera's eye row (a pose matrix, LiveLayout) moves with the hunter but is no copy of it.
        var player = FloatSearch.FromAddresses(_mem, hits.Where(h => !Camera.IsEye(h)));
        // Where each copy stood on the ground (X, Z) when found, so a move any way is seen.
        var found = player.Items.ToDictionary(i => i.Address, i => new Domain.Vec2(i.Value, _mem.ReadOr(i.Address + 8, float.NaN)));
        lock (_gate) { _player = player; _playerFound = found; _playerSure = false; }
    }

    /// <summary>Once the hunter has moved, keeps only the copies that moved with it; drops them all when the first no
    /// longer reads (a new reserve), so the next find starts over.</summary>
    public void Track()
    {
        lock (_gate)
        {
            if (_player is not { Count: > 0 } s) return;
            if (_playerSure)
            {
                if (!_mem.TryRead(s.Items.First().Address, out float _)) _player = null;
                return;
            }
            var moved = s.Items.Where(i => Vec(i.Address) is { } v && new Domain.Vec2(v.X, v.Z).DistanceTo(_playerFound[i.Address]) > 0.5)
                .Select(i => i.Address).ToList();
            if (moved.Count == 0) return;
            _player = FloatSearch.FromAddresses(_mem, moved);
            _playerSure = _player.Count > 0;
        }
    }

    /// <summary>The characters holding a known model's hash, within <see cref="RadarRange"/> of the hunter.</summary>
    private void FindAnimals()
    {
        if (AnimalLooks.Count == 0) return;
        var me = PlayerPosition();
        _characters = _mem.FindU32Any(AnimalLooks.Hashes)
            .Select(h => h.Address - LiveLayout.ModelHash)
            .Where(c => Read(c) is { } a && (me is not { } p || a.Position.HorizontalDistanceTo(p) <= RadarRange))
            .Distinct().ToArray();
        AnimalsFound = true;
    }

    /// <summary>The save's animals in the game's memory: one scan for every seed, and a herd is where its seeds follow
    /// one another a record apart. A herd of one is left out: a lone seed is found all over memory.</summary>
    private void FindPopulation(IReadOnlyList<AnimalRecord> animals)
    {
        var hits = _mem.FindU32Any(animals.Select(a => a.Seed).Distinct().ToList()).ToHashSet();
        var index = animals.Select((a, i) => (a, i)).ToDictionary(x => x.a, x => x.i);
        var records = new Dictionary<ulong, int>();
        foreach (var herd in animals.GroupBy(a => a.Herd).Select(g => g.OrderBy(a => a.AnimalIndex).ToList()).Where(h => h.Count > 1))
        {
            // The first copy wins; the save's own bytes may sit in memory too.
            var first = hits.Where(h => h.Value == herd[0].Seed).Select(h => h.Address)
                .FirstOrDefault(at => herd.Select((a, k) => hits.Contains((at + (ulong)(k * LiveLayout.RecordStride), a.Seed))).All(x => x));
            if (first == 0) continue;
            for (int k = 0; k < herd.Count; k++)
                records[first - LiveLayout.RecordSeed + (ulong)(k * LiveLayout.RecordStride)] = index[herd[k]];
        }
        lock (_gate) { _records = records; _saveAnimals = animals; }
    }

    /// <summary>The save's Cash, SkillPoints and PerkPoints, one after another; the first match is taken.</summary>
    private void FindProgress(ProfileRecord p)
    {
        var hits = _mem.FindU32Sequence([(uint)p.Cash, (uint)p.SkillPoints, (uint)p.PerkPoints], LiveLayout.ProgressStride);
        if (hits.Count > 0) _progress = hits[0];
        _progressMissing = hits.Count == 0;
    }

    /// <summary>The game's clock: every float near the save's hour, then, a find at a time, only those that moved on a
    /// little with the game's time, until a few are left.</summary>
    private void FindClock(double saved)
    {
        FloatSearch? clock;
        lock (_gate) { if (_clockSure) return; clock = _clock; }
        if (clock is not { Count: > 0 })
        {
            clock = FloatSearch.InRange(_mem, (float)saved - 0.1f, (float)saved + 0.1f);
            lock (_gate) _clock = clock;
            return;
        }
        clock.Refine((was, now) => now > was && now - was < 1);
        lock (_gate) _clockSure = clock.Count is > 0 and <= 8;
    }

    // ---- the hunter ----

    /// <summary>Where the hunter stands; null until found.</summary>
    public Vec3? PlayerPosition()
    {
        lock (_gate)
        {
            if (_player is null) return null;
            foreach (var (at, _) in _player.Items)
                if (Vec(at) is { } v) return v;
            return null;
        }
    }

    /// <summary>Puts the hunter at <paramref name="at"/> moving at <paramref name="velocity"/>, in every copy; false when
    /// the hunter isn't found or a write failed.</summary>
    public bool PutPlayer(Vec3 at, Vec3 velocity)
    {
        lock (_gate)
        {
            if (_player is not { Count: > 0 } s) return false;
            bool ok = true;
            foreach (var (a, _) in s.Items)
                ok &= Put(a, at) && Put(a + LiveLayout.PlayerVelocity, velocity);
            return ok;
        }
    }

    /// <summary>Holds the hunter's health where it is (on) or lets it go (off).</summary>
    public bool Safe(bool on)
    {
        if (!on) { _freezer.Clear("safe"); return true; }
        ulong at;
        lock (_gate) { if (_player is not { Count: > 0 } s) return false; at = s.Items.First().Address + LiveLayout.PlayerHealth; }
        if (!_mem.TryRead(at, out float health)) return false;
        _freezer.Set("safe", at, health);
        return true;
    }

    /// <summary>The way the wind blows where the hunter stands (level, unit length) and its speed; null when not readable.</summary>
    public (Vec3 Direction, double Speed)? Wind()
    {
        ulong at;
        lock (_gate) { if (_player is not { Count: > 0 } s) return null; at = s.Items.First().Address + LiveLayout.PlayerWind; }
        if (Vec(at) is not { } w || w.HorizontalLength < 1e-3) return null;
        return (new Vec3(w.X, 0, w.Z) * (1 / w.HorizontalLength), w.Length);
    }

    /// <summary>The game's hour of the day; null until the clock is found.</summary>
    public double? Hours()
    {
        ulong at;
        lock (_gate) { if (!_clockSure) return null; at = _clock!.Items.First().Address; }
        return _mem.TryRead(at, out float h) && h is >= 0 and < 24 ? h : null;
    }

    /// <summary>Sets the game's clock to <paramref name="hours"/> and holds it there; false until the clock is found.</summary>
    public bool SetClock(double hours)
    {
        ulong[] at;
        lock (_gate) { if (!_clockSure) return false; at = _clock!.Items.Select(i => i.Address).ToArray(); }
        for (int i = 0; i < at.Length; i++) _freezer.Set("clock" + i, at[i], (float)Domain.Clock.Wrap(hours));
        return true;
    }

    public LiveProgress? Progress()
    {
        if (_progress == 0 || _mem.ReadBytes(_progress, 12) is not { } b) return null;
        return new LiveProgress(U32(b, 0), (int)U32(b, 4), (int)U32(b, 8));
    }

    // ---- the animals ----

    /// <summary>The animals around the hunter as the last find saw them, read now.</summary>
    public IReadOnlyList<LiveAnimal> Animals() => _characters.Select(Read).OfType<LiveAnimal>().ToList();

    public Vec3? AnimalPosition(ulong character) => Read(character)?.Position;

    /// <summary>Where an animal is, how it moves and which way it faces; null when it's gone.</summary>
    public (Vec3 Position, Vec3 Velocity, Vec3 Forward, Vec3 Up)? AnimalPose(ulong character)
    {
        if (Block(character) is not { } b) return null;
        return (Vec(b, LiveLayout.Transform + 48), Vec(b, LiveLayout.Velocity), Vec(b, LiveLayout.Transform + 32), Vec(b, LiveLayout.Transform + 16));
    }

    /// <summary>False when the character is gone (killed, culled) or the write failed.</summary>
    public bool PutAnimal(ulong character, Vec3 at, Vec3 velocity) =>
        Block(character) is not null && Put(character + LiveLayout.Transform + 48, at) && Put(character + LiveLayout.Velocity, velocity);

    /// <summary>Holds an animal where it stands, still, until let go (<paramref name="character"/> 0); false when it's gone.</summary>
    public bool HoldAnimal(ulong character)
    {
        _freezer.Clear("hold");
        _freezer.Clear("hold.velocity");
        if (character == 0) return true;
        if (AnimalPosition(character) is not { } at) return false;
        _freezer.Set("hold", character + LiveLayout.Transform + 48, new System.Numerics.Vector3((float)at.X, (float)at.Y, (float)at.Z));
        _freezer.Set("hold.velocity", character + LiveLayout.Velocity, System.Numerics.Vector3.Zero);
        return true;
    }

    public AnimalLook? AnimalLookOf(ulong character) =>
        _mem.TryRead(character + LiveLayout.ModelHash, out uint hash) ? AnimalLooks.Find(hash) : null;

    /// <summary>The animal's wound record; 0 when it has none readable.</summary>
    public ulong WoundOf(ulong character) => _mem.ReadOr(character + LiveLayout.Wound, 0ul);

    /// <summary>Whether the wound holds any damage; null when not readable.</summary>
    public bool? WoundHurt(ulong wound) => Damage(wound) is { } d ? d > 0 : null;

    public bool? AnimalHurt(ulong character) => WoundHurt(WoundOf(character));

    /// <summary>Whether the animal is down; null when not readable.</summary>
    public bool? AnimalDown(ulong character) => Damage(WoundOf(character)) is { } d ? d >= 1 : null;

    private float? Damage(ulong wound) =>
        wound != 0 && _mem.TryRead(wound + LiveLayout.WoundDamage, out float d) && float.IsFinite(d) ? d : null;

    // ---- trophies ----

    /// <summary>The population's trophies: the animals around the hunter (<paramref name="radarOnly"/>), or those and
    /// every other animal of the save found in memory, with Character 0 and Id its place in the save's list.</summary>
    public IReadOnlyList<LiveTrophy> PopulationTrophies(bool radarOnly)
    {
        Dictionary<ulong, int> records;
        IReadOnlyList<AnimalRecord>? save;
        lock (_gate) { records = _records; save = _saveAnimals; }
        var list = new List<LiveTrophy>();
        foreach (var character in _characters)
        {
            ulong record = _mem.ReadOr(character + LiveLayout.Record, 0ul), type = _mem.ReadOr(character + LiveLayout.Type, 0ul);
            if (record == 0 || Facts(record) is not { } f) continue;
            uint key = type == 0 ? 0 : _mem.ReadOr(type + LiveLayout.TypeKeyHash, 0u);
            if (key != 0) _types[key] = type;
            list.Add(new LiveTrophy(character, record, records.TryGetValue(record, out var id) ? (uint)id : uint.MaxValue,
                key, f.Male, f.GreatOne, f.Weight, f.Score, _mem.ReadOr(character + LiveLayout.Coat, 0u), type));
        }
        if (radarOnly || save == null) return list;
        var seen = list.Select(t => t.Record).ToHashSet();
        foreach (var (record, id) in records)
        {
            if (seen.Contains(record) || Facts(record) is not { } f) continue;
            uint key = Lookup3.Hash(save[id].Species.Key);
            ulong type = _types.GetValueOrDefault(key);
            list.Add(new LiveTrophy(0, record, (uint)id, key, f.Male, f.GreatOne, f.Weight, f.Score, CoatOf(type, f), type));
        }
        return list;
    }

    /// <summary>The coats of an animal type (the type object a trophy carries).</summary>
    public IEnumerable<CoatEntry> CoatsOfType(ulong type) => Coats(type).Select(c => c.Entry);

    private List<(CoatEntry Entry, uint Sex, uint Weight, bool GreatOne)> Coats(ulong type)
    {
        var list = new List<(CoatEntry, uint, uint, bool)>();
        if (type == 0 || !_mem.TryRead(type + LiveLayout.TypeCoats, out ulong at) || !_mem.TryRead(type + LiveLayout.TypeCoatCount, out uint n)
            || n > 256 || _mem.ReadBytes(at, (int)n * LiveLayout.CoatStride) is not { } b) return list;
        for (int i = 0; i < n; i++)
        {
            int o = i * LiveLayout.CoatStride;
            list.Add((new CoatEntry(i, U32(b, o), (int)U32(b, o + 8)), U32(b, o + 4), U32(b, o + 12), U32(b, o + 16) != 0));
        }
        return list;
    }

    /// <summary>The coat a record's seed rolls from its type's coats, the way the save's coats are worked out
    /// (<see cref="CoatMath.Roll"/> against each coat's share of the weights, sex 0 fitting either).</summary>
    private uint CoatOf(ulong type, (bool Male, bool GreatOne, float Weight, float Score, uint Seed) f)
    {
        var table = Coats(type).Where(c => f.GreatOne ? c.GreatOne && c.Sex != 2 : !c.GreatOne && (c.Sex == 0 || c.Sex == (f.Male ? 1u : 2u)))
            .Select(c => (c.Entry, (double)c.Weight)).ToList();
        return (uint)CoatMath.CoatOf(f.Seed, table).Index;
    }

    private (bool Male, bool GreatOne, float Weight, float Score, uint Seed)? Facts(ulong record) =>
        _mem.ReadBytes(record, LiveLayout.RecordStride) is { } b
            ? (b[LiveLayout.RecordGender] == 1, b[LiveLayout.RecordFlags] == 1, F32(b, LiveLayout.RecordWeight),
               F32(b, LiveLayout.RecordScore), U32(b, LiveLayout.RecordSeed))
            : null;

    // ---- reading ----

    /// <summary>A character's bytes, while it still holds a known model.</summary>
    private byte[]? Block(ulong character) =>
        _mem.ReadBytes(character, LiveLayout.CharacterSize) is { } b && AnimalLooks.Find(U32(b, LiveLayout.ModelHash)) is not null
        && Sane(Vec(b, LiveLayout.Transform + 48)) ? b : null;

    private LiveAnimal? Read(ulong character)
    {
        if (Block(character) is not { } b || AnimalLooks.Find(U32(b, LiveLayout.ModelHash)) is not { } look) return null;
        return new LiveAnimal(character, look.Species, AnimalEsp.GroupOf(look.Species), Vec(b, LiveLayout.Transform + 48),
            look.Male is bool male ? !male : null, Vec(b, LiveLayout.Velocity).Length);
    }

    private Vec3? Vec(ulong at) => _mem.ReadBytes(at, 12) is { } b && Sane(Vec(b, 0)) ? Vec(b, 0) : null;

    private static Vec3 Vec(byte[] b, int at) => new(F32(b, at), F32(b, at + 4), F32(b, at + 8));

    private static bool Sane(Vec3 v) => double.IsFinite(v.Length) && Math.Abs(v.X) < 50_000 && Math.Abs(v.Z) < 50_000 && v != default;

    private bool Put(ulong at, Vec3 v)
    {
        var b = new byte[12];
        BinaryPrimitives.WriteSingleLittleEndian(b, (float)v.X);
        BinaryPrimitives.WriteSingleLittleEndian(b.AsSpan(4), (float)v.Y);
        BinaryPrimitives.WriteSingleLittleEndian(b.AsSpan(8), (float)v.Z);
        return _mem.Write(at, b);
    }

    private static float F32(ReadOnlySpan<byte> b, int at) => BinaryPrimitives.ReadSingleLittleEndian(b[at..]);

    private static uint U32(ReadOnlySpan<byte> b, int at) => BinaryPrimitives.ReadUInt32LittleEndian(b[at..]);

    public void Dispose()
    {
        _freezer.Dispose();
        _mem.Dispose();
    }
}
