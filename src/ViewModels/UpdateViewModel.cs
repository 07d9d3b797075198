using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows.Threading;
using Chromefern.Update;
using Deadeye.Core;

namespace Deadeye.ViewModels;

/// <summary>
/// The Settings panel's Updates section, and the state behind the startup banner
/// (<see cref="UpdatePhase.Ready"/>, say nothing and wait for a click).
///
/// The library does the downloading and the hashing; this says what phase the
/// app is in and which buttons mean something, and leaves saving and applying to
/// the host, which owns the settings file.
/// </summary>
public sealed class UpdateViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// The interval used after the first, short timer tick.
    /// </summary>
    private static readonly TimeSpan Every = TimeSpan.FromHours(6);

    private UpdateClient? _client;
    private Func<PreparedUpdate, Task<InstallResult>>? _install;
    private UpdateSettings _settings = new();
    /// <summary>
    /// This does nothing until Attach hands over the host's save.
    /// </summary>
    private Action _save = () => { };
    private bool _canSelfUpdate;
    private DispatcherTimer? _timer;
    private CancellationTokenSource? _cts;
    private UpdatePhase _phase = UpdatePhase.Off;
    private string? _error;
    private double _progress;
    private ReleaseInfo? _offered;
    private PreparedUpdate? _ready;
    private bool _busy;
    private string? _failure;
    private bool _canInstallNow = true;

    public UpdateViewModel()
    {
        // Disabled before Attach, while a check runs, and during an install.
        CheckNowCommand = new RelayCommand(() => { _ = CheckAsync(); }, () => _client is not null && !_busy && _phase != UpdatePhase.Installing);
        // Requires phase Ready, so the command goes dead once Installing starts and a second click
        // can't start another install.
        RestartCommand = new RelayCommand(() => _ = RestartAsync(), () => _ready is not null && _canInstallNow && _phase == UpdatePhase.Ready);
        WhatsNewCommand = new RelayCommand(OpenNotes, () => NotesUrl is not null);
    }

    public RelayCommand CheckNowCommand { get; }
    public RelayCommand RestartCommand { get; }
    public RelayCommand WhatsNewCommand { get; }

    public string CurrentLabel => "v" + UpdateClient.Show(AppUpdates.Current);

    public bool CheckEnabled
    {
        get => _settings.Check;
        set
        {
            // Without this early return, setting the same value would save again and start another
            // check.
            if (_settings.Check == value) return;
            _settings.Check = value;
            _save();
            OnPropertyChanged();
            if (value)
            {
                // Only Off moves to Idle; a Ready update stays offered.
                if (_phase == UpdatePhase.Off) Phase = UpdatePhase.Idle;
                _ = CheckAsync();
            }
            else
            {
                // Cancels any check or download in flight. Its cancel handler then sees Check off
                // and sets Off, unless an update was Ready; Ready or Installing is kept below.
                _cts?.Cancel();
                // Keep a download in hand: turning checks off should not throw one away.
                if (_phase is not (UpdatePhase.Ready or UpdatePhase.Installing)) Phase = UpdatePhase.Off;
            }
            Refresh();
        }
    }

    public bool InstallOnStart
    {
        get => _settings.InstallOnStart;
        set
        {
            if (_settings.InstallOnStart == value) return;
            _settings.InstallOnStart = value;
            _save();
            OnPropertyChanged();
            // ReadyHint wording depends on InstallOnStart.
            OnPropertyChanged(nameof(ReadyHint));
        }
    }

    public UpdatePhase Phase
    {
        get => _phase;
        private set { if (Set(ref _phase, value)) Refresh(); }
    }

    /// <summary>Whether a restart to install is allowed right now.</summary>
    public bool CanInstallNow
    {
        get => _canInstallNow;
        // Of the commands, only Restart depends on this.
        set { if (Set(ref _canInstallNow, value)) RestartCommand.Refresh(); }
    }

    public bool HasReady => _phase is UpdatePhase.Ready or UpdatePhase.Installing;
    public bool IsInstalling => _phase == UpdatePhase.Installing;
    public bool HasAvailable => _phase == UpdatePhase.Available;
    /// <summary>
    /// False when there is no offer, or the minimum version is missing or unparsable.
    /// </summary>
    public bool IsRequired => _offered is not null && ReleaseFeed.ParseVersion(_offered.MinimumVersion) is { } min && AppUpdates.Current < min;
    public string OfferedVersion => _offered is null ? "" : UpdateClient.Show(_offered.ParsedVersion);
    public string ReadyTitle => _phase == UpdatePhase.Installing ? "Installing " + OfferedVersion + "…" : "Deadeye " + OfferedVersion + " is ready";
    public string ReadyNotes => _offered is null ? "" : string.Join("\n", _offered.Notes.Take(3).Select(n => "· " + n));
    public bool HasNotes => _offered?.Notes is { Count: > 0 };
    public string ReadyHint => IsRequired
        ? "This version has a known problem. Update now."
        : !_settings.InstallOnStart
            ? "Restart to update when you're ready."
            : "Restart to update now, or it installs the next time Deadeye starts.";

    /// <summary>The offer's release-notes link, but only one that opens a webpage.</summary>
    public string? NotesUrl
    {
        get
        {
            var raw = _offered?.NotesUrl;
            // Only an absolute https link passes. Anything else gives null, which disables
            // WhatsNewCommand.
            return Uri.TryCreate(raw, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps ? raw : null;
        }
    }

    public string StatusText => _phase switch
    {
        UpdatePhase.Off => _client is null ? "Updates aren't set up in this copy." : "Off. Deadeye doesn't contact updates.example.",
        UpdatePhase.Idle => "Checks shortly after start, then every 6 hours.",
        UpdatePhase.Checking => "Checking updates.example…",
        UpdatePhase.UpToDate => "Up to date" + Checked + ".",
        UpdatePhase.Available => "Deadeye " + OfferedVersion + " is out. This development build doesn't update itself; get it from updates.example.",
        UpdatePhase.Downloading => $"Downloading {OfferedVersion} · {_progress:P0}",
        UpdatePhase.Ready => "Deadeye " + OfferedVersion + " is downloaded and checked.",
        UpdatePhase.Installing => "Installing " + OfferedVersion + "…",
        UpdatePhase.Failed => "Couldn't update: " + _error,
        _ => "",
    };

    private string Checked => _settings.LastCheckUtc is { } at ? $" · checked {at.ToLocalTime():HH:mm}" : "";

    /// <summary>Hooked up once by the host: nothing here owns the settings file.</summary>
    public void Attach(UpdateClient client, UpdateSettings settings, Action save, Func<PreparedUpdate, Task<InstallResult>> install)
    {
        _client = client;
        _settings = settings;
        _save = save;
        _install = install;
        // Without self-update, checks still run but stop at Available and never download.
        _canSelfUpdate = UpdateInstaller.CanSelfUpdate(out var why);
        if (!_canSelfUpdate) Log.Info("Updates: " + why);

        // An update fetched on an earlier run, still there and still unapplied.
        if (_canSelfUpdate && client.FindPrepared() is { } kept)
        {
            // Restoring the offer as well lets the labels show the kept update's version.
            _offered = kept.Release;
            _ready = kept;
            Phase = UpdatePhase.Ready;
        }
        else
        {
            Phase = settings.Check ? UpdatePhase.Idle : UpdatePhase.Off;
        }

        // The first tick comes 3 seconds after Attach. The timer runs even with checks off, and
        // each tick checks the setting itself.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _timer.Tick += (_, _) =>
        {
            _timer.Interval = Every; // then every six hours
            if (_settings.Check) _ = CheckAsync();
        };
        _timer.Start();

        OnPropertiesChanged(nameof(CheckEnabled), nameof(InstallOnStart), nameof(CurrentLabel));
        Refresh();
    }

    /// <summary>Asks, and on an update that is available, fetches it. Never twice at once.</summary>
    public async Task CheckAsync()
    {
        // Every path here runs on the UI thread, and _busy is set before the first await. That way
        // the timer and the button can't start overlapping checks.
        if (_client is null || _busy || _phase == UpdatePhase.Installing) return;
        _busy = true;
        // Replaces the previous source, so CheckEnabled's Cancel always reaches the current check.
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        CheckNowCommand.Refresh();
        // A check made while an update is Ready doesn't hide the banner behind Checking.
        var keepReady = _phase == UpdatePhase.Ready;
        if (!keepReady) Phase = UpdatePhase.Checking;
        try
        {
            var check = await _client.CheckAsync(ct);
            // Stamped only after the server answered.
            _settings.LastCheckUtc = DateTime.UtcNow;
            _save();
            _offered = check.Release;
            if (!check.IsNewer)
            {
                // Whatever was held in memory is dropped once the offer isn't newer.
                _ready = null; // Nothing newer than this build.
                Phase = UpdatePhase.UpToDate;
                Log.Info("Updates: up to date (" + check.Release.Version + " offered)");
            }
            else if (!_canSelfUpdate)
            {
                Phase = UpdatePhase.Available;
            }
            else if (_ready is not null && _ready.Version == check.Release.ParsedVersion)
            {
                Phase = UpdatePhase.Ready; // already fetched and checked on an earlier pass
            }
            else
            {
                Log.Info("Updates: " + check.Release.Version + " found, downloading");
                _progress = 0;
                Phase = UpdatePhase.Downloading;
                // Progress<T> made on the UI thread raises its callback there. p is a fraction, so
                // 0.42 shows as "42%".
                var progress = new Progress<double>(p => { _progress = p; OnPropertyChanged(nameof(StatusText)); });
                _ready = await _client.DownloadAsync(check.Release, progress, ct);
                Log.Info($"Updates: {check.Release.Version} downloaded and checked ({_ready.FilePath})");
                Phase = UpdatePhase.Ready;
            }
        }
        catch (OperationCanceledException)
        {
            // An update that was Ready stays offered, under its own release rather than the newer
            // one the re-check found.
            if (keepReady) _offered = _ready?.Release;
            Phase = keepReady ? UpdatePhase.Ready : _settings.Check ? UpdatePhase.Idle : UpdatePhase.Off;
        }
        catch (UpdateException ex)
        {
            Log.Warn("Updates: " + ex.Message + (ex.InnerException is { } i ? " (" + i.Message + ")" : ""));
            // When an update was already Ready, a failed re-check or download keeps it offered,
            // under its own release, and sets no error.
            if (keepReady) { _offered = _ready?.Release; Phase = UpdatePhase.Ready; return; }
            _error = ex.Message;
            Phase = UpdatePhase.Failed;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn("Updates: " + ex.Message);
            if (keepReady) { _offered = _ready?.Release; Phase = UpdatePhase.Ready; return; }
            _error = ex.Message;
            Phase = UpdatePhase.Failed;
        }
        finally
        {
            // Runs on every path, including the early return above, so _busy is never left set.
            _busy = false;
            CheckNowCommand.Refresh();
            OnPropertyChanged(nameof(StatusText));
        }
    }

    /// <summary>
    /// The user's click on Restart now: hands the downloaded update to the host's installer.
    /// </summary>
    private async Task RestartAsync()
    {
        if (_ready is not { } ready || _install is null || !_canInstallNow) return;
        Failure = null;
        Phase = UpdatePhase.Installing;
        Log.Info($"Updates: installing {ready.Version}");
        var result = await _install(ready);
        // Phase stays Installing, which keeps Check and Restart disabled while the app closes.
        if (result.Started) return; // The app is about to close; nothing left to say.
        Log.Warn("Updates: install failed: " + result.Error);
        // The version is recorded with the client only when the new build itself failed.
        if (result.NewBuildFailed) _client?.RememberFailed(ready.Version);
        _error = result.Error;
        Phase = UpdatePhase.Failed;
        // With another prepared update found, the banner returns to Ready and shows the failure
        // next to it. With none, the phase stays Failed.
        _ready = _client?.FindPrepared(); // An older one, maybe, or none.
        if (_ready is not null) { Phase = UpdatePhase.Ready; Failure = result.Error; }
    }

    /// <summary>Where the relaunch said the new build didn't come up.</summary>
    public void ShowFailure(string message) => Failure = message;

    /// <summary>Offers an update that is already downloaded.</summary>
    internal void ShowReady(PreparedUpdate update)
    {
        _offered = update.Release;
        _ready = update;
        Phase = UpdatePhase.Ready;
    }

    public string? Failure { get => _failure; private set { if (Set(ref _failure, value)) OnPropertyChanged(nameof(HasFailure)); } }
    public bool HasFailure => !string.IsNullOrEmpty(_failure);

    private void OpenNotes()
    {
        var url = NotesUrl;
        if (url is null) return;
        // UseShellExecute must be true for a URL to open in the default browser, because .NET
        // defaults it to false.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        { Log.Warn("Couldn't open " + url + ": " + ex.Message); }
    }

    private void Refresh()
    {
        OnPropertiesChanged(nameof(StatusText), nameof(HasReady), nameof(IsInstalling), nameof(HasAvailable), nameof(IsRequired),
            nameof(OfferedVersion), nameof(ReadyTitle), nameof(ReadyNotes), nameof(HasNotes), nameof(ReadyHint), nameof(NotesUrl));
        CheckNowCommand.Refresh();
        RestartCommand.Refresh();
        WhatsNewCommand.Refresh();
    }

    public void Dispose()
    {
        // The timer stops first, so no new check starts while the rest is torn down.
        _timer?.Stop();
        _cts?.Cancel();
        _cts?.Dispose();
        _client?.Dispose();
    }
}
