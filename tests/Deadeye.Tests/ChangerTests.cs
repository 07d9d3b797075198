/*
 * These tests stage Changer edits into PendingAnimalEdits and read the queue back from its file,
 * so they check the saved form as well as the in-memory one. They cover the single-animal presets,
 * herd plans, swaps, undoing staged items, and the history that joins staged and applied edits by
 * state.
 */
using Deadeye.GameData;
using Deadeye.ViewModels;
using static Deadeye.Tests.SaveFiles;

namespace Deadeye.Tests;

public class ChangerTests
{
    // The standard save: males of 180 kg / 210.5 (seed 11) and 150 kg / 180 (seed 13), a female of 120 kg (seed 12).
    private static (GameSnapshot Snap, string Profile, SpeciesRanges Ranges) Reserve()
    {
        var folder = Standard(reserve: 3);
        var snap = GameSnapshotReader.Read(folder);
        // The ranges are taken from the save's own animals. GreatOne is set to a fixed range so
        // the Great One preset has bounds, and its staged score is later checked against 400–500.
        var ranges = SpeciesRanges.Observed(snap.Animals) with
        {
            GreatOne = new("great one", FurSex.Male, true, 250, 300, 400, 500, 0, 0, 0, 0)
        };
        return (snap, folder.ProfileId, ranges);
    }

    /// <summary>
    /// Single throws unless exactly one animal has that seed.
    /// </summary>
    private static AnimalRecord Seed(GameSnapshot snap, uint seed) => snap.Animals.Single(a => a.Seed == seed);

    /// <summary>Stages the edits as the Changer does and reads the queue back from its file.</summary>
    private static PendingAnimalEdits Stage(string profile, params AnimalEdit[] edits)
    {
        // The queue file is shared between tests, so it is cleared before the new edits go in.
        var pending = PendingAnimalEdits.Load();
        pending.Clear();
        pending.Add(profile, edits);
        pending.Save();
        // Reading the queue again from its file proves the edits survive a save and load.
        return PendingAnimalEdits.Load();
    }

    /// <summary>
    /// Most presets use the 150 kg male (seed 13). MakeMale needs a female, so it uses seed 12.
    /// </summary>
    [Theory]
    [InlineData(ChangerPreset.Diamond, 13u)]
    [InlineData(ChangerPreset.Trophy, 13u)]
    [InlineData(ChangerPreset.MaxWeight, 13u)]
    [InlineData(ChangerPreset.MakeMale, 12u)]
    [InlineData(ChangerPreset.MakeFemale, 13u)]
    [InlineData(ChangerPreset.GreatOne, 13u)]
    [InlineData(ChangerPreset.NewCoat, 13u)]
    public void A_preset_stages_the_edit_its_name_says(ChangerPreset preset, uint seed)
    {
        var (snap, profile, ranges) = Reserve();
        var animal = Seed(snap, seed);
        // A fixed Random seed makes the randomly drawn values the same on every run.
        var edit = AnimalChanger.Preset(animal, preset, ranges, snap.ReserveIndex, new Random(1))!;

        var staged = Assert.Single(Stage(profile, edit).Edits);

        // A staged edit keeps its key, its record id, and the animal's current seed as the
        // expected seed.
        Assert.Equal((edit.Key, animal.RecordId, seed), (staged.Key, staged.RecordId, staged.ExpectedSeed));
        switch (preset)
        {
            case ChangerPreset.Diamond:
                // The observed maximum score is 210.5 and the maximum weight is 180, both from
                // seed 11, so a Diamond lands just under those values.
                Assert.InRange(staged.Score!.Value, 209.5f, 210.5f);
                Assert.InRange(staged.Weight!.Value, 175.5f, 180f);
                break;
            case ChangerPreset.Trophy:
                // A Trophy score falls in a band just below the Diamond band.
                Assert.InRange(staged.Score!.Value, 205.9f, 208.4f);
                break;
            case ChangerPreset.MaxWeight:
                // MaxWeight moves only the weight, up near the observed 180, and leaves the score
                // null.
                Assert.InRange(staged.Weight!.Value, 179.5f, 180f);
                Assert.Null(staged.Score);
                break;
            case ChangerPreset.MakeMale:
                Assert.Equal((byte)1, staged.Gender);
                break;
            case ChangerPreset.MakeFemale:
                // Making the 150 kg male female also sets its weight to 120 kg.
                Assert.Equal(((byte?)2, 120f), (staged.Gender, staged.Weight));
                break;
            case ChangerPreset.GreatOne:
                Assert.Equal(((byte?)1, (byte?)1), (staged.Flags, staged.Gender));
                Assert.InRange(staged.Score!.Value, 400f, 500f);
                break;
            case ChangerPreset.NewCoat:
                // NewCoat changes only the seed, which must differ from the current 13.
                Assert.NotEqual(13u, staged.Seed!.Value);
                Assert.Null(staged.Weight);
                break;
        }
    }

