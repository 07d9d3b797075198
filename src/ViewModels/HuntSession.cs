using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Deadeye.Core;
using Deadeye.Domain;
using Deadeye.GameData;
using Deadeye.Interop;

namespace Deadeye.ViewModels;

/// <summary>The map's view model: the loaded save, the selection, pins and live animals.</summary>
public sealed partial class HuntSession : ObservableObject
{
    /// <summary>The species facet's value for "no filter".</summary>
    public const string RadarAll = "All animals";

    /// <summary>The species facet's "everyone but birds" value.</summary>
    public const string RadarNoBirds = "All but birds";

    /// <summary>Constructs a new <see cref="HuntSession"/> instance.</summary>
    /// <param name="snapshot">The initial game snapshot.</param>
    /// <param name="pins">The store holding saved pins.</param>
    public HuntSession(GameSnapshot snapshot, PinStore pins)
    {
        _snap = snapshot;
        _pins = pins;
        // Planning starts at the save's game time, else at the local wall clock.
        _planHour = snapshot.TimeOfDayHours ?? DateTime.Now.TimeOfDay.TotalHours;
        // This needs _snap set first, because it filters by its reserve.
        LoadPins();
    }

    private GameSnapshot _snap;

    private readonly PinStore _pins;

    private AnimalRecord? _animal;

    private ZoneRecord? _zone;

    private HarvestRecord? _harvest;

    private object? _inspected;

    private double _planHour;

    private bool _showPressure;

    private PathTrack? _replay;

    /// <summary>Raised when the satellite scene needs to repaint.</summary>
    public event Action? SceneChanged;

    /// <summary>
    /// Raised when the view should look at a point, with an explicit zoom or none.
    /// </summary>
    public event Action<Vec2, double?>? CenterRequested;

    /// <summary>Raised to tell the shell to show a short message.</summary>
    public event Action<string>? Notify;

    /// <summary>Raised after <see cref="Replace"/> has put a fresh snapshot in.</summary>
    public event Action? SnapshotReplaced;

    /// <summary>The loaded snapshot.</summary>
    public GameSnapshot Snapshot => _snap;

    /// <summary>The reserve's display name.</summary>
    public string ReserveName => _snap.ReserveName;

    /// <summary>The game's in-world time of day (game time), for display.</summary>
    public string GameTimeLabel => _snap.TimeOfDayHours is { } h ? Clock.Format(h) : "—";

    /// <summary>The hour the planner is looking at — defaults to now, the player can move it.</summary>
    public double PlanHour
    {
        get => _planHour;
        set
        {
            var v = Clock.Wrap(value);
            // Compare after wrapping, so a value that wraps to the current hour raises no change
            // and no repaint.
            if (Math.Abs(v - _planHour) < 1e-6) return;
            _planHour = v;
            // SelectedForecast is measured from this hour, so it changes with it.
            OnPropertiesChanged(nameof(PlanHour), nameof(PlanLabel), nameof(SelectedForecast));
            SceneChanged?.Invoke();
        }
    }

    /// <summary>The planner's clock reading, formatted as <c>HH:MM</c>.</summary>
    public string PlanLabel => Clock.Format(_planHour);

