namespace Deadeye.GameData;

/// <summary>What one write of the queues did: how many queued changes landed, each one skipped or
/// not written and why, and the restored backup's name when one was restored.</summary>
public sealed record QueueWriteResult(int Written, IReadOnlyList<string> Problems, string? Restored)
{
    /// <summary>One line for the status bar.</summary>
    public string Summary => string.Join(" ", new[]
    {
        Written > 0 ? $"Wrote {Written:N0} change{(Written == 1 ? "" : "s")} to your save (backed up first)." : null,
        Problems.Count > 0 ? $"Not written: {string.Join("; ", Problems)}." : null,
        Restored is null ? null : $"Restored “{Restored}” (your save was backed up first).",
    }.OfType<string>()) is { Length: > 0 } line ? line : "Nothing was waiting to be written.";
}

/// <summary>
/// Writes what is queued into the save while the game is closed: a safety backup first; then, reserve by
/// reserve, the practice-reserve switch, the animal edits, pressure wipes and spawn edits, and the herd
/// changes; then money and points; the ledger of what landed; and a queued backup restore last.
/// What was written, or skipped because its target no longer matches, leaves the queue; a reserve whose
/// file couldn't be written keeps its changes queued.
/// </summary>
public static class QueueWriter
{
    public static QueueWriteResult Write(SaveFolder folder, string reserveName, BackupStore backups, BackupInfo? restore)
    {
        var pending = PendingAnimalEdits.Load();
        var progress = PendingProgress.Load();
        // Another profile's queue is never written into this save.
        bool edits = pending.ProfileId == folder.ProfileId && pending.Count > 0;
        bool money = progress.ProfileId == folder.ProfileId && progress.Count > 0;
        var problems = new List<string>();
        int written = 0;
        if (edits || money)
        {
            // Taken before any file is touched; if it throws, nothing is written.
            int queued = (edits ? pending.Count : 0) + (money ? progress.Count : 0);
            backups.Create(folder, $"Before writing {queued} change{(queued == 1 ? "" : "s")}", reserveName, automatic: true);
            var now = DateTime.UtcNow;
            var done = new List<string>();
            var landed = new List<AnimalEdit>();
            var changes = new List<(int Reserve, string Label, string Summary)>();
            foreach (int reserve in edits ? pending.Reserves.ToList() : [])
            {
                string file = PopulationEditor.FileFor(folder.Path, reserve);
                var switches = pending.BranchSwitches.Where(b => b.Reserve == reserve).ToList();
                var animals = pending.Edits.Where(e => e.Reserve == reserve).ToList();
                var wipes = pending.PressureWipes.Where(w => w.Reserve == reserve).ToList();
                var spawns = pending.SpawnEdits.Where(s => s.Reserve == reserve).ToList();
                var herds = pending.HerdChanges.Where(h => h.Reserve == reserve).ToList();
                try
                {
                    foreach (var b in switches)
                    {
                        PracticeReserves.Switch(folder, reserve, b.Target);
                        changes.Add((reserve, "Practice reserves", b.Target == PracticeReserves.Main
                            ? "Switched back to your real animals" : $"Switched to practice reserve “{b.Target}”"));
                    }
                    written += switches.Count;
                    done.AddRange(switches.Select(b => b.Id));
                    if (animals.Count + wipes.Count + spawns.Count > 0)
                    {
                        var r = PopulationEditor.Apply(file, animals, wipes, spawns);
                        problems.AddRange(r.Problems);
                        landed.AddRange(r.AppliedEdits);
                        written += r.Applied + wipes.Count;
                        changes.AddRange(wipes.Select(w => (reserve, "Hunting pressure", w.Label)));
                        changes.AddRange(r.AppliedSpawns.GroupBy(s => s.Population).Select(g => (reserve,
                            g.First().Label.Split(" spawn ")[0] + ": next spawns", $"{g.Count()} set to {g.First().Why.ToLowerInvariant()}")));
                        done.AddRange(animals.Select(e => e.Id).Concat(wipes.Select(w => w.Id)).Concat(spawns.Select(s => s.Id)));
                    }
                }
                catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException)
                {
                    problems.Add($"reserve {reserve}: {e.Message} Its changes stay queued");
                    continue;
                }
                if (herds.Count == 0) continue;
                try
                {
                    var h = HerdEditor.Apply(file, herds);
                    problems.AddRange(h.Problems);
                    written += herds.Count - h.Problems.Count;
                    if (h.Added + h.Removed > 0)
                        changes.Add((reserve, "Herds", $"{h.Added} animals added, {h.Removed} removed"));
                    done.AddRange(herds.Select(c => c.Id));
                }
                catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException)
                {
                    problems.Add($"herds of reserve {reserve}: {e.Message} They stay queued");
                }
            }

            if (money)
            {
                try
                {
                    ProgressEditor.Apply(ProgressEditor.FileFor(folder.Path), progress);
                    written += progress.Count;
                    progress.Clear();
                    progress.Save();
                }
                catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException)
                {
                    problems.Add($"money and points: {e.Message} They stay queued");
                }
            }

            // The ledger, so the map marks the changed animals and Back to wild can undo them. Record
            // comes first: for another profile it starts the ledger afresh.
            var ledger = AppliedAnimalEdits.Load();
            ledger.Record(folder.ProfileId, landed, now);
            foreach (var (reserve, label, summary) in changes) ledger.RecordReserveChange(reserve, label, summary, now);
            ledger.Save();

            // Read again, so anything queued while this ran stays queued.
            var left = PendingAnimalEdits.Load();
            foreach (var id in done) left.Remove(id);
            left.Save();
        }

        if (restore is not null)
        {
            try { backups.Restore(restore, folder, reserveName); }
            catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException)
            {
                problems.Add($"the restore of “{restore.Name}”: {e.Message}");
                restore = null;
            }
        }
        return new QueueWriteResult(written, problems, restore?.Name);
    }
}
