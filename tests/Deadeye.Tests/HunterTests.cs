/*
 * Checks the hunter page end to end. Naming an unknown species writes the trimmed name to settings
 * and shows it on the next snapshot read. Money and point edits are queued as pending progress for
 * one profile, can be reloaded and can be cancelled.
 */
using Deadeye.Core;
using Deadeye.Domain;
using Deadeye.GameData;
using Deadeye.ViewModels;
using static Deadeye.Tests.SaveFiles;

namespace Deadeye.Tests;

public class HunterTests
{
    [Fact]
    public void A_species_named_on_the_hunter_page_is_saved_to_settings_and_shows_on_the_next_read()
    {
        var folder = Standard();
        // This population's species hash has no name yet, so the page lists it as an unnamed
        // "species:" item.
        Write(folder.Path, "animal_population_3", S("Populations", ("Populations", A("List", Population(0, []),
            Population(0xC0FFEE01, [Herd(0x1A2B3C4D, Animal(1, 180, 210.5, 11, 101))])))));
        var settings = new AppSettings { SaveFolder = folder.Path };
        using var main = new MainViewModel(settings);
        var hunter = Assert.IsType<HunterViewModel>(main.Hunter);
        var item = Assert.Single(hunter.Unnamed, i => i.Code.StartsWith("species:"));

        item.Text = " Moose ";
        hunter.SaveNameCommand.Execute(item);

        // The spaces around the name are trimmed, and it is stored under the hash written as
        // upper-case hex.
        Assert.Equal("Moose", AppSettings.Load().SpeciesNames["C0FFEE01"]);
        Assert.Equal("Moose", Assert.Single(main.Session!.Snapshot.Species).Name);
        Assert.DoesNotContain(hunter.Unnamed, i => i.Code.StartsWith("species:"));
    }

    [Fact]
    public void Money_and_points_are_queued_counted_reloaded_for_the_same_profile_and_dropped()
    {
        var session = Session(Standard());
        var hunter = new HunterViewModel(session, new AppSettings(), () => { });
        (int Count, bool Waiting) queued = default;
        hunter.ProgressQueued += (n, waiting) => queued = (n, waiting);

        // A bad box queues nothing, not even the good ones.
        hunter.CashText = "5000";
        hunter.PerkPointsText = "lots";
        hunter.SaveProgressCommand.Execute(null);
        Assert.True(hunter.ProgressIsError);
        Assert.Equal(0, PendingProgress.Load().Count);

        hunter.PerkPointsText = "7";
        hunter.SaveProgressCommand.Execute(null);
        var saved = PendingProgress.Load();
        // Cash and perk points were filled in and skill points were left empty, so two values are
        // queued and the event reports (2, true).
        Assert.Equal((5000L, (int?)null, (int?)7, 2), (saved.Cash, saved.SkillPoints, saved.PerkPoints, saved.Count));
        Assert.Equal((2, true), queued);

        // Reopened on the same save the queue is waiting; on another profile it is not.
        Assert.Equal(2, new HunterViewModel(session, new AppSettings(), () => { }).PendingProgressCount);
        // A second Standard() folder is treated as another profile, so the queue written for the
        // first session does not show for it.
        Assert.Equal(0, new HunterViewModel(Session(Standard()), new AppSettings(), () => { }).PendingProgressCount);

        hunter.CancelProgressCommand.Execute(null);
        Assert.Equal(0, PendingProgress.Load().Count);
        Assert.Equal((0, false), queued);
    }

    private static HuntSession Session(SaveFolder folder) =>
        new(GameSnapshotReader.Read(folder), new PinStore(Path.GetTempFileName()));
}