    /// <summary>Swaps in a re-read save, rebuilding the scene around it.</summary>
    /// <param name="next">The freshly parsed snapshot.</param>
    public void Replace(GameSnapshot next)
    {
        // Keep only the ids, because the new snapshot brings fresh records and the old objects
        // would no longer match anything in it.
        var animalId = _animal?.Id;
        var zoneId = _zone?.RawId;
        // Compare the reserve before _snap is overwritten; afterwards both sides would be the new
        // snapshot and the area would never count as changed.
        var otherArea = next.ReserveIndex != _snap.ReserveIndex;
        _snap = next;
        // Clear this so the next live position recomputes distances for the new records, whatever
        // the 20 m rule says.
        _distancesFrom = null;
        // With a live position, the new records get their distances now rather than on the next
        // move.
        if (_live != null) RefreshDistances();
        // Keep selection by id unless the area changed (ids restart).
        _animal = otherArea ? null : next.Animals.FirstOrDefault(a => a.Id == animalId);
        _zone = otherArea ? null : next.Zones.FirstOrDefault(z => z.RawId == zoneId);
        // The harvest site is never carried over into a new snapshot.
        _harvest = null;
        // Whatever kind of item was inspected, only a re-found animal or zone survives; a spot or
        // harvest site is dropped.
        _inspected = _animal ?? (object?)_zone;
        if (otherArea && next.TimeOfDayHours is { } h) _planHour = h;  // same area: keep planning
        // This runs after _snap is swapped, so pins are filtered by the new reserve and IsPinned
        // lands on the new records.
        LoadPins();
        OnPropertiesChanged(nameof(Snapshot), nameof(ReserveName), nameof(GameTimeLabel),
            nameof(SelectedAnimal), nameof(SelectedZone), nameof(SelectedHarvest), nameof(Inspected),
            nameof(SelectedSpot), nameof(SelectedForecast), nameof(PlanHour), nameof(PlanLabel), nameof(PinCount));
        SnapshotReplaced?.Invoke();
        SceneChanged?.Invoke();
    }

    /// <summary>Whether the pressure layer is drawn.</summary>
    public bool ShowPressure
    {
        get => _showPressure;
        set { if (Set(ref _showPressure, value)) SceneChanged?.Invoke(); }
    }

    /// <summary>Asks the scene to repaint.</summary>
    public void Redraw() => SceneChanged?.Invoke();

    /// <summary>The region being circled, in map space: the centre and radius of the circle, or null for none.</summary>
    public (Vec2 At, double Radius)? Area { get; private set; }

    /// <summary>Draws (or clears) the loop-in-progress; no-op if nothing changed, so a mouse-move doesn't repaint.</summary>
    /// <param name="area">The region to draw, or <see langword="null"/> to clear.</param>
    public void SetArea((Vec2 At, double Radius)? area)
    {
        if (Area == area) return;
        Area = area;
        SceneChanged?.Invoke();
    }

    /// <summary>
    /// Stamps what the game has staged but not yet applied onto the animals now on screen.
    /// </summary>
    /// <param name="pending">The live reader's read of what the game has staged.</param>
    /// <param name="applied">The answers applied this session.</param>
    /// <returns>How many animals are marked.</returns>
    public int MarkChanges(PendingAnimalEdits pending, AppliedAnimalEdits applied)
    {
        var n = ChangeMarks.Apply(_snap.Animals, _snap.ReserveIndex, pending, applied);
        ChangedCount = n;
        OnPropertyChanged(nameof(ChangedCount));
        SceneChanged?.Invoke();
        return n;
    }

    /// <summary>How many of this area's animals have a staged, not yet applied, new value for a fact.</summary>
    public int ChangedCount { get; private set; }

    /// <summary>The selected animal, if any.</summary>
    public AnimalRecord? SelectedAnimal => _animal;

    /// <summary>The selected zone, if any.</summary>
    public ZoneRecord? SelectedZone => _zone;

    /// <summary>The selected harvest site, if any.</summary>
    public HarvestRecord? SelectedHarvest => _harvest;

    /// <summary>The inspected item — animal, zone or harvest site — drives the side panel.</summary>
    public object? Inspected => _inspected;

    /// <summary>
    /// Selects an animal. Clears the zone/harvest selections and raises property change.
    /// </summary>
    /// <param name="a">The animal to select (or <see langword="null"/> to clear).</param>
    /// <param name="center">Pans the view onto its herd's need zone.</param>
    public void SelectAnimal(AnimalRecord? a, bool center = false)
    {
        _animal = a;
        // Selecting null leaves the zone and harvest selections as they were.
        if (a != null) { _zone = null; _harvest = null; }
        // Clearing with null empties the panel only if it showed an animal; another inspected kind
        // stays put.
        SetInspected(a ?? (_inspected is AnimalRecord ? null : _inspected));
        OnPropertiesChanged(nameof(SelectedAnimal), nameof(SelectedZone), nameof(SelectedHarvest), nameof(SelectedForecast));
        if (center && a?.Herd.Location is { } p) CenterRequested?.Invoke(p, null);
        SceneChanged?.Invoke();
    }

