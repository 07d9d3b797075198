using System.IO;
using Deadeye.Core;

namespace Deadeye.GameData;

public sealed record EditResult(int Applied, int Skipped, IReadOnlyList<string> Problems)
{
    /// <summary>How many cells the animal pass cleared.</summary>
    public int PressureCellsCleared { get; init; }

    /// <summary>The animal edits that were actually written.</summary>
    public IReadOnlyList<AnimalEdit> AppliedEdits { get; init; } = [];

    /// <summary>The spawn edits that were actually written.</summary>
    public IReadOnlyList<SpawnEdit> AppliedSpawns { get; init; } = [];
}

/// <summary>
/// One applied animal edit — which animal it changed, what was asked for and when
/// it was written. Identified by the animal's coordinates.
/// </summary>
public sealed record AppliedEdit(
    int Reserve, int Population, int Group, int Animal,
    uint Seed, string Label, string Why, DateTime AppliedUtc)
{
    /// <summary>Reserve/Population/Group/Animal.</summary>
    public string Key => $"{Reserve}/{Population}/{Group}/{Animal}";

    /// <summary>The edit that was written. Null on records saved before it was kept.</summary>
    public AnimalEdit? Edit { get; init; }

    /// <summary>Identifies this one application among several of the same animal.</summary>
    public string Id => Edit?.Id ?? $"{Key}@{AppliedUtc.Ticks}";
}

public sealed class AppliedAnimalEdits
{
    public string ProfileId { get; set; } = "";
    public List<AppliedEdit> Edits { get; set; } = new();
    public List<ReserveChangeRecord> ReserveChanges { get; set; } = new();

    public const int MaxKept = 5000;

    public void RecordReserveChange(int reserve, string label, string summary, DateTime nowUtc)
    {
        ReserveChanges.Add(new ReserveChangeRecord(reserve, label, summary, nowUtc));
        // Only the newest 500 reserve changes are kept.
        if (ReserveChanges.Count > 500)
            ReserveChanges = ReserveChanges.TakeLast(500).ToList();
    }

    static string PathName => Path.Combine(AppPaths.Root, "applied-animal-edits.json");

    public static AppliedAnimalEdits Load()
        => JsonFile.Load(PathName, () => new AppliedAnimalEdits()).Value;

    public void Save() => JsonFile.Save(PathName, this);

    public void Record(string profileId, IEnumerable<AnimalEdit> edits, DateTime nowUtc)
    {
        // A different profileId is a profile switch: the previous profile's records do not carry over.
        if (ProfileId != profileId) { ProfileId = profileId; Edits.Clear(); ReserveChanges.Clear(); }

        foreach (var e in edits)
            Edits.Add(new AppliedEdit(e.Reserve, e.Population, e.Group, e.Animal,
                e.Seed ?? e.ExpectedSeed, e.Label, e.Why, nowUtc) { Edit = e });
        // The oldest records are dropped first; once dropped, they can no longer join a Chain.
        if (Edits.Count > MaxKept)
            Edits = Edits.TakeLast(MaxKept).ToList();
    }

    /// <summary>The edits on record, newest per slot, keyed the way <see cref="ChangeMarks"/> keys
    /// them.</summary>
    public Dictionary<string, AppliedEdit> LatestBySlot(int reserve)
        => Edits.Where(e => e.Reserve == reserve)
                .GroupBy(e => e.Key)
                .ToDictionary(g => g.Key, g => g.Last());

    /// <summary>Every application of the edit <paramref name="latest"/> replaces, oldest first,
    /// ending at <paramref name="latest"/>.
    ///
    /// Walked back from <paramref name="latest"/>: an earlier record of the same slot belongs to
    /// the chain while its seed is the one the later edit expected.</summary>
    public List<AppliedEdit> Chain(AppliedEdit latest)
    {
        var chain = new List<AppliedEdit> { latest };
        foreach (var e in Edits
            .Where(e => e.Key == latest.Key && e.AppliedUtc <= latest.AppliedUtc && !ReferenceEquals(e, latest))
            .OrderByDescending(e => e.AppliedUtc))
        {
            var next = chain[^1].Edit;
            // Records saved before the edit was kept cannot tell what seed they expected, so the
            // chain stops there.
            if (next is null) break;
            // An earlier record joins only while its seed is the one the later edit expected; the
            // first mismatch ends the chain, so a change made outside these records cuts it off.
            if (e.Seed != next.ExpectedSeed) break;
            chain.Add(e);
        }
        // The chain was built newest first, so it is reversed to run oldest first.
        chain.Reverse();
        return chain;
    }

