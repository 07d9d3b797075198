namespace Deadeye.GameData;

/// <summary>One row in the Activity log: something the mod did — staged, or applied to a population file.</summary>
public sealed record ChangeEntry(string Id, ChangeState State, string Label, string Summary,
    DateTime WhenUtc, AnimalEdit? Edit, AppliedEdit? Applied, bool CanUndo)
{
    public string StateLabel => State.ToString();
}

/// <summary>
/// Everything Deadeye has done to this reserve, newest first: what you staged, what the game has
/// already written, and what each change did.
/// </summary>
public static class ChangeHistory
{
    /// <summary>Builds the log for the snapshot's reserve: staged changes first, then applied ones.</summary>
    public static List<ChangeEntry> Build(GameSnapshot snap, PendingAnimalEdits pending, AppliedAnimalEdits applied, int max = 60)
    {
        int reserve = snap.ReserveIndex;
        // The key is reserve/population/group/animal, and an applied edit only finds its live
        // animal when AppliedEdit.Key is built the same way. ToDictionary throws if two animals
        // share a slot.
        Dictionary<string, AnimalRecord> current = snap.Animals.ToDictionary(a =>
            $"{reserve}/{a.PopulationIndex}/{a.GroupIndex}/{a.AnimalIndex}");
        List<ChangeEntry> staged = pending.Edits.Where(e => e.Reserve == reserve)
            .Select(e => new ChangeEntry(e.Id, ChangeState.Staged, e.Label, e.Describe(), e.QueuedUtc, e, null, true)).ToList();

        // Staged changes others undo don't need the Change tab: they're whole-reserve knobs, pressure wipes
        // and spawn quantities — all true of every animal at once. They're their own lines, which a row
        // covering every staged animal couldn't be.
        // The game has rewritten the population file since a change when its write time is more than
        // 30 seconds past that change.
        bool rewrittenSince(DateTime utc) => snap.PopulationWrittenUtc is { } w && w > utc.AddSeconds(30);
        staged.AddRange(pending.PressureWipes.Where(w => w.Reserve == reserve)
            .Select(w => new ChangeEntry(w.Id, ChangeState.Staged, "Hunting pressure", w.Label, w.QueuedUtc, null, null, true)));
        // All queued spawns for one population collapse into a single line. It takes its id from
        // SpawnBatchId, its label and reason from the first spawn, and its time from the newest
        // one.
        staged.AddRange(pending.SpawnEdits.Where(s => s.Reserve == reserve)
            .GroupBy(s => s.Population).Select(g => new ChangeEntry(SpawnBatchId(reserve, g.Key),
                ChangeState.Staged, g.First().Label.Split(" spawn ")[0] + ": next spawns",
                $"{g.Count()} queued spawn{(g.Count() == 1 ? "" : "s")} → {g.First().Why.ToLowerInvariant()}",
                g.Max(s => s.QueuedUtc), null, null, true)));
        staged.AddRange(pending.HerdChanges.Where(h => h.Reserve == reserve)
            .Select(h => new ChangeEntry(h.Id, ChangeState.Staged, h.Label, h.Summary, h.QueuedUtc, null, null, true)));
        staged.AddRange(pending.BranchSwitches.Where(b => b.Reserve == reserve)
            .Select(b => new ChangeEntry(b.Id, ChangeState.Staged, "Practice reserves",
                b.Target == PracticeReserves.Main ? "Switch back to your real animals"
                    : $"Switch to practice reserve “{b.Target}”",
                b.QueuedUtc, null, null, true)));

        var results = new List<ChangeEntry>();
        Dictionary<string, AppliedEdit> latest = applied.LatestBySlot(reserve);
        // Takes the last max entries of the ledger, the last-added first.
        foreach (AppliedEdit? e in applied.Edits.Where(e => e.Reserve == reserve).Reverse().Take(max))
        {
            // A seed of 0 never counts as still at the slot. Otherwise the animal there must carry
            // the seed the edit left.
            bool atSlot = current.TryGetValue(e.Key, out AnimalRecord? live) && e.Seed != 0 && live.Seed == e.Seed;
            bool countsNow = rewrittenSince(e.AppliedUtc);
            // Superseded is only decided once the game has rewritten the file. Before that, an
            // edit whose animal is missing still shows as Applied.
            ChangeState state = atSlot ? (countsNow ? ChangeState.Countable : ChangeState.Applied)
                : countsNow ? ChangeState.Superseded : ChangeState.Applied;
            // Undo is offered only for the latest edit at a slot, only when its edit can produce a
            // reverse, and never for "Back to wild".
            bool undoable = atSlot && ReferenceEquals(latest[e.Key], e) && e.Edit?.Reverse(e.Seed, "") is not null
                            && e.Why != "Back to wild";
            results.Add(new ChangeEntry(e.Id, state, e.Label, e.Edit?.Describe() ?? e.Why, e.AppliedUtc, e.Edit, e, undoable));
        }

        // Whole-reserve changes, the latest 20; these can't be undone from the log.
        foreach (ReserveChangeRecord? r in applied.ReserveChanges.Where(r => r.Reserve == reserve).Reverse().Take(20))
            results.Add(new ChangeEntry(r.Id, rewrittenSince(r.AppliedUtc) ? ChangeState.Countable : ChangeState.Applied,
                r.Label, r.Summary, r.AppliedUtc, null, null, false));

        // Staged changes lead. Each group stays newest-first inside.
        return staged.OrderByDescending(e => e.WhenUtc).Concat(results.OrderByDescending(e => e.WhenUtc)).ToList();
    }

    /// <summary>
    /// Staged spawn lines are identified by reserve and population, so all spawns for one
    /// population share one id.
    /// </summary>
    public static string SpawnBatchId(int reserve, int population) => $"spawns:{reserve}:{population}";
}
