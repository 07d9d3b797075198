/*
 * SpeciesChoice and WinOption feed the coop preset editor, CoopViewModel, which keeps the form in
 * private fields, builds a CoopPreset from them on demand with BuildDraft, and writes it through
 * CoopPresetStore while mirroring saved presets into Saved. Each edit setter calls OnEdited, which
 * refreshes the species count and clears an error status. Open and NewPreset set _loading around
 * their bulk writes so OnEdited stays quiet, then raise the derived properties once. _editingId
 * ties the editor to one preset: Open copies a saved id, NewPreset makes a fresh one, and
 * IsEditingSaved checks whether the store holds it.
 */
using System.Collections.ObjectModel;
using System.Linq;
using Deadeye.Core;
using Deadeye.Domain;

namespace Deadeye.ViewModels;

/// <summary>
/// One species in the coop builder's checklist. It knows its own name and tells the
/// view model when the tick flips, so the picked-species counter stays live.
/// </summary>
public sealed class SpeciesChoice : ObservableObject
{
    private bool _selected;
    private readonly Action _changed;

    public SpeciesChoice(string name, Action changed)
    {
        Name = name;
        _changed = changed;
    }

    public string Name { get; }

    public bool IsSelected
    {
        get => _selected;
        set
        {
            // The callback runs only when the tick actually changes.
            if (Set(ref _selected, value)) _changed();
        }
    }
}

/// <summary>One row of the win-condition combo.</summary>
public sealed class WinOption
{
    public WinOption(WinCondition value)
    {
        Value = value;
        // The label is computed once, when the option is built.
        Label = CoopPreset.WinConditionLabel(value);
    }

    public WinCondition Value { get; }

    public string Label { get; }

    public override string ToString() => Label;
}

/// <summary>
/// The coop hunt builder: compose a preset, save it to a library, reload it later,
/// and copy the hunt brief.
/// </summary>
public sealed class CoopViewModel : ObservableObject
{
    private readonly CoopPresetStore _store;
    private readonly Action<string> _copy;
    private WinOption _win;
    private string _status;
    private bool _statusIsError;
    private bool _loading;
    private CoopPreset? _selectedSaved;

    public CoopViewModel(CoopPresetStore store, Action<string> copyToClipboard,
        string? currentReserve = null)
    {
        _store = store;
        _copy = copyToClipboard;
        // A reserve not in Reserves.All is ignored, and the field keeps its "Layton Lake District"
        // default.
        if (currentReserve != null && Reserves.All.Contains(currentReserve))
            _reserve = currentReserve;
        // One option per enum value, in Enum.GetValues order; the first is the default.
        WinOptions = [.. Enum.GetValues<WinCondition>().Select(w => new WinOption(w))];
        _win = WinOptions[0];
        Species = new ObservableCollection<SpeciesChoice>(
            CoopSpecies.All.Select(n => new SpeciesChoice(n, OnEdited)));
        foreach (var p in store.Items) Saved.Add(p);

        SaveCommand = new RelayCommand(Save);
        NewCommand = new RelayCommand(NewPreset);
        // Any parameter that is not a CoopPreset is ignored; DeleteCommand passes null in that
        // case, and Delete ignores null.
        OpenCommand = new RelayCommand(p => { if (p is CoopPreset c) Open(c); });
        DeleteCommand = new RelayCommand(p => Delete(p as CoopPreset));
        CopyBriefCommand = new RelayCommand(() =>
        {
            _copy(BuildDraft().ToBrief());
            SetStatus("Hunt brief copied to the clipboard.", error: false);
        });

        // NewPreset runs before the load warning is shown, because NewPreset clears Status.
        NewPreset();
        if (store.LoadWarning != null) SetStatus(store.LoadWarning, error: true);
    }

    public IReadOnlyList<string> ReserveOptions => Reserves.All;
    public IReadOnlyList<WinOption> WinOptions { get; }
    public ObservableCollection<SpeciesChoice> Species { get; }
    public ObservableCollection<CoopPreset> Saved { get; } = [];

    public RelayCommand SaveCommand { get; }
    public RelayCommand NewCommand { get; }
    public RelayCommand OpenCommand { get; }
    public RelayCommand DeleteCommand { get; }
    public RelayCommand CopyBriefCommand { get; }

    public string Name { get => _name; set { if (Set(ref _name, value ?? "")) OnEdited(); } }
    /// <summary>
    /// A null reserve falls back to Reserves.All[1], not to the field's initial value.
    /// </summary>
    public string Reserve { get => _reserve; set { if (Set(ref _reserve, value ?? Reserves.All[1])) OnEdited(); } }

    public int TimeLimitMinutes
    {
        get => _timeLimit;
        set
        {
            // Clamped to 10–360 before comparing, so setting 5 stores 10 and raises nothing if 10
            // is already held.
            if (Set(ref _timeLimit, Math.Clamp(value, 10, 360)))
            {
                OnPropertyChanged(nameof(TimeLimitLabel));
                OnEdited();
            }
        }
    }

    public string TimeLimitLabel
    {
        get
        {
            // For example, 45 gives "45 min", 120 gives "2 h" and 90 gives "1 h 30 min".
            if (_timeLimit < 60) return $"{_timeLimit} min";
            if (_timeLimit % 60 == 0) return $"{_timeLimit / 60} h";
            return $"{_timeLimit / 60} h {_timeLimit % 60} min";
        }
    }

