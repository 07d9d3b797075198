using System.Collections.ObjectModel;
using System.Globalization;
using Deadeye.Core;
using Deadeye.Domain;
using Deadeye.GameData;
using Deadeye.Interop;

namespace Deadeye.ViewModels;

/// <summary>A herd on the trophy tour: where it is, the zone it keeps now, and what it holds.</summary>
public sealed record TourStop(SpeciesRef Species, int Number, Vec2 At, Vec2? ZoneAt, string Highlight, string? ZoneNow);

/// <summary>
/// The live link: attaches to the game while it runs and lets go when it exits, feeds the map (the hunter, the
/// animals around it and their tones, the walk recorded), and moves the hunter: teleport, go to and bring an animal,
/// back and forward, saved spots, the trophy tour and the autopilots.
/// </summary>
public sealed partial class LiveViewModel
{
    /// <summary>How often the game is read, and how often it is looked for while it isn't running.</summary>
    private const int TickMs = 500, AttachEveryTicks = 4;

    /// <summary>How often the slow finds (the animals around the hunter) run again.</summary>
    private const long FindEveryMs = 10_000;

    /// <summary>Metres above the ground a teleport puts the hunter, and how long it waits to see the move stick.</summary>
    private const double Lift = 1.5;
    private const int SettleMs = 300;

    private readonly HuntSession? _session;
    private readonly string? _gameDir;
    private readonly Action<Action> _onUi;
    private readonly Timer _timer;
    private readonly TravelHistory _travel = new();
    private readonly SpotBook _book = SpotBook.Load();
    private volatile LiveGame? _live;
    private IReadOnlyList<LiveAnimal> _animals = [];
    private Dictionary<ulong, EspTone> _tones = [];
    private int _busy, _ticks;
    private long _foundAt = long.MinValue / 2;
    private Task? _finding;
    private volatile bool _readingModels;
    private int _tourIndex = -1;
    private CancellationTokenSource? _huntCts;
    private AnimalTypes? _types;
    private bool _cleanView;
    private PathRecorder? _recorder;
    private int _reserve;
    private DateTime _trackSavedUtc = DateTime.UtcNow;
    private AnimalLure? _lure;
    private LiveAnimalMoverIo? _mover;
    private Vec3? _me;
    private string? _linkProblem, _autopilot;
    private string _newSpotName = "";
    private IReadOnlyList<TrackRow> _trackRows = [];

    public LiveViewModel(HuntSession? session, string? gameDir, Action<Action> onUi)
    {
        _session = session;
        _gameDir = gameDir;
        _onUi = onUi;
        TrophyTourCommand = new RelayCommand(TrophyTour, () => CanTeleport);
        GreatOneCommand = new RelayCommand(GreatOneAutopilot, () => _live != null);
        DiamondCommand = new RelayCommand(DiamondAutopilot, () => _live != null);
        RareCoatCommand = new RelayCommand(RareCoatAutopilot, () => _live != null);
        TeleportCommand = new RelayCommand(p => Teleport((Vec2)p!), p => p is Vec2 && CanTeleport);
        GoToAnimalCommand = new RelayCommand(p => GoToAnimal((LiveAnimalMarker)p!), p => p is LiveAnimalMarker && CanTeleport);
        BringAnimalCommand = new RelayCommand(p => Bring((LiveAnimalMarker)p!), p => p is LiveAnimalMarker && CanTeleport);
        BackCommand = new RelayCommand(() => Travel(true), () => CanTeleport && _travel.CanBack);
        ForwardCommand = new RelayCommand(() => Travel(false), () => CanTeleport && _travel.CanForward);
        SaveSpotCommand = new RelayCommand(SaveSpot, () => CanTeleport && _session != null);
        ReplayCommand = new RelayCommand(p => Replay(p as TrackRow));
        _travel.Changed += () =>
        {
            OnPropertiesChanged(nameof(TravelRows));
            BackCommand.Refresh();
            ForwardCommand.Refresh();
        };
        if (session != null)
        {
            session.ToneFor = c => _tones.GetValueOrDefault(c);
            SaveAnimalsSource = () => session.Snapshot.Animals;
            session.SnapshotReplaced += SaveReplaced;
            NewRecorder();
            LoadSpots();
        }
        _timer = new Timer(Tick, null, 0, TickMs);
    }

