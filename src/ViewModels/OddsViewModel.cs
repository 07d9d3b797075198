/*
 * Loads the game's animal types once on a background task and builds one row per species on the
 * open reserve, optionally followed by the rest of the catalogue. The user edits an odds profile
 * through log-scale sliders, presets and per-fur multipliers. Every edit saves the profile and
 * restarts a short timer, so row weights and the change count are recomputed only once edits
 * settle. Install state is read from the installer after loading, on Refresh and after each
 * install or removal. That state, together with the _loaded and _busy flags, decides which
 * commands are enabled and what the status text says.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows.Threading;
using Deadeye.Core;
using Deadeye.GameData;

namespace Deadeye.ViewModels;

/// <summary>
/// The Odds page: look at the game's own animal data, and install balance odds.
///
/// The odds are written as a global_animal_types.blo in the game's dropzone
/// folder. They take effect only when the running game reads that folder,
/// which the Steam launch options offered here switch on.
/// </summary>
public sealed class OddsViewModel : ObservableObject
{
  /// <summary>
  /// Source of the reserve snapshot that decides which species get rows; its SnapshotReplaced event
  /// rebuilds them.
  /// </summary>
  private readonly HuntSession _session;
  /// <summary>
  /// Debounce timer: each Changed call restarts it, so Recalculate runs 120 ms after the last edit
  /// rather than once per edit.
  /// </summary>
  private readonly DispatcherTimer _recalc;

  /// <summary>
  /// Null until EnsureLoaded succeeds; Install reloads it when the installed odds are Stale.
  /// </summary>
  private AnimalTypes? _types;
  private OddsInstaller? _installer;
  private OddsProfile _profile;
  /// <summary>
  /// _busy is set while loading, installing or removing, and the command conditions check it.
  /// </summary>
  private bool _loaded, _busy, _showAll;
  /// <summary>
  /// Number of values the current profile changes, taken from the last Recalculate; zero for the
  /// default profile.
  /// </summary>
  private int _changeCount;
  private OddsInstallState _state;

  /// <summary>Copies the Steam launch options to the clipboard.</summary>
  private readonly Action<string>? _copy;

  /// <summary>
  /// Cleared and refilled by BuildRows, never edited in place.
  /// </summary>
  public ObservableCollection<SpeciesOddsRow> Rows { get; } = new();

  public OddsViewModel(HuntSession session, Action<string>? copyToClipboard = null)
  {
    _session = session;
    _copy = copyToClipboard;
    CopyLaunchOptionsCommand = new RelayCommand(() =>
    {
      // Copies whatever RefreshInstallState last computed, or the built-in default before that.
      _copy?.Invoke(_launchOptions);
      InstallStatusNote =
        "Copied. Paste it into theHunter's Launch Options in Steam, then restart the game.";
    });
    // The profile is saved again by Changed on every edit, so it survives restarts.
    _profile = OddsProfile.Load();

    // Sliders recalculate when they settle, not on every pixel of a drag.
    _recalc = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
    _recalc.Tick += (_, _) =>
    {
      // Stopping first makes the timer fire once per burst of edits instead of repeating every
      // interval.
      _recalc.Stop();
      Recalculate();
    };

    ApplyPresetCommand =
      new RelayCommand(p => { if (p is OddsProfile preset) UsePreset(preset); }, _ => _loaded);
    // Disabled while a foreign file is present, so only ReplaceForeignCommand can overwrite
    // another mod's file.
    InstallCommand = new RelayCommand(Install, () => _loaded && !_busy && _state != OddsInstallState.Foreign);
    ReplaceForeignCommand = new RelayCommand(
      () => Install(replaceForeign: true), () => _loaded && !_busy && _state == OddsInstallState.Foreign);
    // The `is … or …` pattern applies only to _state, so removal is offered for Installed or Stale
    // once loaded and not busy.
    RemoveCommand = new RelayCommand(Remove, () => _loaded && !_busy && _state is OddsInstallState.Installed or OddsInstallState.Stale);
    ResetFursCommand = new RelayCommand(p =>
    {
      if (p is SpeciesOddsRow row)
      {
        // Dropping the species key clears every fur override for that species at once.
        _profile.Furs.Remove(row.Type.Key);
        row.ResetFurs();
        Changed();
      }
    });

    // Opening a different reserve reveals the other animal types.
    session.SnapshotReplaced += () => { if (_loaded) BuildRows(); };
  }

  public RelayCommand ApplyPresetCommand { get; }
  public RelayCommand InstallCommand { get; }
  public RelayCommand ReplaceForeignCommand { get; }
  public RelayCommand RemoveCommand { get; }
  public RelayCommand ResetFursCommand { get; }
  public RelayCommand CopyLaunchOptionsCommand { get; }

  /// <summary>
  /// The Steam launch options that make the game read the dropzone folder.
  /// Recomputed from the game folder on refresh.
  /// </summary>
  private string _launchOptions =
    "--vfs-fs dropzone --vfs-archive archives_win64 --vfs-fs .";
  public string LaunchOptions
  {
    get => _launchOptions;
    private set => Set(ref _launchOptions, value);
  }

  /// <summary>
  /// Whether the running game's command line has it read the dropzone folder.
  /// Null when the game is not running.
  /// </summary>
  private bool? _gameReadsDropzone;
  /// <summary>
  /// True only when a running game's command line is known not to read the dropzone folder.
  /// </summary>
  public bool DropzoneOff => _gameReadsDropzone == false;
  public bool DropzoneUnknown => _gameReadsDropzone is null;

  private string _note = "";
  public string InstallStatusNote
  {
    get => _note;
    private set => Set(ref _note, value);
  }

  /// <summary>
  /// Does nothing before the first successful load, because the installer and types are still null
  /// then.
  /// </summary>
  public void Refresh()
  {
    if (_loaded) RefreshInstallState();
  }

  public IReadOnlyList<OddsProfile> Presets => OddsProfile.Presets;

  private string _status = "Reading the game's animal data…";
  private string _installStatus = "";

  public bool IsLoaded
  {
    get => _loaded;
    // Set reports whether the value changed, so commands are refreshed only on a real transition.
    private set { if (Set(ref _loaded, value)) RefreshCommands(); }
  }

  public string Status
  {
    get => _status;
    private set => Set(ref _status, value);
  }

  public string InstallStatus
  {
    get => _installStatus;
    private set => Set(ref _installStatus, value);
  }

  public OddsInstallState State
  {
    get => _state;
    private set
    {
      if (Set(ref _state, value))
      {
        // These three properties are computed from _state, so they are notified together with it.
        OnPropertiesChanged(nameof(IsInstalled), nameof(IsForeign), nameof(InstallLabel));
        RefreshCommands();
      }
    }
  }

  public bool IsInstalled => _state is OddsInstallState.Installed or OddsInstallState.Stale;
  public bool IsForeign => _state == OddsInstallState.Foreign;

  public string InstallLabel => _state switch
  {
    OddsInstallState.Installed => "Update the game's odds",
    OddsInstallState.Stale => "Rebuild the odds files",
    _ => "Apply to the game",
  };

  // profile editing

  public string ProfileName => _profile.Name;
  /// <summary>
  /// Uses the count from the last Recalculate, so it can trail the profile by the debounce
  /// interval.
  /// </summary>
  public string ChangeSummary
    => _profile.IsDefault
      ? "These are the game's own odds."
      : $"{_changeCount} values differ from the game's own.";

  public bool ShowAllSpecies
  {
    get => _showAll;
    set { if (Set(ref _showAll, value)) BuildRows(); }
  }

  public double CommonLog
  {
    // The 0.001 floor keeps the logarithm finite at -3; the setter rounds to three places, e.g.
    // slider -0.3 gives 10^-0.3 ≈ 0.501.
    get => Math.Log10(Math.Max(_profile.Common, 0.001));
    set => SetMultiplier(() => _profile.Common = Math.Round(Math.Pow(10, value), 3), nameof(CommonLog), nameof(CommonLabel));
  }

  public double RareLog
  {
    // Floored at 1 so the slider never goes below 0; the setter rounds to a whole number, e.g. 1.5
    // gives 31.62, stored as 32.
    get => Math.Log10(Math.Max(_profile.Rare, 1));
    set => SetMultiplier(() => _profile.Rare = Math.Round(Math.Pow(10, value)), nameof(RareLog), nameof(RareLabel));
  }

  public double VeryRareLog
  {
    get => Math.Log10(Math.Max(_profile.VeryRare, 1));
    set => SetMultiplier(() => _profile.VeryRare = Math.Round(Math.Pow(10, value)), nameof(VeryRareLog), nameof(VeryRareLabel));
  }

  public string CommonLabel => Times(_profile.Common);
  public string RareLabel => Times(_profile.Rare);
  public string VeryRareLabel => Times(_profile.VeryRare);

  public bool EqualOdds
  {
    get => _profile.EqualOdds;
    set
    {
      // Same order as SetMultiplier: change the value, mark the profile custom, notify, then save
      // and schedule recalculation.
      _profile.EqualOdds = value;
      Custom();
      OnPropertyChanged();
      Changed();
    }
  }

  public double TrophyFloor
  {
    get => _profile.TrophyFloor;
    set
    {
      // Clamped to 0..1 and rounded to two places, e.g. 0.456 becomes 0.46, which the label shows
      // as 46%.
      _profile.TrophyFloor = Math.Round(Math.Clamp(value, 0, 1), 2);
      Custom();
      OnPropertiesChanged(nameof(TrophyFloor), nameof(TrophyFloorLabel));
      Changed();
    }
  }

  public string TrophyFloorLabel
    => _profile.TrophyFloor <= 0
      ? "Game default"
      : $"New males start {_profile.TrophyFloor * 100:0}% up their range";

  /// <summary>
  /// Ten and above shows whole numbers ("×32"); below ten shows up to two decimals in invariant
  /// culture, e.g. 0.5 gives "×0.5".
  /// </summary>
  internal static string Times(double m)
    => m >= 10 ? $"×{m:0}" : "×" + m.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

  private void SetMultiplier(Action set, params string[] props)
  {
    set();
    // Runs the setter first so the label and log properties notified next read the new value.
    Custom();
    OnPropertiesChanged(props);
    Changed();
  }

  private void Custom()
  {
    // Only a profile still carrying a preset's name is renamed, so an edited preset stops claiming
    // that name while user-chosen names are kept.
    if (OddsProfile.Presets.Any(p => p.Name == _profile.Name))
    {
      _profile.Name = "Custom";
      OnPropertyChanged(nameof(ProfileName));
    }
  }

  // loading (once, on first visit to the page)

  public async void EnsureLoaded()
  {
    // Guards against a second call during the await, since this async void method can be
    // re-entered while loading.
    if (_loaded || _busy) return;
    _busy = true;
    try
    {
      // A missing folder is raised as InvalidOperationException so that the catch below reports it
      // in Status.
      string dir = GameDir() ?? throw new InvalidOperationException(
        "Couldn't find theHunter's install folder.");
      // Reading the archives and constructing the installer both happen off the UI thread; the
      // results are assigned after the await.
      var (types, installer) = await Task.Run(()
        => (AnimalTypes.Load(GameArchives.Open(dir)), new OddsInstaller(dir)));
      _types = types;
      _installer = installer;
      // BuildRows needs _types and RefreshInstallState needs _installer; IsLoaded is set last so
      // commands enable only once everything is in place.
      BuildRows();
      Recalculate();
      RefreshInstallState();
      Status = $"{types.Species.Count} species read from the game's own data.";
      IsLoaded = true;
    }
    catch (Exception e) when (e is IOException or InvalidOperationException or InvalidDataException or UnauthorizedAccessException)
    {
      Log.Error("Odds: couldn't read the game's animal data", e);
      Status = "Couldn't read the game's animal data: " + e.Message;
    }
    finally
    {
      // On failure _loaded stays false, so a later EnsureLoaded call tries again.
      _busy = false;
      RefreshCommands();
    }
  }

  /// <summary>
  /// The game folder, preferring the running game's own install.
  /// </summary>
  internal static string? GameDir() => Interop.LiveGame.RunningGameDir() ?? GameArchives.FindGameDir();

  private void UsePreset(OddsProfile preset)
  {
    // Cloned so later edits don't change the shared preset instance.
    _profile = preset.Clone();
    OnPropertiesChanged(nameof(ProfileName), nameof(CommonLog), nameof(RareLog), nameof(VeryRareLog),
      nameof(CommonLabel), nameof(RareLabel), nameof(VeryRareLabel), nameof(EqualOdds), nameof(TrophyFloor), nameof(TrophyFloorLabel));
    // Rows drop their per-fur values so they show the new profile's furs.
    foreach (var row in Rows) row.ResetFurs();
    Changed();
  }

  internal void SetFurMultiplier(AnimalType t, Fur f, double? m)
  {
    // A value sets the override, creating the species map if needed; null removes it, and a
    // species map left empty is removed too, so no empty entries are saved.
    if (m is { } v)
    {
      if (!_profile.Furs.TryGetValue(t.Key, out var map)) _profile.Furs[t.Key] = map = new();
      map[f.Key] = v;
    }
    else if (_profile.Furs.TryGetValue(t.Key, out var map2) && map2.Remove(f.Key) && map2.Count == 0)
      _profile.Furs.Remove(t.Key);
    Custom();
    Changed();
  }

  internal OddsProfile Profile => _profile;

  private void Changed()
  {
    // Saves on every change; only the recalculation is debounced.
    _profile.Save();
    _recalc.Stop();
    _recalc.Start();
  }

  /// <summary>Rows come from the reserve the game has open.
  /// The rest of the catalogue is behind the "show all" toggle.</summary>
  private void BuildRows()
  {
    if (_types is null) return;
    var snapshot = _session.Snapshot;
    var onReserve = new List<AnimalType>();
    // Animals are grouped by species hash and each group is matched to a type; the Contains checks
    // keep a type that several hashes match from getting duplicate rows.
    foreach (var group in snapshot.Animals.GroupBy(a => a.Species.Hash))
    {
      var type = _types.MatchAnimals(group.Key, group.ToList());
      if (type is not null && !onReserve.Contains(type)) onReserve.Add(type);
    }
    Rows.Clear();
    // Reserve species are sorted by display name; with "show all" the remaining species follow in
    // catalogue order.
    foreach (var t in onReserve.OrderBy(t => t.DisplayName))
      Rows.Add(new SpeciesOddsRow(this, t, onReserve: true));
    if (_showAll)
      foreach (var t in _types.Species.Where(t => !onReserve.Contains(t)))
        Rows.Add(new SpeciesOddsRow(this, t, onReserve: false));
    // New rows need their weights before they are shown.
    Recalculate();
  }

  private void Recalculate()
  {
    if (_types is null) return;
    foreach (var row in Rows)
      row.Update(OddsBuilder.Weights(row.Type, _profile));
    // A full build is needed only to count changes, so it is skipped for the default profile.
    _changeCount = _profile.IsDefault ? 0 : OddsBuilder.Build(_types, _profile).Changes.Count;
    OnPropertiesChanged(nameof(ChangeSummary), nameof(ProfileName));
  }

  private void RefreshInstallState()
  {
    if (_installer is null || _types is null) return;
    LaunchOptions = DropzoneLaunch.Required(_installer.GameDir);
    State = _installer.State();

    // A bundle that something else wrote may in fact be Deadeye's own, from
    // a version that did not record it; compare before calling it foreign.
    if (State == OddsInstallState.Foreign) AdoptIfDeadeyes();

    var (started, commandLine) = RunningGame();
    // Null when no game process is found; otherwise whether its command line includes the dropzone
    // options.
    _gameReadsDropzone = started is null ? null : DropzoneLaunch.ReadsDropzone(commandLine);
    OnPropertiesChanged(nameof(DropzoneOff), nameof(DropzoneUnknown));

    var m = _installer.Current;
    // "Active" needs a known start time later than the recorded install time: a game started after
    // installing has read the file, and one started before needs a restart.
    string instruction = _gameReadsDropzone switch
    {
      false => "The game isn't reading the dropzone folder yet, so this can't "
             + "take effect: add the launch options below in Steam, then "
             + "restart the game.",
      // A game started after the install has read it.
      _ when started is { } s && m is not null && s > m.InstalledUtc
        => "Active in this game session.",
      _ => "Restart the game to apply.",
    };

    InstallStatus = State switch
    {
      OddsInstallState.NotInstalled => "The game is using its own odds.",
      OddsInstallState.Foreign =>
        "Another mod already changes these odds (a global_animal_types.blo "
        + "Deadeye didn't write is in the dropzone folder). Deadeye won't "
        + "touch it unless you replace it.",
      OddsInstallState.Stale =>
        $"Installed (\"{m?.ProfileName}\"), but it needs rebuilding: the game "
        + "has updated, or it was installed before Deadeye wrote the bundle "
        + "the game actually reads. Press Rebuild, then restart the game.",
      _ => $"Installed: \"{m?.ProfileName}\", {m?.Changes} changes. {instruction}",
    };
  }

  /// <summary>
  /// Takes over the file in the dropzone folder when it is exactly what
  /// Deadeye builds from a preset or from the current profile.
  /// </summary>
  private void AdoptIfDeadeyes()
  {
    if (_installer is null || _types is null || !File.Exists(_installer.TargetPath)) return;
    var file = File.ReadAllBytes(_installer.TargetPath);
    // Each preset is built, then the current profile, and the first exact byte match is adopted
    // with its name and change count; if none matches, the state stays Foreign.
    foreach (var profile in OddsProfile.Presets.Append(_profile))
    {
      var (data, changes) = OddsBuilder.Build(_types, profile);
      if (data.AsSpan().SequenceEqual(file))
      {
        _installer.Adopt(file, _types.Data, profile.Name, changes.Count);
        State = _installer.State();
        return;
      }
    }
  }

  /// <summary>
  /// The running game, its start time and its command line, when one is
  /// running; the command line is read from the process itself.
  /// </summary>
  private static (DateTime? start, string? commandLine) RunningGame()
  {
    try
    {
      // Only the first matching process is used; the return inside the loop ends the search, and
      // `using` disposes that process.
      foreach (var p in Process.GetProcessesByName(Interop.LiveGame.ProcessName))
        using (p)
          return (p.StartTime.ToUniversalTime(), Interop.ProcessInfo.CommandLine(p.Id));
    }
    catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception)
    {
      // The game exited between the process snapshot and the read.
    }
    // Also reached when no game process is running.
    return (null, null);
  }
  private void Install() => Install(replaceForeign: false);

  private async void Install(bool replaceForeign)
  {
    if (_types is null || _installer is null) return;
    _busy = true;
    RefreshCommands();
    try
    {
      // Local copies keep the background lambdas on the instances captured here, even if the
      // fields change during an await.
      var installer = _installer;
      string dir = installer.GameDir;
      // Re-read on demand: the cached copy was taken when the page first
      // opened, and a game update may since have changed it.
      if (State == OddsInstallState.Stale)
      {
        _types = await Task.Run(() => AnimalTypes.Load(GameArchives.Open(dir)));
      }
      var types = _types;
      // A snapshot of the profile, so edits made while awaiting don't change what gets written.
      var profile = _profile.Clone();
      // A default profile means no changes, so the file is removed instead of writing one.
      if (profile.IsDefault)
      {
        await Task.Run(() => installer.Remove());
      }
      else
      {
        // The odds data, the bundle built from it, and the install run as three awaited steps in
        // this order.
        var (data, changes) = await Task.Run(() => OddsBuilder.Build(types, profile));
        var bundle = await Task.Run(() => types.BuildBundle(data));
        await Task.Run(() => installer.Install(data, bundle, types.Data, profile, changes.Count, replaceForeign));
      }
      RefreshInstallState();
    }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException or InvalidDataException)
    {
      Log.Error("Odds: install failed", e);
      // The message prefix depends on the exception type: bad game data versus a failed write.
      InstallStatus = (e is InvalidDataException ? "Couldn't read the game's animal data: " : "Couldn't write to the game folder: ") + e.Message;
    }
    finally
    {
      _busy = false;
      RefreshCommands();
    }
  }

  private async void Remove()
  {
    if (_installer is null) return;
    _busy = true;
    RefreshCommands();
    try
    {
      var installer = _installer;
      await Task.Run(() => installer.Remove());
      RefreshInstallState();
      // Set after RefreshInstallState so this message replaces the status it wrote.
      InstallStatus = "Removed. The game's own odds apply after a restart.";
    }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
    {
      InstallStatus = "Couldn't remove the file: " + e.Message;
    }
    finally
    {
      _busy = false;
      RefreshCommands();
    }
  }

  /// <summary>
  /// ResetFursCommand and CopyLaunchOptionsCommand are left out because they have no enable
  /// condition.
  /// </summary>
  private void RefreshCommands()
  {
    ApplyPresetCommand.Refresh();
    InstallCommand.Refresh();
    ReplaceForeignCommand.Refresh();
    RemoveCommand.Refresh();
  }
}
