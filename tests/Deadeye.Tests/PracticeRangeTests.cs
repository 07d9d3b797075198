/*
 * Checks the practice range and the ballistics helpers: a seeded single shot at a standing target,
 * a comparison of the same setup with and without lead, and how the drop below the sight line
 * changes around the zero distance.
 */
using Deadeye.Interop;

namespace Deadeye.Tests;

public class PracticeRangeTests
{
    [Fact]
    public void A_shot_at_a_standing_animal_hits_the_vitals()
    {
        var range = new PracticeRange { Scenario = RangeScenario.Standing, Distance = 200 };
        // The seeded Random makes the shot repeatable, so the hit and the zero speed hold on every
        // run.
        var shot = range.Fire(5, new Random(3));

        Assert.True(shot.Hit, $"missed by {shot.Miss:0.000} m");
        Assert.Equal(0, shot.Speed);
    }

    [Fact]
    public void Compare_a_moving_animal_is_missed_without_lead_and_hit_with_it()
    {
        var range = new PracticeRange();
        var led = new BallisticSetup(820, 100, true, true);
        // The two setups differ only in Lead, and the asserts below read steady[0] as the led
        // setup and steady[1] as the one without lead.
        var rows = range.Compare([led, led with { Lead = false }], 40);

        var steady = rows.Where(r => r.Scenario == RangeScenario.Steady).ToList();
        Assert.True(steady[0].HitRate > 0.9, steady[0].HitLabel);
        Assert.Equal(0, steady[1].Hits);
        Assert.Equal(RangeScenario.Steady, range.Scenario);
    }

    [Fact]
    public void The_drop_below_sight_is_none_at_the_zero_and_grows_past_it()
    {
        var setup = new BallisticSetup(820, 100, true, true);
        Assert.Equal(0, Ballistics.DropBelowSight(100, setup), 9);
        Assert.True(Ballistics.DropBelowSight(50, setup) < 0);
        Assert.True(Ballistics.DropBelowSight(300, setup) > Ballistics.DropBelowSight(200, setup));
        Assert.True(Ballistics.DropBelowSight(200, setup) > 0);

        // The round itself crosses a level sight line at the zero.
        var eye = new Vec3(0, 1.6, 0);
        // After the flight time to 100 along +Z, the round should be back at eye height.
        var at = Ballistics.At(eye, new Vec3(0, 0, 1), Ballistics.FlightTime(100, setup), setup);
        Assert.Equal(eye.Y, at.Y, 3);
    }
}