    public int MaxHunters
    {
        get => _maxHunters;
        set { if (Set(ref _maxHunters, Math.Clamp(value, 2, 8))) OnEdited(); }
    }

    public WinOption WinCondition
    {
        get => _win;
        // A null from the combo is ignored, so _win is never null.
        set { if (value != null && Set(ref _win, value)) OnEdited(); }
    }

    public string Notes { get => _notes; set { if (Set(ref _notes, value ?? "")) OnEdited(); } }

    /// <summary>Always true: every preset is friends-only.</summary>
    public bool FriendsOnly => true;

    /// <summary>
    /// The store's items are checked rather than Saved, so a fresh id only counts once it has been
    /// upserted.
    /// </summary>
    public bool IsEditingSaved => _store.Items.Any(p => p.Id == _editingId);
    private string _editingId = "";

    public string EditorTitle => IsEditingSaved ? "Edit preset" : "New hunt preset";

    public string SelectedSpeciesLabel
    {
        get
        {
            var n = Species.Count(s => s.IsSelected);
            return n == 0 ? "None picked" : $"{n} picked";
        }
    }

    public string Status { get => _status; private set => Set(ref _status, value); }
    public bool StatusIsError { get => _statusIsError; private set => Set(ref _statusIsError, value); }

    public bool HasSaved => Saved.Count > 0;

    private string _name = "";
    private string _reserve = "Layton Lake District";
    private string _notes = "";
    private int _timeLimit = 60;
    private int _maxHunters = 4;

    private void OnEdited()
    {
        if (_loading) return;
        OnPropertyChanged(nameof(SelectedSpeciesLabel));
        // Only an error message is cleared on edit; a success message stays.
        if (_statusIsError) Status = null;
    }

    /// <summary>The preset the editor currently describes, ids included.</summary>
    public CoopPreset BuildDraft() => new()
    {
        Id = _editingId,
        Name = _name,
        Reserve = _reserve,
        Species = [.. Species.Where(s => s.IsSelected).Select(s => s.Name)],
        TimeLimitMinutes = _timeLimit,
        WinCondition = _win.Value,
        FriendsOnly = true,
        MaxHunters = _maxHunters,
        Notes = _notes,
    };

    public void Save()
    {
        var draft = BuildDraft();
        var problems = draft.Validate();
        if (problems.Count > 0)
        {
            // All validation problems are shown at once, joined by spaces, and nothing is written.
            SetStatus(string.Join(" ", problems), error: true);
            return;
        }
        try
        {
            var saved = _store.Upsert(draft);
            var i = Saved.ToList().FindIndex(p => p.Id == saved.Id);
            // A preset with the same id is replaced in place; otherwise it goes to the top of the
            // list.
            if (i >= 0) Saved[i] = saved; else Saved.Insert(0, saved);
            _selectedSaved = saved;
            OnPropertiesChanged(nameof(HasSaved), nameof(IsEditingSaved), nameof(EditorTitle));
            SetStatus($"Saved “{saved.Name}” to coop-presets.json", error: false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SetStatus($"Couldn't write coop-presets.json: {ex.Message}", error: true);
        }
    }

    public void Open(CoopPreset p)
    {
        _loading = true;
        _editingId = p.Id;
        Name = p.Name;
        Reserve = p.Reserve;
        TimeLimitMinutes = p.TimeLimitMinutes;
        MaxHunters = p.MaxHunters;
        // WinOptions has one entry per enum value, so any defined condition finds its match.
        WinCondition = WinOptions.First(w => w.Value == p.WinCondition);
        Notes = p.Notes;
        foreach (var s in Species) s.IsSelected = p.Species.Contains(s.Name);
        _loading = false;
        _selectedSaved = p;
        OnPropertiesChanged(nameof(IsEditingSaved), nameof(EditorTitle), nameof(SelectedSpeciesLabel));
        SetStatus($"Opened “{p.Name}”", error: false);
    }

    public void NewPreset()
    {
        _loading = true;
        // This uses the first 10 of the GUID's 32 hex digits; IsEditingSaved stays false until a
        // save stores this id.
        _editingId = Guid.NewGuid().ToString("N")[..10];
        Name = "";
        TimeLimitMinutes = 60;
        MaxHunters = 4;
        WinCondition = WinOptions[0];
        Notes = "";
        foreach (var s in Species)
            s.IsSelected = s.Name is "Whitetail Deer" or "Roosevelt Elk";
        _loading = false;
        _selectedSaved = null;
        OnPropertiesChanged(nameof(IsEditingSaved), nameof(EditorTitle), nameof(SelectedSpeciesLabel));
        Status = null;
    }

    private void Delete(CoopPreset? p)
    {
        if (p == null) return;
        try { _store.Delete(p.Id); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SetStatus($"Couldn't delete: {ex.Message}", error: true);
            return;
        }
        Saved.Remove(p);
        // Deleting the preset that is open resets the editor to a fresh, unsaved preset.
        if (p.Id == _editingId) NewPreset();
        OnPropertiesChanged(nameof(HasSaved), nameof(IsEditingSaved), nameof(EditorTitle));
        SetStatus($"Deleted “{p.Name}”", error: false);
    }

    private void SetStatus(string text, bool error)
    {
        StatusIsError = error;
        Status = text;
    }
}
