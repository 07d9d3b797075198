/*
 * Shows a HuntSession's current save snapshot as bindable lists: profile figures, last position
 * per reserve, save-file states, a reserve or species still needing a name, and warnings. It also
 * lets the user queue new cash, skill-point and perk-point values. Refresh rebuilds every list on
 * each SnapshotReplaced, and clears the in-memory queue once the queue file on disk has been
 * emptied. A queued change goes from the text boxes through TryWhole, then PendingProgress.Save,
 * then _progress. FillProgress then puts the profile's values, with queued amounts on top, back
 * into the boxes. A name typed for an unidentified item is stored in AppSettings, written to disk,
 * and followed by the rescan callback.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using Deadeye.Core;
using Deadeye.Domain;
using Deadeye.GameData;

namespace Deadeye.ViewModels;

public sealed class HunterViewModel : ObservableObject
{
    private readonly HuntSession _s;
    private readonly AppSettings _settings;
    /// <summary>
    /// Re-reads the save files; called by RescanCommand and again after a name is saved so the
    /// snapshot reflects the new settings.
    /// </summary>
    private readonly Action _rescan;
    private string _status;

    public ObservableCollection<LabeledValue> Profile { get; } = new();
    public ObservableCollection<LabeledValue> Positions { get; } = new();
    public ObservableCollection<LabeledValue> Sources { get; } = new();
    public ObservableCollection<NameableItem> Unnamed { get; } = new();
    public ObservableCollection<string> Warnings { get; } = new();

    public HunterViewModel(HuntSession s, AppSettings settings, Action rescan)
    {
        _s = s; _settings = settings; _rescan = rescan;
        RescanCommand = new RelayCommand(() => { _rescan(); Status = "Re-read save files at " + DateTime.Now.ToString("HH:mm:ss") + "."; });
        OpenFolderCommand = new RelayCommand(() =>
        {
            // The folder path is wrapped in quotes so a path containing spaces reaches explorer as
            // one argument, and a failure to start becomes a Status message instead of an
            // exception.
            try { Process.Start(new ProcessStartInfo("explorer.exe", "\"" + _s.Snapshot.Folder.Path + "\"") { UseShellExecute = true }); }
            catch (Exception ex) { Status = "Couldn't open the folder: " + ex.Message; }
        });
        SaveNameCommand = new RelayCommand(p => SaveName(p as NameableItem));
        // InitProgress must come before the first Refresh: it creates CancelProgressCommand, which
        // Refresh calls, and restores any queue from disk that Refresh then checks.
        InitProgress();
        s.SnapshotReplaced += Refresh;
        Refresh();
    }

    public RelayCommand RescanCommand { get; }
    public RelayCommand OpenFolderCommand { get; }
    public RelayCommand SaveNameCommand { get; }

    public string FolderPath => _s.Snapshot.Folder.Path;
    public string Status { get => _status; private set => Set(ref _status, value); }
    public bool HasUnnamed => Unnamed.Count > 0;

    private void Refresh()
    {
        GameSnapshot snap = _s.Snapshot;
        Profile.Clear();
        ProfileRecord? p = snap.Profile;
        if (p is not null)
        {
            Profile.Add(new LabeledValue("Level", p.Level.ToString(CultureInfo.CurrentCulture)));
            Profile.Add(new LabeledValue("XP", p.Xp.ToString("N0", CultureInfo.CurrentCulture)));
            Profile.Add(new LabeledValue("Cash", "$" + p.Cash.ToString("N0", CultureInfo.CurrentCulture)));
            Profile.Add(new LabeledValue("Skill points", p.SkillPoints.ToString(CultureInfo.CurrentCulture)));
            Profile.Add(new LabeledValue("Perk points", p.PerkPoints.ToString(CultureInfo.CurrentCulture)));
        }
        // When the snapshot has no time of day, the row shows a dash instead of being left out.
        Profile.Add(new LabeledValue("Game time at last save", snap.TimeOfDayHours is { } t ? Clock.Format(t) : "—"));
        Profile.Add(new LabeledValue("Current reserve", snap.ReserveName));

        Positions.Clear();
        // Reserves are listed in key order, labelled with any user-given name from settings, and
        // the one matching ReserveIndex is tagged; coordinates are rounded to whole numbers, so
        // 1234.6 shows as 1235, and the Y value is labelled Z.
        foreach (var (reserve, pos) in snap.LastPositions.OrderBy(kv => kv.Key))
        {
            Positions.Add(new LabeledValue(
                ReserveCatalog.NameOrIndex(reserve, _settings.ReserveNames) + (reserve == snap.ReserveIndex ? "  (current)" : ""),
                $"{pos.X:0} X · {pos.Y:0} Z"));
        }

        Sources.Clear();
        // Only a file whose status is "ok" and that has a write time shows how long ago it was
        // saved; any other file shows its status text as is.
        foreach (SourceFile f in snap.Sources)
            Sources.Add(new LabeledValue(f.Name, f.Status == "ok" && f.WrittenUtc is { } w ? "saved " + Clock.Ago(w) : f.Status));

        Unnamed.Clear();
        // The code is "reserve:" plus the index in invariant culture, so SaveName can strip the
        // prefix and get the same key whatever the user's locale.
        if (!snap.ReserveIdentified)
            Unnamed.Add(new NameableItem("reserve:" + snap.ReserveIndex.ToString(CultureInfo.InvariantCulture),
                snap.ReserveName, snap.Species.Count + " species"));
        foreach (SpeciesRef sp in snap.Species.Where(s => !s.Identified))
        {
            List<AnimalRecord> mine = snap.Animals.Where(a => a.Species.Hash == sp.Hash).ToList();
            // An empty list gives an empty detail, which also keeps Min and Max off an empty
            // sequence, where they would throw; two animals of 41.2 and 62 kg give "2 animals ·
            // 41.2–62 kg".
            string detail = mine.Count == 0 ? "" : $"{mine.Count:N0} animals · {mine.Min(a => a.WeightKg):0.#}–{mine.Max(a => a.WeightKg):0.#} kg";
            Unnamed.Add(new NameableItem("species:" + SpeciesCatalog.UserKey(sp.Hash), sp.Name, detail));
        }

        Warnings.Clear();
        foreach (string w in snap.Warnings) Warnings.Add(w);
        OnPropertiesChanged(nameof(FolderPath), nameof(HasUnnamed));
        // Once the queued amounts have been written into the save, nothing is waiting any more.
        if (_progress.Count > 0 && PendingProgress.Load().Count == 0)
        {
            _progress = new();
            ProgressStatus = "";
            CancelProgressCommand.Refresh();
            OnPropertyChanged(nameof(PendingProgressCount));
        }
        // With force off, a box the user is still editing keeps its text.
        FillProgress(force: false);
    }

    /// <summary>Raised with the number of queued changes and whether any are waiting.</summary>
    public event Action<int, bool> ProgressQueued;

    public RelayCommand SaveProgressCommand { get; private set; }
    public RelayCommand CancelProgressCommand { get; private set; }

    /// <summary>True once a profile has been read.</summary>
    public bool HasProgress => _s.Snapshot.Profile is not null;

    /// <summary>
    /// In-memory copy of the queue; SaveProgress and the two restore paths replace it outright, and
    /// CancelProgress clears it.
    /// </summary>
    private PendingProgress _progress = new();
    public int PendingProgressCount => _progress.Count;

    private string _cashText = "";
    private string _skillText = "";
    private string _perkText = "";
    public string CashText { get => _cashText; set => Set(ref _cashText, value ?? ""); }
    public string SkillPointsText { get => _skillText; set => Set(ref _skillText, value ?? ""); }
    public string PerkPointsText { get => _perkText; set => Set(ref _perkText, value ?? ""); }

    private string _progressStatus;
    private bool _progressError;
    public string ProgressStatus { get => _progressStatus; private set => Set(ref _progressStatus, value); }
    public bool ProgressIsError { get => _progressError; private set => Set(ref _progressError, value); }

    private void InitProgress()
    {
        // Save is enabled only after a profile has been read, Cancel only while something is
        // queued; because these checks are lambdas, CancelProgressCommand.Refresh has to be called
        // whenever _progress changes.
        SaveProgressCommand = new RelayCommand(SaveProgress, () => HasProgress);
        CancelProgressCommand = new RelayCommand(CancelProgress, () => _progress.Count > 0);

        // If you queued something, closed the app, and reopened before the game ever closed,
        // say so rather than looking like nothing is waiting.
        PendingProgress saved = PendingProgress.Load();
        // A stored queue is adopted only if it belongs to the same profile as the folder now open.
        if (saved.ProfileId == _s.Snapshot.Folder.ProfileId && saved.Count > 0)
        {
            _progress = saved;
            ProgressStatus = Waiting(saved);
        }
        // Force is needed here: the boxes start as "" while _filled starts with nulls, so the
        // unforced comparison would never match.
        FillProgress(force: true);
    }

    private static string Waiting(PendingProgress p) =>
        "Waiting: " + p.Describe() + ". Written when the game closes, or press Apply now in the bar. " +
        "Your saves are backed up first.";

    /// <summary>
    /// Fill the boxes from the profile's values, with any queued amounts standing on top.
    /// </summary>
    private void FillProgress(bool force)
    {
        ProfileRecord? p = _s.Snapshot.Profile;
        if (p is null) return;
        CultureInfo c = CultureInfo.CurrentCulture;

        // What the game says you have, with anything you've queued standing on top.
        string cash = (_progress.Cash ?? p.Cash).ToString("N0", c);
        // A queued amount wins over the profile's value; queued cash of 50000 over a profile value
        // of 12000 fills the box with "50,000" in an en-US culture.
        string skill = (_progress.SkillPoints ?? p.SkillPoints).ToString(c);
        string perk = (_progress.PerkPoints ?? p.PerkPoints).ToString(c);

        // Only overwrite a box that still shows what was last filled in. Otherwise we would
        // throw away a half-typed correction on every reload.
        if (force || CashText == _filled.cash) CashText = cash;
        if (force || SkillPointsText == _filled.skill) SkillPointsText = skill;
        if (force || PerkPointsText == _filled.perk) PerkPointsText = perk;
        // The newly computed texts are recorded even for a box that was skipped, so the next
        // reload compares against these.
        _filled = (cash, skill, perk);
        OnPropertyChanged(nameof(HasProgress));
    }

    /// <summary>The values last filled into the boxes.</summary>
    private (string cash, string skill, string perk) _filled;

    /// <summary>
    /// A whole number from 0 to <paramref name="max"/>, allowing thousands separators,
    /// spaces and a "$".
    /// </summary>
    internal static bool TryWhole(string text, long max, out long value) =>
        long.TryParse(text.Replace("$", "").Replace(" ", "").Replace("\u00A0", "").Trim(),
            NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out value) &&
        value >= 0 && value <= max;

    /// <summary>
    /// Validates all three boxes, builds a queue holding only the amounts that differ from the
    /// profile, writes it to disk, and only then updates the in-memory queue, the status, listeners
    /// and the boxes.
    /// </summary>
    private void SaveProgress()
    {
        ProfileRecord? p = _s.Snapshot.Profile;
        if (p is null) return;
        CultureInfo c = CultureInfo.CurrentCulture;

        // Read every box BEFORE trusting any of them, so a typo in one does not commit the
        // others: nothing is queued at all if anything is wrong, and the message says which bit.
        if (!TryWhole(CashText, PendingProgress.MaxCash, out long cash))
        { ProgressProblem("Money: type a whole number from 0 to " + PendingProgress.MaxCash.ToString("N0", c) + "."); return; }
        if (!TryWhole(SkillPointsText, PendingProgress.MaxPoints, out long skill))
        { ProgressProblem($"Skill points: type a whole number from 0 to {PendingProgress.MaxPoints}."); return; }
        if (!TryWhole(PerkPointsText, PendingProgress.MaxPoints, out long perk))
        { ProgressProblem($"Perk points: type a whole number from 0 to {PendingProgress.MaxPoints}."); return; }

        // Only an amount that actually differs is queued.
        PendingProgress next = new()
        {
            ProfileId = _s.Snapshot.Folder.ProfileId,
            Cash = cash != p.Cash ? cash : null,
            SkillPoints = skill != p.SkillPoints ? (int)skill : null,
            PerkPoints = perk != p.PerkPoints ? (int)perk : null,
        };

        // Commit the file first, and touch nothing else until that succeeds.
        try { next.Save(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { ProgressProblem("Couldn't queue the change: " + ex.Message); return; }

        // The in-memory queue changes only after the file write has succeeded, so memory and disk
        // agree.
        _progress = next;
        ProgressIsError = false;
        // When every box matches the profile, every amount is left null and the user is told there
        // is nothing to change.
        ProgressStatus = next.Count == 0
            ? "Nothing to change: those are the values in your save."
            : Waiting(next);
        CancelProgressCommand.Refresh();
        OnPropertyChanged(nameof(PendingProgressCount));
        ProgressQueued?.Invoke(next.Count, next.Count > 0);
        // Forced refill reformats what was typed, so "50000" comes back as "50,000".
        FillProgress(force: true);
    }

    private void CancelProgress()
    {
        // The now-empty queue is written first, and InitProgress ignores a queue with a count of 0.
        try { new PendingProgress().Save(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { ProgressProblem("Couldn't drop the change: " + ex.Message); return; }
        // The in-memory queue is cleared only once the empty file has been written.
        _progress.Clear();
        ProgressIsError = false;
        ProgressStatus = "Dropped: nothing about your money or points is waiting.";
        CancelProgressCommand.Refresh();
        OnPropertyChanged(nameof(PendingProgressCount));
        ProgressQueued?.Invoke(0, false);
        FillProgress(force: true);
    }

    /// <summary>
    /// Marks the status as an error; the queue and the boxes are left untouched.
    /// </summary>
    private void ProgressProblem(string message)
    {
        ProgressIsError = true;
        ProgressStatus = message;
    }

    private void SaveName(NameableItem? item)
    {
        // A blank name is ignored, so an empty box never overwrites a stored name.
        if (item is null || string.IsNullOrWhiteSpace(item.Text)) return;
        string name = item.Text.Trim();
        // The prefix selects the settings dictionary and the rest of the code is the key, so
        // "reserve:3" stores the name under "3" in ReserveNames.
        if (item.Code.StartsWith("species:", StringComparison.Ordinal))
            _settings.SpeciesNames[item.Code["species:".Length..]] = name;
        else if (item.Code.StartsWith("reserve:", StringComparison.Ordinal))
            _settings.ReserveNames[item.Code["reserve:".Length..]] = name;
        try { JsonFile.Save(AppPaths.Settings, _settings); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { Status = "Couldn't save the name: " + ex.Message; return; }
        Status = "Saved “" + name + "” to settings.json.";
        // Rescanning rebuilds the snapshot with the settings just saved.
        _rescan();
    }
}
