using System.Collections.ObjectModel;
using System.Diagnostics;
using Deadeye.Core;
using Deadeye.Domain;
using Deadeye.Interop;

namespace Deadeye.ViewModels;

/// <summary>What a line over the game is: an animal's trail (as it is, wounded or down), a tracer, a herd's heading, the scent cone.</summary>
public enum OverlayInk { Trail, Wounded, Down, Tracer, Heading, Scent }

/// <summary>One line over the game, in pixels, in its ink, faded to <c>Alpha</c> (1 full).</summary>
public readonly record struct OverlayLine(double X1, double Y1, double X2, double Y2, double Alpha, OverlayInk Ink);

/// <summary>A text over the game at a pixel.</summary>
public readonly record struct OverlayLabel(double X, double Y, string Text);

/// <summary>One frame of the drawings over the game.</summary>
public sealed record OverlayFrame(IReadOnlyList<WorldMarker> Markers, IReadOnlyList<TrophyTag> Tags, IReadOnlyList<OverlayLine> Lines,
    IReadOnlyList<OverlayLabel> Labels);

/// <summary>
/// The overlay over the game: its panel (the tabs, the quick panel's key sheet, the requests box), each frame's drawings
/// from where the game's camera is (markers, trophy tags, trails, herd headings, tracers, the scent cone), and the HUD's
/// lines (the radar, the hit feed, the Spotter's calls, spooked animals, zone alerts). The Spotter speaks when speech is on.
/// </summary>
public sealed class OverlayViewModel : ObservableObject, IDisposable
{
    /// <summary>How long a call or an alert stays on the HUD.</summary>
    public const double HudSeconds = 8;

    /// <summary>How many lines the Spotter tab keeps.</summary>
    public const int KeptLines = 50;

    private readonly LiveViewModel _live;
    private readonly HuntSession? _session;
    private readonly AppSettings _settings;
    private readonly SpeechOut _speech = new();
    private readonly Spotter _spotter = new();
    private readonly SpookWatch _spooks = new();
    private readonly ZoneAlerts _zones = new();
    private readonly AnimalTrails _trails = new();
    private readonly HerdHeadings _headings = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly List<(double Ms, string Key, string Text)> _shown = [];
    private OverlayTab _tab = OverlayTab.Quick;
    private bool _panelOpen;
    private (Vec3 At, double Ms)? _lastMe;

    public OverlayViewModel(LiveViewModel live, HuntSession? session, AppSettings settings, AskViewModel ask)
    {
        _live = live;
        _session = session;
        _settings = settings;
        Ask = ask;
        SubTabs = [new(this, "Quick panel", OverlayTab.Quick), new(this, "Spotter", OverlayTab.Spotter)];
        live.Read += Step;
        live.Notify += m => Show(m);
        ask.Notify += m => Show(m);
        live.ControlsChanged += () => OnPropertiesChanged(nameof(Hud), nameof(Sheet));
    }

    public AskViewModel Ask { get; }

    public IReadOnlyList<SubTab> SubTabs { get; }

    public OverlayTab CurrentTab
    {
        get => _tab;
        set
        {
            if (!Set(ref _tab, value)) return;
            foreach (var t in SubTabs) t.Refresh();
        }
    }

    /// <summary>Whether the panel shows over the game.</summary>
    public bool PanelOpen
    {
        get => _panelOpen;
        set { if (Set(ref _panelOpen, value) && value) OnPropertyChanged(nameof(Sheet)); }
    }

    /// <summary>The overlay key: opens or closes the panel.</summary>
    public void TogglePanel() => PanelOpen = !PanelOpen;

    /// <summary>Every key bound: the chord, what it does, whether that is on.</summary>
    public Func<IReadOnlyList<SheetRow>> Keys { get; set; } = () => [];

    /// <summary>The quick panel's key cheat sheet, what is on first.</summary>
    public IReadOnlyList<SheetRow> Sheet => Keys().OrderByDescending(r => r.IsOn).ToList();

    /// <summary>The tracers' streaks now, in the world, each with its alpha.</summary>
    public Func<IReadOnlyList<(Vec3 From, Vec3 To, double Alpha)>>? Tracers { get; set; }

    /// <summary>The hit feed's lines for the HUD.</summary>
    public Func<IReadOnlyList<string>>? HitFeed { get; set; }

    /// <summary>Whether the hunter's shot hit that animal lately, for the spook watch.</summary>
    public Func<ulong, bool>? HitByYou { get; set; }

