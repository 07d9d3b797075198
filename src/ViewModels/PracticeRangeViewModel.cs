using System.Collections.ObjectModel;
using System.Windows.Threading;
using Deadeye.Core;
using Deadeye.Interop;

namespace Deadeye.ViewModels;

public sealed record RangeChoice(string Label, RangeScenario Value)
{
    public override string ToString() => Label;
}

/// <summary>
/// The practice range screen: a scripted animal on open ground, a shooter who never moves, and
/// one fall-of-shot calculation between them. Everything drawn and everything fired goes
/// through <see cref="PracticeRange"/>.
/// </summary>
public sealed class PracticeRangeViewModel : ObservableObject
{
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Fixed seed, so the sequence of random values starts the same each time the view model is
    /// created.
    /// </summary>
    private readonly Random _rng = new(11);
    private readonly Func<BallisticSetup> _gameSetup;
    private readonly Action<BallisticSetup> _useInGame;
    /// <summary>
    /// Starts past the 1.2 floor that Tick enforces, and Scenario resets to this same point.
    /// </summary>
    private double _t = 2;
    private bool _running = true;
    private DateTime _lastTick = DateTime.UtcNow;
    private AimSolution? _aim;
    private RangeShot? _last;
    private RangeChoice _scenario;
    private bool _lead, _drop;
    private double _speed, _zero;

    public PracticeRangeViewModel(Func<BallisticSetup> gameSetup, Action<BallisticSetup> useInGame)
    {
        _gameSetup = gameSetup;
        _useInGame = useInGame;
        var setup = gameSetup();
        Range.Setup = setup;
        _lead = setup.Lead;
        _drop = setup.Drop;
        _speed = setup.MuzzleSpeed;
        _zero = setup.ZeroMeters;
        Scenarios = Enum.GetValues<RangeScenario>().Select(v => new RangeChoice(PracticeRange.Name(v), v)).ToList();
        _scenario = Scenarios.First(c => c.Value == Range.Scenario);

        FireCommand = new RelayCommand(Fire);
        VolleyCommand = new RelayCommand(Volley);
        CompareCommand = new RelayCommand(Compare);
        // The last shot is dropped as well, so the shot label never describes a row that is no
        // longer in the list.
        ClearCommand = new RelayCommand(() => { Shots.Clear(); _last = null; RefreshStats(); OnPropertiesChanged(nameof(LastShot), nameof(LastShotLabel)); });
        PauseCommand = new RelayCommand(() => Running = !Running);
        // Sending the range's own setup to the game is the whole point of the range: try a
        // setup until it shows you enough, put it back on the radar, then hunt for real.
        UseInGameCommand = new RelayCommand(() =>
        {
            _useInGame(Setup);
            Status = "The game now uses: " + Setup.Label;
        });
        FromGameCommand = new RelayCommand(() =>
        {
            var g = _gameSetup();
            _lead = g.Lead; _drop = g.Drop; _speed = g.MuzzleSpeed; _zero = g.ZeroMeters;
            ApplySetup();
            OnPropertiesChanged(nameof(Lead), nameof(Drop), nameof(MuzzleSpeed), nameof(ZeroMeters));
        });

        // About 30 updates a second. The timer is not started here; only SetVisible(true) starts
        // it.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
        _timer.Tick += (_, _) => Tick();
    }

    public PracticeRange Range { get; } = new();
    public IReadOnlyList<RangeChoice> Scenarios { get; }

    public RelayCommand FireCommand { get; }
    public RelayCommand VolleyCommand { get; }
    public RelayCommand CompareCommand { get; }
    public RelayCommand ClearCommand { get; }
    public RelayCommand PauseCommand { get; }
    public RelayCommand UseInGameCommand { get; }
    public RelayCommand FromGameCommand { get; }

    // The virtual animal moves on `T`, a position along its fixed out-and-back path. The clock
    // stops while another tab is on screen.
    public void SetVisible(bool on)
    {
        // Reset before starting, or the first tick would count all the time spent hidden as one
        // jump along the path.
        if (on) { _lastTick = DateTime.UtcNow; _timer.Start(); }
        else _timer.Stop();
    }