    [Fact]
    public void A_herd_plan_is_the_same_at_one_seed_and_stages_only_the_included_rows()
    {
        var (snap, profile, ranges) = Reserve();
        // Each call gets a fresh Random(7), so two plans must match key for key.
        List<AnimalEdit> Plan() => HerdRecipes.Plan(snap.Animals, HerdRecipe.TrophyHerd, _ => ranges, (_, _, _) => null, 3, new Random(7));
        var plan = Plan();
        Assert.Equal(plan.Select(e => (e.Key, e.Score, e.Weight)), Plan().Select(e => (e.Key, e.Score, e.Weight)));

        var changed = 0;
        // Each PlanRow is given a callback that runs when its Include flag changes; unticking one
        // row runs it exactly once.
        var rows = plan.Select(e => new PlanRow(snap.Animals.Single(a => a.AnimalIndex == e.Animal && a.GroupIndex == e.Group),
            e, "", e.Describe(), () => changed++)).ToList();
        Assert.Equal(2, rows.Count);
        rows[0].Include = false;
        var left = rows.Where(r => !r.Include).Select(r => r.Edit.Id).ToHashSet();

        // Only the edits of rows still included are staged, so one edit out of two remains.
        var staged = Stage(profile, [.. plan.Where(e => !left.Contains(e.Id))]);

        Assert.Equal(1, changed);
        Assert.Equal([rows[1].Edit.Key], staged.Edits.Select(e => e.Key));
    }

    [Fact]
    public void A_swap_stages_two_edits_that_exchange_the_animals()
    {
        var (snap, profile, _) = Reserve();
        var (a, b) = (Seed(snap, 11), Seed(snap, 13));
        // Swapping an animal with itself gives no plan.
        Assert.Null(AnimalSwap.Plan(a, a, 3));
        var (toA, toB) = AnimalSwap.Plan(a, b, 3)!.Value;

        var staged = Stage(profile, toA, toB).Edits.ToDictionary(e => e.Key);

        // Each edit gives its animal the other's seed, weight and score: a receives 13 / 150 /
        // 180, and b receives 11 / 180 / 210.5.
        Assert.Equal((13u, 150f, 180f), (staged[toA.Key].Seed, staged[toA.Key].Weight, staged[toA.Key].Score));
        Assert.Equal((11u, 180f, 210.5f), (staged[toB.Key].Seed, staged[toB.Key].Weight, staged[toB.Key].Score));
    }

    [Fact]
    public void Undoing_a_staged_item_removes_it()
    {
        var (snap, profile, ranges) = Reserve();
        // One NewCoat edit and the AllFemales spawn plan together give two history entries.
        var pending = Stage(profile, AnimalChanger.Preset(Seed(snap, 11), ChangerPreset.NewCoat, ranges, 3, new Random(1))!);
        pending.AddSpawnEdits(profile, SpawnRecipes.Plan(snap.Spawns, SpawnRecipe.AllFemales, ranges, 3, new Random(1)));

        var history = ChangeHistory.Build(snap, pending, new AppliedAnimalEdits());
        Assert.Equal(2, history.Count);
        foreach (var entry in history)
        {
            // For staged entries the undo callback removes them from the queue by id, and the
            // label reads "Remove".
            var row = new ChangeRow(entry, e => pending.Remove(e.Id));
            Assert.Equal("Remove", row.UndoLabel);
            row.UndoCommand.Execute(null);
        }
        pending.Save();

        Assert.Equal(0, PendingAnimalEdits.Load().Count);
    }

    [Fact]
    public void The_history_lists_staged_and_applied_changes_with_their_states()
    {
        var (snap, profile, ranges) = Reserve();
        // PopulationWrittenUtc is when the game last wrote the population file. Applied edits
        // recorded before or after that time end up in different states.
        var written = snap.PopulationWrittenUtc!.Value;
        var applied = new AppliedAnimalEdits();
        // Before the game rewrote the file: one still at its slot, one whose seed is gone; after it: not counted yet.
        applied.Record(profile, [AnimalEdit.For(Seed(snap, 11), 3, "Diamond") with { Score = 210 }], written.AddHours(-2));
        applied.Record(profile, [AnimalEdit.For(Seed(snap, 12), 3, "New coat") with { Seed = 99 }], written.AddHours(-1));
        applied.Record(profile, [AnimalEdit.For(Seed(snap, 13), 3, "Heavy") with { Weight = 160 }], written.AddMinutes(10));
        // A staged MaxWeight edit for seed 13 is added, and it comes first in the history.
        var pending = Stage(profile, AnimalChanger.Preset(Seed(snap, 13), ChangerPreset.MaxWeight, ranges, 3, new Random(1))!);

        var history = ChangeHistory.Build(snap, pending, applied);

        // The history lists the staged edit first, then the applied ones in the order they were
        // recorded. Only the superseded edit, whose seed has gone, cannot be undone.
        Assert.Equal([(ChangeState.Staged, true), (ChangeState.Applied, true), (ChangeState.Superseded, false), (ChangeState.Countable, true)],
            history.Select(e => (e.State, e.CanUndo)));
        // Staged entries read "Remove" and all others read "Undo", even when CanUndo is false.
        Assert.Equal(["Remove", "Undo", "Undo", "Undo"], history.Select(e => new ChangeRow(e, _ => { }).UndoLabel));
    }
}
