using Deadeye.Core;
using Deadeye.Domain;
using Deadeye.GameData;

namespace Deadeye.ViewModels;

/// <summary>What the main window shows: one view model a page. Pages whose view models use WPF
/// types are made in MainViewModel.Wpf.cs, which the tests leave out.</summary>
public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    private readonly SynchronizationContext? _ui = SynchronizationContext.Current;
    private readonly PinStore _pins = new();
    private readonly BackupStore _backups = new();
    private readonly HashSet<string> _seenHarvests = [];
    private FileSystemWatcher? _watcher;
    private Timer? _rescanSoon;
    private string _status = "";
    private LiveViewModel? _live;
    private AskViewModel? _ask;
    private OverlayViewModel? _overlay;
    private ControlsViewModel? _controls;
    private KeysViewModel? _keys;

    public MainViewModel(AppSettings settings)
    {
        Settings = settings;
        TrophyBackup = new(settings.Player);
        _pins.Load();
        Names = AnimalNames.Load();
        if (SaveLocator.Find(settings.SaveFolder) is not { } folder)
        {
            Problem = "No save found. Start the game once, or set SaveFolder in settings.json (or DEADEYE_SAVE_DIR).";
            return;
        }
        try
        {
            Session = new HuntSession(Read(folder), _pins);
        }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            Problem = "The save in " + folder.Path + " couldn't be read: " + e.Message;
            return;
        }
        Session.Notify += m => Status = m;
        Hunter = new HunterViewModel(Session, settings, Rescan);
        Trophies = new TrophiesViewModel(Session);
        Backups = new(Session, _backups, () => PendingRestore, b => { PendingRestore = b; if (b is not null) OnRestoreQueued(); });
        // The harvests already in the log count as seen: only new ones are backed up.
        foreach (var h in Session.Snapshot.Harvests) _seenHarvests.Add(TrophyAutoSave.Key(h));
        Session.SnapshotReplaced += BackUpTrophies;
        StartPages(Session);
        Watch(folder.Path);
    }

    /// <summary>Makes the pages over the session whose view models use WPF types (MainViewModel.Wpf.cs).</summary>
    partial void StartPages(HuntSession session);

    public AppSettings Settings { get; }

    public HomeViewModel Home { get; } = new();

    /// <summary>The game's install folder, for the map art; null when it isn't found.</summary>
    public string? GameDir { get; } = GameArchives.FindGameDir();

    /// <summary>The map's session over the save; null when no save could be read.</summary>
    public HuntSession? Session { get; }

    /// <summary>Why there is no session, for the window to say; null when there is one.</summary>
    public string? Problem { get; }

    /// <summary>The Hunter page; null without a session.</summary>
    public HunterViewModel? Hunter { get; }

    /// <summary>The Trophies page; null without a session.</summary>
    public TrophiesViewModel? Trophies { get; }

    public AnimalNames Names { get; private set; }

    /// <summary>The Backups page; null when no save could be read.</summary>
    public BackupsViewModel? Backups { get; }

    /// <summary>The backup the Backups page queued to restore once the game has closed.</summary>
    public BackupInfo? PendingRestore { get; private set; }

    /// <summary>The settings page's trophy auto-backup.</summary>
    public TrophyAutoSaveViewModel TrophyBackup { get; }

    /// <summary>How many changes wait to be written into this save: the staged ones, and money and points.</summary>
    public int PendingCount
    {
        get
        {
            var profile = SaveLocator.Find(Settings.SaveFolder)?.ProfileId;
            var edits = PendingAnimalEdits.Load();
            var progress = PendingProgress.Load();
            return (edits.ProfileId == profile ? edits.Count : 0) + (progress.ProfileId == profile ? progress.Count : 0);
        }
    }

    /// <summary>A restore was queued: with the game closed it runs at once.</summary>
    partial void OnRestoreQueued();

    /// <summary>Writes the queues into the save, the game being closed (<see cref="QueueWriter"/>), then
    /// a queued restore; says on the status line what happened, and reads the save again.</summary>
    public async Task WriteQueued()
    {
        if (SaveLocator.Find(Settings.SaveFolder) is not { } folder) { Status = "No save found; nothing was written."; return; }
        var restore = PendingRestore;
        try
        {
            var done = await Task.Run(() => QueueWriter.Write(folder, Session?.ReserveName ?? "", _backups, restore));
            // Tried once: a restore that failed is reported, not tried on every close.
            if (PendingRestore == restore) PendingRestore = null;
            Status = done.Summary;
        }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            Log.Error("Writing the queued changes failed", e);
            Status = "Writing the queued changes failed: " + e.Message;
        }
        Backups?.Reload();
        Rescan();
    }

    /// <summary>On a new snapshot, backs up once each new harvest the trophy rules keep, named for it.</summary>
    private async void BackUpTrophies()
    {
        var snap = Session!.Snapshot;
        var fresh = snap.Harvests.Where(h => _seenHarvests.Add(TrophyAutoSave.Key(h))).ToList();
        if (!Settings.Player.AutoSaveTrophies || fresh.Count == 0) return;
        var book = await GameBooks.CoatsAsync(Interop.LiveGame.RunningGameDir() ?? GameDir);
        foreach (var h in fresh)
        {
            var coat = book?.CoatOfHarvest(h.Species, h.Variation);
            if (TrophyAutoSave.Reasons(h, coat, TrophyBackup.Rules).Count == 0) continue;
            var name = TrophyAutoSave.BackupName(h, coat);
            try { _backups.Create(snap.Folder, name, snap.ReserveName, automatic: true); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Log.Error("Trophy backup failed", e);
                continue;
            }
            TrophyBackup.Saved.Insert(0, name);
            Status = "Backed up your save: " + name;
        }
        Backups?.Reload();
    }

    /// <summary>The live link; made on first use, over the session when there is one.</summary>
    public LiveViewModel Live => _live ??= NewLive();

    private LiveViewModel NewLive()
    {
        var live = new LiveViewModel(Session, GameDir, OnUi);
        live.Notify += m => Status = m;
        return live;
    }

    /// <summary>Requests, typed or said, carried out through the Live page's own moves.</summary>
    public AskViewModel Ask => _ask ??= NewAsk();

    private AskViewModel NewAsk()
    {
        var ask = new AskViewModel(() => Session is { } s
            ? s.Snapshot.Herds.Select(h => h.Species.Name).Concat(s.LiveAnimals.Select(a => a.Name)).Distinct().ToList()
            : [], Live.Bring, Live.GoToNearest, Live.SetClock)
        {
            Controls = [.. Controls.Rows.Where(r => !r.IsAction).Select(r => (r.Id, ControlsViewModel.Short(r.Name)))],
            SetControl = (id, on) => { if (Controls.Row(id) is { } row) row.IsOn = on; },
            Hunt = Controls.Hunt,
            Track = Live.TrackNearest,
            Show = species => { if (Session is { } s) s.RadarFilter = species ?? HuntSession.RadarAll; },
            Back = () => Live.Travel(true),
        };
        ask.Notify += m => Status = m;
        return ask;
    }

    /// <summary>The overlay over the game; made on first use, which starts the live link. Its HUD shows the
    /// Controls page's tracers and hit feed.</summary>
    public OverlayViewModel Overlay => _overlay ??= NewOverlay();

    private OverlayViewModel NewOverlay()
    {
        var overlay = new OverlayViewModel(Live, Session, Settings, Ask)
        {
            Tracers = () => Controls.Tracer is { } t ? t.Segments(t.NowMs) : [],
            HitFeed = () => [.. Controls.Hits.Select(h => h.Text)],
            HitByYou = c => Controls.Hits.Any(h => h.Character == c),
            MovedByUs = Controls.Moves,
        };
        Controls.Fired += overlay.ShotFired;
        Controls.Notify += m => overlay.Show(m);
        return overlay;
    }

    /// <summary>The Controls page: the live controls over the live link's seams; made on first use.</summary>
    public ControlsViewModel Controls => _controls ??= NewControls();

    private ControlsViewModel NewControls()
    {
        var controls = new ControlsViewModel(() => Live.Ios, OnUi, () => Live.Setup);
        controls.Notify += m => Status = m;
        Live.ControlsChanged += controls.Refresh;
        return controls;
    }

    /// <summary>The keys: every control of the Controls and Live pages, the overlay, listening for a request, All off.</summary>
    public KeysViewModel Keys => _keys ??= new(Settings, Controls.Rows,
    [
        ("overlay", "Overlay panel", Overlay.TogglePanel),
        ("listen", "Listen for a request", () => _ = Ask.ListenAsync()),
        ("tour", "Trophy tour", () => Live.TrophyTour()),
        ("great-one", "Great One autopilot", () => Live.GreatOneAutopilot()),
        ("diamond", "Diamond autopilot", () => Live.DiamondAutopilot()),
        ("rare-coat", "Rare coat autopilot", () => Live.RareCoatAutopilot()),
        ("clean-view", "Clean view", () => Live.CleanView = !Live.CleanView),
    ], OnUi);

    /// <summary>The window's status line: the last message a page sent.</summary>
    public string Status
    {
        get => _status;
        set => Set(ref _status, value);
    }

    private GameSnapshot Read(SaveFolder folder)
    {
        var snap = GameSnapshotReader.Read(folder, Settings.SpeciesNames, Settings.ReserveNames);
        Names.Annotate(snap);
        return snap;
    }

    /// <summary>Reads the save again and hands the new snapshot to the session.</summary>
    public void Rescan()
    {
        if (Session is null || SaveLocator.Find(Settings.SaveFolder) is not { } folder) return;
        try
        {
            Session.Replace(Read(folder));
        }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            Log.Warn("Rescan failed: " + e.Message);
            Status = "The save couldn't be read again: " + e.Message;
        }
    }

    // The game writes several files at once: rescan once, a moment after the last of them.
    private void Watch(string path)
    {
        _rescanSoon = new Timer(_ => OnUi(Rescan));
        _watcher = new FileSystemWatcher(path) { EnableRaisingEvents = true };
        FileSystemEventHandler changed = (_, e) =>
        {
            if (GameSnapshotReader.Matters(e.Name ?? "")) _rescanSoon.Change(1000, Timeout.Infinite);
        };
        _watcher.Changed += changed;
        _watcher.Created += changed;
        _watcher.Renamed += (s, e) => changed(s, e);
    }

    private void OnUi(Action action)
    {
        if (_ui is null) action();
        else _ui.Post(_ => action(), null);
    }

    public void Dispose()
    {
        _watcher?.Dispose();
        _rescanSoon?.Dispose();
        _overlay?.Dispose();
        _controls?.Dispose();
        _live?.Dispose();
    }
}