    /// <summary>
    /// Selects a hunting zone — a need site or a habitat patch. Clears the animal/harvest selections.
    /// </summary>
    /// <param name="z">The zone to select.</param>
    /// <param name="center">Pans/zooms onto it.</param>
    public void SelectZone(ZoneRecord? z, bool center = true)
    {
        _zone = z;
        if (z != null) { _animal = null; _harvest = null; }
        // As in SelectAnimal, null clears the panel only if it showed a zone.
        SetInspected(z ?? (_inspected is ZoneRecord ? null : _inspected));
        OnPropertiesChanged(nameof(SelectedAnimal), nameof(SelectedZone), nameof(SelectedHarvest), nameof(SelectedForecast));
        // A zone gets an explicit zoom of 2.5; the animal case passes null and leaves the zoom to
        // the view.
        if (center && z != null) CenterRequested?.Invoke(z.Position, 2.5);
        SceneChanged?.Invoke();
    }

    /// <summary>The selected spot, if any.</summary>
    public SavedSpot? SelectedSpot => _inspected as SavedSpot;

    /// <summary>
    /// Selects a saved spot. Clears the other selections; pans to it on
    /// <paramref name="center"/> (stepping in, like a zone).
    /// </summary>
    /// <param name="spot">The spot to select (or <see langword="null"/> to clear).</param>
    /// <param name="center">Pans and zooms the view onto it.</param>
    public void SelectSpot(SavedSpot? spot, bool center = false)
    {
        // A spot has no field of its own and lives only in _inspected, which SelectedSpot reads
        // back.
        if (spot != null) { _animal = null; _zone = null; _harvest = null; }
        SetInspected(spot ?? (_inspected is SavedSpot ? null : _inspected));
        OnPropertiesChanged(nameof(SelectedAnimal), nameof(SelectedZone), nameof(SelectedHarvest),
            nameof(SelectedForecast), nameof(SelectedSpot));
        if (center && spot is not null) CenterRequested?.Invoke(spot.Map, 2.5);
        SceneChanged?.Invoke();
    }

    private IReadOnlyList<SavedSpot> _spots = [];

    /// <summary>The spots to draw as pins — set by the host, not the parser.</summary>
    public IReadOnlyList<SavedSpot> Spots
    {
        get => _spots;
        set
        {
            // Null becomes an empty list, so readers never see null.
            _spots = value ?? [];
            // A selection that has since been deleted shouldn't linger in the panel.
            if (_inspected is SavedSpot selected && !_spots.Contains(selected)) SetInspected(null);
            SceneChanged?.Invoke();
        }
    }

    private IReadOnlyList<TrackPoint> _track = [];

    /// <summary>The hunter's recorded track, oldest first — a polyline over the pins. Set by the host.</summary>
    public IReadOnlyList<TrackPoint> Track
    {
        get => _track;
        set { _track = value ?? []; SceneChanged?.Invoke(); }
    }

    /// <summary>
    /// The day being replayed, drawn as a highlighted path. Null when there is none.
    /// </summary>
    public PathTrack? Replay
    {
        get => _replay;
        set
        {
            _replay = value;
            OnPropertyChanged(nameof(Replay));
            SceneChanged?.Invoke();
        }
    }

    /// <summary>
    /// How much of <see cref="Replay"/> the scene draws, as a fraction from 0 to 1.
    /// </summary>
    public double ReplayAt
    {
        get => _replayAt;
        set
        {
            // Values outside 0..1 are clamped rather than rejected.
            _replayAt = Math.Clamp(value, 0, 1);
            OnPropertyChanged(nameof(ReplayAt));
            SceneChanged?.Invoke();
        }
    }

