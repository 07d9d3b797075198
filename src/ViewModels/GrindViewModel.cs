/*
 * Shows a grind panel over a HuntSession. Each replaced snapshot is handed to
 * PopulationHistory.Record on a worker thread. The dispatcher then applies the returned history:
 * it rebuilds the species filter, the ranked list of top males with their next zone window, and a
 * receipt of what changed between snapshots. Changes to the session's selection refresh the
 * lineage rows for the chosen animal, while plan-hour and Me changes re-rank the list. Saving a
 * nickname writes to the AnimalNames store from the delegate, reports the store through the
 * callback and asks the session to redraw.
 */
using System.Collections.ObjectModel;
using System.Windows.Threading;
using Deadeye.Core;
using Deadeye.Domain;
using Deadeye.GameData;

namespace Deadeye.ViewModels;

public sealed class GrindViewModel : ObservableObject
{
    private readonly HuntSession _s;
    private readonly Func<AnimalNames> _names;
    private readonly Action<AnimalNames> _namesChanged;
    private SessionReceipt? _receipt;
    private bool _loading;
    private List<PopulationSnapshot> _history = new();
    private Option _species = new("All species", null);

    public GrindViewModel(HuntSession session, Func<AnimalNames> names, Action<AnimalNames> namesChanged)
    {
        _s = session;
        _names = names;
        _namesChanged = namesChanged;
        // The command can run only while an animal is selected, and RefreshSelected calls Refresh
        // so the button follows the selection.
        SaveNameCommand = new RelayCommand(SaveName, () => _s.SelectedAnimal is not null);
        // The task is not awaited here, and a replacement that arrives during a running refresh is
        // dropped by the _loading guard.
        session.SnapshotReplaced += () => RefreshAsync();
        session.PropertyChanged += OnSession;
        // Built once at construction so the filter has entries before the first refresh finishes.
        BuildSpeciesOptions();
    }

    public IReadOnlyList<Option> SpeciesOptions { get; private set; } = [];
    public ObservableCollection<PipelineRow> Pipeline { get; } = [];
    public ObservableCollection<LineageRow> LineageRows { get; } = [];

    /// <summary>
    /// Null assignments are ignored, and the pipeline is rebuilt only when Set reports a real
    /// change.
    /// </summary>
    public Option SpeciesFilter { get => _species; set { if (value is not null && Set(ref _species, value)) RefreshPipeline(); } }
    public bool HasPipeline => Pipeline.Count > 0;
    /// <summary>
    /// When no animal has a ScorePct, the score ranges count as not yet read, and that includes an
    /// empty animal list, since All is true on no items.
    /// </summary>
    public string PipelineNote =>
        _s.Snapshot.Animals.All(a => a.ScorePct is null)
            ? "Reading the game's score ranges…"
            : Pipeline.Count > 0
                ? "Males in the gold range or above, best first. Click one to show it on the map."
                : "No males in the gold range or above for this species.";

