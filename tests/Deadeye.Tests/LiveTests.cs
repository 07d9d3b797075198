/*
 * Checks live-map features. Saved spots are stored per player and reserve. A recorded path is
 * saved and replayed, with interpolation between points but not across a marked jump. There is
 * back and forward travel history, live animals become radar markers, and animal models are found
 * in the game's bundles.
 */
using Deadeye.Domain;
using Deadeye.GameData;
using Deadeye.Interop;
using Deadeye.ViewModels;
using static Deadeye.Tests.SaveFiles;

namespace Deadeye.Tests;

public class LiveTests
{
    [Fact]
    public void Saved_spots_are_kept_per_reserve_across_reloads()
    {
        var book = SpotBook.Load();
        var first = book.Add("me", 3, new Vec3(1, 2, 3), "  Ridge ");
        var second = book.Add("me", 3, new Vec3(4, 5, 6));
        book.Add("me", 5, new Vec3(7, 8, 9));
        book.Save();

        var again = SpotBook.Load();
        // The given name is trimmed, and a spot added without a name is called "Spot 2" as the
        // second spot in that reserve. Map takes the position's X and Z.
        Assert.Equal(["Ridge", "Spot 2"], again.For("me", 3).Select(s => s.Name));
        Assert.Equal(new Vec2(1, 3), again.For("me", 3)[0].Map);
        Assert.True(again.Rename("me", 3, second.Id, "Creek"));
        Assert.False(again.Rename("me", 3, first.Id, " "));
        Assert.True(again.Remove("me", 3, first.Id));
        Assert.False(again.Remove("me", 5, first.Id));
        again.Save();

        var last = SpotBook.Load();
        Assert.Equal(["Creek"], last.For("me", 3).Select(s => s.Name));
        Assert.Single(last.For("me", 5));
    }

    [Fact]
    public void A_recorded_walk_is_saved_and_replays_between_its_points_but_not_across_a_teleport()
    {
        var start = new DateTime(2024, 5, 1, 6, 0, 0, DateTimeKind.Utc);
        var recorder = new PathRecorder("walker", 7);
        // Five samples, one second and ten units apart, are all accepted. The sample half a second
        // later is refused.
        for (int s = 0; s <= 4; s++) Assert.True(recorder.Add(new Vec3(s * 10, 0, 0), 6 + s / 3600.0, start.AddSeconds(s)));
        Assert.False(recorder.Add(new Vec3(40.5, 0, 0), null, start.AddSeconds(4.5)));
        recorder.MarkJump();
        recorder.Add(new Vec3(1000, 0, 0), null, start.AddSeconds(5));
        recorder.Save();

        var file = Assert.Single(TrackStore.List("walker", 7));
        var track = Assert.IsType<PathTrack>(TrackStore.Load(file));
        Assert.Equal((6, 1, 5.0), (track.Points.Count, track.Jumps, track.Duration.TotalSeconds));
        // At(0.3) falls 1.5 s into the 5 s track, halfway between x 10 and 20, so it gives 15.
        Assert.Equal(15, track.At(0.3)!.Value.X, 3);
        // At(0.9) falls 4.5 s in, between 40 and 1000, but a jump lies between them, so the later
        // point is returned as it is instead of a blend.
        Assert.Equal(1000, track.At(0.9)!.Value.X);
        Assert.Null(TrackStore.Load(Path.Combine(Path.GetTempPath(), "no-such.trk")));
    }

    [Fact]
    public void Travel_goes_back_and_forward_and_a_new_jump_drops_the_way_forward()
    {
        static TravelStop At(double x) => new(new Vec3(x, 0, 0), null, "x" + x);
        var travel = new TravelHistory();
        travel.Record(At(1));
        travel.Record(At(2));

        // Back is given the current stop and returns the one before it. The stops it steps past
        // become the way forward.
        Assert.Equal(At(2), travel.Back(At(3)));
        Assert.Equal(At(1), travel.Back(At(2)));
        Assert.Null(travel.Back(At(1)));
        Assert.Equal(At(2), travel.Forward(At(1)));
        Assert.True(travel.CanForward);

        travel.Record(At(9));
        Assert.False(travel.CanForward);
        // Recording after going back clears the way forward, and BackStops lists the newest stop
        // first.
        Assert.Equal(["x9", "x1"], travel.BackStops.Select(s => s.Label));
    }

    [Fact]
    public void Live_animals_become_map_markers_with_their_tones_and_the_radar_can_hide_birds()
    {
        var session = new HuntSession(GameSnapshotReader.Read(Standard()), new PinStore());
        session.ToneFor = c => c == 1 ? EspTone.Wounded : EspTone.None;
        static LiveAnimal Animal(ulong c, string kind) => new(c, kind, AnimalEsp.GroupOf(kind), new Vec3(c * 10, 5, 20), null, 0);

        session.SetLiveAnimals([Animal(1, "red_deer"), Animal(2, "mallard"), Animal(3, "gray_wolf")]);

        var deer = session.LiveAnimals[0];
        // A position (10, 5, 20) becomes the map point (10, 20) with height 5. The tone comes from
        // ToneFor for character 1.
        Assert.Equal(("Red Deer", "deer", EspTone.Wounded, new Vec2(10, 20), 5.0), (deer.Name, deer.Group, deer.Tone, deer.At, deer.Height));
        Assert.True(session.LiveAnimals[2].Predator);
        Assert.Equal(3, session.ShownLiveAnimals.Count);
        session.RadarFilter = HuntSession.RadarNoBirds;
        // The filter hides only the mallard, which is character 2.
        Assert.Equal([1ul, 3ul], session.ShownLiveAnimals.Select(a => a.Character));
    }

    [Fact]
    public void Without_a_model_list_the_link_knows_the_animal_models_in_the_games_bundles()
    {
        const string wolf = "models/hp_characters/animals/gray_wolf/gray_wolf_male_01.modelc";
        var game = GameFolder.Create(("editor/entities/hp_characters/animals/gray_wolf.ee",
            GameFolder.Bundle((wolf, [1]), ("models/hp_weapons/rifle/rifle.modelc", [2]))));
        AnimalLooks.ReadGame(game);
        Assert.Equal(1, AnimalLooks.Count);
        // Only the model under the animals path is counted, and it can be found by the Lookup3
        // hash of its path.
        Assert.Equal("gray_wolf", AnimalLooks.Find(Lookup3.Hash(wolf))?.Species);
    }
}
