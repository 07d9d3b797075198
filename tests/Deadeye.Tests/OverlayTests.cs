/*
 * Checks the overlay helpers with fixed positions and clocks. The spotter calls out animals on a
 * timer. The spook watch links bolting animals to the last shot. Zone alerts announce opening
 * times once. Trophy tags are moved apart, and world markers behind the camera are dropped.
 */
using Deadeye.Domain;
using Deadeye.Interop;
using Deadeye.ViewModels;

namespace Deadeye.Tests;

public class OverlayTests
{
    [Fact]
    public void The_spotter_calls_the_nearest_new_animal_once_and_again_only_after_it_has_moved_on()
    {
        var spotter = new Spotter();
        Vec3 me = new(0, 0, 0), north = new(0, 0, -1);
        var doe = new SpotterAnimal(1, "Red Deer", "deer", new Vec3(0, 0, -50), true, 0);
        var fox = new SpotterAnimal(2, "Red Fox", "others", new Vec3(0, 0, 150), null, 0);

        // The nearest animal is called first: the doe 50 m along the facing direction. Its true
        // flag appears as "(female)".
        Assert.Equal("Spotter · Red Deer (female) · 50 m ahead", spotter.Next(me, north, [fox, doe], 0)!.Hud);
        Assert.Null(spotter.Next(me, north, [fox, doe], 1000));
        // Nothing is called 1000 ms after the first call, but by 4000 ms the fox, which has not
        // been called yet, gets its turn.
        Assert.Equal(2ul, spotter.Next(me, north, [fox, doe], 4000)!.Character);
        Assert.Null(spotter.Next(me, north, [fox, doe], 60_000));
        Assert.Null(spotter.Next(me, north, [fox], 100_000));
        Assert.Null(spotter.Next(me, north, [fox], 155_000));
        // The doe is missing from 100 000 ms and appears again at 156 000 ms, and only then is it
        // called again.
        Assert.Equal(1ul, spotter.Next(me, north, [fox, doe], 156_000)!.Character);
    }

    [Fact]
    public void The_spook_watch_blames_the_shot_when_animals_bolt_right_after_it()
    {
        var watch = new SpookWatch();
        static SpookAnimal Deer(ulong c, double x, double speed) => new(c, "Red Deer", "deer", new Vec3(x, 0, 100), speed);
        var now = new DateTime(2024, 5, 1, 6, 0, 0);

        Assert.Empty(watch.Step(0, now, default, 0, false, [Deer(1, 0, 0), Deer(2, 10, 0)], _ => false, _ => false));
        watch.LastShotMs = 1000;
        var bolt = Assert.Single(watch.Step(2000, now, default, 0, false, [Deer(1, 0, 8), Deer(2, 10, 8)], _ => false, _ => false));
        // Both deer start moving at speed 8 within a second of the shot, so they form one event of
        // 2. The distance is 100 m from the origin to the deer.
        Assert.Equal((2, "your shot (it heard the gunfire 100 m off)", true), (bolt.Count, bolt.Cause, bolt.Known));
    }

    [Fact]
    public void Zone_alerts_say_a_zone_opens_soon_and_then_that_it_is_open_once_each()
    {
        var alerts = new ZoneAlerts();
        AlertZone[] zones = [new("z1", "Red Deer", "Feeding", 6, 9, new Vec2(0, -300))];
        var me = new Vec2(0, 0);

        // At hour 5.8 the zone opens in 0.2 h, which is 12 min. It lies 300 m at negative Y,
        // reported as north.
        Assert.Equal(["Red Deer feeding opens in 12 min · 300 m N"], alerts.Due(5.8, me, zones));
        Assert.Empty(alerts.Due(5.9, me, zones));
        Assert.Equal(["Red Deer feeding is open now, until 09:00 · 300 m N"], alerts.Due(6.1, me, zones));
        Assert.Empty(alerts.Due(7, me, zones));
    }

    [Fact]
    public void Trophy_tags_that_overlap_are_pushed_apart_and_markers_behind_the_camera_are_dropped()
    {
        var cam = new CameraPose(new Vec3(0, 0, 0), new Vec3(0, 0, -1), new Vec3(1, 0, 0), new Vec3(0, 1, 0));

        var tags = TrophyXray.Tags(cam, Math.PI / 3, 1920, 1080,
            [(1, new Vec3(0, 0, -50), "Moose", TrophyTone.Male), (2, new Vec3(0.2, 0, -60), "Moose", TrophyTone.Female)]);
        Assert.Equal([2ul, 1ul], tags.Select(t => t.Character));
        // The two tags overlap on screen, so the farther one (2) comes first and sits exactly one
        // TagHeight above the nearer one.
        Assert.Equal(tags[1].Y - TrophyXray.TagHeight, tags[0].Y, 6);
        Assert.False(TrophyXray.Overlaps(tags[0], tags[1]));

        var markers = WorldMarkers.Layout(cam, Math.PI / 3, 1920, 1080,
            [new MarkerPoint(new Vec3(0, 0, -100), "Ahead", "", MarkerKind.Pin, false), new MarkerPoint(new Vec3(0, 0, 100), "Behind", "", MarkerKind.Pin, false)]);
        Assert.Equal("Ahead", Assert.Single(markers).Name);
    }
}