    public RangeChoice Scenario
    {
        get => _scenario;
        // Null and an unchanged choice return early, so picking the same scenario again does not
        // restart the animal at T = 2.
        set { if (value is null || !Set(ref _scenario, value)) return; Range.Scenario = value.Value; _t = 2; Update(); }
    }

    public double Distance
    {
        get => Range.Distance;
        // Clamped to 25–450 m and snapped to 5 m steps, e.g. 137 → 135. Math.Round sends halves to
        // the even step, so 132.5 → 130.
        set { Range.Distance = Math.Round(Math.Clamp(value, 25, 450) / 5) * 5; OnPropertiesChanged(nameof(Distance), nameof(DistanceLabel)); Update(); }
    }
    public string DistanceLabel => $"{Range.Distance:0} m";

    public double AnimalSpeed
    {
        get => Range.Speed;
        // 0.5–15 m/s in half steps, e.g. 4.3 → 4.5.
        set { Range.Speed = Math.Round(Math.Clamp(value, 0.5, 15) * 2) / 2; OnPropertiesChanged(nameof(AnimalSpeed), nameof(AnimalSpeedLabel)); Update(); }
    }
    public string AnimalSpeedLabel => $"{Range.Speed:0.0} m/s";

    // The setup the shooter is using, chosen with the same checkboxes, sliders and presets as the
    // companion's radar. Changing any of them re-ballistics the animal straight away.
    public bool Lead { get => _lead; set { if (Set(ref _lead, value)) ApplySetup(); } }
    public bool Drop { get => _drop; set { if (Set(ref _drop, value)) ApplySetup(); } }
    public double MuzzleSpeed
    {
        get => _speed;
        // 300–1200 m/s in 10 m/s steps, e.g. 834 → 830. ApplySetup runs only when the snapped
        // value differs.
        set { if (Set(ref _speed, Math.Round(Math.Clamp(value, 300, 1200) / 10) * 10)) ApplySetup(); }
    }
    public double ZeroMeters
    {
        get => _zero;
        // 0–400 m in 25 m steps; 0 is shown as "bore line".
        set { if (Set(ref _zero, Math.Round(Math.Clamp(value, 0, 400) / 25) * 25)) ApplySetup(); }
    }
    public BallisticSetup Setup => Range.Setup;
    public string SetupLabel => Range.Setup.Label;
    public string MuzzleSpeedLabel => $"{_speed:0} m/s";
    public string ZeroLabel => _zero == 0 ? "bore line" : $"{_zero:0} m";

    private void ApplySetup()
    {
        Range.Setup = new BallisticSetup(_speed, _zero, _lead, _drop).Normalized();
        OnPropertiesChanged(nameof(Setup), nameof(SetupLabel), nameof(MuzzleSpeedLabel), nameof(ZeroLabel));
        Update();
    }

    public bool Running
    {
        get => _running;
        set { if (Set(ref _running, value)) { _lastTick = DateTime.UtcNow; OnPropertyChanged(nameof(PauseLabel)); } }
    }
    public string PauseLabel => _running ? "Pause" : "Play";

    public double T => _t;
    public AimSolution? Aim => _aim;
    public RangeShot? LastShot => _last;

    public string LastShotLabel => _last is { } s
        ? $"{(s.Hit ? "Hit the vitals" : s.BodyHit ? "Body hit, missed the vitals" : "Miss")} · passed {s.Miss * 100:0} cm from them · predicted within {s.PredictionError * 100:0} cm · {s.Seconds * 1000:0} ms flight"
        : "Fire to take a virtual shot at the animal as it is now.";

    public string NowLabel => _aim is not { } a ? "" :
        $"{PracticeRange.Name(Range.Scenario)} · {(Range.Moving(_t) ? $"moving {Range.Speed:0.0} m/s" : "standing")} · {a.Distance:0} m · lead {a.LeadMetres:0.00} m · hold {a.Drop * 100:+0;-0;0} cm · {a.Seconds * 1000:0} ms flight";