    /// <summary>An edit that restores an animal to the values it had before the chain of edits
    /// ending at <paramref name="latest"/> was applied. Null when a changed value has no
    /// original on record, or when nothing would be restored.</summary>
    public AnimalEdit? RevertToWild(AppliedEdit latest, uint seedNow)
    {
        var chain = Chain(latest);
        if (chain.Any(c => c.Edit is null)) return null;

        var first = chain[0].Edit!;
        AnimalEdit? revert = null;
        foreach (var applied in chain)
        {
            var e = applied.Edit!;
            if (revert is null)
                revert = first with { Id = Guid.NewGuid().ToString("N")[..12], QueuedUtc = DateTime.UtcNow,
                    ExpectedSeed = seedNow, Why = "Back to wild", Gender = null, Weight = null, Score = null,
                    Seed = null, Flags = null, CoatName = null };
            // The chain runs oldest first, and a field is taken only while the revert still lacks
            // it, so each value comes from the first edit that changed that field.
            if (e.Gender is not null && revert.Gender is null)
            {
                if (e.OriginalGender is null) return null;
                revert = revert with { Gender = e.OriginalGender };
            }
            if (e.Weight is not null && revert.Weight is null)
            {
                if (e.OriginalWeight is null) return null;
                revert = revert with { Weight = e.OriginalWeight };
            }
            if (e.Score is not null && revert.Score is null)
            {
                if (e.OriginalScore is null) return null;
                revert = revert with { Score = e.OriginalScore };
            }
            if (e.Flags is not null && revert.Flags is null)
            {
                if (e.OriginalFlags is null) return null;
                revert = revert with { Flags = e.OriginalFlags };
            }
            if (e.Seed is not null && revert.Seed is null)
            {
                // An expected seed of 0 means the seed before the edit is unknown, so no revert is
                // offered.
                if (e.ExpectedSeed == 0) return null;
                revert = revert with { Seed = e.ExpectedSeed, CoatName = e.OriginalCoat };
            }
        }
        // This also covers a revert that was never built; when no field is restored, null is
        // returned.
        if (revert?.IsEmpty != false) return null;
        var last = chain[^1].Edit!;
        // The revert's originals are the values the animal shows now: the last edit's new value
        // for a field it changed, otherwise the original it recorded.
        return revert with {
            OriginalGender = last.Gender is not null ? last.Gender : last.OriginalGender,
            OriginalWeight = last.Weight is not null ? last.Weight : last.OriginalWeight,
            OriginalScore = last.Score is not null ? last.Score : last.OriginalScore,
            OriginalFlags = last.Flags is not null ? last.Flags : last.OriginalFlags,
            OriginalCoat = last.Seed is null ? last.OriginalCoat : last.CoatName,
        };
    }
}

/// <summary>
/// Which records in the reserve have been changed.
///
/// Everything is derived at the moment of the ask:
///   • a queued change, by its coordinates and expected seed;
///   • a changed record, by matching the seed the record shows now against
///     the newest edit Deadeye wrote to its slot.
/// </summary>
public static class ChangeMarks
{
    /// <summary>Sets Change/ChangeNote on every record; returns how many are marked.
    /// <paramref name="reserve"/> is the save being displayed, so edits belonging to the other
    /// reserve never leak across.</summary>
    public static int Apply(
        IEnumerable<AnimalRecord> animals,
        int reserve,
        PendingAnimalEdits pending,
        AppliedAnimalEdits applied)
    {
        // Queued edits are keyed by their coordinates.
        var queued = pending.Edits
            .Where(e => e.Reserve == reserve)
            .GroupBy(e => e.Key)
            .ToDictionary(g => g.Key, g => g.Last());   // last edit on the slot wins

        // The newest applied edit per slot; it marks the record only while the record still shows its seed.
        var latest = applied.LatestBySlot(reserve);

        int n = 0;
        foreach (AnimalRecord r in animals)
        {
            // This must match AppliedEdit.Key and the queued edits' keys, or nothing will match.
            string key = $"{reserve}/{r.PopulationIndex}/{r.GroupIndex}/{r.AnimalIndex}";

            // A queued edit expecting seed 0 marks the record whatever seed it shows now.
            if (queued.TryGetValue(key, out AnimalEdit? q) && (q.ExpectedSeed == 0 || q.ExpectedSeed == r.Seed))
            {
                r.Change = AnimalChange.Queued;
                r.ChangeNote = q.Why;
                n++;
            }
            else
            {
                // A seed of 0 never marks a record. A "Back to wild" edit leaves the record
                // unmarked even when its seed matches.
                if (latest.TryGetValue(key, out AppliedEdit? edit) && edit.Seed != 0
                    && edit.Seed == r.Seed && edit.Why != "Back to wild")
                {
                    r.Change = AnimalChange.Changed;
                    r.ChangeNote = edit.Why;
                    n++;
                }
                else
                {
                    r.Change = AnimalChange.None;
                    r.ChangeNote = "";
                }
            }

        }
        return n;
    }
}
