using Deadeye.Core;
using Deadeye.GameData;
using Deadeye.ViewModels;
using static Deadeye.Tests.SaveFiles;

namespace Deadeye.Tests;

public class ApplyTests
{
    [Fact]
    public void The_trophy_rules_keep_a_Diamond_and_skip_a_Bronze_under_a_Gold_minimum()
    {
        var species = GameSnapshotReader.Read(Standard()).Species[0];
        HarvestRecord Harvest(Medal m) => new() { Id = "h", Species = species, Score = 200, Medal = m, When = DateTime.Now, IsTopHarvest = false };
        var rules = new TrophyRules(Medal.Gold, false, []);

        Assert.Equal(["Diamond"], TrophyAutoSave.Reasons(Harvest(Medal.Diamond), null, rules));
        Assert.Empty(TrophyAutoSave.Reasons(Harvest(Medal.Bronze), null, rules));
        var greatOnes = new PlayerSettings { AutoSaveTrophies = true, TrophyMinMedal = "GreatOne", TrophyRareCoat = false };
        Assert.Equal("On: a backup when a harvest is a Great One or better.", new TrophyAutoSaveViewModel(greatOnes).Summary);
    }
}
