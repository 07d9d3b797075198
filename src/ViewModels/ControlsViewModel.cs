using Deadeye.Core;
using Deadeye.Interop;

namespace Deadeye.ViewModels;

/// <summary>The seams the live controls act through, over one link to the game; the freezer's failures are told.</summary>
public sealed record ControlIos(IAnimalMoverIo Mover, Func<CameraPose?> View, IRodeoIo Rodeo, IGravityIo Gravity,
    IAutoHuntIo Hunt, ITracerIo Tracer, IHitWatchIo Hits, MemoryFreezer? Freezer = null);

/// <summary>
/// The Controls page: every live control as a row with a stable id, on or off (the animal shows, the rodeo, the
/// tracers, the hit feed) or a one-shot action (the gravity gun's grab, throw and drop; the AI hunter). The controls
/// are made over the link's seams when turned on, and stop when the link goes; without the game they say so.
/// </summary>
public sealed class ControlsViewModel : ObservableObject, IDisposable
{
    private readonly Func<ControlIos?> _link;
    private readonly Action<Action> _onUi;
    private readonly Func<BallisticSetup>? _setup;
    private readonly Dictionary<string, (string Name, AnimalShowBase Show)> _shows = [];
    private ControlIos? _ios;
    private AnimalRodeo? _rodeo;
    private GravityGun? _gun;
    private AutoHunter? _hunter;
    private Tracers? _tracers;
    private HitWatch? _hits;
    private CancellationTokenSource? _hunting;
    private string _huntSpecies = "";

    public ControlsViewModel(Func<ControlIos?> link, Action<Action> onUi, Func<BallisticSetup>? setup = null)
    {
        _link = link;
        _onUi = onUi;
        _setup = setup;
        Rows =
        [
            Show("lure", "Lure: call the nearest animals in to 25 m", io => new AnimalLure(io.Mover)),
            Show("totem", "Totem: stack the nearest animals ahead", io => new AnimalTotem(io.Mover, io.View)),
            Show("zero-gravity", "Zero gravity: float the animals around you", io => new ZeroGravity(io.Mover)),
            Show("fireworks", "Fireworks: throw the animals up one by one", io => new AnimalFireworks(io.Mover, io.View)),
            Show("stampede", "Stampede: run the herd across your view", io => new AnimalStampede(io.Mover, io.View)),
            Show("tornado", "Tornado: ring you with the nearest animals", io => new AnimalTornado(io.Mover)),
            Show("follow-me", "Follow me: animals walk your trail", io => new FollowMe(io.Mover)),
            Show("vortex", "Vortex: a whirlwind of animals ahead", io => new AnimalVortex(io.Mover, io.View)),
            Show("clay-shoot", "Clay shoot: animals thrown across your view", io => new ClayShoot(io.Mover, io.View)),
            new("rodeo", "Rodeo: ride the nearest unhurt animal", TurnRodeo),
            new("gravity-grab", "Gravity gun: grab the animal at the crosshair", Grab),
            new("gravity-throw", "Gravity gun: throw it", () => Say(_gun?.Throw() == true ? "Gravity gun: thrown" : "Gravity gun: nothing held")),
            new("gravity-drop", "Gravity gun: drop it", () => { _gun?.Drop(); Say("Gravity gun: dropped"); }),
            new("hunt-nearest", "AI hunter: hunt the nearest animal (again to stop)", () => Hunt(null)),
            new("hunt-species", "AI hunter: hunt the species named below (again to stop)", () => Hunt(HuntSpecies)),
            new("tracers", "Tracers: draw every shot's round", TurnTracers),
            new("hits", "Hit feed: which animals were hit, and whether they are down", TurnHits),
        ];
    }

    /// <summary>Raised with a short message for the status line.</summary>
    public event Action<string>? Notify;

    /// <summary>The tracers saw a shot fired.</summary>
    public event Action? Fired;

    public IReadOnlyList<ControlRow> Rows { get; }

    /// <summary>The row of a control by its id; null for none.</summary>
    public ControlRow? Row(string id) => Rows.FirstOrDefault(r => r.Id == id);

    /// <summary>Why the controls can't act now; empty when linked.</summary>
    public string Hint => _link() is null ? "The live controls need the game: start it and Deadeye links to it by itself." : "";

    /// <summary>The species the AI hunter's second action hunts, by its name as shown ("Red Deer").</summary>
    public string HuntSpecies
    {
        get => _huntSpecies;
        set => Set(ref _huntSpecies, value ?? "");
    }

    /// <summary>The AI hunter harvests what it brings down.</summary>
    public bool HarvestToo { get; set; }

    /// <summary>The hit feed, newest first: for this page and the overlay's HUD.</summary>
    public IReadOnlyList<HitLine> Hits { get; private set; } = [];

    /// <summary>The tracers while on, for the overlay to draw their segments.</summary>
    public Tracers? Tracer => _tracers;

    /// <summary>Whether a control here is moving this animal (a show, the rodeo, the gravity gun), so its running is no scare.</summary>
    public bool Moves(ulong character) =>
        _shows.Values.Any(s => s.Show.Members.Contains(character)) || _rodeo?.Mount == character || _gun?.Held == character;

