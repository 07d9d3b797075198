/*
 * Reads the Standard save through GameSnapshotReader and checks what reaches the snapshot and
 * which files are required or optional. It also covers the live rescan under MainViewModel, and
 * how HuntSession keeps selections, pins and zone forecasts.
 */
using Deadeye.Core;
using Deadeye.Domain;
using Deadeye.GameData;
using Deadeye.ViewModels;
using static Deadeye.Tests.SaveFiles;

namespace Deadeye.Tests;

public class SaveReadTests
{
    [Fact]
    public void A_save_folder_reads_into_a_snapshot()
    {
        var snap = GameSnapshotReader.Read(Standard(reserve: 3));

        Assert.Equal(3, snap.ReserveIndex);
        Assert.Equal(6.5, snap.TimeOfDayHours);
        // The position is the x and z of the chain entry for reserve 3.
        Assert.Equal(new Vec2(100, 200), snap.PlayerPosition);
        Assert.Equal(2, snap.Herds.Count);
        Assert.Equal(["Red Deer"], snap.Species.Select(s => s.Name));
        Assert.Equal(3, snap.Animals.Count);
        // Rank 1 goes to the highest score: 210.5 beats 180 and 0, so the pick is the 180 kg
        // animal with seed 11.
        var best = snap.Animals.Single(a => a.Rank == 1);
        Assert.Equal((Sex.Male, 180.0, 210.5, 11u), (best.Sex, best.WeightKg, best.Score, best.Seed));
        var zone = Assert.Single(snap.Zones);
        Assert.Equal((NeedKind.Drink, new Vec2(300, 400)), (zone.Kind, zone.Position));
        // The herd is expected at the position of the need zone its zone id points to.
        Assert.Equal(new Vec2(300, 400), snap.Herds[0].Location);
        Assert.Equal([Medal.Bronze, Medal.Diamond], snap.Harvests.Select(h => h.Medal));
        Assert.Equal(new ProfileRecord(12, 3400, 1500, 2, 1), snap.Profile);
        Assert.Single(snap.Spawns);
        // One of the four pressure-map bytes is non-zero.
        Assert.Equal(1, snap.PressuredCells);
        Assert.Empty(snap.Warnings);
    }

    [Fact]
    public void A_missing_or_empty_required_file_throws_and_a_missing_optional_one_warns()
    {
        var folder = Standard();
        // Without the population file the read still succeeds, with no animals and one warning.
        File.Delete(Path.Combine(folder.Path, "animal_population_3"));
        var snap = GameSnapshotReader.Read(folder);
        Assert.Empty(snap.Animals);
        Assert.Single(snap.Warnings);

        File.WriteAllText(Path.Combine(folder.Path, "hunting_log_adf"), "broken");
        Assert.Contains(GameSnapshotReader.Read(folder).Warnings, w => w.StartsWith("hunting_log_adf"));

        // A reserve file of zeros and a missing reserve file both throw, so this file is required.
        File.WriteAllBytes(Path.Combine(folder.Path, "reserveworlddata_adf"), new byte[64]);
        Assert.Throws<InvalidDataException>(() => GameSnapshotReader.Read(folder));
        File.Delete(Path.Combine(folder.Path, "reserveworlddata_adf"));
        Assert.Throws<InvalidDataException>(() => GameSnapshotReader.Read(folder));
    }

    [Fact]
    public void The_start_reads_the_save_and_rescans_when_the_game_writes_it()
    {
        var folder = Standard();
        using var main = new MainViewModel(new AppSettings { SaveFolder = folder.Path });
        var session = Assert.IsType<HuntSession>(main.Session);
        Assert.Null(main.Problem);
        Assert.Equal(3, session.Snapshot.Animals.Count);

        using var replaced = new ManualResetEventSlim();
        session.SnapshotReplaced += replaced.Set;
        // Rewriting the population file with one animal must raise SnapshotReplaced; the wait
        // allows up to ten seconds for the rescan.
        Write(folder.Path, "animal_population_3", S("Populations", ("Populations", A("List", Population(0, []),
            Population(PopulationHash, [Herd(0x1A2B3C4D, Animal(1, 180, 210.5, 11, 101))])))));
        Assert.True(replaced.Wait(TimeSpan.FromSeconds(10)));
        Assert.Single(session.Snapshot.Animals);
    }

    [Fact]
    public void Without_a_save_the_start_says_so()
    {
        using var main = new MainViewModel(new AppSettings { SaveFolder = Directory.CreateTempSubdirectory().FullName });
        Assert.Null(main.Session);
        Assert.NotNull(main.Problem);
    }

    [Fact]
    public void Replace_keeps_the_selected_animal_by_id()
    {
        var folder = Standard();
        var session = new HuntSession(GameSnapshotReader.Read(folder), new PinStore(Path.GetTempFileName()));
        session.SelectAnimal(session.Snapshot.Animals[1]);

        // A fresh read builds new animal objects, so Assert.Same shows the selection moved to the
        // new object with the same id.
        session.Replace(GameSnapshotReader.Read(folder));

        Assert.Same(session.Snapshot.Animals[1], session.SelectedAnimal);
        Assert.Same(session.SelectedAnimal, session.Inspected);
    }

    [Fact]
    public void A_pin_persists_through_the_pin_store()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "pins.json");
        var snap = GameSnapshotReader.Read(Standard());
        var session = new HuntSession(snap, new PinStore(path));

        Assert.True(session.TogglePin(snap.Animals[0]));

        // A separate store on the same path sees the pin, so TogglePin saved it; the pin's
        // position is the herd's zone at 300, 400.
        var store = new PinStore(path);
        store.Load();
        var pin = Assert.Single(store.Items);
        Assert.Equal((snap.Animals[0].Id, new Vec2(300, 400)), (pin.AnimalId, pin.Position));
        Assert.True(new HuntSession(GameSnapshotReader.Read(snap.Folder), store).Snapshot.Animals[0].IsPinned);
    }

    [Fact]
    public void The_zone_forecast_tells_open_now_or_hours_until_open()
    {
        var herd = GameSnapshotReader.Read(Standard()).Herds[0];

        var inside = HuntSession.Forecast(herd, 6);
        Assert.True(inside.IsActive);
        Assert.Equal("Active now · until 09:00", inside.WhenLabel);

        // At 22:00 the zone next opens at 05:00, 24 - 22 + 5 = 7 hours later.
        var outside = HuntSession.Forecast(herd, 22);
        Assert.False(outside.IsActive);
        Assert.Equal(7, outside.HoursUntil);
    }
}
