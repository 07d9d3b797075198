/*
 * Keeps a rolling history of population snapshots for each profile and reserve in a
 * deflate-compressed binary file, then reads facts back out of it. Record loads the history, adds
 * a snapshot when the population write time has moved on, trims the list to MaxKept and writes it
 * back through a temporary file. SessionReceipt.Latest compares the last two snapshots slot by
 * slot, and Lineage.Of walks every snapshot for one slot. Load and Save must read and write fields
 * in exactly the same order, so any change to one needs the same change to the other.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Deadeye.Core;

namespace Deadeye.GameData;

/// <summary>Keeps compact snapshots of the population that came before, per reserve. Not a
/// replay — the game is probabilistic and changes on every save, so facts are recorded rather
/// than predicted.</summary>
public static class PopulationHistory
{
    /// <summary>
    /// Record trims to the newest this many, so adding a 31st snapshot drops the oldest.
    /// </summary>
    public const int MaxKept = 30;

    private const uint Magic = 0x48594544; // "DEYH"

    private static string FileOf(string profile, int reserve) =>
        Path.Combine(AppPaths.Root, "history", profile, "reserve-" + reserve.ToString(CultureInfo.InvariantCulture) + ".bin");

    public static List<PopulationSnapshot> Load(string profile, int reserve)
    {
        string p = FileOf(profile, reserve);
        // A missing file is an empty history, not an error.
        if (!File.Exists(p)) return [];
        try
        {
            using var fs = File.OpenRead(p);
            using var ds = new DeflateStream(fs, CompressionMode.Decompress);
            using var r = new BinaryReader(ds);
            // A wrong header also gives an empty list, so a file in any other format is treated as
            // absent and the next Save replaces it.
            if (r.ReadUInt32() != Magic) return [];
            int n = r.ReadInt32();
            var list = new List<PopulationSnapshot>(n);
            for (int i = 0; i < n; i++)
            {
                // Stored with ToBinary, so the DateTimeKind comes back along with the ticks.
                var when = DateTime.FromBinary(r.ReadInt64());
                int nd = r.ReadInt32();
                var map = new Dictionary<uint, uint>(nd);
                for (int d = 0; d < nd; d++)
                {
                    uint k = r.ReadUInt32();
                    map[k] = r.ReadUInt32();
                }
                int na = r.ReadInt32();
                var animals = new List<SlotAnimal>(na);
                for (int a = 0; a < na; a++)
                    animals.Add(new SlotAnimal(r.ReadUInt16(), r.ReadUInt16(), r.ReadUInt16(), r.ReadUInt32(), r.ReadByte(), r.ReadSingle(), r.ReadSingle(), r.ReadByte()));
                list.Add(new PopulationSnapshot { WrittenUtc = when, Animals = animals, SpeciesOfPopulation = map });
            }
            return list;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException)
        {
            Log.Warn($"History for reserve {reserve} unreadable ({ex.Message}); starting fresh");
            return [];
        }
    }

    private static void Save(string profile, int reserve, List<PopulationSnapshot> list)
    {
        string p = FileOf(profile, reserve);
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        // Writing to a temporary file first means a failed write leaves the previous history file
        // untouched.
        string tmp = p + ".tmp";

        using (var fs = File.Create(tmp))
        using (var ds = new DeflateStream(fs, CompressionLevel.Optimal))
        using (var w = new BinaryWriter(ds))
        {
            w.Write(Magic);
            w.Write(list.Count);
            foreach (var s in list)
            {
                w.Write(s.WrittenUtc.ToBinary());
                w.Write(s.SpeciesOfPopulation.Count);
                foreach (var (k, v) in s.SpeciesOfPopulation) { w.Write(k); w.Write(v); }
                w.Write(s.Animals.Count);
                foreach (var a in s.Animals)
                {
                    w.Write((ushort)a.Population); w.Write((ushort)a.Group); w.Write((ushort)a.Animal);
                    w.Write(a.Seed); w.Write(a.Gender); w.Write(a.Weight); w.Write(a.Score); w.Write(a.Flags);
                }
            }
        }
        // The move runs after the using block has closed, so the deflate data is complete before
        // it replaces the old file.
        File.Move(tmp, p, overwrite: true);
    }

    /// <summary>Records the population as it stands if it has changed since the last snapshot,
    /// and returns the history including it — newest last.</summary>
    public static List<PopulationSnapshot> Record(GameSnapshot snap)
    {
        string profile = snap.Folder.ProfileId;
        var list = Load(profile, snap.ReserveIndex);
        // With no animals or no known write time, the stored history is returned unchanged and
        // nothing is saved.
        if (snap.Animals.Count == 0 || snap.PopulationWrittenUtc is not { } w)
            return list;
        // Don't add a second snapshot of the same write moments apart.
        if (list.Count > 0 && list[^1].WrittenUtc >= w.AddSeconds(-1))
            return list;

        // Reaching here means the write time is more than a second newer than the last entry. For
        // example, a last entry at 10:00:00 skips a write at 10:00:00.8 but adds one at 10:00:02.
        list.Add(PopulationSnapshot.From(snap));
        if (list.Count > MaxKept) list = [.. list.TakeLast(MaxKept)];

        // An IOException is only logged, and the returned list still holds the new snapshot, so
        // callers see it even though it is not on disk.
        try { Save(profile, snap.ReserveIndex, list); }
        catch (IOException ex) { Log.Warn("History not saved (" + ex.Message + ")"); }
        return list;
    }
}

/// <summary>What the last save cost, counted rather than guessed.</summary>
public sealed record SessionReceipt(
    DateTime FromUtc,
    DateTime ToUtc,
    int Replaced,
    int Added,
    int Removed,
    IReadOnlyList<AnimalRecord> NewArrivals,
    int Harvests)
{
    public int NewRareCoats => NewArrivals.Count(a => a.IsRareCoat);
    /// <summary>
    /// A null ScorePct compares false, so an arrival with no percentage never counts here.
    /// </summary>
    public int NewDiamondRange => NewArrivals.Count(a => a.ScorePct >= 0.96);
    public int NewGreatOnes => NewArrivals.Count(a => a.IsGreatOne);

    /// <summary>
    /// Ranks male arrivals by ScorePct, with null as 0, and breaks ties on raw Score. The result is
    /// null when there are no male arrivals.
    /// </summary>
    public AnimalRecord? BestNew => NewArrivals
        .Where(a => a.Sex == Sex.Male)
        .OrderByDescending(a => a.ScorePct ?? 0).ThenByDescending(a => a.Score)
        .FirstOrDefault();

    /// <summary>The latest change in the reserve as two snapshots say, or null if history is too thin.</summary>
    public static SessionReceipt? Latest(IReadOnlyList<PopulationSnapshot> history, GameSnapshot now)
    {
        if (history.Count < 2) return null;
        var before = history[^2];
        var after = history[^1];

        // ToDictionary throws on a repeated key, so each snapshot must hold at most one animal per
        // slot.
        var knew = before.Animals.ToDictionary(a => a.Key);
        // Built in the same population/group/animal form that Lineage.Of uses for slot keys, so
        // live records can be matched to snapshot entries.
        var live = now.Animals.ToDictionary(a => $"{a.PopulationIndex}/{a.GroupIndex}/{a.AnimalIndex}");

        int replaced = 0, added = 0;
        var arrivals = new List<AnimalRecord>();
        foreach (var a in after.Animals)
        {
            // A slot missing from the earlier snapshot counts as added, and a changed seed counts
            // as replaced. Either way, it becomes an arrival only if the live slot still has the
            // same seed.
            if (!knew.TryGetValue(a.Key, out var was)) added++;
            else
            {
                if (was.Seed == a.Seed) continue;
                replaced++;
            }
            if (live.TryGetValue(a.Key, out var rec) && rec.Seed == a.Seed) arrivals.Add(rec);
        }

        var afterKeys = new HashSet<string>(after.Animals.Select(a => a.Key));
        int removed = before.Animals.Count(a => !afterKeys.Contains(a.Key));

        // Counts harvests after the earlier write and up to five minutes past the later one.
        int harvests = now.Harvests.Count(h =>
            h.When.ToUniversalTime() > before.WrittenUtc && h.When.ToUniversalTime() <= after.WrittenUtc.AddMinutes(5));

        return new SessionReceipt(before.WrittenUtc, after.WrittenUtc, replaced, added, removed, arrivals, harvests);
    }
}

/// <summary>One slot's state at each save while you've watched the reserve. Facts, not the
/// future — what each snapshot recorded there, with when it was last recorded.</summary>
public sealed record LineageEntry(DateTime SeenUtc, SlotAnimal Animal, bool IsCurrent);

public static class Lineage
{
    public static List<LineageEntry> Of(IReadOnlyList<PopulationSnapshot> history, int population, int group, int animal, uint currentSeed)
    {
        string key = $"{population}/{group}/{animal}";
        var entries = new List<LineageEntry>();
        foreach (var s in history)
        {
            // Consecutive snapshots with the same seed, score and gender collapse into one entry
            // dated at its first sighting. Only the previous entry is compared, so seeds A, A, B,
            // A give three entries.
            var a = s.Animals.FirstOrDefault(x => x.Key == key);
            if (a == default) continue;
            if (entries.Count > 0 && entries[^1].Animal.Seed == a.Seed && entries[^1].Animal.Score == a.Score && entries[^1].Animal.Gender == a.Gender)
                continue; // same slot state — don't repeat it
            entries.Add(new LineageEntry(s.WrittenUtc, a, false));
        }
        // Only the newest entry can be marked current, and only when its seed equals currentSeed.
        if (entries.Count > 0 && entries[^1].Animal.Seed == currentSeed)
            entries[^1] = entries[^1] with { IsCurrent = true };
        return entries;
    }
}