    /// <summary>After each read of the game: a new or lost link stops everything, shows that are done turn off, the
    /// hit feed moves on.</summary>
    public void Refresh()
    {
        Sync();
        foreach (var (id, (name, show)) in _shows.Where(s => s.Value.Show.Count == 0).ToList())
        {
            Off(id);
            Row(id)!.Stopped();
            Say(Short(name) + " is done");
        }
        if (_hits is { } hits)
        {
            hits.Step(Environment.TickCount64);
            Hits = hits.Lines;
            OnPropertyChanged(nameof(Hits));
        }
    }

    private ControlIos? Ios()
    {
        Sync();
        return _ios;
    }

    private void Sync()
    {
        var now = _link();
        if (ReferenceEquals(now, _ios)) return;
        StopAll();
        _ios = now;
        if (now?.Freezer is { } freezer) freezer.Failed += (key, why) => Say($"Couldn't keep {key} set: {why}");
        OnPropertyChanged(nameof(Hint));
    }

    private void StopAll()
    {
        foreach (var row in Rows.Where(r => r.IsOn)) row.IsOn = false;
        _hunting?.Cancel();
        _gun?.Dispose();
        (_gun, _hunter) = (null, null);
    }

    private bool NeedsGame(string name)
    {
        Say(Short(name) + " needs the game: start it and Deadeye links to it by itself");
        return false;
    }

    /// <summary>A row's name up to its colon: "Tornado".</summary>
    internal static string Short(string name) => name.Split(':')[0];

    private void Say(string message) => _onUi(() => Notify?.Invoke(message));

    private ControlRow Show(string id, string name, Func<ControlIos, AnimalShowBase> make) => new(id, name, on =>
    {
        if (!on) { Off(id); return false; }
        if (Ios() is not { } io) return NeedsGame(name);
        var show = make(io);
        show.Enabled = true;
        if (show.Count == 0)
        {
            show.Dispose();
            Say(Short(name) + ": no animals near enough");
            return false;
        }
        _shows[id] = (name, show);
        return true;
    });

    /// <summary>Turning a show off hands its animals back.</summary>
    private void Off(string id)
    {
        if (_shows.Remove(id, out var s)) s.Show.Dispose();
    }

    private bool TurnRodeo(bool on)
    {
        _rodeo?.Dispose();
        _rodeo = null;
        if (!on) return false;
        if (Ios() is not { } io) return NeedsGame("Rodeo");
        var rodeo = new AnimalRodeo(io.Rodeo);
        rodeo.Ended += m => _onUi(() =>
        {
            if (_rodeo == rodeo) Row("rodeo")!.Stopped();
            Notify?.Invoke(m);
        });
        rodeo.Enabled = true;
        if (!rodeo.Enabled) { Say($"Rodeo: no unhurt animal within {AnimalRodeo.PickRadius:0} m"); return false; }
        _rodeo = rodeo;
        Say($"Rodeo: riding the {rodeo.MountName}; turn it off to get down");
        return true;
    }

    private void Grab()
    {
        if (Ios() is not { } io) { NeedsGame("Gravity gun"); return; }
        var gun = _gun ??= new GravityGun(io.Gravity);
        Say(gun.Grab() ? $"Gravity gun: holding the {gun.HeldName}" : "Gravity gun: no animal at the crosshair or near you");
    }

    /// <summary>Hunts the nearest animal, or the nearest of <paramref name="species"/>; a call while a hunt runs stops it.</summary>
    public async void Hunt(string? species)
    {
        if (_hunting is { } running) { running.Cancel(); return; }
        if (Ios() is not { } io) { NeedsGame("AI hunter"); return; }
        if (_hunter is null)
        {
            _hunter = new AutoHunter(io.Hunt);
            _hunter.Status += Say;
        }
        var hunter = _hunter;
        hunter.HarvestToo = HarvestToo;
        // A species hunt leaves every other animal out.
        var skip = string.IsNullOrWhiteSpace(species) ? null
            : io.Hunt.Targets().Where(t => !string.Equals(t.Name, species.Trim(), StringComparison.OrdinalIgnoreCase)).Select(t => t.Character).ToList();
        using var cts = _hunting = new CancellationTokenSource();
        try
        {
            hunter.NewRun();
            Say((await hunter.HuntOnceAsync(cts.Token, skip)).Text);
            await hunter.EndRunAsync();
        }
        catch (InvalidOperationException e) { Say("AI hunter couldn't: " + e.Message); }
        finally { _hunting = null; }
    }

    private bool TurnTracers(bool on)
    {
        _tracers?.Dispose();
        _tracers = null;
        if (!on) return false;
        if (Ios() is not { } io) return NeedsGame("Tracers");
        _tracers = _setup is { } setup ? new Tracers(io.Tracer) { Setup = setup } : new Tracers(io.Tracer);
        _tracers.Fired += () => { Say("Tracer: a shot"); _onUi(() => Fired?.Invoke()); };
        _tracers.Enabled = true;
        return true;
    }

    private bool TurnHits(bool on)
    {
        _hits = null;
        Hits = [];
        OnPropertyChanged(nameof(Hits));
        if (!on) return false;
        if (Ios() is not { } io) return NeedsGame("Hit feed");
        _hits = new HitWatch(io.Hits);
        return true;
    }

    public void Dispose() => StopAll();
}