    /// <summary>
    /// The default of 1 draws the whole replayed path.
    /// </summary>
    private double _replayAt = 1;

    /// <summary>Selects a harvest site (or deselects).</summary>
    /// <param name="h">The site (or <see langword="null"/>).</param>
    public void SelectHarvest(HarvestRecord? h)
    {
        _harvest = h;
        if (h != null) { _animal = null; _zone = null; }
        // As in SelectAnimal, null clears the panel only if it showed a harvest site.
        SetInspected(h ?? (_inspected is HarvestRecord ? null : _inspected));
        OnPropertiesChanged(nameof(SelectedAnimal), nameof(SelectedZone), nameof(SelectedHarvest), nameof(SelectedForecast));
        SceneChanged?.Invoke();
    }

    private void SetInspected(object? v)
    {
        // This skips the notification when the same item is set again; two nulls count as equal.
        if (Equals(_inspected, v)) return;
        _inspected = v;
        OnPropertyChanged(nameof(Inspected));
    }

    /// <summary>When the selected herd's need zone is next active, measured from the planner's hour.</summary>
    public NeedForecast? SelectedForecast => _animal is null ? null : Forecast(_animal.Herd, _planHour);

    /// <summary>Answers "when can I next hunt this herd?" for a given clock hour.</summary>
    /// <param name="herd">The herd.</param>
    /// <param name="hour">The hour to measure from.</param>
    /// <returns>The nearest-activating zone and when it activates.</returns>
    public static NeedForecast Forecast(HerdRecord herd, double hour) =>
        herd.Zones
            .Select(z => new NeedForecast(z, z.IsActiveAt(hour), z.HoursUntilActive(hour)))
            .OrderBy(f => f.HoursUntil)
            .FirstOrDefault()!;

    /// <summary>The pins saved for the current area.</summary>
    public ObservableCollection<PinRecord> Pins { get; } = [];

    /// <summary>How many pins are for this area.</summary>
    public int PinCount => Pins.Count;

    // Rebuilds Pins from the store, for the current area, and marks the matching animals.
    private void LoadPins()
    {
        Pins.Clear();
        foreach (var p in _pins.Items.Where(p => p.Reserve == _snap.ReserveIndex)) Pins.Add(p);
        // Every animal is set, not only the pinned ones, so marks left from the previous pin list
        // are cleared.
        foreach (var a in _snap.Animals) a.IsPinned = Pins.Any(p => p.AnimalId == a.Id);
        OnPropertyChanged(nameof(PinCount));
    }

