using System.Text.Json.Serialization;
using Deadeye.Core;

namespace Deadeye.GameData;

/// <summary>
/// The animal edits waiting to be posted into the saved game.
///
/// Per-animal edits are keyed by position, so re-editing an animal merges
/// into its entry. Stored in its own file, kept for one profile at a time:
/// switching profile drops what was pending.
///
/// Pressure wipes, spawn-field edits, branch switches and herd changes are
/// held in lists of their own beside the per-animal edits.
/// </summary>
public sealed class PendingAnimalEdits
{
    /// <summary>
    /// Owner of everything queued: an Add or Set call with another id clears all five lists first.
    /// </summary>
    public string ProfileId { get; set; } = "";
    public List<AnimalEdit> Edits { get; set; } = new();

    /// <summary>
    /// Complete pressure wipes, by reserve.
    /// </summary>
    public List<PressureWipe> PressureWipes { get; set; } = new();

    /// <summary>
    /// Spawn-field edits, one per field, keyed by reserve, population and
    /// field index.
    /// </summary>
    public List<SpawnEdit> SpawnEdits { get; set; } = new();

    /// <summary>
    /// Practice-reserve switches, at most one per reserve.
    /// </summary>
    public List<BranchSwitch> BranchSwitches { get; set; } = new();

    /// <summary>
    /// Herd changes.
    /// </summary>
    public List<HerdChange> HerdChanges { get; set; } = new();

    /// <summary>
    /// Derived values, so they are kept out of the JSON file.
    /// </summary>
    [JsonIgnore] public int Count => Edits.Count + PressureWipes.Count + SpawnEdits.Count
                                      + BranchSwitches.Count + HerdChanges.Count;
    /// <summary>
    /// Each reserve appears once, even when it has edits of several kinds.
    /// </summary>
    [JsonIgnore] public IEnumerable<int> Reserves =>
        Edits.Select(e => e.Reserve).Concat(PressureWipes.Select(w => w.Reserve))
             .Concat(SpawnEdits.Select(s => s.Reserve))
             .Concat(BranchSwitches.Select(b => b.Reserve))
             .Concat(HerdChanges.Select(h => h.Reserve)).Distinct();

    /// <summary>
    /// ProfileId is left as it is.
    /// </summary>
    public void Clear()
    {
        Edits.Clear();
        PressureWipes.Clear();
        SpawnEdits.Clear();
        BranchSwitches.Clear();
        HerdChanges.Clear();
    }

    private void UseProfile(string profileId)
    {
        // This switch happens in memory only; the file changes on the next Save.
        if (ProfileId != profileId) { ProfileId = profileId; Clear(); }
    }

    /// <summary>
    /// Queue a complete wipe. An earlier wipe of the same reserve is replaced
    /// when either of the two has no cells.
    /// </summary>
    public void AddPressureWipe(string profileId, PressureWipe w)
    {
        UseProfile(profileId);
        // Two wipes of one reserve that both carry cells are both kept; a replacement needs at
        // least one of them to have no cells.
        PressureWipes.RemoveAll(x => x.Reserve == w.Reserve && (x.Cells is null || w.Cells is null));
        PressureWipes.Add(w);
    }

    /// <summary>
    /// Queue spawn edits, one per field, each replacing a same-position edit
    /// of that reserve + population. The population is part of the key, not
    /// just of the edit: spawn edits are independent per population, and
    /// re-editing within one must not evict the reserve's edits in any other.
    /// </summary>
    public void AddSpawnEdits(string profileId, IEnumerable<SpawnEdit> edits)
    {
        UseProfile(profileId);
        foreach (var e in edits)
        {
            // Removing before adding leaves one edit per reserve, population and field index, with
            // the newest last.
            SpawnEdits.RemoveAll(x => x.Reserve == e.Reserve && x.Population == e.Population
                                   && x.Index == e.Index);
            SpawnEdits.Add(e);
        }
    }

    /// <summary>Queue a branch switch, replacing any earlier one for the reserve.</summary>
    public void SetBranchSwitch(string profileId, BranchSwitch b)
    {
        UseProfile(profileId);
        BranchSwitches.RemoveAll(x => x.Reserve == b.Reserve);
        BranchSwitches.Add(b);
    }

    /// <summary>Queue a herd change.</summary>
    public void AddHerdChange(string profileId, HerdChange h)
    {
        UseProfile(profileId);
        // Herd changes are never merged or replaced, so every one is kept in the order it came.
        HerdChanges.Add(h);
    }

    /// <summary>
    /// One file for all profiles, holding only the current profile's edits.
    /// </summary>
    private static string PathName => Path.Combine(AppPaths.Root, "pending-animal-edits.json");

    /// <summary>Read the pending edits from their own file, or empty.</summary>
    public static PendingAnimalEdits Load() => JsonFile.Load(PathName, () => new PendingAnimalEdits()).Value;

    public void Save()
    {
        // When nothing is pending, the file is deleted instead of written with empty lists. A
        // delete that fails with an IOException is ignored.
        if (Count == 0)
        {
            try { if (File.Exists(PathName)) File.Delete(PathName); }
            catch (IOException) { }
            return;
        }
        JsonFile.Save(PathName, this);
    }

    public void Add(string profileId, IEnumerable<AnimalEdit> edits)
    {
        UseProfile(profileId);
        // ToDictionary throws on a repeated key, so Edits must hold at most one edit per Key,
        // which this method keeps true.
        var map = Edits.ToDictionary(e => e.Key);
        // A merged edit keeps the old Id, so removing by the first id still finds it.
        foreach (var e in edits)
        {
            // Re-editing an animal merges into its queued edit rather than
            // replacing it.
            map[e.Key] = map.TryGetValue(e.Key, out var old) && old.RecordId == e.RecordId
                       ? old.Then(e)
                       // A different record at the same position is replaced,
                       // not merged.
                       : e;
        }
        // Edits is replaced by a new list, not changed in place.
        Edits = map.Values.ToList();
    }

    /// <summary>Remove one queued edit – a per-animal edit, a pressure wipe,
    /// a spawn edit, a branch switch or a herd change, whichever the id
    /// names – by its id.</summary>
    public bool Remove(string id) => Edits.RemoveAll(e => e.Id == id) +
                                     PressureWipes.RemoveAll(w => w.Id == id) +
                                     // An id may name a single spawn edit, or the whole
                                     // batch of a reserve's population, which is removed
                                     // as a unit.
                                     SpawnEdits.RemoveAll(s => s.Id == id || ChangeHistory.SpawnBatchId(s.Reserve, s.Population) == id) +
                                     BranchSwitches.RemoveAll(b => b.Id == id) +
                                     HerdChanges.RemoveAll(h => h.Id == id) > 0;
}