    /// <summary>Whether the Controls page is moving that animal, for the spook watch.</summary>
    public Func<ulong, bool>? MovedByUs { get; set; }

    /// <summary>A shot was fired now: the spook watch can blame it.</summary>
    public void ShotFired() => _spooks.LastShotMs = _clock.Elapsed.TotalMilliseconds;

    /// <summary>Why the Spotter can't speak; null while it can.</summary>
    public string? SpeechUnavailable => _speech.Unavailable;

    /// <summary>The HUD's lines: the radar's nearest animal, the hit feed, then the calls and alerts of the last few
    /// seconds; none in clean view.</summary>
    public IReadOnlyList<string> Hud
    {
        get
        {
            if (!_live.OverlayWanted) return [];
            var now = _clock.Elapsed.TotalMilliseconds;
            var lines = new List<string>();
            if (_session is { } s && RadarText.HudLine(s.LiveAnimals, s.LivePosition, s.RadarSpecies) is { } radar) lines.Add(radar);
            lines.AddRange(HitFeed?.Invoke() ?? []);
            lines.AddRange(_shown.Where(x => now - x.Ms <= HudSeconds * 1000).Select(x => x.Text));
            return lines;
        }
    }

    /// <summary>What the Spotter, the watches and the pages said, newest first: the Spotter tab.</summary>
    public ObservableCollection<string> Recent { get; } = [];

    /// <summary>Puts a line on the HUD (in place of the one with the same <paramref name="key"/>) and the Spotter tab.</summary>
    public void Show(string text, string? key = null)
    {
        var now = _clock.Elapsed.TotalMilliseconds;
        _shown.RemoveAll(x => now - x.Ms > HudSeconds * 1000 || (key != null && x.Key == key));
        _shown.Add((now, key ?? "", text));
        Recent.Insert(0, $"{DateTime.Now:H:mm:ss} · {text}");
        while (Recent.Count > KeptLines) Recent.RemoveAt(Recent.Count - 1);
        OnPropertyChanged(nameof(Hud));
    }

    /// <summary>One read of the game: the trails and headings recorded; the Spotter (aloud when speech is on), the spook
    /// watch and, once the game's clock is found, the zone alerts heard.</summary>
    private void Step(LiveGame game, Vec3? me, IReadOnlyList<LiveAnimal> animals, IReadOnlyDictionary<ulong, EspTone> tones)
    {
        var now = _clock.Elapsed.TotalMilliseconds;
        _trails.Record(animals.Select(a => (a.Character, a.Position, tones.GetValueOrDefault(a.Character))), now);
        _headings.Record(animals.Select(a => (a.Character, _live.EspName(a.Kind), a.Position)), now);
        if (me is { } at)
        {
            if (game.Camera.Pose() is { } cam)
            {
                var nearest = animals.GroupBy(a => _live.EspName(a.Kind)).Select(g => g.MinBy(a => a.Position.HorizontalDistanceTo(at))!)
                    .Select(a => new SpotterAnimal(a.Character, _live.EspName(a.Kind), a.Group, a.Position, a.Female, a.Speed)).ToList();
                if (_spotter.Next(at, cam.Forward, nearest, now) is { } call)
                {
                    Show(call.Hud);
                    if (_settings.SpeakSpotter)
                    {
                        _speech.Say(call.Spoken);
                        OnPropertyChanged(nameof(SpeechUnavailable));
                    }
                }
            }
            var mySpeed = _lastMe is { } was && now > was.Ms ? was.At.HorizontalDistanceTo(at) / ((now - was.Ms) / 1000) : 0;
            _lastMe = (at, now);
            var spooks = animals.Select(a => new SpookAnimal(a.Character, _live.EspName(a.Kind), a.Group, a.Position, a.Speed)).ToList();
            foreach (var e in _spooks.Step(now, DateTime.Now, at, mySpeed, false, spooks, HitByYou ?? (_ => false), c => _live.Moves(c) || MovedByUs?.Invoke(c) == true))
                Show($"{(e.Count > 1 ? e.Count + " " : "")}{e.Name} bolted {Units.Distance(e.Distance)} away · {e.Cause}", $"spook {e.When.Ticks} {e.Name}");
            if (_session is { } s && game.Hours() is { } hour)
                foreach (var line in _zones.Due(hour, new Vec2(at.X, at.Z),
                             s.Snapshot.Zones.Select(z => new AlertZone(z.Id, z.Species.Name, z.KindLabel, z.StartHour, z.EndHour, z.Position))))
                    Show(line);
        }
        OnPropertyChanged(nameof(Hud));
    }