    /// <summary>Raised with a short message for the status line.</summary>
    public event Action<string>? Notify;

    /// <summary>Raised when something the live controls and the overlay show has changed.</summary>
    public event Action? ControlsChanged;

    /// <summary>Raised on the UI thread with each read of the game: the hunter, the animals around it and their tones.</summary>
    public event Action<LiveGame, Vec3?, IReadOnlyList<LiveAnimal>, IReadOnlyDictionary<ulong, EspTone>>? Read;

    public RelayCommand TrophyTourCommand { get; }
    public RelayCommand GreatOneCommand { get; }
    public RelayCommand DiamondCommand { get; }
    public RelayCommand RareCoatCommand { get; }
    public RelayCommand TeleportCommand { get; }
    public RelayCommand GoToAnimalCommand { get; }
    public RelayCommand BringAnimalCommand { get; }
    public RelayCommand BackCommand { get; }
    public RelayCommand ForwardCommand { get; }
    public RelayCommand SaveSpotCommand { get; }
    public RelayCommand ReplayCommand { get; }

    /// <summary>The ballistics the live aim aids work with; the practice range reads and sets it.</summary>
    public BallisticSetup Setup { get; set; } = new(820, 100, true, true);

    /// <summary>The linked game; null while there is none.</summary>
    public LiveGame? Game => _live;

    /// <summary>Why the hunter can't be moved; null when it can.</summary>
    public string? PlayerUnavailable => _live switch
    {
        null => "not linked to the game",
        { PlayerFound: false } => _session?.Snapshot.PlayerPosition is null
            ? "your save doesn't say where your hunter is, so there's nowhere to look for it"
            : "your hunter isn't found yet (Deadeye looks where your save last put it; the game saves when you leave a reserve)",
        { PlayerSure: false } => "walk a few steps so Deadeye can tell your hunter from old copies of where it stood",
        _ => null,
    };

    /// <summary>Why the trophy autopilots can't run; null when they can.</summary>
    public string? HarvestUnavailable => PlayerUnavailable ?? (_live!.AnimalsFound ? null
        : _readingModels ? "Deadeye is reading the game's animal models from its files"
        : AnimalLooks.Count == 0 ? "Deadeye knows none of the game's animal models (AnimalModels.txt or the game's files), so it can't find the animals"
        : "the animals around you are still being looked for");

    public bool CanTeleport => PlayerUnavailable == null;

    /// <summary>Whether Deadeye's drawings over the game are wanted: linked, and not in clean view.</summary>
    public bool OverlayWanted => _live != null && !_cleanView;

    public string LinkLabel => _live is { } live
        ? $"Linked to the game (process {live.Pid})" + (PlayerUnavailable is { } why ? ": " + why : "")
            + (_readingModels ? " · reading the game's animal models…" : "")
        : _linkProblem ?? "The game is needed: start it and Deadeye links to it (Inject) by itself. Everything that reads your saves works without it.";

    /// <summary>Where the Guide points, and its label; null when it points nowhere.</summary>
    public (string Label, Vec3 At)? Guide { get; private set; }

    public string GuideLabel => Guide is { } g
        ? "Guide: " + g.Label + (_me is { } me ? " · " + Units.Distance(me.HorizontalDistanceTo(g.At)) : "") : "";

    public string AutopilotLabel => _autopilot is { } a ? a + " running: press it again to stop" : "";

    /// <summary>The live controls' seams over the linked game; null while not linked.</summary>
    public ControlIos? Ios { get; private set; }

    /// <summary>The animals around the hunter as the live tools take them, named as the map names them.</summary>
    public IReadOnlyList<AimCandidate> Candidates() =>
        _animals.Select(a => new AimCandidate(a.Character, EspName(a.Kind), a.Group, a.Position)).ToList();

    /// <summary>The AI hunter's targets: the animals around the hunter that the radar's Show filter keeps.</summary>
    public IReadOnlyList<HuntTarget> HuntTargets() => _session is { } s
        ? [.. s.ShownLiveAnimals.Select(m => new HuntTarget(m.Character, m.Name, new Vec3(m.At.X, m.Height, m.At.Y)))]
        : [.. Candidates().Select(a => new HuntTarget(a.Character, a.Name, a.LastSeen))];

