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
    private FileSystemWatcher? _watcher;
    private Timer? _rescanSoon;
    private string _status = "";
    private LiveViewModel? _live;

    public MainViewModel(AppSettings settings)
    {
        Settings = settings;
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
        Watch(folder.Path);
    }

    public AppSettings Settings { get; }

    public HomeViewModel Home { get; } = new();

    /// <summary>The game's install folder, for the map art; null when it isn't found.</summary>
    public string? GameDir { get; } = GameArchives.FindGameDir();

    /// <summary>The map's session over the save; null when no save could be read.</summary>
    public HuntSession? Session { get; }

    /// <summary>Why there is no session, for the window to say; null when there is one.</summary>
    public string? Problem { get; }

    public AnimalNames Names { get; private set; }

    /// <summary>The live link; made on first use, over the session when there is one.</summary>
    public LiveViewModel Live => _live ??= NewLive();

    private LiveViewModel NewLive()
    {
        var live = new LiveViewModel(Session, GameDir, OnUi);
        live.Notify += m => Status = m;
        return live;
    }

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
        _live?.Dispose();
    }
}
