using System.Windows;
using System.Windows.Threading;
using Deadeye.Core;
using Deadeye.Domain;
using Deadeye.Interop;

namespace Deadeye.ViewModels;

/// <summary>The pages whose view models use WPF types; the tests leave this file out.</summary>
public sealed partial class MainViewModel
{
    public UpdateViewModel Updates { get; } = new();

    private CoopViewModel? _coop;
    private OddsViewModel? _odds;

    /// <summary>Made on first use, once the session's reserve is known.</summary>
    public CoopViewModel Coop => _coop ??= new(LoadCoopPresets(), Clipboard.SetText, Session?.ReserveName);

    /// <summary>Made on first use; null without a session, whose reserve picks the species rows.</summary>
    public OddsViewModel? Odds => Session is null ? null : _odds ??= new(Session, Clipboard.SetText);

    private PracticeRangeViewModel? _range;

    /// <summary>The range reads the live aids' setup and hands its own to them.</summary>
    public PracticeRangeViewModel PracticeRange => _range ??= new(() => Live.Setup, s => Live.Setup = s);

    /// <summary>The Grind page; null without a session.</summary>
    public GrindViewModel? Grind { get; private set; }

    // Records the history once at the start (the page does it again on each rescan), and starts the
    // Changer's read of the game's data. A nickname the page saves is stamped on the session's
    // snapshot, so the map shows it.
    partial void StartPages(HuntSession session)
    {
        Grind = new GrindViewModel(session, () => Names, names =>
        {
            Names = names;
            names.Annotate(session.Snapshot);
        });
        _ = Grind.RefreshAsync();
        Changer = new(session, Settings) { Apply = ApplyBar };
        Changer.Notify += m => Status = m;
        Changer.QueueChanged += QueueChanged;
        Hunter!.ProgressQueued += QueueChanged;
        // The score ranges and coats the Grind page and the map show come with the Changer's read.
        Changer.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(ChangerViewModel.IsLoaded)) return;
            Grind?.RefreshPipeline();
            session.Redraw();
        };
        Changer.EnsureLoaded();
    }

    /// <summary>The Changer page; null without a session. Its messages go to the status line.</summary>
    public ChangerViewModel? Changer { get; private set; }

    private bool _changerShown;

    /// <summary>Whether the Changer's tab is the one showing.</summary>
    public bool ChangerShown
    {
        get => _changerShown;
        set => Set(ref _changerShown, value);
    }

    /// <summary>The map's "Change herds near here": the Changer's herds around that point, on its tab.</summary>
    public RelayCommand ChangeHerdsHereCommand => _changeHerdsHere ??= new(p =>
    {
        if (p is not Vec2 at || Changer is not { } changer) return;
        changer.SetArea(at);
        ChangerShown = true;
    }, _ => Session is not null);
    private RelayCommand? _changeHerdsHere;

    private ApplyBarViewModel? _applyBar;
    private DispatcherTimer? _gameWatch;
    private bool _applying, _gameWasRunning = true;

    /// <summary>The apply bar, counting what is already queued; made on first use together with the
    /// watch that writes the queue when the game closes.</summary>
    public ApplyBarViewModel ApplyBar => _applyBar ??= StartApplyBar();

    private ApplyBarViewModel StartApplyBar()
    {
        var bar = new ApplyBarViewModel(Settings, PendingCount);
        bar.RestartRequested += ApplyAndRestart;
        _gameWatch = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _gameWatch.Tick += (_, _) => WatchGame();
        _gameWatch.Start();
        return bar;
    }

    /// <summary>For the Changer's QueueChanged and the Hunter page's ProgressQueued: the bar counts
    /// everything queued, and with the game closed it is written at once.</summary>
    public void QueueChanged(int _, bool changed)
    {
        ApplyBar.Update(PendingCount, changed);
        WriteIfClosed();
    }

    partial void OnRestoreQueued() => WriteIfClosed();

    private void WriteIfClosed()
    {
        if (!_applying && GameRestarter.Find() is null) ApplyAndRestart();
    }

    /// <summary>The game closed by hand (or isn't running at the start) with work queued: written at once.</summary>
    private void WatchGame()
    {
        bool running = GameRestarter.Find() is not null;
        if (!running && _gameWasRunning && (PendingCount > 0 || PendingRestore is not null)) WriteIfClosed();
        _gameWasRunning = running;
    }

    /// <summary>Apply now, the countdown and the skins' restart: closes the game if it runs, writes the
    /// queues, and starts the game again when it had been running.</summary>
    public async void ApplyAndRestart()
    {
        if (_applying) return;
        _applying = true;
        // The bar hides once nothing is pending, so the message goes to the status line too.
        void Abandon(string message) { ApplyBar.Abandoned(message); Status = message; }
        try
        {
            var game = GameRestarter.Find();
            // The running game's own folder, read before it closes: its Steam record relaunches it.
            var gameDir = game is null ? null : OddsViewModel.GameDir();
            if (game is { } g)
            {
                Status = "Closing the game to write your changes…";
                if (!GameRestarter.RequestClose(g.Window) || !await GameRestarter.WaitForExitAsync(g.Pid, TimeSpan.FromMinutes(2)))
                {
                    Abandon("The game didn't close, so nothing was written yet. It is written when you close the game.");
                    return;
                }
            }
            await WriteQueued();
            ApplyBar.Update(PendingCount, false);
            if (game is null) { ApplyBar.Restarted(); return; }
            if (gameDir is null || GameRestarter.SteamAppId(gameDir) is not { } app)
            {
                Abandon("Steam's record of the game wasn't found: start the game yourself.");
                return;
            }
            GameRestarter.Launch(app);
            if (await GameBack()) ApplyBar.Restarted();
            else Abandon("The game didn't start again by itself: start it from Steam.");
        }
        catch (InvalidOperationException e)
        {
            Abandon(e.Message);
        }
        finally
        {
            _applying = false;
        }
    }

    /// <summary>Waits up to three minutes for the relaunched game's window.</summary>
    private async Task<bool> GameBack()
    {
        for (int waited = 0; waited < 180; waited += 5)
        {
            await Task.Delay(TimeSpan.FromSeconds(5));
            if (GameRestarter.Find() is not null) return true;
        }
        return false;
    }

    private static CoopPresetStore LoadCoopPresets()
    {
        var store = new CoopPresetStore(AppPaths.CoopPresets);
        store.Load();
        return store;
    }

    private CustomizeViewModel? _customize;

    /// <summary>The Skins page; its restart goes through the apply flow, its messages to the status line.</summary>
    public CustomizeViewModel Customize
    {
        get
        {
            if (_customize is not null) return _customize;
            _customize = new(gameDir: OddsViewModel.GameDir(), copyToClipboard: Clipboard.SetText);
            _customize.RestartGameRequested += ApplyAndRestart;
            _customize.Notify += m => Status = m;
            return _customize;
        }
    }
}
