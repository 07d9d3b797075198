/*
 * Lists the session snapshot's harvests newest first, filtered by species, medal and list scope,
 * and keeps this view's selected harvest in step with the session's. Rebuild runs on each
 * SnapshotReplaced. It regenerates the species choices, keeping the chosen species if it still
 * appears, and then Refresh reapplies the filters and raises the summary and empty-state texts.
 * BackupRow wraps a BackupInfo for display.
 */
using System.Collections.ObjectModel;
using Deadeye.Core;
using Deadeye.Domain;
using Deadeye.GameData;

namespace Deadeye.ViewModels;

public sealed class TrophiesViewModel : ObservableObject
{
    private readonly HuntSession _s;

    public TrophiesViewModel(HuntSession s)
    {
        _s = s;
        MedalOptions = new[]
        {
            new Option("Any medal", null),
            new Option("Great One", Medal.GreatOne), new Option("Diamond", Medal.Diamond), new Option("Gold", Medal.Gold),
            new Option("Silver", Medal.Silver), new Option("Bronze", Medal.Bronze), new Option("No medal", Medal.None),
        };
        // Scope values: null keeps every harvest, true keeps only top harvests and false only the
        // others.
        ScopeOptions = new[] { new Option("All harvests", null), new Option("Best per species", true), new Option("Recent", false) };
        _medal = MedalOptions[0];
        _scope = ScopeOptions[0];
        ClearFiltersCommand = new RelayCommand(() =>
        {
            // Fields are set directly instead of through the filter setters, so Refresh runs once
            // rather than three times.
            _species = SpeciesOptions[0]; _medal = MedalOptions[0]; _scope = ScopeOptions[0];
            OnPropertiesChanged(nameof(SpeciesFilter), nameof(MedalFilter), nameof(ScopeFilter));
            Refresh();
        });
        // A selection coming from the session is adopted only if it is in the current Results;
        // otherwise this view shows nothing selected.
        s.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(HuntSession.SelectedHarvest) && s.SelectedHarvest != _selected) { _selected = s.SelectedHarvest is { } h && Results.Contains(h) ? h : null; OnPropertyChanged(nameof(SelectedHarvest)); } };
        s.SnapshotReplaced += Rebuild;
        Rebuild();
    }

    public ObservableCollection<HarvestRecord> Results { get; } = new();

    private IReadOnlyList<Option> _speciesOptions = Array.Empty<Option>();
    public IReadOnlyList<Option> SpeciesOptions { get => _speciesOptions; private set => Set(ref _speciesOptions, value); }
    public IReadOnlyList<Option> MedalOptions { get; }
    public IReadOnlyList<Option> ScopeOptions { get; }
    public RelayCommand ClearFiltersCommand { get; }

    private Option _species = new("All species", null);
    private Option _medal = new("Any medal", null);
    private Option _scope = new("All harvests", null);
    private HarvestRecord? _selected;

    /// <summary>
    /// A null from the binding is ignored, and Refresh runs only when Set reports a real change.
    /// </summary>
    public Option SpeciesFilter { get => _species; set { if (value is not null && Set(ref _species, value)) Refresh(); } }
    public Option MedalFilter { get => _medal; set { if (value is not null && Set(ref _medal, value)) Refresh(); } }
    public Option ScopeFilter { get => _scope; set { if (value is not null && Set(ref _scope, value)) Refresh(); } }

    public HarvestRecord? SelectedHarvest
    {
        get => _selected;
        set
        {
            // This check, together with the comparison in the constructor's handler, stops the session
            // and this property from echoing each other.
            if (_selected == value) return;
            _selected = value;
            OnPropertyChanged();
            // Clearing the selection here is not passed on to the session.
            if (value is not null) _s.SelectHarvest(value);
        }
    }

    public bool HasHarvests => _s.Snapshot.Harvests.Count > 0;
    public bool IsEmpty => Results.Count == 0;
    /// <summary>
    /// Four results of Diamond, Great One, Gold and Silver give "4 harvests · 2 diamond+ · 1 gold".
    /// </summary>
    public string Summary =>
        Results.Count + " harvests · " + Results.Count(h => h.Medal is Medal.Diamond or Medal.GreatOne) + " diamond+ · " +
        Results.Count(h => h.Medal == Medal.Gold) + " gold";
    public string EmptyTitle => HasHarvests ? "No harvests match" : "Your hunting log is empty";
    public string EmptyDetail => HasHarvests ? "Loosen the species, medal or list filter." : "Harvested animals show up here once the game saves your hunting log.";

    private void Rebuild()
    {
        // The chosen species name is kept so the filter survives rebuilding the option list.
        string? keep = _species.Value as string;
        SpeciesOptions = new[] { new Option("All species", null) }
            .Concat(_s.Snapshot.Harvests.Select(h => h.Species.Name).Distinct().OrderBy(n => n).Select(n => new Option(n, n))).ToList();
        // If that species has no harvests in the new snapshot, the filter falls back to "All
        // species".
        _species = SpeciesOptions.FirstOrDefault(o => o.Value as string == keep) ?? SpeciesOptions[0];
        OnPropertyChanged(nameof(SpeciesFilter));
        Refresh();
    }

    /// <summary>
    /// Each option with a non-null value narrows the list further, so the filters combine; a null
    /// value skips its filter.
    /// </summary>
    public IEnumerable<HarvestRecord> Apply(IEnumerable<HarvestRecord> src)
    {
        IEnumerable<HarvestRecord> q = src;
        if (_species.Value is string sp) q = q.Where(t => t.Species.Name == sp);
        if (_medal.Value is Medal m) q = q.Where(t => t.Medal == m);
        if (_scope.Value is bool top) q = q.Where(t => t.IsTopHarvest == top);
        return q.OrderByDescending(t => t.When);
    }

    private void Refresh()
    {
        Results.Clear();
        foreach (HarvestRecord h in Apply(_s.Snapshot.Harvests)) Results.Add(h);
        // Refresh re-derives the selection, dropping it when the session's harvest has been
        // filtered out.
        _selected = _s.SelectedHarvest is { } sel && Results.Contains(sel) ? sel : null;
        OnPropertiesChanged(nameof(SelectedHarvest), nameof(IsEmpty), nameof(Summary), nameof(HasHarvests), nameof(EmptyTitle), nameof(EmptyDetail));
    }
}

public sealed class BackupRow : ObservableObject
{
    public BackupRow(BackupInfo model) { Model = model; }
    public BackupInfo Model { get; }
    public string Name => Model.Name;
    public string Summary => Model.Summary;
    public string WhenLabel => Model.WhenLabel;
    /// <summary>
    /// Only Name and Summary are re-raised; WhenLabel is not.
    /// </summary>
    public void Refresh() => OnPropertiesChanged(nameof(Name), nameof(Summary));
    public override string ToString() => Model.Name;
}