    public async Task RefreshAsync()
    {
        // A second call while one is in flight returns at once rather than queueing.
        if (_loading) return;
        _loading = true;
        try
        {
            var snap = _s.Snapshot;
            // Captured before the ConfigureAwait(false) await, because after it the code runs on a
            // pool thread whose CurrentDispatcher is not the UI one. This relies on RefreshAsync
            // starting on the UI thread.
            var ui = Dispatcher.CurrentDispatcher;
            var history = await Task.Run(() => PopulationHistory.Record(snap)).ConfigureAwait(false);
            await ui.InvokeAsync(() =>
            {
                _history = history;
                // Reads _s.Snapshot again, which may be newer than the snap that was recorded.
                _receipt = SessionReceipt.Latest(history, _s.Snapshot);
                BuildSpeciesOptions();
                RefreshPipeline();
                RefreshSelected();
                OnPropertiesChanged(nameof(HasReceipt), nameof(ReceiptTitle), nameof(ReceiptLines), nameof(HistoryNote), nameof(BestNew));
            });
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// _history[0] is taken to be the oldest snapshot.
    /// </summary>
    public string HistoryNote => _history.Count switch
    {
        0 => "Deadeye starts keeping this reserve's history now. Each time the game saves its animals, Deadeye takes a snapshot.",
        1 => $"One snapshot so far ({Clock.Ago(_history[0].WrittenUtc)}). After your next session Deadeye can show what changed.",
        _ => $"{_history.Count} snapshots of this reserve, the oldest {Clock.Ago(_history[0].WrittenUtc)}.",
    };

    public bool HasReceipt => _receipt is not null;
    public string ReceiptTitle => _receipt is { } r ? $"Between {Clock.Ago(r.FromUtc)} and {Clock.Ago(r.ToUtc)}" : "";

    public IReadOnlyList<LabeledValue> ReceiptLines
    {
        get
        {
            // Returns an empty list rather than null, so bound lists simply show no rows.
            if (_receipt is not { } r) return new List<LabeledValue>();
            return new List<LabeledValue>
            {
                new("Harvests in your log", r.Harvests.ToString("N0")),
                new("Animals the game replaced", r.Replaced.ToString("N0")),
                new("New rare coats", r.NewRareCoats.ToString("N0")),
                new("New in the diamond range", r.NewDiamondRange.ToString("N0")),
                new("New Great Ones", r.NewGreatOnes.ToString("N0")),
            };
        }
    }

    public string BestNew
    {
        get
        {
            var best = _receipt?.BestNew;
            if (best is null) return "";
            // ScorePct is a fraction, so 0.87 shows as " (87%)".
            string pct = best.ScorePct is double p ? $" ({p * 100d:0}%)" : "";
            return $"Best new male: {best.DisplayName} {best.Score:0.#}{pct} · {best.Herd.Label}";
        }
    }

    private void BuildSpeciesOptions()
    {
        // The old choice is matched by species Hash against the rebuilt options. If that species
        // no longer has a male, the filter falls back to "All species".
        var keep = _species.Value as SpeciesRef;
        var options = new List<Option> { new("All species", null) };
        options.AddRange(_s.Snapshot.Species
            .Where(sp => _s.Snapshot.Animals.Any(a => a.Species.Hash == sp.Hash && a.Sex == Sex.Male))
            .OrderBy(sp => sp.Name)
            .Select(sp => new Option(sp.Name, sp)));
        SpeciesOptions = options;
        // Written to the field rather than through SpeciesFilter, so no pipeline rebuild fires
        // here, and both notifications are raised by hand.
        _species = options.FirstOrDefault(o => o.Value is SpeciesRef sp && keep is not null && sp.Hash == keep.Hash) ?? options[0];
        OnPropertyChanged(nameof(SpeciesOptions));
        OnPropertyChanged(nameof(SpeciesFilter));
    }

    public void RefreshPipeline()
    {
        Pipeline.Clear();
        double hour = _s.PlanHour;
        // A null ScorePct fails "is >= GoldFrom", so only Great Ones pass before score ranges are
        // read.
        IEnumerable<AnimalRecord> males = _s.Snapshot.Animals.Where(a => a.Sex == Sex.Male && (a.IsGreatOne || a.ScorePct is >= Interop.TrophyScores.GoldFrom));
        if (_species.Value is SpeciesRef one) males = males.Where(a => a.Species.Hash == one.Hash);
        // Great Ones come first, then ScorePct descending, where nulls sort last, then raw Score,
        // capped at 25 rows. Each row selects its animal through the session.
        foreach (var a in males.OrderByDescending(a => a.IsGreatOne).ThenByDescending(a => a.ScorePct).ThenByDescending(a => a.Score).Take(25))
            Pipeline.Add(new PipelineRow(a, Window(a.Herd, hour), x => _s.SelectAnimal(x, true)));
        OnPropertiesChanged(nameof(HasPipeline), nameof(PipelineNote));
    }

    /// <summary>
    /// Picks the zone with the smallest wait, and on a tie the earlier zone wins. With waits 3 and
    /// 0, the second one gives "… now, until …", and a positive wait shows the delay and the start
    /// hour.
    /// </summary>
    internal static string Window(HerdRecord herd, double hour)
    {
        if (herd.Zones.Count == 0) return "No discovered zone";
        var next = herd.Zones
            .Select(z => (Zone: z, Wait: z.HoursUntilActive(hour)))
            .OrderBy(x => x.Wait)
            .First();
        return next.Wait <= 0
            ? $"{next.Zone.KindLabel} now, until {Clock.Format(next.Zone.EndHour)}"
            : $"{next.Zone.KindLabel} in {Clock.Duration(next.Wait)} ({Clock.Format(next.Zone.StartHour)})";
    }

    public AnimalRecord? Animal => _s.SelectedAnimal;
    public bool HasAnimal => Animal is not null;
    public string AnimalTitle => Animal is null ? "No animal selected" : $"{Animal.DisplayName} · {Animal.SexLabel} · {Animal.Score:0.#}";
    public bool HasLineage => LineageRows.Count > 0;
    /// <summary>
    /// With an animal selected and zero rows, this also shows the same-animal message.
    /// </summary>
    public string LineageNote => Animal is null ? "" : LineageRows.Count > 1 ? $"This slot has held {LineageRows.Count} animals in the history Deadeye has." : "This slot has held the same animal in every snapshot so far.";

    private string _nameText = "";
    public string NameText { get => _nameText; set { if (Set(ref _nameText, value)) SaveNameCommand.Refresh(); } }

    private void OnSession(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The pipeline depends on PlanHour through Window, so it is re-ranked on hour changes,
        // while selection changes only touch the detail pane.
        if (e.PropertyName is nameof(HuntSession.SelectedAnimal) or nameof(HuntSession.Inspected)) RefreshSelected();
        if (e.PropertyName is nameof(HuntSession.PlanHour) or nameof(HuntSession.Me)) RefreshPipeline();
    }

    private void RefreshSelected()
    {
        // Written to the field directly; NameText is announced in the batch notification below.
        _nameText = Animal?.Nickname ?? "";
        LineageRows.Clear();
        if (Animal is { } a)
        {
            // Lineage is looked up by population, group and animal index plus seed. The current
            // entry is labelled "Now", and the others by age.
            foreach (var entry in Lineage.Of(_history, a.PopulationIndex, a.GroupIndex, a.AnimalIndex, a.Seed))
            {
                var s = entry.Animal;
                // A Great One label takes precedence over sex, and only males with a positive
                // score show it, e.g. "Male · 92.3 kg · score 201.6".
                string life = $"{(s.IsGreatOne ? "Great One" : s.Sex == Sex.Female ? "Female" : "Male")} · {s.Weight:0.#} kg{(s.Sex == Sex.Male && s.Score > 0 ? $" · score {s.Score:0.#}" : "")}";
                LineageRows.Add(new LineageRow(entry.IsCurrent ? "Now" : Clock.Ago(entry.SeenUtc), life, entry.IsCurrent));
            }
        }
        OnPropertiesChanged(nameof(Animal), nameof(HasAnimal), nameof(AnimalTitle), nameof(NameText), nameof(HasLineage), nameof(LineageNote));
        SaveNameCommand.Refresh();
    }

    private void SaveName()
    {
        if (Animal is null) return;
        var names = _names();
        names.Set(_s.Snapshot.Folder.ProfileId, _s.Snapshot.ReserveIndex, Animal.Seed, _nameText);
        // An IOException is only logged, and the nickname still applies in memory.
        try { names.Save(); } catch (IOException ex) { Log.Warn($"Names not saved ({ex.Message})"); }
        // Read back from the store, so the animal shows whatever the store holds for that profile,
        // reserve and seed.
        Animal.Nickname = names.Get(_s.Snapshot.Folder.ProfileId, _s.Snapshot.ReserveIndex, Animal.Seed);
        _namesChanged(names);
        _s.Redraw();
        // Rows are rebuilt so they carry the renamed animal.
        RefreshPipeline();
        OnPropertyChanged(nameof(AnimalTitle));
    }

    public RelayCommand SaveNameCommand { get; }
}

/// <summary>
/// Positional record with value equality; Highlight, ZoneNow and ZoneAt default to null when not
/// passed.
/// </summary>
public sealed record HerdIntel(SpeciesRef Species, int Number, Vec2 At, string Line, string? Highlight = null, string? ZoneNow = null, Vec2? ZoneAt = null);
