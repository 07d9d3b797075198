/*
 * Records two population snapshots of the same save and checks what the grind tools work out from
 * the pair: a session receipt of slot changes and the run of animals one slot has held.
 */
using Deadeye.GameData;
using static Deadeye.Tests.SaveFiles;

namespace Deadeye.Tests;

public class GrindTests
{
    [Fact]
    public void Two_recorded_snapshots_give_a_receipt_and_a_slot_lineage()
    {
        var folder = Standard();
        var population = Path.Combine(folder.Path, "animal_population_3");
        // Back-dating the file means the rewrite below has a later write time than the first
        // recording.
        File.SetLastWriteTimeUtc(population, DateTime.UtcNow.AddHours(-1));
        Assert.Single(PopulationHistory.Record(GameSnapshotReader.Read(folder)));

        // Slot 0/0/0 gets a new animal, 0/0/2 is new and the second herd (0/1/0) is gone.
        Write(folder.Path, "animal_population_3", S("Populations", ("Populations", A("List", Population(0, []),
            Population(PopulationHash, [Herd(0x1A2B3C4D, Animal(1, 190, 220, 21, 201), Animal(2, 120, 0, 12, 102),
                Animal(1, 160, 150, 14, 104))])))));
        var now = GameSnapshotReader.Read(folder);
        var history = PopulationHistory.Record(now);
        Assert.Equal(2, history.Count);
        Assert.Equal(2, PopulationHistory.Load(folder.ProfileId, 3).Count);

        var receipt = Assert.IsType<SessionReceipt>(SessionReceipt.Latest(history, now));
        // One slot changed animal, one slot is new and one herd is gone, giving (1, 1, 1). The
        // arrivals are seeds 21 and 14, the best is 21, and slot 0/0/0's lineage runs from 11 to
        // the current 21.
        Assert.Equal((1, 1, 1), (receipt.Replaced, receipt.Added, receipt.Removed));
        Assert.Equal([21u, 14u], receipt.NewArrivals.Select(a => a.Seed));
        Assert.Equal(21u, receipt.BestNew!.Seed);

        var lineage = Lineage.Of(history, 0, 0, 0, 21);
        Assert.Equal([(11u, false), (21u, true)], lineage.Select(e => (e.Animal.Seed, e.IsCurrent)));
    }
}
