/*
 * Drives TrophiesViewModel over a session built from the Standard save, whose log holds one
 * harvest plus the species' top one. It checks how scope and medal filters narrow the list while
 * the session keeps the selection.
 */
using Deadeye.Domain;
using Deadeye.GameData;
using Deadeye.ViewModels;
using static Deadeye.Tests.SaveFiles;

namespace Deadeye.Tests;

public class TrophiesTests
{
    [Fact]
    public void The_filters_narrow_the_harvest_log_and_the_selection_follows_the_session()
    {
        var session = new HuntSession(GameSnapshotReader.Read(Standard()), new PinStore(Path.GetTempFileName()));
        var trophies = new TrophiesViewModel(session);
        Assert.Equal(2, trophies.Results.Count);
        Assert.Equal(["All species", "Red Deer"], trophies.SpeciesOptions.Select(o => o.Label));

        // Under this scope only the top harvest remains.
        trophies.ScopeFilter = trophies.ScopeOptions.Single(o => o.Label == "Best per species");
        var best = Assert.Single(trophies.Results);
        Assert.True(best.IsTopHarvest);
        trophies.SelectedHarvest = best;
        Assert.Same(best, session.SelectedHarvest);

        // The best one is no bronze: nothing matches, and the pick leaves the list but not the session.
        trophies.MedalFilter = trophies.MedalOptions.Single(o => o.Label == "Bronze");
        Assert.True(trophies.IsEmpty);
        Assert.Equal("No harvests match", trophies.EmptyTitle);
        Assert.Null(trophies.SelectedHarvest);
        Assert.Same(best, session.SelectedHarvest);

        // Clearing the filters brings both harvests back and reselects the one the session still
        // holds.
        trophies.ClearFiltersCommand.Execute(null);
        Assert.Equal(2, trophies.Results.Count);
        Assert.Same(best, trophies.SelectedHarvest);
    }
}
