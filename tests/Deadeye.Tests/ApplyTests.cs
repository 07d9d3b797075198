/*
 * These integration tests work on a save folder built by SaveFiles.Standard. Each one queues
 * changes or backups, runs MainViewModel.WriteQueued, and then reads the save again to check what
 * was written. The tests also cover automatic backups, both when writing and when a harvest meets
 * the trophy rules, and they check how those rules choose and describe the harvests they keep.
 */
using Deadeye.Core;
using Deadeye.GameData;
using Deadeye.ViewModels;
using static Deadeye.Tests.SaveFiles;

namespace Deadeye.Tests;

public class ApplyTests
{
    /// <summary>
    /// Each edit addresses an animal in reserve 3 by its population, group, animal index and record
    /// id. ExpectedSeed is the seed the animal must still carry for the edit to be applied, while
    /// Seed and Weight are the optional new values.
    /// </summary>
    private static AnimalEdit Edit(AnimalRecord a, uint expectedSeed, uint? seed = null, float? weight = null) => new()
    {
        Reserve = 3, Population = a.PopulationIndex, Group = a.GroupIndex, Animal = a.AnimalIndex, RecordId = a.RecordId,
        ExpectedSeed = expectedSeed, Seed = seed, Weight = weight, Label = "Deer " + a.Seed, Why = "Test",
    };

    [Fact]
    public async Task The_queues_are_written_into_the_closed_games_save_and_recorded()
    {
        var folder = Standard();
        var animals = GameSnapshotReader.Read(folder).Animals;
        // Single throws unless exactly one animal has the given seed, so this also checks the
        // shape of the standard save.
        var (stag, other) = (animals.Single(a => a.Seed == 11), animals.Single(a => a.Seed == 13));
        var queue = new PendingAnimalEdits();
        // The second edit expects a seed the animal no longer has.
        queue.Add(folder.ProfileId, [Edit(stag, 11, seed: 999, weight: 200), Edit(other, 77, weight: 1)]);
        // The herd change expects the group to hold 2 animals and adds one with seed 555.
        queue.AddHerdChange(folder.ProfileId, new HerdChange { Reserve = 3, Population = stag.PopulationIndex,
            Group = stag.GroupIndex, ExpectedCount = 2, Add = [new NewAnimal(2, 110, 0, 555)], Label = "Herd" });
        // A wipe with this label clears every pressured cell, as the later assert of 0 pressured
        // cells shows.
        queue.AddPressureWipe(folder.ProfileId, new PressureWipe { Reserve = 3, Cells = null!, Label = "Clear all" });
        queue.Save();
        new PendingProgress { ProfileId = folder.ProfileId, Cash = 99_000 }.Save();
        using var main = new MainViewModel(new AppSettings { SaveFolder = folder.Path });
        // The four queued save changes plus the pending cash make five, and the Hunter page counts
        // only the cash.
        Assert.Equal(5, main.PendingCount);
        Assert.Equal(1, main.Hunter!.PendingProgressCount);

        await main.WriteQueued();

        var after = GameSnapshotReader.Read(folder);
        var written = after.Animals.Single(a => a.Seed == 999);
        Assert.Equal(200, written.WeightKg);
        // The edit for seed 13 expected seed 77, so it is skipped: the animal keeps its 150 kg,
        // and the status message explains why.
        Assert.Equal(150, after.Animals.Single(a => a.Seed == 13).WeightKg);
        Assert.Contains(after.Animals, a => a.Seed == 555);
        Assert.Equal(0, after.PressuredCells);
        Assert.Equal(99_000, after.Profile!.Cash);
        Assert.Contains("Deer 13: replaced by another animal since", main.Status);
        Assert.Equal(0, main.PendingCount);
        Assert.Equal(0, main.Hunter.PendingProgressCount);
        // Writing into the save first takes an automatic backup for the profile.
        Assert.Contains(new BackupStore().List(folder.ProfileId), b => b.Automatic);
        // ChangeMarks reads the reloaded queues, in which the written edit is now recorded as
        // applied, and marks that animal Changed.
        ChangeMarks.Apply(after.Animals, 3, PendingAnimalEdits.Load(), AppliedAnimalEdits.Load());
        Assert.Equal(AnimalChange.Changed, written.Change);
    }

