/*
 * Stages changes to animals on the reserve in the session's current snapshot and keeps the panel's
 * lists and labels in step with them. The kinds of change are: edits to the selected animal built
 * up as a draft, herd-wide plans, forced Great Ones, herd membership changes, practice-reserve
 * switches, hunting-pressure wipes and spawn edits. Every staging path reloads the pending queue
 * from storage, adds to it under the profile found in the settings' save folder, saves it, and
 * then refreshes the queue, the change history and the reserve lists. Weight and score ranges come
 * from the coat book once it is loaded, and otherwise from animals seen in the snapshot. They are
 * cached per species hash until the snapshot is replaced or the book arrives. Session events drive
 * redraws, and herd slider changes pass through a 150 ms timer before the plan is rebuilt.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Threading;
using Deadeye.Core;
using Deadeye.Domain;
using Deadeye.GameData;

namespace Deadeye.ViewModels;

/// <summary>Everything the Changer panel does: single animals, herds, Great Ones, reserve tools and the staged queue.</summary>
public sealed partial class ChangerViewModel : ObservableObject
{
    /// <summary>
    /// Session that supplies the snapshot, the selected animal and zone, and the player position,
    /// and that receives map highlights and change marks.
    /// </summary>
    private readonly HuntSession _s;
    private readonly AppSettings _settings;
    /// <summary>
    /// The full herd plan. PlanRows shows only its first 150 edits, but staging uses all of it.
    /// </summary>
    private List<AnimalEdit> _plan = [];
    /// <summary>
    /// Debounce timer. Herd sliders restart it, and its tick rebuilds the plan once.
    /// </summary>
    private readonly DispatcherTimer _replan;
    private CoatBook? _book;
    /// <summary>
    /// Range cache keyed by species hash. RangesOf fills it, and it is emptied when the snapshot is
    /// replaced or UseBook runs, so stale book or observed ranges are dropped.
    /// </summary>
    private readonly Dictionary<uint, SpeciesRanges> _ranges = [];
    private ChangerSection _section;
    private HerdScope _scope;
    private HerdRecipe _recipe;
    /// <summary>
    /// Herd slider values are kept as whole percentages (diamonds start at 10, males at 50). Replan
    /// divides them by 100.
    /// </summary>
    private double _diamonds = 10, _topWeight, _newCoats, _males = 50, _weightPct, _scorePct;
    private double _greatOnes;
    private GreatOneChoice? _greatOneChoice;
    private readonly Random _rng = new();
    /// <summary>
    /// Seed for the Random that Replan creates, so every rebuild draws the same sequence until
    /// RerollPlanCommand or QueuePlan picks a new seed.
    /// </summary>
    private int _planSeed = Environment.TickCount;
    private AnimalEdit? _draft;
    private CoatOption? _selectedCoat;
    private AnimalRecord? _swapSource;
    private Vec2? _areaCenter;
    private SpawnGroup? _spawnSpecies;
    private int _herdAddCount = 3;
    private string _herdAddKind = "Normal animals";
    /// <summary>
    /// Loaded once here. Every staging path and Undo reload it from storage before changing it.
    /// </summary>
    private PendingAnimalEdits _pending = PendingAnimalEdits.Load();
    /// <summary>
    /// _suppressSliders stops WeightPct and ScorePct from merging edits while SyncSliders moves
    /// them in code. _typesRequested makes EnsureLoaded read the coat book only once.
    /// </summary>
    private bool _changeSexes, _suppressSliders, _typesRequested;

    public ObservableCollection<CompareRow> CompareRows { get; } = [];

    public ChangerViewModel(HuntSession session, AppSettings settings)
    {
        _s = session;
        _settings = settings;
        // The tick handler stops the timer first, so a burst of slider moves ends in a single
        // Replan.
        _replan = new() { Interval = TimeSpan.FromMilliseconds(150) };
        _replan.Tick += (_, _) => { _replan.Stop(); Replan(); };

        // The command parameter is a preset name; names that don't parse as a ChangerPreset are
        // ignored, and CanPreset decides whether the button is enabled.
        PresetCommand = new(p =>
        {
            if (p is string name && Enum.TryParse<ChangerPreset>(name, out var preset)) ApplyPreset(preset);
        }, p => CanPreset(p as string));
        // Staging needs a non-empty draft and a selected animal that isn't scripted.
        StageCommand = new(Stage, () => _draft is { IsEmpty: false } && Animal is { IsScripted: false });
        ResetDraftCommand = new(() => SetDraft(null, resetSliders: true), () => _draft is not null);
        // Same instance as StageCommand, so both bindings share one CanExecute refresh.
        QueueCustomCommand = StageCommand;
        RevertCommand = new(RevertToWild, () => WildEdit() is not null);
        // The first half of a swap: it remembers the current selection, and SwapCommand becomes
        // usable once another animal is selected and AnimalSwap.Plan accepts the pair.
        MarkSwapCommand = new(() => { SwapSource = Animal; Notify?.Invoke($"Picked {Animal?.Species.Name} ({Animal?.Herd.Label}) to swap. Select the other animal."); },
            () => Animal is { IsScripted: false });
        SwapCommand = new(Swap, () => SwapPlan() is not null);
        QueuePlanCommand = new(QueuePlan, () => IncludedCount > 0);
        RerollPlanCommand = new(() => { _planSeed = _rng.Next(); Replan(); });
        ForceGreatOneCommand = new(ForceGreatOne, () => _greatOneChoice is not null);
        ClearQueueCommand = new(ClearQueue, () => PendingCount > 0);
        SelectSectionCommand = new(p => { if (p is string n && Enum.TryParse<ChangerSection>(n, out var s)) Section = s; });
        // These create the herd and reserve commands before the RefreshQueue call below, which
        // refreshes them; RefreshReserve does nothing until CreateBranchCommand exists.
        InitReserveCommands();
        InitHerdCommands();

        session.PropertyChanged += OnSession;
        // A new snapshot invalidates cached ranges, the swap pick and the queue view. Ranges are
        // cleared before RefreshGreatOnes so it rebuilds them from the new animals.
        session.SnapshotReplaced += () =>
        {
            _ranges.Clear();
            _swapSource = null;
            _pending = PendingAnimalEdits.Load();
            _book?.Annotate(_s.Snapshot.Animals);
            RefreshGreatOnes();
            RefreshQueue();
            OnAnimalChanged();
            Replan();
        };
        RefreshQueue();
    }

    /// <summary>Raised when the staged queue changes: the pending count, and whether something was added.</summary>
    public event Action<int, bool>? QueueChanged;

    /// <summary>Short status messages about staging.</summary>
    public event Action<string>? Notify;

    private ApplyBarViewModel? _apply;
    public ApplyBarViewModel? Apply
    {
        get => _apply;
        set => Set(ref _apply, value);
    }

    public RelayCommand PresetCommand { get; }
    public RelayCommand StageCommand { get; }
    public RelayCommand ResetDraftCommand { get; }
    public RelayCommand QueueCustomCommand { get; }
    public RelayCommand RevertCommand { get; }
    public RelayCommand MarkSwapCommand { get; }
    public RelayCommand SwapCommand { get; }
    public RelayCommand QueuePlanCommand { get; }
    public RelayCommand RerollPlanCommand { get; }
    public RelayCommand ClearQueueCommand { get; }
    public RelayCommand ForceGreatOneCommand { get; }
    public RelayCommand SelectSectionCommand { get; }

    /// <summary>Opening the Changes section refreshes its list.</summary>
    public ChangerSection Section
    {
        get => _section;
        set
        {
            // The Changes list is rebuilt only when the section actually changes to Changes, not
            // when it is set to the section already shown.
            if (Set(ref _section, value) && value == ChangerSection.Changes)
                RefreshChanges();
        }
    }

    /// <summary>
    /// The flag is set before the await, so a second call made during the read returns at once. The
    /// dispatcher is captured before ConfigureAwait(false), because the continuation may run off
    /// the UI thread and UseBook must run back on it.
    /// </summary>
    public async void EnsureLoaded()
    {
        if (_typesRequested) return;
        _typesRequested = true;
        var ui = Dispatcher.CurrentDispatcher;
        var book = await GameBooks.CoatsAsync(OddsViewModel.GameDir()).ConfigureAwait(false);
        await ui.InvokeAsync(() => UseBook(book));
    }

    /// <summary>
    /// A null book leaves _book unset, so ranges keep coming from the snapshot. Either way the flag
    /// is set, so a later EnsureLoaded won't read again, and the range cache is cleared so RangesOf
    /// rebuilds from the book.
    /// </summary>
    public void UseBook(CoatBook? book)
    {
        if (book is null)
            Log.Warn("Changer: game data not read; using this reserve's own ranges");
        else { _book = book; _book.Annotate(_s.Snapshot.Animals); }
        _typesRequested = true;
        _ranges.Clear();
        RefreshGreatOnes();
        OnAnimalChanged();
        Replan();
        OnPropertiesChanged("IsLoaded", "DataNote");
    }

    public bool IsLoaded => _book is not null;

    public string DataNote => _book is null
        ? "Reading the game's animal data…"
        : _book.Modded ? "Coats follow the fur odds mod in your game's dropzone folder."
                       : "Coats follow the game's own fur odds.";

    /// <summary>
    /// Gives TypeFor every snapshot animal of the same species along with the hash, and returns
    /// null while no book is loaded.
    /// </summary>
    private AnimalType? TypeOf(AnimalRecord a) => _book?.TypeFor(a.Species.Hash, [.. _s.Snapshot.Animals.Where(x => x.Species.Hash == a.Species.Hash)]);

    private IReadOnlyList<(Fur Fur, double Pct)>? CoatTable(AnimalRecord a, Sex sex, bool greatOne)
    {
        var type = TypeOf(a);
        return type is null ? null : CoatBook.Table(type, sex, greatOne);
    }

    /// <summary>
    /// Builds observed ranges from the snapshot's animals of the species, then lets the book's
    /// per-sex ranges replace them. Where the book has no range for a sex, the observed one stays.
    /// The Great One range comes only from the book's male Great One range, so it is absent without
    /// a book. The result is cached by species hash.
    /// </summary>
    private SpeciesRanges RangesOf(AnimalRecord a)
    {
        if (_ranges.TryGetValue(a.Species.Hash, out var r)) return r;
        var samples = _s.Snapshot.Animals.Where(x => x.Species.Hash == a.Species.Hash).ToList();
        var observed = SpeciesRanges.Observed(samples);
        r = observed;
        var type = TypeOf(a);
        if (type is not null)
            r = new(type.Range(FurSex.Male) ?? observed.Male, type.Range(FurSex.Female) ?? observed.Female)
            {
                GreatOne = type.Range(FurSex.Male, true)
            };
        _ranges[a.Species.Hash] = r;
        return r;
    }

    // Read-only labels the XAML binds
    public AnimalRecord? Animal => _s.SelectedAnimal;
    public bool HasAnimal => Animal is not null;
    public bool IsScripted => Animal?.IsScripted ?? false;
    public string AnimalTitle => Animal is null ? "No animal selected" : $"{Animal.Species.Name} · {(Animal.IsGreatOne ? "Great One" : Animal.SexLabel)}";
    public string AnimalSub => Animal is null ? "Pick one in the Scanner list or on the map." : $"{Animal.Herd.Label} · {Animal.Id}{(Animal.Coat is { } coat ? " · " + coat : "")}";
    /// <summary>
    /// Shows the weight against the range for the animal's current sex, or a dash when there is no
    /// animal or no range for that sex.
    /// </summary>
    public string WeightLabel => Animal is { } a && RangesOf(a).For(a.Sex) is { } r
        ? $"{a.WeightKg:0.#} kg · {AnimalChanger.Pct(a.WeightKg, r.MinWeight, r.MaxWeight) * 100:0}% of {r.MinWeight:0.#}–{r.MaxWeight:0.#}"
        : "—";
    public string ScoreLabel =>
        Animal is { } a && RangesOf(a).For(a.Sex) is { } r && AnimalChanger.HasScore(r)
            ? $"{a.Score:0.##} · {AnimalChanger.Pct(a.Score, r.MinScore, r.MaxScore) * 100:0}% of {r.MinScore:0.#}–{r.MaxScore:0.#}{Medal(AnimalChanger.Pct(a.Score, r.MinScore, r.MaxScore))}"
            : Animal is null ? "—" : "No trophy score for this sex";

    /// <summary>
    /// The diamond threshold is checked first, so a percentage at or above both thresholds reads as
    /// diamond.
    /// </summary>
    internal static string Medal(double pct) => pct >= Interop.TrophyScores.DiamondFrom ? " (diamond range)" : pct >= Interop.TrophyScores.GoldFrom ? " (gold range)" : "";

    /// <summary>
    /// Without a range that has a score, a zero value shows as a dash and any other value is shown
    /// bare.
    /// </summary>
    internal static string FormatScore(double v, ScoreRange? r) => r is not null && AnimalChanger.HasScore(r)
        ? $"{v:0.##} · {AnimalChanger.Pct(v, r.MinScore, r.MaxScore) * 100:0}%{Medal(AnimalChanger.Pct(v, r.MinScore, r.MaxScore))}"
        : v == 0 ? "—" : $"{v:0.##}";

    internal static string FormatWeight(double v, ScoreRange? r) => r is not null
        ? $"{v:0.#} kg · {AnimalChanger.Pct(v, r.MinWeight, r.MaxWeight) * 100:0}%"
        : $"{v:0.#} kg";

    /// <summary>The selected animal as it is against the draft, one row a field; empty without a draft.</summary>
    private void RefreshCompare()
    {
        // The before side uses the Great One range for Great Ones. The after side uses the range
        // for the sex and Great One state the draft leaves. A row is flagged as changed when its
        // two texts differ.
        CompareRows.Clear();
        if (Animal is not { } a || _draft is not { } d) return;
        var before = a.IsGreatOne ? RangesOf(a).GreatOne : RangesOf(a).For(a.Sex);
        var after = DraftRange(a);
        void Row(string field, string was, string now) => CompareRows.Add(new(field, was, now, was != now));
        Row("Sex", a.SexLabel, DraftSex(a) == a.Sex ? a.SexLabel : DraftSex(a).ToString());
        Row("Great One", a.IsGreatOne ? "Yes" : "No", DraftGreatOne(a) ? "Yes" : "No");
        Row("Weight", FormatWeight(a.WeightKg, before), FormatWeight(d.Weight ?? a.WeightKg, after));
        Row("Score", FormatScore(a.Score, before), FormatScore(d.Score ?? a.Score, after));
        // A draft without a seed keeps the current coat. A new seed whose coat couldn't be
        // predicted shows as "New coat".
        Row("Coat", a.Coat ?? "—", d.Seed is null ? a.Coat ?? "—" : d.CoatName ?? "New coat");
    }

    // — Single animal: presets, sliders, coat and swap —

    private Sex DraftSex(AnimalRecord a) => _draft?.Gender is byte g ? (g == 2 ? Sex.Female : Sex.Male) : a.Sex;
    /// <summary>
    /// Flags equal to 1 means Great One. With no flags in the draft, the animal's own state stands.
    /// </summary>
    private bool DraftGreatOne(AnimalRecord a) => _draft?.Flags is byte f ? f == 1 : a.IsGreatOne;

    private ScoreRange? DraftRange(AnimalRecord a) => DraftGreatOne(a) ? RangesOf(a).GreatOne : RangesOf(a).For(DraftSex(a));

    public double WeightPct
    {
        get => _weightPct;
        set
        {
            // Rounds to a whole percent. It stops when the value didn't change, when SyncSliders
            // is moving the slider, or when there is no animal or range. Otherwise it maps the
            // percent into the draft range's weight span and merges that as a Custom edit.
            if (!Set(ref _weightPct, Math.Round(value)) || _suppressSliders || Animal is not { } a || DraftRange(a) is not { } r) return;
            Merge(AnimalEdit.For(a, _s.Snapshot.ReserveIndex, "Custom") with { Weight = (float)AnimalChanger.At(_weightPct / 100, r.MinWeight, r.MaxWeight) });
        }
    }

    public double ScorePct
    {
        get => _scorePct;
        set
        {
            // Same as WeightPct, but it also stops when the range has no trophy score.
            if (!Set(ref _scorePct, Math.Round(value)) || _suppressSliders || Animal is not { } a || DraftRange(a) is not { } r || !AnimalChanger.HasScore(r)) return;
            Merge(AnimalEdit.For(a, _s.Snapshot.ReserveIndex, "Custom") with { Score = (float)AnimalChanger.At(_scorePct / 100, r.MinScore, r.MaxScore) });
        }
    }

    public bool HasScore => Animal is { } a && AnimalChanger.HasScore(DraftRange(a));
    public string CustomPreview => EffectLine;

    /// <summary>
    /// Counts the fields an edit sets. For example, a weight plus a seed gives 2, which EffectLine
    /// shows as "2 changes".
    /// </summary>
    private static int Count(AnimalEdit d) => (d.Gender is null ? 0 : 1) + (d.Weight is null ? 0 : 1) + (d.Score is null ? 0 : 1) + (d.Seed is null ? 0 : 1) + (d.Flags is null ? 0 : 1);

    public AnimalEdit? Draft => _draft;
    public bool HasDraft => _draft is { IsEmpty: false };
    public string EffectLine => _draft is { IsEmpty: false } && Animal is not null
        ? $"{Count(_draft)} change{(Count(_draft) == 1 ? "" : "s")} to 1 animal. Staged changes are written while the game is closed, after a backup."
        : "Pick a preset, drag a slider or choose a coat to preview a change.";

    private void Merge(AnimalEdit e)
    {
        // The first edit becomes the draft. Later ones are layered on with Then, and their reasons
        // are combined by MergeWhy.
        var merged = _draft is null ? e : _draft.Then(e) with { Why = MergeWhy(_draft.Why, e.Why) };
        SetDraft(merged, resetSliders: false);
    }

    /// <summary>
    /// Examples: ("Diamond", "Diamond") gives "Diamond"; ("Custom", "Heavy") gives "Heavy";
    /// ("Diamond", "Custom") gives "Diamond"; ("Diamond", "Heavy") gives "Diamond, Heavy". An empty
    /// second reason keeps the first.
    /// </summary>
    private static string MergeWhy(string a, string b)
    {
        if (a == b || b.Length == 0) return a;
        if (a.Length == 0 || a == "Custom") return b;
        if (b == "Custom") return a;
        return a + ", " + b;
    }

    /// <summary>
    /// Sliders are re-synced only when asked. Slider-driven merges pass false so the slider being
    /// dragged isn't moved under the pointer.
    /// </summary>
    private void SetDraft(AnimalEdit? draft, bool resetSliders)
    {
        _draft = draft;
        if (resetSliders) SyncSliders();
        RefreshCompare();
        OnPropertiesChanged("Draft", "HasDraft", "EffectLine", "CustomPreview", "HasScore");
        StageCommand.Refresh();
        ResetDraftCommand.Refresh();
    }

    private void SyncSliders()
    {
        // Set before moving the sliders so their setters return before merging. The finally block
        // clears it even if a setter throws.
        _suppressSliders = true;
        try
        {
            if (Animal is { } a && DraftRange(a) is { } r)
            {
                // Uses the draft's values when it has them, otherwise the animal's. The score
                // slider goes to 0 when the range has no score.
                WeightPct = Math.Round(AnimalChanger.Pct(_draft?.Weight ?? a.WeightKg, r.MinWeight, r.MaxWeight) * 100);
                ScorePct = AnimalChanger.HasScore(r) ? Math.Round(AnimalChanger.Pct(_draft?.Score ?? a.Score, r.MinScore, r.MaxScore) * 100) : 0;
            }
        }
        finally { _suppressSliders = false; }
    }

    /// <summary>
    /// Returns null when no coat table exists for this type, sex and Great One state, or when
    /// CoatOf finds no coat for the seed.
    /// </summary>
    private string? PredictCoat(AnimalRecord a, uint seed, Sex sex, bool greatOne)
    {
        var table = CoatTable(a, sex, greatOne);
        return table is null ? null : CoatMath.CoatOf(seed, table)?.Name;
    }

    /// <summary>
    /// Scripted animals and unknown preset names are disabled. Diamond and Trophy need a scored
    /// range for the current sex, sex changes need a range for the target sex, and Great One needs
    /// a Great One range on an animal that isn't one already.
    /// </summary>
    private bool CanPreset(string? p)
    {
        if (Animal is not { IsScripted: false } a || !Enum.TryParse<ChangerPreset>(p, out var preset)) return false;
        var r = RangesOf(a);
        return preset switch
        {
            ChangerPreset.Diamond or ChangerPreset.Trophy => AnimalChanger.HasScore(r.For(a.Sex)),
            ChangerPreset.MakeMale => a.Sex != Sex.Male && r.Male is not null,
            ChangerPreset.MakeFemale => a.Sex != Sex.Female && r.Female is not null,
            ChangerPreset.GreatOne => r.HasGreatOne && !a.IsGreatOne,
            _ => true
        };
    }

    /// <summary>
    /// A new-coat preset has its coat name predicted from the sex and Great One state the draft
    /// already holds, before merging. The sliders are then re-synced, because a preset can set
    /// weight or score, and any coat picked in the list is dropped.
    /// </summary>
    private void ApplyPreset(ChangerPreset preset)
    {
        if (Animal is not { } a) return;
        var edit = AnimalChanger.Preset(a, preset, RangesOf(a), _s.Snapshot.ReserveIndex, _rng);
        if (edit is null) return;
        if (preset == ChangerPreset.NewCoat && edit.Seed is { } seed)
            edit = edit with { CoatName = PredictCoat(a, seed, DraftSex(a), DraftGreatOne(a)) };
        Merge(edit);
        SyncSliders();
        _selectedCoat = null;
        OnPropertyChanged(nameof(SelectedCoat));
    }

    public ObservableCollection<CoatOption> CoatOptions { get; } = [];
    public bool HasCoats => CoatOptions.Count > 0;
    public CoatOption? SelectedCoat
    {
        get => _selectedCoat;
        set
        {
            // When SeedFor returns a seed, the edit carries both the seed and the chosen coat
            // name. A null result means the coat has no chance under these odds, and the user is
            // told instead.
            if (!Set(ref _selectedCoat, value) || value is null || Animal is not { } a || CoatTable(a, DraftSex(a), DraftGreatOne(a)) is not { } table) return;
            if (CoatMath.SeedFor(value.Fur, table, _rng, 2000000) is { } seed)
                Merge(AnimalEdit.For(a, _s.Snapshot.ReserveIndex, $"{value.Name} coat") with { Seed = seed, CoatName = value.Name });
            else
                Notify?.Invoke($"{value.Name} can't occur for this animal under the current fur odds.");
        }
    }

    private void RefreshCoats()
    {
        CoatOptions.Clear();
        // Lists the coats for the draft's sex and Great One state. Coats with non-zero odds come
        // first (false sorts before true), then lower rarity values, then higher odds.
        if (Animal is { } a && TypeOf(a) is { } type)
            foreach (var o in CoatBook.Options(type, DraftSex(a), DraftGreatOne(a))
                         .OrderBy(o => o.Odds == 0).ThenBy(o => o.Rarity).ThenByDescending(o => o.Odds))
                    CoatOptions.Add(o);
        // The field is cleared directly rather than through the setter, so rebuilding the list
        // never merges a coat edit.
        _selectedCoat = null;
        OnPropertiesChanged("SelectedCoat", "HasCoats");
    }

    /// <summary>
    /// An empty reason or "Custom" is staged as "Custom". The draft is cleared and the sliders
    /// reset after queueing.
    /// </summary>
    private void Stage()
    {
        if (_draft is not { IsEmpty: false } d || Animal is not { } a) return;
        var why = d.Why is "" or "Custom" ? "Custom" : d.Why;
        Queue(new[] { d with { Why = why } }, why + ": " + a.Species.Name);
        SetDraft(null, resetSliders: true);
    }

    public AnimalRecord? SwapSource
    {
        get => _swapSource;
        private set
        {
            if (!Set(ref _swapSource, value)) return;
            OnPropertyChanged(nameof(SwapLabel));
            SwapCommand.Refresh();
        }
    }

    /// <summary>
    /// Three cases: a pick plus a different selected animal shows either a same-species warning or
    /// the swap target; a pick alone prompts for the second animal; no pick explains the first
    /// step.
    /// </summary>
    public string SwapLabel => SwapSource is { } a && Animal is { } b && !ReferenceEquals(a, b)
        ? a.Species.Hash != b.Species.Hash
            ? $"Only animals of the same species can swap ({a.Species.Name} picked)"
            : $"Swap with {a.Species.Name} ({a.Herd.Label}, {a.Score:0.#})"
        : SwapSource is { } s
            ? $"Picked: {s.Species.Name} ({s.Herd.Label}). Select another {s.Species.Name}."
            : "Pick this animal, then select another of the same species.";

    /// <summary>
    /// Null when either side is missing. Otherwise AnimalSwap.Plan decides whether the pair gives
    /// two edits.
    /// </summary>
    private (AnimalEdit, AnimalEdit)? SwapPlan()
    {
        return SwapSource is { } a && Animal is { } b
            ? AnimalSwap.Plan(a, b, _s.Snapshot.ReserveIndex)
            : default;
    }

    private void Swap()
    {
        if (SwapPlan() is not (var x, var y) || SwapSource is not { } a || Animal is not { } b) return;
        Queue([x, y], $"Swap queued: {a.Herd.Label} and {b.Herd.Label}");
        // Clearing the pick means the next swap starts from scratch.
        SwapSource = null;
    }

    // — Back to wild —

    private AnimalEdit? WildEdit()
    {
        if (Animal is not { } a) return null;
        var applied = AppliedAnimalEdits.Load();
        var latest = applied.LatestBySlot(_s.Snapshot.ReserveIndex);
        var key = $"{_s.Snapshot.ReserveIndex}/{a.PopulationIndex}/{a.GroupIndex}/{a.AnimalIndex}";
        return latest.TryGetValue(key, out var before) && before.Seed == a.Seed && before.Why != "Back to wild"
            ? applied.RevertToWild(before, a.Seed) : null;
    }

    private void RevertToWild()
    {
        if (WildEdit() is { } wild && Animal is { } a)
            Queue([wild], "Back to wild: " + a.Species.Name);
    }

    // — Refreshing tied to the selection and the session —

    private void OnAnimalChanged()
    {
        // The draft belongs to one animal, so it is dropped on any selection change. It is cleared
        // before SyncSliders so the sliders show the new animal's own values.
        _draft = null;
        SyncSliders();
        RefreshCoats();
        RefreshCompare();
        OnPropertiesChanged("Animal", "HasAnimal", "IsScripted", "AnimalTitle", "AnimalSub", "WeightLabel", "ScoreLabel",
            "WeightPct", "ScorePct", "HasScore", "CustomPreview", "ScopeLabel", "Draft", "HasDraft", "EffectLine", "SwapLabel");
        PresetCommand.Refresh();
        StageCommand.Refresh();
        ResetDraftCommand.Refresh();
        RevertCommand.Refresh();
        MarkSwapCommand.Refresh();
        RefreshHerdCommands();
        SwapCommand.Refresh();
    }

    private void OnSession(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            // Reserve and Area scopes don't depend on the selection, so only the other scopes
            // rebuild the plan here.
            case nameof(HuntSession.SelectedAnimal) or nameof(HuntSession.Inspected):
                OnAnimalChanged();
                if (_scope is not (HerdScope.Reserve or HerdScope.Area)) Replan();
                break;
            // A zone change only alters the plan while the scope is Zone.
            case nameof(HuntSession.SelectedZone) when _scope == HerdScope.Zone:
                Replan();
                break;
        }
    }

    // — Herds view —

    public HerdScope Scope
    {
        get => _scope;
        set
        {
            if (!Set(ref _scope, value)) return;
            OnPropertyChanged(nameof(ScopeLabel));
            Replan();
        }
    }

    /// <summary>
    /// The Area text calls AreaHerds twice, once for the herd count and once for the animal total.
    /// </summary>
    public string ScopeLabel => _scope switch
    {
        HerdScope.Herd => Animal is { } a ? $"{a.Herd.Label}: {a.Herd.Animals.Count} animals" : "Select an animal to pick its herd",
        HerdScope.Species => Animal is { } a ? $"Every {a.Species.Name}: {_s.Snapshot.Animals.Count(x => x.Species.Hash == a.Species.Hash):N0} animals" : "Select an animal to pick its species",
        HerdScope.Zone => _s.SelectedZone is { } z
            ? $"Herds using this {z.KindLabel.ToLowerInvariant()} zone: {z.Herds.Count} herds, {z.Herds.Sum(h => h.Animals.Count):N0} animals"
            : "Select a need zone on the map",
        HerdScope.Area => _areaCenter is { } c
            ? $"Herds within {_areaRadius:0} m of the point you picked: {AreaHerds().Count()} herds, {AreaHerds().Sum(h => h.Animals.Count):N0} animals"
            : "Right-click the map and choose Change herds near here",
        _ => $"The whole reserve: {_s.Snapshot.Animals.Count:N0} animals"
    };

    public IReadOnlyList<RecipeOption> Recipes { get; } = Enum.GetValues<HerdRecipe>().Select(r => new RecipeOption(r)).ToList();

    public RecipeOption RecipeChoice
    {
        // Recipes holds one option per HerdRecipe value, so First always finds the current recipe.
        get => Recipes.First(r => r.Recipe == _recipe);
        set
        {
            if (value is null || value.Recipe == _recipe) return;
            _recipe = value.Recipe;
            OnPropertiesChanged(nameof(RecipeChoice), nameof(Recipe), nameof(IsCustomRecipe), nameof(RecipeBlurb));
            Replan();
        }
    }

    public HerdRecipe Recipe
    {
        get => _recipe;
        // Routes through RecipeChoice so both properties notify and the plan rebuilds.
        set => RecipeChoice = Recipes.First(r => r.Recipe == value);
    }
    public bool IsCustomRecipe => _recipe == HerdRecipe.Custom;
    public string RecipeBlurb => HerdRecipes.Blurb(_recipe);

    /// <summary>
    /// Each herd slider rounds to a whole percent and starts the debounce timer only when the value
    /// changed.
    /// </summary>
    public double DiamondPct { get => _diamonds; set { if (Set(ref _diamonds, Math.Round(value))) Changed(); } }
    public double TopWeightPct { get => _topWeight; set { if (Set(ref _topWeight, Math.Round(value))) Changed(); } }
    public double NewCoatPct { get => _newCoats; set { if (Set(ref _newCoats, Math.Round(value))) Changed(); } }
    public bool ChangeSexes { get => _changeSexes; set { if (Set(ref _changeSexes, value)) Changed(); } }
    public double MalePct { get => _males; set { if (Set(ref _males, Math.Round(value))) Changed(); } }
    public double GreatOnePct { get => _greatOnes; set { if (Set(ref _greatOnes, Math.Round(value))) Changed(); } }
    private double _areaRadius = 600;
    /// <summary>Metres from the picked point; steps of 50 m so the slider lands somewhere tidy.</summary>
    public double AreaRadius
    {
        get => _areaRadius;
        // Clamps to 100–3000, then rounds to the nearest 50 with Math.Round's midpoint-to-even
        // rule. For example, 1234 becomes 1250, 40 becomes 100, and 1225 gives 24.5, which rounds
        // to 24, so 1200.
        set { if (Set(ref _areaRadius, Math.Round(Math.Clamp(value, 100, 3000) / 50) * 50)) { OnPropertyChanged(nameof(ScopeLabel)); Changed(); } }
    }

    private string _planPreview = "";
    public string PlanPreview { get => _planPreview; private set => Set(ref _planPreview, value); }
    public ObservableCollection<PlanRow> PlanRows { get; } = [];
    /// <summary>
    /// Only displayed rows can be unticked, so edits past the first 150 always count as included.
    /// For example, a plan of 400 with 3 rows unticked gives 397.
    /// </summary>
    public int IncludedCount => _plan.Count - PlanRows.Count(r => !r.Include);
    public string MorePlanLabel => _plan.Count > PlanRows.Count ? $"…and {_plan.Count - PlanRows.Count:N0} more, staged with the rest." : "";
    public string QueuePlanLabel => $"Stage {IncludedCount:N0} change{(IncludedCount == 1 ? "" : "s")}";

    /// <summary>Slider changes wait a moment before the plan is rebuilt.</summary>
    private void Changed()
    {
        // Restarting the timer pushes the rebuild back another 150 ms after each change.
        _replan.Stop();
        _replan.Start();
    }

    /// <summary>Switches the herds view to the herds around a point picked on the map.</summary>
    public void SetArea(Vec2 center)
    {
        // Changing Scope to Area already rebuilds the plan through its setter, hence the early
        // return. When the scope is already Area, the label and plan are refreshed here instead.
        _areaCenter = center;
        ClearAreaPressureCommand.Refresh();
        Section = ChangerSection.Herd;
        if (_scope != HerdScope.Area) { Scope = HerdScope.Area; return; }
        OnPropertyChanged(nameof(ScopeLabel));
        Replan();
    }

    /// <summary>
    /// Herds without a location are never inside the area, and nothing is picked until a point is
    /// set.
    /// </summary>
    private IEnumerable<HerdRecord> AreaHerds() => _areaCenter is { } c
        ? _s.Snapshot.Herds.Where(h => h.Location is { } l && l.DistanceTo(c) <= _areaRadius)
        : Enumerable.Empty<HerdRecord>();

    /// <summary>
    /// Herd and Species scopes need a selected animal and are empty without one. Any other scope
    /// takes the whole reserve.
    /// </summary>
    private IEnumerable<AnimalRecord> ScopeAnimals() => _scope switch
    {
        HerdScope.Herd => Animal?.Herd.Animals ?? Enumerable.Empty<AnimalRecord>(),
        HerdScope.Species => Animal is { } a ? _s.Snapshot.Animals.Where(x => x.Species.Hash == a.Species.Hash) : Enumerable.Empty<AnimalRecord>(),
        HerdScope.Zone => _s.SelectedZone?.Herds.SelectMany(h => h.Animals) ?? Enumerable.Empty<AnimalRecord>(),
        HerdScope.Area => AreaHerds().SelectMany(h => h.Animals),
        _ => _s.Snapshot.Animals
    };

    private void Replan()
    {
        // A fresh Random from the stored seed each time, so rebuilding with the same settings and
        // snapshot repeats the same draws.
        var rng = new Random(_planSeed);
        var reserve = _s.Snapshot.ReserveIndex;
        if (_recipe == HerdRecipe.Custom)
        {
            // With sex changes off, no male share is passed on.
            double? males = _changeSexes ? _males / 100 : null;
            HerdOdds odds = new(_diamonds / 100, _topWeight / 100, males, _newCoats / 100, _greatOnes / 100);
            _plan = AnimalChanger.Plan(ScopeAnimals(), odds, RangesOf, reserve, rng);
            // The custom path predicts coats afterwards. The recipe path gets a coat-table
            // callback instead.
            _plan = _plan.Select(WithPredictedCoat).ToList();
        }
        else
            _plan = HerdRecipes.Plan(ScopeAnimals(), _recipe, RangesOf, (a, sex, go) => CoatTable(a, sex, go), reserve, rng);

        PlanRows.Clear();
        // Rows are made for the first 150 edits only, and an edit whose animal isn't in the
        // snapshot gets no row.
        foreach (var edit in _plan.Take(150))
            if (Find(edit) is { } animal)
                PlanRows.Add(new(animal, edit,
                    $"{(animal.IsGreatOne ? "Great One" : animal.SexLabel)} {animal.Score:0.#} · {animal.WeightKg:0} kg{(animal.Coat is { } coat ? " · " + coat : "")}",
                    edit.Describe(), OnPlanRowChanged));

        List<string> parts = [];
        // The custom summary counts edits whose reason or description contains each tag. The match
        // is ordinal and case-sensitive, so the coat tag is lowercase "coat".
        if (_recipe == HerdRecipe.Custom)
            foreach (var (tag, text) in new[]
                     {
                         ("Great One", "become Great Ones"), ("Diamond", "become diamonds"), ("Heavy", "get top weights"),
                         ("Made male", "become male"), ("Made female", "become female"), ("coat", "get a new coat")
                     })
                if (CountWith(tag) is var n && n > 0) parts.Add($"{n} {text}");

        // An empty FurShow plan before the book has loaded is explained as still reading, not as
        // nothing to change.
        PlanPreview = _plan.Count == 0
            ? _recipe == HerdRecipe.FurShow && _book is null ? "Reading the game's fur tables…" : "Nothing to change with these settings."
            : $"{_plan.Count:N0} animals change{(parts.Count > 0 ? ": " + string.Join(", ", parts) : " (" + HerdRecipes.Title(_recipe) + ")")}.";
        // Rows call the same method when their Include box changes, so counts, labels and the map
        // highlight stay in step.
        OnPlanRowChanged();
    }

    /// <summary>
    /// Matches an edit to its animal by population, group and animal index. It returns null if none
    /// matches.
    /// </summary>
    private AnimalRecord? Find(AnimalEdit e) =>
        _s.Snapshot.Animals.FirstOrDefault(a => a.PopulationIndex == e.Population && a.GroupIndex == e.Group && a.AnimalIndex == e.Animal);

    private void OnPlanRowChanged()
    {
        (Vec2, double)? area = _scope == HerdScope.Area && _areaCenter is { } c ? (c, _areaRadius) : null;
        _s.SetArea(area);
        OnPropertiesChanged(nameof(IncludedCount), nameof(QueuePlanLabel), nameof(MorePlanLabel));
        QueuePlanCommand.Refresh();
    }

    private void QueuePlan()
    {
        // Unticked rows are left out by edit id. The rest of the plan, including edits past the
        // displayed rows, is staged.
        var left = PlanRows.Where(r => !r.Include).Select(r => r.Edit.Id).ToHashSet();
        List<AnimalEdit> edits = [.. _plan.Where(e => !left.Contains(e.Id))];
        if (edits.Count == 0) return;
        Queue(edits, $"{edits.Count:N0} herd changes staged ({HerdRecipes.Title(_recipe)})");
        // A new seed after staging, so the rebuilt plan draws differently.
        _planSeed = _rng.Next();
        Replan();
    }

    /// <summary>Fills in the coat a planned new seed gives, for the sex and Great One state the edit leaves.</summary>
    private AnimalEdit WithPredictedCoat(AnimalEdit e)
    {
        // Edits without a new seed, or whose animal can't be found, pass through unchanged.
        if (e.Seed is not { } seed || Find(e) is not { } a) return e;
        var sex = e.Gender is byte g ? (g == 2 ? Sex.Female : Sex.Male) : a.Sex;
        var greatOne = e.Flags is byte f ? f == 1 : a.IsGreatOne;
        return e with { CoatName = PredictCoat(a, seed, sex, greatOne) };
    }

    /// <summary>
    /// Ordinal, case-sensitive match on the edit's reason or its description.
    /// </summary>
    private int CountWith(string why) =>
        _plan.Count(e => e.Why.Contains(why, StringComparison.Ordinal) || e.Describe().Contains(why, StringComparison.Ordinal));

    // — Great Ones —

    public ObservableCollection<GreatOneChoice> GreatOneChoices { get; } = [];
    public bool HasGreatOneChoices => GreatOneChoices.Count > 0;
    public GreatOneChoice? GreatOneChoice
    {
        get => _greatOneChoice;
        set { if (Set(ref _greatOneChoice, value)) { OnPropertyChanged(nameof(GreatOneHint)); ForceGreatOneCommand.Refresh(); } }
    }

    public string GreatOneHint => _book is null ? "Reading the game's animal data…"
        : GreatOneChoices.Count == 0 ? "No species on this reserve has Great Ones."
        : GreatOneChoice is not { } c ? "Choose a species."
        : $"Picks a {c.Name} male in the herd nearest you that's on your map, and makes him a Great One ({c.RangeLabel}).";

    /// <summary>
    /// Lists species that have a Great One range, from the snapshot's unscripted animals, sorted by
    /// name, with their male and current Great One counts. It stays empty until the book is loaded.
    /// The previous choice is kept by species hash when still listed, otherwise the first entry is
    /// chosen.
    /// </summary>
    private void RefreshGreatOnes()
    {
        var keep = _greatOneChoice?.Hash;
        GreatOneChoices.Clear();
        if (_book is not null)
            foreach (var g in _s.Snapshot.Animals.Where(a => !a.IsScripted).GroupBy(a => a.Species.Hash).OrderBy(g => g.First().Species.Name))
            {
                var range = RangesOf(g.First());
                if (range.HasGreatOne)
                    GreatOneChoices.Add(new(g.Key, g.First().Species.Name, g.Count(a => a.Sex == Sex.Male),
                        g.Count(a => a.IsGreatOne), $"{range.GreatOne!.MinWeight:0.#}–{range.GreatOne.MaxWeight:0.#} kg, score {range.GreatOne.MinScore:0.#}–{range.GreatOne.MaxScore:0.#}"));
            }
        // The field is set directly and notified below, so the setter's side effects don't run
        // mid-rebuild.
        _greatOneChoice = GreatOneChoices.FirstOrDefault(c => c.Hash == keep) ?? GreatOneChoices.FirstOrDefault();
        OnPropertiesChanged(nameof(GreatOneChoice), nameof(HasGreatOneChoices), nameof(GreatOneHint));
        ForceGreatOneCommand.Refresh();
        PresetCommand.Refresh();
    }

    private void ForceGreatOne()
    {
        if (GreatOneChoice is not { } choice) return;
        // Candidates are unscripted male non-Great Ones of the chosen species, minus any slot
        // already staged with Flags 1 on this reserve, so repeated presses pick different males.
        List<AnimalRecord> pool = [.. _s.Snapshot.Animals.Where(a => a.Species.Hash == choice.Hash && a.Sex == Sex.Male && !a.IsScripted && !a.IsGreatOne)];
        HashSet<(int, int, int)> queued = [.. _pending.Edits.Where(e => e.Flags is 1 && e.Reserve == _s.Snapshot.ReserveIndex).Select(e => (e.Population, e.Group, e.Animal))];
        pool.RemoveAll(a => queued.Contains((a.PopulationIndex, a.GroupIndex, a.AnimalIndex)));
        if (pool.Count == 0) { Notify?.Invoke($"No {choice.Name} male left to make a Great One."); return; }
        var me = _s.Me;
        // Nearest first among the herds on your map, best score on a tie; otherwise the best score overall.
        var onMap = pool.Where(a => a.Herd.HasLocation).ToList();
        // Without a known player position every distance is 0, so the ordering falls back to
        // score.
        var pick = onMap.Count > 0 ? onMap.OrderBy(a => me is { } p ? a.Herd.Location!.Value.DistanceTo(p) : 0).ThenByDescending(a => a.Score).First()
            : pool.OrderByDescending(a => a.Score).First();
        var edit = AnimalChanger.GreatOne(AnimalEdit.For(pick, _s.Snapshot.ReserveIndex, "Great One"), RangesOf(pick).GreatOne!, _rng);
        var dist = pick.Herd.Location is { } h && me is { } p ? $", {Units.Distance(h.DistanceTo(p))} from you"
                   : pick.Herd.Location is not null ? string.Empty : " (not on your map: none of its need zones is discovered)";
        Queue([edit], $"Great One queued: {pick.Herd.Label}{dist}");
        // Moves the selection to the picked male, passing whether he has a location.
        _s.SelectAnimal(pick, pick.HasLocation);
    }

    // — This reserve: which world, hunting pressure, what spawns —

    public ObservableCollection<BranchRow> Branches { get; } = [];
    public string ActiveBranch { get; private set; } = "Main";
    public bool OnPractice => ActiveBranch != "Main";
    public string BranchNote =>
        !OnPractice ? "Your save has your real animals on this reserve."
        : "Your save has the practice animals “" + ActiveBranch + "” on this reserve. Switch to Main to get your real animals back.";

    private string _newBranchName = "";
    public string NewBranchName { get => _newBranchName; set { if (Set(ref _newBranchName, value)) CreateBranchCommand.Refresh(); } }
    /// <summary>
    /// All three commands are assigned in InitReserveCommands, which the constructor calls.
    /// </summary>
    public RelayCommand CreateBranchCommand { get; private set; } = null!;

    public bool HasPressure => _s.Snapshot.PressuredCells > 0;
    public string PressureSummary => _s.Snapshot.PressureMap is null
        ? "This save has no hunting-pressure map for this reserve."
        : !HasPressure
            ? "No hunting pressure: every spot on this reserve is calm."
            : $"{_s.Snapshot.PressuredCells:N0} pressured spots (32 m each) where you've hunted. Animals stay away from them until the pressure fades.";
    /// <summary>
    /// Passes straight through to the session and notifies its own binding.
    /// </summary>
    public bool ShowPressure { get => _s.ShowPressure; set { _s.ShowPressure = value; OnPropertyChanged(nameof(ShowPressure)); } }
    public RelayCommand ClearPressureCommand { get; private set; } = null!;
    public RelayCommand ClearAreaPressureCommand { get; private set; } = null!;

    public ObservableCollection<SpawnGroup> SpawnGroups { get; } = [];
    public bool HasSpawns => SpawnGroups.Count > 0;
    public SpawnGroup? SpawnSpecies
    {
        get => _spawnSpecies;
        set { if (Set(ref _spawnSpecies, value)) SpawnRecipeCommand.Refresh(); }
    }
    public RelayCommand SpawnRecipeCommand { get; private set; } = null!;

    /// <summary>How many animals to add, from 1 to 12.</summary>
    public int HerdAddCount { get => _herdAddCount; set { if (Set(ref _herdAddCount, Math.Clamp(value, 1, 12))) RefreshHerdCommands(); } }
    /// <summary>
    /// Any text not in HerdAddKinds falls back to "Normal animals".
    /// </summary>
    public string HerdAddKind { get => _herdAddKind; set => Set(ref _herdAddKind, HerdAddKinds.Contains(value) ? value : HerdAddKinds[0]); }
    public IReadOnlyList<int> HerdAddCounts { get; } = [1, 2, 3, 5, 8];
    public IReadOnlyList<string> HerdAddKinds { get; } = ["Normal animals", "Trophy males", "Diamond males"];
    public RelayCommand AddToHerdCommand { get; private set; } = null!;
    public RelayCommand RemoveFromHerdCommand { get; private set; } = null!;

    private void InitHerdCommands()
    {
        // Adding is allowed while the projected herd size plus the count stays within MaxHerdSize.
        // For example, a herd of 6 with 3 already staged projects 9, so adding 3 needs a maximum
        // of at least 12.
        AddToHerdCommand = new(() => StageHerd(newHerd: false), () => Animal is { IsScripted: false } a && ProjectedSize(a) + HerdAddCount <= HerdEditor.MaxHerdSize);
        // Removal needs more than one animal left after staged changes and no removal already
        // staged for this animal's seed.
        RemoveFromHerdCommand = new(RemoveFromHerd, () => Animal is { IsScripted: false } a && ProjectedSize(a) > 1 && !StagedRemoval(a));
    }

    private void RefreshHerdCommands()
    {
        AddToHerdCommand?.Refresh();
        RemoveFromHerdCommand?.Refresh();
        OnPropertyChanged(nameof(HerdSizeLabel));
    }

    /// <summary>
    /// New-herd changes are skipped because they don't alter this herd's size.
    /// </summary>
    private IEnumerable<HerdChange> StagedFor(AnimalRecord a) => _pending.HerdChanges
        .Where(h => !h.NewHerd && h.Reserve == _s.Snapshot.ReserveIndex && h.Population == a.PopulationIndex && h.Group == a.GroupIndex);

    /// <summary>What the herd holds once the staged changes are written.</summary>
    private int ProjectedSize(AnimalRecord a) => a.Herd.Animals.Count + StagedFor(a).Sum(h => h.Add.Count - h.RemoveSeeds.Count);

    private bool StagedRemoval(AnimalRecord a) => StagedFor(a).Any(h => h.RemoveSeeds.Contains(a.Seed));

    public string HerdSizeLabel => Animal is not { } a
            ? "Select an animal on the map to change its herd."
            : $"{a.Herd.Label}: {a.Herd.Animals.Count} animal{(a.Herd.Animals.Count == 1 ? "" : "s")}"
              + (ProjectedSize(a) != a.Herd.Animals.Count ? $" ({ProjectedSize(a)} once staged changes are written)" : "")
              + $". Herds hold up to {HerdEditor.MaxHerdSize}, the most the game itself puts in one.";

    /// <summary>
    /// Makes new animals of the selected animal's species and stages them either added to its herd or,
    /// with `newHerd` set, as a herd of their own beside it.
    /// </summary>
    private void StageHerd(bool newHerd)
    {
        if (Animal is not { } a) return;
        // Maps the picked label by its position: index 1 is Trophy, index 2 is Diamond, anything
        // else is Normal.
        var kind = Array.IndexOf(HerdAddKinds.ToArray(), HerdAddKind) switch { 1 => Deadeye.GameData.HerdAddKind.Trophy, 2 => Deadeye.GameData.HerdAddKind.Diamond, _ => Deadeye.GameData.HerdAddKind.Normal };
        List<NewAnimal> animals = HerdAnimals.Make(RangesOf(a), kind, null, HerdAddCount, _rng);
        // The label uses the number of animals Make returned, not the requested count.
        var wild = $"{animals.Count} {(kind == Deadeye.GameData.HerdAddKind.Trophy ? "trophy male" : kind == Deadeye.GameData.HerdAddKind.Diamond ? "diamond male" : "animal")}{(animals.Count == 1 ? "" : "s")}";
        // ExpectedCount records the projected size at staging time.
        HerdChange change = new()
        {
            Reserve = _s.Snapshot.ReserveIndex,
            Population = a.PopulationIndex,
            Group = a.GroupIndex,
            NewHerd = newHerd,
            Add = animals,
            ExpectedCount = ProjectedSize(a),
            Label = newHerd ? $"New {a.Species.Name} herd" : a.Herd.Label,
            Summary = newHerd ? $"A new herd of {wild} beside {a.Herd.Label} (same area and need zones)" : wild + " added"
        };
        QueueOther((p, profile) => p.AddHerdChange(profile, change), (newHerd ? $"New {a.Species.Name} herd of {wild} staged" : wild + " for " + a.Herd.Label + " staged"));
        RefreshHerdCommands();
    }

    private void RemoveFromHerd()
    {
        if (Animal is not { } a) return;
        HerdChange change = new()
        {
            Reserve = _s.Snapshot.ReserveIndex,
            Population = a.PopulationIndex,
            Group = a.GroupIndex,
            RemoveSeeds = [a.Seed],
            ExpectedCount = ProjectedSize(a),
            Label = a.Herd.Label,
            Summary = "Take out " + a.Species.Name + " " + a.Id
        };
        QueueOther((p, profile) => p.AddHerdChange(profile, change), $"{a.Species.Name} {a.Id} will be taken out of {a.Herd.Label}");
        RefreshHerdCommands();
    }

    private void InitReserveCommands()
    {
        // A branch name is accepted only when CleanName returns a non-null name.
        CreateBranchCommand = new(CreateBranch, () => PracticeReserves.CleanName(_newBranchName) is not null);
        ClearPressureCommand = new(() => ClearPressure(areaOnly: false), () => HasPressure);
        // Clearing around a point needs pressure, a picked point and a known play area for this
        // reserve, because AreaCells maps grid cells through that area.
        ClearAreaPressureCommand = new(() => ClearPressure(areaOnly: true), () => HasPressure && _areaCenter is not null && ReserveMaps.PlayArea(_s.Snapshot.ReserveIndex) is not null);
        SpawnRecipeCommand = new(p => ApplySpawnRecipe((p as string)!), _ => SpawnSpecies is not null);
    }

    private void RefreshReserve()
    {
        // Returns early until InitReserveCommands has created the commands.
        if (CreateBranchCommand is null) return;
        var reserve = _s.Snapshot.ReserveIndex;
        // Prefers the profile id stored with the queue and otherwise looks it up in the save
        // folder. Without one, no branches are listed.
        var profile = _pending.ProfileId.Length > 0 ? _pending.ProfileId : SaveLocator.Find(_settings.SaveFolder)?.ProfileId;
        Branches.Clear();
        if (profile is not null)
        {
            ActiveBranch = PracticeReserves.Active(profile, reserve);
            // Each branch row's switch is disabled for the active branch and for one already
            // queued. Delete is disabled for Main and for the active branch.
            var queued = _pending.BranchSwitches.FirstOrDefault(b => b.Reserve == reserve)?.Target;
            foreach (var name in new[] { "Main" }.Concat(PracticeReserves.List(profile, reserve)))
            {
                Branches.Add(new(name, name == ActiveBranch, name == "Main", queued == name,
                    new RelayCommand(() => SwitchBranch(name), () => name != ActiveBranch && queued != name),
                    new RelayCommand(() => DeleteBranch(name), () => name != "Main" && name != ActiveBranch)));
            }
        }

        // Spawn species are grouped by hash and sorted by most spawns first. The previous pick is
        // kept by hash, otherwise the first group is chosen.
        var keep = _spawnSpecies?.Species.Hash;
        SpawnGroups.Clear();
        foreach (var g in _s.Snapshot.Spawns.GroupBy(s => s.Species.Hash).OrderByDescending(g => g.Count()))
            SpawnGroups.Add(new(g.First().Species, g.Count(), g.Count(s => s.Sex == Sex.Male)));
        _spawnSpecies = SpawnGroups.FirstOrDefault(g => g.Species.Hash == keep) ?? SpawnGroups.FirstOrDefault();
        OnPropertiesChanged(nameof(ActiveBranch), nameof(OnPractice), nameof(BranchNote), nameof(HasPressure), nameof(PressureSummary),
            nameof(HasSpawns), nameof(SpawnSpecies), nameof(ShowPressure));
        ClearPressureCommand.Refresh();
        ClearAreaPressureCommand.Refresh();
        SpawnRecipeCommand.Refresh();
    }

    // — Practice reserves —

    private void CreateBranch()
    {
        // Creates the practice reserve on disk right away; only the switch to it is staged.
        if (SaveLocator.Find(_settings.SaveFolder) is not { } folder)
        {
            Notify?.Invoke("Couldn't find your save folder."); return;
        }
        try
        {
            var name = PracticeReserves.Create(folder, _s.Snapshot.ReserveIndex, NewBranchName);
            NewBranchName = "";
            RefreshReserve();
            Notify?.Invoke($"Practice reserve “{name}” made from the animals in your save. Switch to it to hunt it.");
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
        { Notify?.Invoke(ex.Message); }
    }

    /// <summary>
    /// Switching is staged, not done now, and the message says whether it returns to Main.
    /// </summary>
    private void SwitchBranch(string name) => QueueOther(
        (p, profile) => p.SetBranchSwitch(profile, new BranchSwitch { Reserve = _s.Snapshot.ReserveIndex, Target = name }),
        name == "Main" ? "Switch back to your real animals staged" : $"Switch to practice reserve “{name}” staged");

    private string? _confirmDelete;
    private void DeleteBranch(string name)
    {
        // Two-step delete: the first press for a name only arms it, and a second press for the
        // same name deletes. Pressing delete on another name re-arms for that one.
        if (_confirmDelete != name) { _confirmDelete = name; Notify?.Invoke($"Press Delete again to remove practice reserve “{name}”."); return; }
        _confirmDelete = null;
        var profile = _pending.ProfileId.Length > 0 ? _pending.ProfileId : SaveLocator.Find(_settings.SaveFolder)?.ProfileId;
        if (profile is null) return;
        try
        {
            PracticeReserves.Delete(profile, _s.Snapshot.ReserveIndex, name);
            RefreshReserve();
            Notify?.Invoke($"Practice reserve “{name}” deleted.");
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException) { Notify?.Invoke(ex.Message); }
    }

    // — Clear hunting pressure, all of it or around the point you right-clicked —

    private int[] AreaCells()
    {
        // Returns no cells when there is no picked point, no play area or no pressure map.
        if (_areaCenter is not { } center || ReserveMaps.PlayArea(_s.Snapshot.ReserveIndex) is not { } area
            || _s.Snapshot.PressureMap is not { } bytes) return [];
        // The map is read as a square grid. For example, 4096 bytes gives a side of 64, and each
        // cell spans a sixty-fourth of the play area.
        var side = (int)Math.Sqrt(bytes.Length);
        var cellSize = area.Span / side;
        var picked = new List<int>();
        for (var i = 0; i < bytes.Length; i++)
        {
            // For cell 130 on a 64-wide grid, the column is 2 and the row is 2, so its centre is
            // 2.5 cells right of Left and 2.5 cells down from Top.
            Vec2 centre = new(area.Left + ((i % side) + 0.5) * cellSize, area.Top + ((i / side) + 0.5) * cellSize);
            // Only pressured cells, meaning non-zero bytes, whose centre lies within the radius
            // are picked.
            if (bytes[i] != 0 && centre.DistanceTo(center) <= _areaRadius) picked.Add(i);
        }
        return [.. picked];
    }
    private void ClearPressure(bool areaOnly)
    {
        var reserve = _s.Snapshot.ReserveIndex;
        // Stays null for a full wipe. An area wipe lists its cells, and an empty list stops with a
        // message.
        int[]? cells = null;
        if (areaOnly)
        {
            cells = AreaCells();
            if (cells.Length == 0) { Notify?.Invoke("No hunting pressure inside that area."); return; }
        }
        var label = areaOnly ? $"Clear hunting pressure within {_areaRadius:0} m ({cells!.Length} spots)"
            : $"Clear all hunting pressure ({_s.Snapshot.PressuredCells:N0} spots)";
        QueueOther((p, profile) => p.AddPressureWipe(profile, new PressureWipe { Reserve = reserve, Cells = cells, Label = label }), label + " staged");
    }

    // — What spawns here next —

    private void ApplySpawnRecipe(string p)
    {
        if (SpawnSpecies is not { } group || !Enum.TryParse<SpawnRecipe>(p, out var recipe)) return;
        // Any one animal of the species supplies the ranges for the spawn plan. Without one,
        // nothing is staged.
        var any = _s.Snapshot.Animals.FirstOrDefault(a => a.Species.Hash == group.Species.Hash);
        if (any is null) { Notify?.Invoke("No " + group.Species.Name + " on this reserve to take ranges from."); return; }
        List<SpawnRecord> spawns =
            [.. _s.Snapshot.Spawns.Where(s => s.Species.Hash == group.Species.Hash)];
        var edits = SpawnRecipes.Plan(spawns, recipe, RangesOf(any), _s.Snapshot.ReserveIndex, _rng);
        // An empty plan means the queued spawns already fit the recipe, so nothing is staged.
        if (edits.Count == 0) { Notify?.Invoke("The queued spawns already match."); return; }
        QueueOther((pending, profile) => pending.AddSpawnEdits(profile, edits), $"Next {edits.Count} {group.Species.Name} spawns set to {SpawnRecipes.Title(recipe).ToLowerInvariant()}");
    }

    /// <summary>Queues a staged change that isn't an animal edit (pressure, spawns, branches).</summary>
    private void QueueOther(Action<PendingAnimalEdits, string> add, string message)
    {
        var profile = SaveLocator.Find(_settings.SaveFolder)?.ProfileId;
        if (profile is null) { Notify?.Invoke("Couldn't find your save folder; nothing was staged."); return; }
        _pending = PendingAnimalEdits.Load();
        add(_pending, profile);
        try { _pending.Save(); } catch (System.IO.IOException ex) { Notify?.Invoke("Couldn't save the queue: " + ex.Message); return; }
        RefreshQueue();
        QueueChanged?.Invoke(PendingCount, true);
        // The message ending depends on AutoApplyEdits: a restart to apply, or a write when the
        // game closes.
        Notify?.Invoke(_settings.AutoApplyEdits ? message + ". The game restarts to apply it." : message + ". Written when the game closes.");
    }

    public int PendingCount => _pending.Count;
    public bool HasPending => PendingCount > 0;
    public string ChangesTabLabel => PendingCount > 0 ? $"Changes · {PendingCount}" : "Changes";
    public string PendingSummary => PendingCount == 0
        ? "Nothing staged."
        : $"{PendingCount:N0} animal{(PendingCount == 1 ? "" : "s")} will change when the game restarts. Deadeye backs up your saves first.";

    public ObservableCollection<string> PendingItems { get; } = [];
    public ObservableCollection<ChangeRow> ChangeRows { get; } = [];
    public bool HasChanges => ChangeRows.Count > 0;

    /// <summary>
    /// Same flow as QueueOther but for animal edits: find the profile, reload, add, save, refresh,
    /// then announce.
    /// </summary>
    private void Queue(IReadOnlyCollection<AnimalEdit> edits, string message)
    {
        var profile = SaveLocator.Find(_settings.SaveFolder)?.ProfileId;
        if (profile is null) { Notify?.Invoke("Couldn't find your save folder; nothing was staged."); return; }
        _pending = PendingAnimalEdits.Load();
        _pending.Add(profile, edits);
        try { _pending.Save(); } catch (IOException ex) { Notify?.Invoke("Couldn't save the queue: " + ex.Message); return; }
        RefreshQueue();
        QueueChanged?.Invoke(PendingCount, true);
        Notify?.Invoke(_settings.AutoApplyEdits ? message + ". The game restarts to apply it." : message + ". Written when the game closes.");
    }

    private void ClearQueue()
    {
        // Empties and saves the queue held in memory, then reports a count of 0 with nothing
        // added.
        _pending.Clear();
        _pending.Save();
        RefreshQueue();
        QueueChanged?.Invoke(0, false);
        Notify?.Invoke("Staged changes cleared");
    }

    /// <summary>
    /// A staged entry is removed from a freshly loaded queue by id; if it is no longer there, the
    /// view is just refreshed. An applied entry is undone by reversing its edit against the applied
    /// record's seed and staging that as a new change.
    /// </summary>
    private void Undo(ChangeEntry entry)
    {
        if (entry.State == ChangeState.Staged)
        {
            _pending = PendingAnimalEdits.Load();
            if (!_pending.Remove(entry.Id)) { RefreshQueue(); return; }
            _pending.Save();
            RefreshQueue();
            QueueChanged?.Invoke(PendingCount, false);
            Notify?.Invoke("Removed: " + entry.Label);
            return;
        }
        if (entry.Edit is not { } edit || entry.Applied is not { } before) return;
        if (edit.Reverse(before.Seed, "Undo " + edit.Why) is { } undo)
            Queue([undo], "Undo staged: " + entry.Label);
    }

    private void RefreshQueue()
    {
        // Marks pending and applied edits on the session first, then lists the 40 most recently
        // queued edits.
        _s.MarkChanges(_pending, AppliedAnimalEdits.Load());
        PendingItems.Clear();
        foreach (var e in _pending.Edits.OrderByDescending(e => e.QueuedUtc).Take(40))
            PendingItems.Add($"{e.Label}: {e.Describe()}");
        RefreshChanges();
        OnPropertiesChanged(nameof(PendingCount), nameof(HasPending), nameof(PendingSummary), nameof(ChangesTabLabel));
        ClearQueueCommand.Refresh();
        RevertCommand.Refresh();
        RefreshHerdCommands();
        // Reserve lists are rebuilt last because branch rows read the queued switches.
        RefreshReserve();
    }

    private void RefreshChanges()
    {
        ChangeRows.Clear();
        // Each row gets Undo as its callback, so undoing works from the row itself.
        foreach (var entry in ChangeHistory.Build(_s.Snapshot, _pending, AppliedAnimalEdits.Load(), 60))
            ChangeRows.Add(new(entry, Undo));
        OnPropertyChanged(nameof(HasChanges));
    }
}