    private string _status = "";
    public string Status { get => _status; set => Set(ref _status, value); }

    private void Tick()
    {
        var now = DateTime.UtcNow;
        // T loops every 14 s of running time. While paused, _lastTick still advances, so resuming
        // adds no paused time. E.g. 13.98 + 0.033 wraps to about 0.013, and the floor below lifts
        // it to 1.2.
        if (_running) _t = (_t + (now - _lastTick).TotalSeconds) % 14;
        _lastTick = now;
        // Keep the turning points off this: you fire at something walking, not arriving.
        if (_t < 1.2) _t = 1.2;
        Update();
    }

    public void Update()
    {
        _aim = Range.Solve(_t, _rng);
        OnPropertiesChanged(nameof(T), nameof(Aim), nameof(NowLabel));
        Changed?.Invoke();
    }
    public event Action? Changed;

    public void Fire()
    {
        var s = Range.Fire(_t, _rng);
        _last = s;
        Shots.Insert(0, s);
        while (Shots.Count > 200) Shots.RemoveAt(Shots.Count - 1);
        RefreshStats();
        OnPropertiesChanged(nameof(LastShot), nameof(LastShotLabel));
        Changed?.Invoke();
    }

    public void Volley()
    {
        foreach (var s in Range.Volley(20, _rng)) Shots.Insert(0, s);
        // Bound the wall on every path, not just Fire: the loop above can add 20 rows on its own.
        while (Shots.Count > 200) Shots.RemoveAt(Shots.Count - 1);
        // The volley's last shot was inserted last, so it sits at index 0.
        _last = Shots.FirstOrDefault();
        RefreshStats();
        OnPropertiesChanged(nameof(LastShot), nameof(LastShotLabel));
        // Shows "—" when no stats row matches the current scenario and setup label.
        Status = $"20 shots: {Stats.FirstOrDefault(s => s.Scenario == Range.Scenario && s.Setup == Range.Setup.Label)?.HitLabel ?? "—"} in the vitals";
        Changed?.Invoke();
    }

    // The current setup against its variants with lead or drop switched, over every scenario at
    // this distance and speed; the one with the most hits is reported.
    public void Compare()
    {
        var cur = Range.Setup;
        var setups = new List<BallisticSetup> { cur };
        if (cur.Lead) setups.Add(cur with { Lead = false });
        if (cur.Drop) setups.Add(cur with { Drop = false });
        // When lead or drop is off, the fully corrected setup is added to compare against.
        if (!cur.Lead || !cur.Drop) setups.Add(cur with { Lead = true, Drop = true });

        Comparison.Clear();
        // Setups that compare equal as records are run only once.
        foreach (var s in Range.Compare(setups.Distinct().ToList(), 40)) Comparison.Add(s);
        // Hits are summed per setup across scenarios. OrderByDescending is stable, so on a tie the
        // setup whose rows come first in Comparison wins.
        var best = Comparison.GroupBy(r => r.Setup).Select(g => (Setup: g.Key, Hits: g.Sum(r => r.Hits), Shots: g.Sum(r => r.Shots))).OrderByDescending(x => x.Hits).First();
        Status = $"Compared {setups.Count} setups over every scenario at {Range.Distance:0} m: best is {best.Setup} ({best.Hits}/{best.Shots})";
    }

    private void RefreshStats()
    {
        Stats.Clear();
        // One row per scenario and setup label, so different setups under one scenario stay apart.
        foreach (var g in Shots.GroupBy(s => (s.Scenario, s.Setup)).OrderBy(g => g.Key.Scenario))
            Stats.Add(RangeStats.Of(g.Key.Scenario, g.Key.Setup, g.ToList()));
    }

    public ObservableCollection<RangeShot> Shots { get; } = [];
    public ObservableCollection<RangeStats> Stats { get; } = [];
    public ObservableCollection<RangeStats> Comparison { get; } = [];
}