    /// <summary>
    /// Toggles the saved pin for this animal. A pin sits at its herd's need zone.
    /// </summary>
    /// <param name="a">The animal to pin or unpin.</param>
    /// <returns>Whether the animal is pinned after the call.</returns>
    public bool TogglePin(AnimalRecord a)
    {
        // Pins holds only this area's pins, so the id lookup cannot hit a pin from another
        // reserve.
        var existing = Pins.FirstOrDefault(p => p.AnimalId == a.Id);
        if (existing != null)
        {
            Pins.Remove(existing);
            _pins.Items.Remove(existing);
            a.IsPinned = false;
            Notify?.Invoke($"Removed pin · {a.Species.Name}");
        }
        else
        {
            // Return before anything changes, so nothing is saved and the animal stays unpinned.
            if (a.Herd.Location is not { } at) { Notify?.Invoke("This herd has no discovered need zone yet, so there's nowhere to pin."); return false; }
            // The pin stores the herd's need-zone position, not the animal's. A score of 187.46
            // labels as "187.5" and 212.0 as "212".
            var pin = new PinRecord
            {
                Reserve = _snap.ReserveIndex,
                AnimalId = a.Id,
                Label = $"{a.Species.Name} · {a.Score:0.#}",
                X = at.X,
                Y = at.Y,
            };
            Pins.Add(pin);
            _pins.Items.Add(pin);
            a.IsPinned = true;
            Notify?.Invoke($"Pinned {a.Species.Name} ({a.RankLabel}) at its herd's need zones");
        }
        // A failed save leaves the in-memory change in place, so the pin state shown and returned
        // can differ from what is on disk.
        try { _pins.Save(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Notify?.Invoke("Couldn't save pins: " + e.Message);
        }
        OnPropertyChanged(nameof(PinCount));
        SceneChanged?.Invoke();
        return a.IsPinned;
    }

    /// <summary>Removes a pin from this area and the file it is saved in.</summary>
    /// <param name="pin">The pin to remove.</param>
    public void RemovePin(PinRecord pin)
    {
        Pins.Remove(pin);
        _pins.Items.Remove(pin);
        var a = _snap.Animals.FirstOrDefault(x => x.Id == pin.AnimalId);
        if (a != null) a.IsPinned = false;
        try { _pins.Save(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Here a save failure only goes to the log; no message reaches the shell.
            Log.Warn("Pins not saved: " + e.Message);
        }
        OnPropertyChanged(nameof(PinCount));
        SceneChanged?.Invoke();
    }

    /// <summary>Raises the center-requested event; used by e.g. named locations.</summary>
    /// <param name="p">The map point.</param>
    /// <param name="zoom">An explicit zoom, or <see langword="null"/> for "a sensible one".</param>
    public void RequestCenter(Vec2 p, double? zoom = null) => CenterRequested?.Invoke(p, zoom);

    /// <summary>Live animals for the current area, for the map.</summary>
    public IReadOnlyList<LiveAnimalMarker> LiveAnimals => _liveAnimals;

    /// <summary>
    /// Looks up an animal's ESP tone by its character id. Null leaves every glyph tone-less.
    /// </summary>
    public Func<ulong, EspTone>? ToneFor { get; set; }

    /// <summary>Replaces the live animal markers.</summary>
    /// <param name="animals">The animals read off the game.</param>
    public void SetLiveAnimals(IEnumerable<LiveAnimal> animals)
    {
        // The game's X and Z become the map plane, and Y is kept as height. Without ToneFor, every
        // marker gets EspTone.None.
        _liveAnimals = animals.Select(a => new LiveAnimalMarker(
            new Vec2(a.Position.X, a.Position.Z),
            SpeciesFor(a.Kind), a.Group, a.Female, a.Speed, a.Character, a.Position.Y,
            ToneFor?.Invoke(a.Character) ?? EspTone.None)).ToList();
        // The list is built once here, so drawing does not enumerate the caller's sequence again.
        OnPropertyChanged(nameof(LiveAnimals));
        SceneChanged?.Invoke();
    }

    /// <summary>Which animals the radar draws: <see cref="RadarAll"/>, <see cref="RadarNoBirds"/>, or a species name.</summary>
    public string RadarFilter
    {
        get => _radarFilter;
        // A blank or null filter falls back to RadarAll, and there is a repaint only when the
        // stored value changes.
        set { if (Set(ref _radarFilter, string.IsNullOrWhiteSpace(value) ? RadarAll : value)) SceneChanged?.Invoke(); }
    }

    /// <summary>The species to draw, or null when the filter is not a single species.</summary>
    public string? RadarSpecies => _radarFilter is RadarAll or RadarNoBirds ? null : _radarFilter;

    /// <summary>Whether one animal passes the filter.</summary>
    /// <param name="a">A live animal marker.</param>
    public bool RadarShows(LiveAnimalMarker a) => _radarFilter switch
    {
        RadarAll => true,
        RadarNoBirds => a.Group != "birds",
        _ => a.Name == _radarFilter,
    };

    /// <summary>The animals under the current radar filter, for drawing and for the shown count.</summary>
    public IReadOnlyList<LiveAnimalMarker> ShownLiveAnimals => _liveAnimals.Where(RadarShows).ToList();

    /// <summary>Maps a live animal's kind to a species name of the loaded area, cached per snapshot.</summary>
    /// <param name="kind">The live animal's kind string.</param>
    /// <returns>The matching species name, else the kind in title case.</returns>
    public string? SpeciesFor(string kind)
    {
        // A new snapshot means a new species table, so the cache starts over.
        if (_speciesForSnap != _snap)
        {
            _speciesFor.Clear();
            _speciesForSnap = _snap;
        }
        // Misses are cached too, including the title-cased fallback, so each kind is worked out
        // once per snapshot. Keys are ordinal, so kinds that differ only in case are cached
        // separately.
        return _speciesFor.TryGetValue(kind, out var name) ? name : _speciesFor[kind] = WorkOutSpecies(kind);
    }

    // The guessing behind SpeciesFor, kept off the cache so the rule stays in one place.
    private string WorkOutSpecies(string kind)
    {
        // The kind's underscore-separated tokens must all appear among a species name's words;
        // exactly one such species wins, otherwise the kind itself is title-cased.
        var want = kind.Split('_', StringSplitOptions.RemoveEmptyEntries);
        var names = _snap.Herds.Select(h => h.Species.Name).Distinct().Where(n =>
        {
            var have = n.ToLowerInvariant().Replace('-', ' ').Split(' ');
            return want.All(w => have.Contains(w));
        }).ToList();
        if (names.Count == 1) return names[0];
        // Reached when no species matches or when two or more do. For example, "red_deer" becomes
        // "Red Deer".
        return System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(kind.Replace('_', ' '));
    }

    private Dictionary<string, string> _speciesFor = new(StringComparer.Ordinal);
    private GameSnapshot? _speciesForSnap;
    private string _radarFilter = RadarAll;
    private IReadOnlyList<LiveAnimalMarker> _liveAnimals = [];

    private Vec2? _live;

    /// <summary>
    /// Where distances were last measured from. While null, the next live position always refreshes
    /// them, which is why Replace clears it.
    /// </summary>
    private Vec2? _distancesFrom;

    /// <summary>The live player position read from the game, or null.</summary>
    public Vec2? LivePosition
    {
        get => _live;
        set
        {
            if (_live == value) return;
            _live = value;
            // Me and IsMeLive are derived from _live, so they change with it.
            OnPropertiesChanged(nameof(LivePosition), nameof(Me), nameof(IsMeLive));
            // Only recompute distances once the player has moved more than 20 m.
            if (Me is { } me && (_distancesFrom is not { } at || at.DistanceTo(me) > 20)) RefreshDistances();
            SceneChanged?.Invoke();
        }
    }

    /// <summary>Whether the player position comes from the running game rather than the save.</summary>
    public bool IsMeLive => _live is not null;

    /// <summary>The effective player position the scene should draw and distances should use: live, else the save's.</summary>
    public Vec2? Me => _live ?? _snap.PlayerPosition;

    private void RefreshDistances()
    {
        _distancesFrom = Me;
        foreach (var a in _snap.Animals)
            a.DistanceMeters = a.Herd.Location is { } h && Me is { } m ? h.DistanceTo(m) : null;
    }

    /// <summary>
    /// Shows a short message in the map's status line.
    /// </summary>
    /// <param name="message">The message to show.</param>
    public void Toast(string message) => Notify?.Invoke(message);
}

/// <summary>When a herd's need zone is next active.</summary>
/// <param name="Zone">Its need zone.</param>
/// <param name="IsActive">Whether it is active now.</param>
/// <param name="HoursUntil">Hours until it is active (0 when now).</param>
public sealed record NeedForecast(ZoneRecord Zone, bool IsActive, double HoursUntil)
{
    /// <summary>A label saying until when the zone is active, or when it opens and its hours.</summary>
    public string WhenLabel => IsActive
        ? $"Active now · until {Clock.Format(Zone.EndHour)}"
        : $"Opens in {Clock.Duration(HoursUntil)} · {Zone.HoursLabel}";
}