    /// <summary>Whether the overlay window shows: over the linked game while it or the overlay (<paramref name="own"/>) is
    /// in front, drawing (not in clean view) or with its panel open. Another window in front closes the panel.</summary>
    public bool ShowsOver(nint own)
    {
        var front = Native.GetForegroundWindow();
        if (_live.Game is not { } game || (front != own && Native.GetProcessId(front) != game.Pid))
        {
            PanelOpen = false;
            return false;
        }
        return PanelOpen || _live.OverlayWanted;
    }

    /// <summary>What to draw over the game on a <paramref name="w"/> by <paramref name="h"/> window, from where the game's
    /// camera is now; null when nothing is drawn (not linked, clean view, no camera).</summary>
    public OverlayFrame? Frame(double w, double h)
    {
        if (!_live.OverlayWanted || _live.Game is not { } game || game.Camera.Pose() is not { } cam) return null;
        const double fov = LiveLayout.VerticalFov;
        var now = _clock.Elapsed.TotalMilliseconds;
        var me = game.PlayerPosition();
        var lines = new List<OverlayLine>();
        var labels = new List<OverlayLabel>();
        void Line(Vec3 a, Vec3 b, double alpha, OverlayInk ink)
        {
            if (ScreenProjection.Segment(cam, a, b, fov, w, h) is { } s) lines.Add(new(s.Item1.Item1, s.Item1.Item2, s.Item2.Item1, s.Item2.Item2, alpha, ink));
        }
        foreach (var t in _trails.Segments(now))
            Line(t.From, t.To, t.Alpha, t.Tone switch { EspTone.Wounded => OverlayInk.Wounded, EspTone.Down => OverlayInk.Down, _ => OverlayInk.Trail });
        foreach (var (from, to, alpha) in Tracers?.Invoke() ?? []) Line(from, to, alpha, OverlayInk.Tracer);
        foreach (var herd in _headings.Herds(me))
        {
            if (herd.Moving) Line(herd.Centre, herd.In(30), 1, OverlayInk.Heading);
            if (ScreenProjection.Project(cam, herd.Centre + new Vec3(0, 4, 0), fov, w, h) is { } p) labels.Add(new(p.Item1, p.Item2, herd.Label));
        }
        if (me is { } at && _live.WindNow() is { } wind)
        {
            var (left, right, far) = Scent.Fan(at, wind.Direction, wind.Speed);
            foreach (var edge in new[] { left, right, far })
                for (int i = 1; i < edge.Count; i++) Line(edge[i - 1], edge[i], 0.5, OverlayInk.Scent);
        }
        var animals = game.Animals()
            .Select(a => (a.Character, Center: a.Position + new Vec3(0, AnimalEsp.Size(a.Kind, a.Group).Height + 0.5, 0), Look: game.AnimalLookOf(a.Character)))
            .Where(a => a.Look is not null).Select(a => (a.Character, a.Center, a.Look!)).ToList();
        return new OverlayFrame(WorldMarkers.Layout(cam, fov, w, h, Points(game, me)), TrophyXray.Layout(cam, fov, w, h, animals), lines, labels);
    }

    /// <summary>The save's zones (active at the game's hour, else the planner's), the pins, the saved spots and the
    /// Guide; what has no height of its own is at the hunter's.</summary>
    private IEnumerable<MarkerPoint> Points(LiveGame game, Vec3? me)
    {
        var y = me?.Y ?? 0;
        if (_session is { } s)
        {
            var hour = game.Hours() ?? s.PlanHour;
            foreach (var z in s.Snapshot.Zones)
                yield return new(new Vec3(z.Position.X, z.Elevation, z.Position.Y), z.Title,
                    z.IsActiveAt(hour) ? "active" : "in " + Clock.Duration(z.HoursUntilActive(hour)), MarkerKind.Zone, z.IsActiveAt(hour));
            foreach (var p in s.Pins) yield return new(new Vec3(p.X, y, p.Y), p.Label, "", MarkerKind.Pin, false);
            foreach (var spot in s.Spots) yield return new(new Vec3(spot.X, spot.Y, spot.Z), spot.Name, "", MarkerKind.Spot, false);
        }
        if (_live.Guide is { } g) yield return new(double.IsNaN(g.At.Y) ? g.At with { Y = y } : g.At, g.Label, "Guide", MarkerKind.Guide, true);
    }

    public void Dispose()
    {
        _live.Read -= Step;
        _speech.Dispose();
    }
}