    private ControlIos NewIos(LiveGame live)
    {
        _mover = new LiveAnimalMoverIo(live);
        return new ControlIos(_mover, live.Camera.Pose, new LiveRodeoIo(live, Candidates), new LiveGravityIo(live, Candidates),
            new LiveAutoHuntIo(live, HuntTargets, (at, h, n) => TeleportAsync(new TeleportTarget(at, h, n), null, false)),
            new LiveTracerIo(live.Camera, live.Pid), new LiveHitWatchIo(live, () => _animals), live.Freezer);
    }

    // ---- attaching, reading, letting go ----

    private void Tick(object? _)
    {
        if (Interlocked.Exchange(ref _busy, 1) == 1) return;
        try
        {
            if (_live is not { } live)
            {
                if (_ticks++ % AttachEveryTicks == 0) Attach();
                return;
            }
            if (!live.IsAlive) { _onUi(Detach); return; }
            live.Track();
            if (_finding is not { IsCompleted: false } && Environment.TickCount64 - _foundAt >= FindEveryMs)
            {
                _foundAt = Environment.TickCount64;
                var save = _session?.Snapshot;
                _finding = Task.Run(() => Find(live, save));
            }
            var me = live.PlayerPosition();
            var animals = live.Animals();
            var tones = animals.ToDictionary(a => a.Character, a => live.AnimalDown(a.Character) == true ? EspTone.Down
                : live.AnimalHurt(a.Character) == true ? EspTone.Wounded : EspTone.None);
            _onUi(() => Show(live, me, animals, tones));
        }
        catch (Exception e) when (e is InvalidOperationException or ArgumentException)
        {
            Log.Warn("Live link: " + e.Message);
        }
        finally { Volatile.Write(ref _busy, 0); }
    }

    private void Attach()
    {
        if (LiveGame.FindProcess() is not int pid)
        {
            if (_linkProblem != null) _onUi(() => { _linkProblem = null; OnPropertyChanged(nameof(LinkLabel)); });
            return;
        }
        try
        {
            var live = _live = LiveGame.Attach(pid);
            _foundAt = long.MinValue / 2;
            if (AnimalLooks.Count == 0 && !_readingModels)
            {
                _readingModels = true;
                _ = Task.Run(ReadModels);
            }
            _onUi(() =>
            {
                _linkProblem = null;
                Ios = NewIos(live);
                Notify?.Invoke("Linked to the game: finding your hunter and the animals around you");
                Changed();
            });
        }
        catch (Exception e) when (e is InvalidOperationException or ArgumentException)
        {
            _onUi(() => { _linkProblem = e.Message; OnPropertyChanged(nameof(LinkLabel)); });
        }
    }