    [Fact]
    public async Task A_backup_queued_for_restore_brings_back_the_earlier_files()
    {
        var folder = Standard();
        using var main = new MainViewModel(new AppSettings { SaveFolder = folder.Path });
        var page = main.Backups!;
        // Backups are kept in a folder for each profile under the app root.
        Assert.Equal(Path.Combine(AppPaths.Root, "backups", folder.ProfileId), page.FolderLabel);
        page.NewName = "Before the hunt";
        page.Create();
        // The profile file is overwritten with Cash 1 after the backup, so the restore has a
        // change to undo.
        Write(folder.Path, "thp_player_profile_adf", S("Profile", ("Level", U32(12)), ("Xp", U32(3400)),
            ("Cash", U32(1)), ("SkillPoints", U32(2)), ("PerkPoints", U32(1))));

        page.Restore();
        // A second Restore call still leaves exactly one restore pending, which WriteQueued then
        // carries out.
        page.Restore();
        Assert.True(page.HasPending);
        await main.WriteQueued();

        // Cash is back to the 1500 held in the backup, and the restore also produced an automatic
        // backup of its own.
        Assert.Equal(1500, GameSnapshotReader.Read(folder).Profile!.Cash);
        Assert.False(page.HasPending);
        Assert.Contains(page.Rows, r => r.Model.Automatic);
    }

    [Fact]
    public void A_new_harvest_the_trophy_rules_keep_is_backed_up_once()
    {
        var folder = Standard();
        var settings = new AppSettings { SaveFolder = folder.Path };
        settings.Player.AutoSaveTrophies = true;
        using var main = new MainViewModel(settings);
        using var replaced = new ManualResetEventSlim();
        main.Session!.SnapshotReplaced += replaced.Set;

        Write(folder.Path, "hunting_log_adf", HuntingLog(Harvest(NameHash, 120, 3, 1_700_100_000), Harvest(NameHash, 260, 0, 1_700_200_000)));
        // The snapshot is replaced off the test thread when the log file changes, so the test
        // waits on the event for up to 10 s instead of sleeping.
        Assert.True(replaced.Wait(TimeSpan.FromSeconds(10)));
        main.Rescan();

        // Of the two harvests, only the 260-point Diamond passes the rules, so exactly one backup
        // exists and it is named after that harvest.
        Assert.Equal("Trophy · Diamond Red Deer 260", Assert.Single(new BackupStore().List(folder.ProfileId)).Name);
    }

    [Fact]
    public void The_trophy_rules_keep_a_Diamond_and_skip_a_Bronze_under_a_Gold_minimum()
    {
        var species = GameSnapshotReader.Read(Standard()).Species[0];
        HarvestRecord Harvest(Medal m) => new() { Id = "h", Species = species, Score = 200, Medal = m, When = DateTime.Now, IsTopHarvest = false };
        // With a Gold minimum and the rare-coat rule off, a Diamond gives a single reason and a
        // Bronze gives none.
        var rules = new TrophyRules(Medal.Gold, false, []);

        Assert.Equal(["Diamond"], TrophyAutoSave.Reasons(Harvest(Medal.Diamond), null, rules));
        Assert.Empty(TrophyAutoSave.Reasons(Harvest(Medal.Bronze), null, rules));
        var greatOnes = new PlayerSettings { AutoSaveTrophies = true, TrophyMinMedal = "GreatOne", TrophyRareCoat = false };
        Assert.Equal("On: a backup when a harvest is a Great One or better.", new TrophyAutoSaveViewModel(greatOnes).Summary);
    }
}