    /// <summary>Without AnimalModels.txt's list, the animal models from the running game's folder or the found
    /// install; the animals are looked for again once they are in.</summary>
    private void ReadModels()
    {
        try { if ((LiveGame.RunningGameDir() ?? _gameDir) is { } dir) AnimalLooks.ReadGame(dir); }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException or InvalidOperationException)
        {
            Log.Warn("Live link: the game's animal models weren't read: " + e.Message);
        }
        _readingModels = false;
        _foundAt = long.MinValue / 2;
        _onUi(Changed);
    }

    private static void Find(LiveGame live, GameSnapshot? save)
    {
        try { live.Find(save); }
        catch (Exception e) when (e is InvalidOperationException or ArgumentException or AggregateException)
        {
            Log.Warn("Live link: finding failed: " + e.Message);
        }
    }

    private void Detach()
    {
        if (_live is not { } live) return;
        _live = null;
        Ios = null;
        _huntCts?.Cancel();
        _lure?.Dispose();
        _lure = null;
        live.Dispose();
        _animals = [];
        _tones = [];
        _me = null;
        _recorder?.MarkJump();
        if (_session != null)
        {
            _session.LivePosition = null;
            _session.SetLiveAnimals([]);
        }
        SaveTrack();
        Notify?.Invoke("The game has closed; Deadeye let go of it");
        Changed();
    }

    /// <summary>One read of the game, on the UI thread: the map's hunter, animals and walk.</summary>
    private void Show(LiveGame live, Vec3? me, IReadOnlyList<LiveAnimal> animals, Dictionary<ulong, EspTone> tones)
    {
        if (!ReferenceEquals(live, _live)) return;
        _animals = animals;
        _tones = tones;
        _me = me;
        _mover?.SetAnimals(Candidates());
        if (_session is { } s)
        {
            s.LivePosition = me is { } p ? new Vec2(p.X, p.Z) : null;
            s.SetLiveAnimals(animals);
            if (me is { } at && _recorder is { } r && r.Add(at, live.Hours(), DateTime.UtcNow))
            {
                s.Track = r.Current!.Points;
                if (r.Current.Points.Count == 1 || r.Current.Points[^1].Jump) OnPropertyChanged(nameof(HuntRows));
                if ((DateTime.UtcNow - _trackSavedUtc).TotalMinutes >= 1) SaveTrack();
            }
        }
        Changed();
        Read?.Invoke(live, me, animals, tones);
    }

    private void Changed()
    {
        OnPropertiesChanged(nameof(LinkLabel), nameof(PlayerUnavailable), nameof(HarvestUnavailable),
            nameof(CanTeleport), nameof(OverlayWanted), nameof(GuideLabel), nameof(CashLabel), nameof(PointsLabel),
            nameof(ProgressUnavailable));
        foreach (var c in new[] { TrophyTourCommand, GreatOneCommand, DiamondCommand, RareCoatCommand, TeleportCommand,
                     GoToAnimalCommand, BringAnimalCommand, BackCommand, ForwardCommand, SaveSpotCommand })
            c.Refresh();
        ControlsChanged?.Invoke();
    }

    // ---- moving the hunter ----

    /// <summary>
    /// Puts the hunter at <paramref name="to"/>: at its ground height when known, else at the hunter's own, a little
    /// above. With <paramref name="record"/> the place left (<paramref name="from"/>, or where the hunter stood) goes
    /// into the travel history. False, with a message, when it couldn't be done or didn't stick.
    /// </summary>
    public async Task<bool> TeleportAsync(TeleportTarget to, TravelStop? from, bool record)
    {
        if (_live is not { } live || !CanTeleport || live.PlayerPosition() is not Vec3 me)
        {
            Notify?.Invoke("Teleport: " + (PlayerUnavailable ?? "your hunter isn't readable right now"));
            return false;
        }
        var at = new Vec3(to.Point.X, Math.Max(to.Ground ?? me.Y, to.AtLeast ?? double.MinValue) + Lift, to.Point.Y);
        if (!live.PutPlayer(at, default))
        {
            Notify?.Invoke($"Teleport to {to.Label} failed: the game didn't take the new position");
            return false;
        }
        _recorder?.MarkJump();
        if (record) _travel.Record(from ?? new TravelStop(me, null, "Before " + to.Label));
        await Task.Delay(SettleMs);
        // The game can put the hunter back (in a vehicle, on a loading screen): the move counts only if it stuck.
        if (live.PlayerPosition() is not { } now || now.HorizontalDistanceTo(at) > 5)
        {
            if (record) _travel.DropNewest();
            Notify?.Invoke($"Teleport to {to.Label} didn't stick: the game put your hunter back");
            return false;
        }
        return true;
    }

    private async void Teleport(Vec2 to)
    {
        if (await TeleportAsync(new TeleportTarget(to, null, "the map point " + to), null, true))
            Notify?.Invoke("Teleported to " + to + " (Back returns you)");
    }

    private async void GoToAnimal(LiveAnimalMarker m)
    {
        var at = new Vec3(m.At.X, m.Height, m.At.Y);
        if (await GoToAnimal(at, m.Name)) Notify?.Invoke($"The {m.Name} is 60 m ahead; the Guide is on it");
    }

    /// <summary>Puts the hunter 60 m short of an animal, on the line from where the hunter stands, and points the Guide at it.</summary>
    private async Task<bool> GoToAnimal(Vec3 at, string name)
    {
        if (_live?.PlayerPosition() is not Vec3 me)
        {
            Notify?.Invoke($"Go to the {name}: " + (PlayerUnavailable ?? "your hunter isn't readable right now"));
            return false;
        }
        var back = Normalize(new Vec3(me.X - at.X, 0, me.Z - at.Z));
        if (!await TeleportAsync(new TeleportTarget(new Vec2(at.X + back.X * 60, at.Z + back.Z * 60), at.Y, $"60 m short of the {name}"), null, true))
            return false;
        GuideTo(name, at);
        return true;
    }

    /// <summary>Calls one animal in with the lure; it stops 25 m from the hunter.</summary>
    private void Bring(LiveAnimalMarker m)
    {
        if (_live is not { } live || live.PlayerPosition() is not Vec3 me) return;
        double away = new Vec3(m.At.X - me.X, 0, m.At.Y - me.Z).HorizontalLength;
        if (away <= AnimalLure.StopAt) { Notify?.Invoke($"The {m.Name} is already within {AnimalLure.StopAt:0} m"); return; }
        Notify?.Invoke(Lure([m.Character], away) ? $"Bringing the {m.Name} to you: it stops {AnimalLure.StopAt:0} m away" : $"The {m.Name} can't be called in");
    }

    /// <summary>Calls in the <paramref name="count"/> nearest animals of a species farther than the lure stops (a request's
    /// "bring 3 moose").</summary>
    public void Bring(string species, int count)
    {
        if (_live is not { } live || live.PlayerPosition() is not Vec3 me)
        {
            Notify?.Invoke($"Bring {species}: " + (PlayerUnavailable ?? "your hunter isn't readable right now"));
            return;
        }
        var picked = _animals.Where(a => EspName(a.Kind) == species && a.Position.HorizontalDistanceTo(me) > AnimalLure.StopAt)
            .OrderBy(a => a.Position.HorizontalDistanceTo(me)).Take(count).ToList();
        Notify?.Invoke(picked.Count > 0 && Lure(picked.Select(a => a.Character).ToList(), picked[^1].Position.HorizontalDistanceTo(me))
            ? $"Bringing {_lure!.Count} {species} to you: they stop {AnimalLure.StopAt:0} m away" : $"No {species} around you can be called in");
    }

    /// <summary>Starts the lure on exactly <paramref name="only"/>, reaching <paramref name="away"/> metres; false when none comes.</summary>
    private bool Lure(IReadOnlyCollection<ulong> only, double away)
    {
        _mover!.SetAnimals(Candidates());
        _lure?.Dispose();
        _lure = new AnimalLure(_mover) { Only = only, Radius = Math.Max(AnimalLure.PickRadius, away + 1) };
        _lure.Enabled = true;
        return _lure.Count > 0;
    }

    /// <summary>Whether Deadeye is moving this animal itself (the lure), so its running is no scare.</summary>
    public bool Moves(ulong character) => _lure is { Enabled: true } lure && lure.Members.Contains(character);

    /// <summary>Takes the hunter 60 m short of the nearest animal of a species (a request's "take me to the nearest bear").</summary>
    public async void GoToNearest(string species)
    {
        if (Nearest("Go to the nearest " + species, species) is { } nearest && await GoToAnimal(nearest.Position, species))
            Notify?.Invoke($"The {species} is 60 m ahead; the Guide is on it");
    }

    /// <summary>Points the Guide at the nearest animal of a species without moving the hunter (a request's "track the
    /// nearest moose").</summary>
    public void TrackNearest(string species)
    {
        if (Nearest("Track the nearest " + species, species) is not { } nearest) return;
        GuideTo(species, nearest.Position);
        Notify?.Invoke($"The Guide is on the nearest {species}");
    }

    /// <summary>The live animal of a species nearest the hunter; null, said under <paramref name="title"/>, when the
    /// hunter isn't readable or none is around.</summary>
    private LiveAnimal? Nearest(string title, string species)
    {
        var me = _live?.PlayerPosition();
        if (me is { } at && _animals.Where(a => EspName(a.Kind) == species).MinBy(a => a.Position.HorizontalDistanceTo(at)) is { } nearest)
            return nearest;
        Notify?.Invoke(title + ": " + (me is null ? PlayerUnavailable ?? "your hunter isn't readable right now" : "none is around you"));
        return null;
    }

    /// <summary>Sets the game's clock to <paramref name="hours"/> and holds it there (a request's "noon").</summary>
    public void SetClock(double hours) => Notify?.Invoke(_live is not { } live ? "Set the clock: not linked to the game"
        : live.SetClock(hours) ? $"The clock is set to {Clock.Format(hours)} and held there"
        : "Set the clock: the game's clock isn't found yet (Deadeye finds it from your save's time while the game's time runs)");

    /// <summary>The Live page's Back and Forward (a request's "go back"); says why when it can't go.</summary>
    public async void Travel(bool back)
    {
        var title = back ? "Back: " : "Forward: ";
        if (_live?.PlayerPosition() is not Vec3 me) { Notify?.Invoke(title + (PlayerUnavailable ?? "your hunter isn't readable right now")); return; }
        var here = new TravelStop(me, null, "Where you were");
        if ((back ? _travel.Back(here) : _travel.Forward(here)) is not { } stop) { Notify?.Invoke(title + "there's nowhere to go"); return; }
        if (stop.Position is Vec3 at && await TeleportAsync(new TeleportTarget(new Vec2(at.X, at.Z), at.Y, stop.Label), null, false))
            Notify?.Invoke(title + stop.Describe);
        // Not moved: the step is undone, so the stop stays where it was.
        else if (back) _travel.Forward(stop);
        else _travel.Back(stop);
    }

    /// <summary>This session's travel history, newest first.</summary>
    public IReadOnlyList<TravelRow> TravelRows => _travel.BackStops.Select((s, i) => new TravelRow(s.Describe, i == 0)).ToList();

    /// <summary>Where this session's walk started and where each teleport landed, to go back to.</summary>
    public IReadOnlyList<HuntRow> HuntRows => _recorder?.Current is { } t
        ? t.Points.Where((p, i) => i == 0 || p.Jump).Select((p, n) => new HuntRow(
            $"{t.StartedUtc.AddSeconds(p.Seconds).ToLocalTime():HH:mm} · {(n == 0 ? "where you started" : "teleport " + n)}",
            n == 0 ? "Go back to where you started" : $"Go back to where teleport {n} landed",
            new RelayCommand(async () => await TeleportAsync(new TeleportTarget(p.Map, p.Y, "a point of this session"), null, true)))).ToList()
        : [];

    /// <summary>Points the Guide at a place.</summary>
    public void GuideTo(string label, Vec3 at)
    {
        Guide = (label, at);
        OnPropertiesChanged(nameof(Guide), nameof(GuideLabel));
        ControlsChanged?.Invoke();
    }

    /// <summary>A direction made unit length; a zero one stays zero.</summary>
    public static Vec3 Normalize(Vec3 v) => v.Length > 1e-9 ? v * (1 / v.Length) : v;

    /// <summary>The way the wind blows where the hunter stands, and its speed; null until it is read.</summary>
    public (Vec3 Direction, double Speed)? WindNow() => _live?.Wind();

    /// <summary>An animal kind as the map names it: the reserve's species, else the kind in words.</summary>
    public string EspName(string kind) =>
        _session?.SpeciesFor(kind) ?? CultureInfo.InvariantCulture.TextInfo.ToTitleCase(kind.Replace('_', ' '));

    // ---- trophies ----

    /// <summary>The located herds of the save that hold a Great One, a rare coat or a Diamond-range animal, in that
    /// order, each at the zone it keeps at the planner's hour (else the one nearest <paramref name="me"/>).</summary>
    public List<TourStop> TourStops(Vec3 me)
    {
        var stops = new List<(int Rank, TourStop Stop)>();
        if (_session is not { } s) return [];
        foreach (var herd in s.Snapshot.Herds.Where(h => h.Location != null))
        {
            var best = herd.Animals.Select(a => (a, Rank: a.IsGreatOne ? 0 : a.IsRareCoat ? 1 : a.MedalBand == "Diamond range" ? 2 : 3))
                .OrderBy(x => x.Rank).FirstOrDefault();
            if (best.a is not { } a || best.Rank == 3) continue;
            var highlight = best.Rank switch
            {
                0 => "a Great One",
                1 => $"a {a.Coat?.ToLowerInvariant()} {a.SexLabel.ToLowerInvariant()}",
                _ => $"a Diamond-range {a.SexLabel.ToLowerInvariant()}",
            };
            var forecast = HuntSession.Forecast(herd, s.PlanHour);
            var zone = forecast is { IsActive: true } ? forecast.Zone
                : herd.Zones.OrderBy(z => z.Position.DistanceTo(new Vec2(me.X, me.Z))).FirstOrDefault();
            string? now = forecast is null ? null : forecast.Zone.KindLabel.ToLowerInvariant() + " zone "
                + (forecast.IsActive ? "is active now" : "opens in " + Clock.Duration(forecast.HoursUntil));
            stops.Add((best.Rank, new TourStop(herd.Species, herd.Index + 1, herd.Location!.Value, zone?.Position, highlight, now)));
        }
        return stops.OrderBy(x => x.Rank).ThenBy(x => x.Stop.Species.Name).ThenBy(x => x.Stop.Number).Select(x => x.Stop).ToList();
    }

    /// <summary>
    /// Takes the hunter 60 m short of the nearest animal <paramref name="nearest"/> finds around it; failing that, to
    /// each of the herd zones <paramref name="herds"/> gives in turn, looking around at each. A press while one runs
    /// stops it.
    /// </summary>
    public async Task TrophyAutopilot(string title, string key, Func<Vec3, (LiveAnimal Animal, string What)?> nearest,
        Func<Vec3, List<(Vec2 At, string Herd, string Animal)>> herds, string none, string notFound)
    {
        if (_huntCts != null) { _huntCts.Cancel(); return; }
        if (HarvestUnavailable != null) { Notify?.Invoke(title + ": " + HarvestUnavailable); return; }
        if (_live is not { } live || live.PlayerPosition() is not Vec3 me) { Notify?.Invoke(title + ": your hunter isn't readable right now"); return; }
        using var cts = _huntCts = new CancellationTokenSource();
        _autopilot = title;
        OnPropertyChanged(nameof(AutopilotLabel));
        try
        {
            async Task<bool> Found(Vec3 from)
            {
                if (nearest(from) is not { } hit) return false;
                if (await GoToAnimal(hit.Animal.Position, EspName(hit.Animal.Kind)))
                    Notify?.Invoke($"{title}: {hit.What}, 60 m ahead; the Guide is on it");
                return true;
            }
            if (await Found(me)) return;
            var stops = herds(me);
            if (stops.Count == 0) { Notify?.Invoke(title + ": " + none); return; }
            var start = new TravelStop(me, null, "Before the " + title);
            for (int i = 0; i < stops.Count; i++)
            {
                var (at, herd, animal) = stops[i];
                Notify?.Invoke($"{title}: looking at a zone of {herd}, which holds {animal} ({i + 1} of {stops.Count})");
                if (!await TeleportAsync(new TeleportTarget(at, null, "a zone of " + herd), start, i == 0)) return;
                // The game brings the animals in around the hunter; then they are looked for again.
                await Task.Delay(2000, cts.Token);
                await Task.Run(() => Find(live, null), cts.Token);
                _animals = live.Animals();
                if (live.PlayerPosition() is Vec3 here && await Found(here)) return;
            }
            Notify?.Invoke(title + ": " + notFound);
        }
        catch (OperationCanceledException) { Notify?.Invoke(title + " stopped"); }
        finally
        {
            _huntCts = null;
            _autopilot = null;
            OnPropertyChanged(nameof(AutopilotLabel));
        }
    }

    /// <summary>The game's animal tables, read on first request from the game's folder; null until they are.</summary>
    public AnimalTypes? Types()
    {
        if (_types == null && GameBooks.CoatsAsync(LiveGame.RunningGameDir() ?? _gameDir) is { IsCompletedSuccessfully: true } book) _types = book.Result?.Types;
        return _types;
    }

    // ---- spots, the walk and its tracks ----

    private string Profile => _session!.Snapshot.Folder.ProfileId;

    /// <summary>The saved spots of this reserve.</summary>
    public ObservableCollection<SpotRow> Spots { get; } = [];

    /// <summary>The name the next saved spot takes; empty for "Spot n".</summary>
    public string NewSpotName
    {
        get => _newSpotName;
        set => Set(ref _newSpotName, value ?? "");
    }

    private void LoadSpots()
    {
        Spots.Clear();
        if (_session is not { } s) return;
        foreach (var spot in _book.For(Profile, s.Snapshot.ReserveIndex))
            Spots.Add(new SpotRow(spot, s.Me is { } me ? Units.Distance(spot.Map.DistanceTo(me)) : "",
                GoToSpot, r => s.SelectSpot(r.Spot, true), DeleteSpot, RenameSpot, r => s.SelectSpot(r.Spot)));
        s.Spots = Spots.Select(r => r.Spot).ToList();
    }

    private void SaveSpot()
    {
        if (_session is not { } s || _live?.PlayerPosition() is not Vec3 at) return;
        var spot = _book.Add(Profile, s.Snapshot.ReserveIndex, at, NewSpotName);
        if (!SaveBook()) return;
        NewSpotName = "";
        LoadSpots();
        Notify?.Invoke($"Saved {spot.Name} here");
    }

    private async void GoToSpot(SpotRow row)
    {
        if (await TeleportAsync(new TeleportTarget(row.Spot.Map, row.Spot.Y, row.Spot.Name), null, true))
            Notify?.Invoke("At " + row.Spot.Name);
    }

    private void DeleteSpot(SpotRow row)
    {
        _book.Remove(Profile, _session!.Snapshot.ReserveIndex, row.Spot.Id);
        SaveBook();
        LoadSpots();
    }

    private void RenameSpot(SpotRow row, string name)
    {
        int reserve = _session!.Snapshot.ReserveIndex;
        if (!_book.Rename(Profile, reserve, row.Spot.Id, name)) return;
        row.Spot = _book.For(Profile, reserve).First(s => s.Id == row.Spot.Id);
        SaveBook();
        _session.Spots = Spots.Select(r => r.Spot).ToList();
    }

    private bool SaveBook()
    {
        try { _book.Save(); return true; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Notify?.Invoke("Couldn't save the spots: " + e.Message);
            return false;
        }
    }

    /// <summary>The tracks recorded in this reserve, newest first.</summary>
    public IReadOnlyList<TrackRow> TrackRows
    {
        get => _trackRows;
        private set => Set(ref _trackRows, value);
    }

    private void NewRecorder()
    {
        _reserve = _session!.Snapshot.ReserveIndex;
        _recorder = new PathRecorder(Profile, _reserve);
        _session.Track = [];
        LoadTracks();
        OnPropertyChanged(nameof(HuntRows));
    }

    private void SaveTrack()
    {
        if (_recorder is not { Dirty: true } r) return;
        r.Save();
        _trackSavedUtc = DateTime.UtcNow;
        LoadTracks();
    }

    private void LoadTracks() => TrackRows = _session is null ? [] : TrackStore.List(Profile, _reserve)
        .Select(f => TrackStore.Load(f) is { } t
            ? new TrackRow(f, t.StartedUtc.ToLocalTime().ToString("ddd d MMM HH:mm"), t.Summary, f == _recorder?.Current?.File)
            : null)
        .OfType<TrackRow>().ToList();

    /// <summary>Draws a recorded track on the map to play back; null stops.</summary>
    private void Replay(TrackRow? row)
    {
        if (_session != null) _session.Replay = row is null ? null : TrackStore.Load(row.File);
    }

    /// <summary>A new save read: another reserve starts a new walk; the spots follow, and the game is looked at again.</summary>
    private void SaveReplaced()
    {
        if (_session!.Snapshot.ReserveIndex != _reserve)
        {
            SaveTrack();
            NewRecorder();
        }
        LoadSpots();
        _foundAt = long.MinValue / 2;
    }

    public void Dispose()
    {
        _timer.Dispose();
        _huntCts?.Cancel();
        _lure?.Dispose();
        SaveTrack();
        _live?.Dispose();
        _live = null;
    }
}
