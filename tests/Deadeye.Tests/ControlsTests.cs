/*
 * FakeGame implements every control's IO interface over a dictionary of animals and a player. It
 * records each move, velocity, shot and safe-mode call so the tests can assert on them. Most tests
 * set Manual and call Step with chosen millisecond times and time deltas, which makes each run
 * deterministic. The last test goes through ControlsViewModel, where a control runs on its own
 * once a game link exists, so the test polls until the effect appears.
 */
using Deadeye.Domain;
using Deadeye.GameData;
using Deadeye.Interop;
using Deadeye.ViewModels;

namespace Deadeye.Tests;

/// <summary>A stand-in for the running game behind every control's seam: animals with positions and velocities, a
/// player, a camera at eye height looking along +Z, and a fire button.</summary>
sealed class FakeGame : IAnimalMoverIo, IRodeoIo, IGravityIo, IAutoHuntIo, ITracerIo, IHitWatchIo
{
    /// <summary>
    /// A Beast holds mutable state for one animal; its Velocity changes only through Put.
    /// </summary>
    public sealed class Beast(string name, string group, Vec3 at)
    {
        public string Name = name, Group = group;
        public Vec3 At = at, Velocity;
        public bool Hurt;
    }

    /// <summary>
    /// The animals are keyed by character id, which every IO call uses.
    /// </summary>
    public readonly Dictionary<ulong, Beast> Beasts = [];
    public Vec3 Player;
    public Vec3? PlayerVelocity;
    /// <summary>
    /// Every Safe call is appended in order, so a test can check that a start came before a stop.
    /// </summary>
    public readonly List<bool> SafeCalls = [];
    /// <summary>
    /// Puts counts only successful moves, and Shots counts Fire calls.
    /// </summary>
    public int Puts, Shots;
    /// <summary>
    /// This is the target of the last AimAt call, and Fire hurts that animal.
    /// </summary>
    private ulong _aimed;

    /// <summary>
    /// The eye sits 1.6 m above the player, and the other three vectors are +Z, +X and +Y, matching
    /// a level view along +Z.
    /// </summary>
    public CameraPose View => new(Player + new Vec3(0, 1.6, 0), new Vec3(0, 0, 1), new Vec3(1, 0, 0), new Vec3(0, 1, 0));

    /// <summary>
    /// Add returns the game so calls can be chained, and reusing an id replaces that animal.
    /// </summary>
    public FakeGame Add(ulong id, string name, string group, Vec3 at, bool hurt = false)
    {
        Beasts[id] = new Beast(name, group, at) { Hurt = hurt };
        return this;
    }

    public Vec3? Me() => Player;
    public IReadOnlyList<AimCandidate> Animals() => Beasts.Select(b => new AimCandidate(b.Key, b.Value.Name, b.Value.Group, b.Value.At)).ToList();
    /// <summary>
    /// An unknown id gives null here and in Hurt.
    /// </summary>
    public Vec3? AnimalAt(ulong character) => Beasts.TryGetValue(character, out var b) ? b.At : null;
    public bool? Hurt(ulong character) => Beasts.TryGetValue(character, out var b) ? b.Hurt : null;

    /// <summary>
    /// An unknown id returns false and leaves Puts unchanged. Otherwise the position and velocity
    /// are both replaced.
    /// </summary>
    public bool Put(ulong character, Vec3 at, Vec3 velocity)
    {
        if (!Beasts.TryGetValue(character, out var b)) return false;
        (b.At, b.Velocity) = (at, velocity);
        Puts++;
        return true;
    }

    (Vec3 Position, Vec3 Forward, Vec3 Up)? IRodeoIo.Pose(ulong c) => Beasts.TryGetValue(c, out var b) ? (b.At, new Vec3(0, 1, 0), new Vec3(0, 0, 1)) : null;
    /// <summary>
    /// The player's new pose is stored and the call always succeeds.
    /// </summary>
    public bool PutMe(Vec3 at, Vec3 velocity) { (Player, PlayerVelocity) = (at, velocity); return true; }
    public bool PutAnimal(ulong character, Vec3 at, Vec3 velocity) => Put(character, at, velocity);
    /// <summary>
    /// Each call is recorded with true for a start and false for a stop.
    /// </summary>
    public void Safe(bool start) => SafeCalls.Add(start);

    public CameraPose? Camera() => View;
    (Vec3 Position, Vec3 Velocity)? IGravityIo.Pose(ulong c) => Beasts.TryGetValue(c, out var b) ? (b.At, b.Velocity) : null;

    /// <summary>
    /// Tests toggle this value to simulate pressing and releasing the fire button.
    /// </summary>
    public bool FireHeld { get; set; }

    /// <summary>
    /// This is the same animal list as the other Animals method, in tuple form for the hit watch.
    /// </summary>
    IReadOnlyList<(ulong Character, string Name, Vec3 At)> IHitWatchIo.Animals() => Beasts.Select(b => (b.Key, b.Value.Name, b.Value.At)).ToList();

    /// <summary>Where the AI hunter's targets come from when the program hands them in (the Live page's radar).</summary>
    public Func<IEnumerable<HuntTarget>>? Radar;
    /// <summary>
    /// When Radar is set it supplies the targets; otherwise every beast is a target at its current
    /// position.
    /// </summary>
    public IEnumerable<HuntTarget> Targets() => Radar?.Invoke() ?? Beasts.Select(b => new HuntTarget(b.Key, b.Value.Name, b.Value.At));
    public Vec3? Drawn(ulong character) => AnimalAt(character);
    /// <summary>
    /// The view always reads level, and the view-turning calls do nothing, so aiming depends only
    /// on AimAt.
    /// </summary>
    public double? ViewPitch() => 0;
    public Task LevelView(double pitch, CancellationToken token) => Task.CompletedTask;
    public void TurnView(double degrees) { }
    public Task DrawWeapon() => Task.CompletedTask;
    /// <summary>
    /// Shouldering always succeeds at once.
    /// </summary>
    public Task<bool> Shoulder(CancellationToken token) => Task.FromResult(true);
    public void StopAiming() { }
    /// <summary>
    /// Aiming always succeeds instantly and only remembers the target.
    /// </summary>
    public bool AimAt(ulong character, double toleranceDegrees, TimeSpan within, CancellationToken token) { _aimed = character; return true; }

    /// <summary>Every shot hits what was aimed at.</summary>
    public void Fire() { Shots++; Beasts[_aimed].Hurt = true; }
    /// <summary>
    /// Bringing an animal is reported as unavailable, and BringAndShoot fails.
    /// </summary>
    public bool CanBring => false;
    public Task<bool> BringAndShoot(ulong character, string name, double ahead, CancellationToken token) => Task.FromResult(false);
    public void Hold(ulong character) { }
    /// <summary>
    /// An animal can be harvested from afar once it is hurt.
    /// </summary>
    public bool HarvestsFromAfar(ulong character) => Hurt(character) == true;
    public Task<bool> Harvest(ulong character, CancellationToken token) => Task.FromResult(true);
    /// <summary>
    /// The player teleports to the spot: map X and Y become world X and Z, at the given height.
    /// </summary>
    public Task<bool> GoTo(Vec2 at, double height, string name) { Player = new Vec3(at.X, height, at.Y); return Task.FromResult(true); }
    /// <summary>
    /// The player stops within metres short of the target along -Z. For example, a target at (0, 1,
    /// 40) with within = 5 puts the player at (0, 1, 35).
    /// </summary>
    public Task<bool> GoNear(Vec3 at, double within, string name) => GoTo(new Vec2(at.X, at.Z - within), at.Y, name);
}

public class ControlsTests
{
    [Fact]
    public void The_lure_pulls_the_nearest_animals_to_25_m_and_leaves_birds_and_far_ones()
    {
        // The mallard is in the birds group and the moose is 400 m away, so only the deer at 100 m
        // becomes a member.
        var game = new FakeGame().Add(1, "Red Deer", "deer", new(0, 0, 100)).Add(2, "Mallard", "birds", new(0, 0, 50)).Add(3, "Moose", "deer", new(0, 0, 400));
        var lure = new AnimalLure(game) { Manual = true };
        lure.Enabled = true;
        Assert.Equal([1ul], lure.Members);
        // The loop runs up to 200 steps of 100 ms each with dt 0.1 s, stopping as soon as no
        // animal is still moving in.
        for (int i = 0; i < 200 && lure.Count > 0; i++) lure.Step(i * 100, 0.1);

        // The player stays at the origin, and the deer ends 25 m away, checked to 3 decimal
        // places.
        Assert.Equal(25, game.Beasts[1].At.HorizontalDistanceTo(game.Player), 3);
        Assert.Equal((1, 0), (lure.Arrived, lure.Count));
        Assert.Equal(new Vec3(0, 0, 50), game.Beasts[2].At);

        // The game keeps floats: an animal brought to StopAt reads a little beyond it, and has arrived.
        var near = new FakeGame().Add(1, "Red Deer", "deer", new(0, 0, AnimalLure.StopAt + 4e-5));
        var held = new AnimalLure(near) { Manual = true };
        held.Enabled = true;
        held.Step(0, 0.1);
        Assert.Equal((1, 0, default(Vec3)), (held.Arrived, held.Count, near.Beasts[1].Velocity));
    }

    [Fact]
    public void The_tornado_rings_the_player_and_flings_its_animals_out_when_turned_off()
    {
        // The deer starts about 7.07 m out and the wolf 20 m out, and both must end at Ring.
        var game = new FakeGame().Add(1, "Red Deer", "deer", new(5, 0, 5)).Add(2, "Gray Wolf", "wolves", new(-20, 0, 0));
        var tornado = new AnimalTornado(game) { Manual = true };
        tornado.Enabled = true;
        // The first Step at 0 ms sets up timing, and the second, 1000 ms later, moves the animals.
        tornado.Step(0, 0);
        tornado.Step(1000, 0.1);
        Assert.All(game.Beasts.Values, b => Assert.Equal(AnimalTornado.Ring, b.At.HorizontalDistanceTo(game.Player), 3));

        // Turning the tornado off empties Members and gives each animal FlingUp vertically and
        // FlingOut horizontally, rounded to 3 places.
        tornado.Enabled = false;
        Assert.Empty(tornado.Members);
        Assert.All(game.Beasts.Values, b => Assert.Equal((AnimalTornado.FlingUp, AnimalTornado.FlingOut),
            (b.Velocity.Y, Math.Round(new Vec3(b.Velocity.X, 0, b.Velocity.Z).HorizontalLength, 3))));
    }

    [Fact]
    public void The_stampede_runs_its_animals_across_the_view_ahead_of_the_player()
    {
        var game = new FakeGame().Add(1, "Red Deer", "deer", new(30, 0, -10)).Add(2, "Red Deer", "deer", new(-40, 0, 20));
        var stampede = new AnimalStampede(game, () => game.View) { Manual = true };
        stampede.Enabled = true;
        // The first Step sets up timing, and the one 2000 ms later places the herd.
        stampede.Step(0, 0);
        stampede.Step(2000, 0.1);

        // The camera looks along +Z: the herd runs along X, 16 m ahead, in lanes 3.2 m apart.
        Assert.Equal([AnimalStampede.Ahead - AnimalStampede.LaneGap, AnimalStampede.Ahead], game.Beasts.Values.Select(b => Math.Round(b.At.Z, 3)).Order());
        // Each animal runs along X at Speed in either direction, with no Z component.
        Assert.All(game.Beasts.Values, b => Assert.Equal((AnimalStampede.Speed, 0), (Math.Abs(b.Velocity.X), b.Velocity.Z)));
        stampede.Enabled = false;
        // After the stampede is turned off, a further Step must not move any animal, so Puts stays
        // the same.
        int puts = game.Puts;
        stampede.Step(2100, 0.1);
        Assert.Equal(puts, game.Puts);
    }

    [Fact]
    public void The_rodeo_mounts_the_nearest_unhurt_animal_and_ends_when_it_is_down()
    {
        // The mallard is nearest but is a bird, and the deer is already hurt, so the wolf at 10 m
        // is mounted.
        var game = new FakeGame().Add(1, "Red Deer", "deer", new(0, 0, 5), hurt: true).Add(2, "Gray Wolf", "wolves", new(0, 0, 10)).Add(3, "Mallard", "birds", new(0, 0, 2));
        var rodeo = new AnimalRodeo(game) { Manual = true };
        string? ended = null;
        rodeo.Ended += m => ended = m;
        rodeo.Enabled = true;
        Assert.Equal((true, 2ul), (rodeo.Enabled, rodeo.Mount));

        // NowMs is the rodeo's own clock, so this Step runs at the current time.
        rodeo.Step(rodeo.NowMs);
        // The player is placed on the wolf, lifted by BackHeight for the species id "gray_wolf"
        // and the wolves group.
        Assert.Equal(new Vec3(0, AnimalRodeo.BackHeight("gray_wolf", "wolves"), 10), game.Player);

        game.Beasts[2].Hurt = true;
        // Once the mount is hurt, the next step ends the rodeo, reports why, turns the control
        // off, and closes safe mode.
        rodeo.Step(rodeo.NowMs + 15);
        Assert.Equal("Rodeo over: the Gray Wolf is down", ended);
        Assert.False(rodeo.Enabled);
        Assert.Equal([true, false], game.SafeCalls);
    }

    [Fact]
    public void The_gravity_gun_grabs_the_animal_at_the_crosshair_holds_it_6_m_ahead_and_throws_it()
    {
        // The deer at (20, 0, 20) is 45° off the view, while the wolf at (0, 1, 40) is straight
        // ahead, so the wolf is grabbed.
        var game = new FakeGame().Add(1, "Red Deer", "deer", new(20, 0, 20)).Add(2, "Gray Wolf", "wolves", new(0, 1, 40));
        var gun = new GravityGun(game) { Manual = true };
        Assert.True(gun.Grab());
        Assert.Equal(2ul, gun.Held);

        gun.Step(0);
        var eye = game.View.Eye;
        // The held animal is centred in front of the eye, at eye height (1.6) minus half its body
        // height, HoldDistance ahead.
        Assert.Equal(new Vec3(0, eye.Y - AnimalEsp.Size("gray_wolf", "wolves").Height / 2, GravityGun.HoldDistance), game.Beasts[2].At);

        // The throw starts at 100 ms. At 600 ms, half a second later, gravity has removed 9.81 ×
        // 0.5 from ThrowLift.
        Assert.True(gun.Throw(100));
        gun.Step(600);
        Assert.True(gun.Flying);
        Assert.Equal(GravityGun.ThrowSpeed, game.Beasts[2].Velocity.Z, 3);
        Assert.Equal(GravityGun.ThrowLift - 9.81 * 0.5, game.Beasts[2].Velocity.Y, 3);
        // Just past FlyMs after the throw, the animal is neither flying nor held.
        gun.Step(101 + GravityGun.FlyMs);
        Assert.False(gun.Flying || gun.Holding);
    }

    [Fact]
    public async Task The_ai_hunter_hunts_the_nearest_unhurt_animal_down_and_says_when_none_is_in_range()
    {
        // The moose is nearest but hurt, so the deer at 30 m is chosen. One shot brings it down
        // because Fire hurts the aimed animal.
        var game = new FakeGame().Add(1, "Gray Wolf", "wolves", new(0, 0, 50)).Add(2, "Red Deer", "deer", new(0, 0, 30)).Add(3, "Moose", "deer", new(0, 0, 20), hurt: true);
        var hunter = new AutoHunter(game);
        var result = await hunter.HuntOnceAsync(CancellationToken.None);
        Assert.Equal((HuntOutcome.Down, "Red Deer", 2ul, 1), (result.Outcome, result.Name, result.Character, result.Shots));
        Assert.True(result.Killed);

        // One metre past MaxRange, nothing qualifies as a target.
        var far = new FakeGame().Add(1, "Red Deer", "deer", new(0, 0, AutoHunter.MaxRange + 1));
        Assert.Equal(HuntOutcome.NothingInRange, (await new AutoHunter(far).HuntOnceAsync(CancellationToken.None)).Outcome);

        // With the map's radar on Gray Wolf, the nearer deer is left alone.
        var session = new HuntSession(GameSnapshotReader.Read(SaveFiles.Standard()), new PinStore());
        // The session's live animals use species ids, and RadarFilter narrows the radar to Gray
        // Wolf.
        session.SetLiveAnimals([new LiveAnimal(1, "gray_wolf", "wolves", new(0, 0, 50), null, 0), new LiveAnimal(2, "red_deer", "deer", new(0, 0, 30), null, 0)]);
        session.RadarFilter = "Gray Wolf";
        // The dispatcher argument runs actions inline, so the test needs no UI thread.
        using var live = new LiveViewModel(session, null, a => a());
        var radar = new FakeGame().Add(1, "Gray Wolf", "wolves", new(0, 0, 50)).Add(2, "Red Deer", "deer", new(0, 0, 30));
        // The hunter now takes its targets from the radar, so the wolf at 50 m is hunted even
        // though the deer at 30 m is nearer.
        radar.Radar = live.HuntTargets;
        Assert.Equal("Gray Wolf", (await new AutoHunter(radar).HuntOnceAsync(CancellationToken.None)).Name);
    }

    [Fact]
    public void Tracers_record_a_shot_when_the_fire_button_goes_down_but_not_while_it_stays_down()
    {
        // A button already held when tracers are enabled does not count as a shot.
        var game = new FakeGame { FireHeld = true };
        var tracers = new Tracers(game) { Manual = true };
        int fired = 0;
        tracers.Fired += () => fired++;
        tracers.Enabled = true;
        tracers.Step(0);
        Assert.Equal(0, fired);

        game.FireHeld = false;
        // A release followed by a press records one shot, and holding the button through the step
        // at 30 ms adds none.
        tracers.Step(10);
        game.FireHeld = true;
        tracers.Step(20);
        tracers.Step(30);
        Assert.Equal(1, fired);
        Assert.True(tracers.HasLive(100));
        Assert.NotEmpty(tracers.Segments(100));
        // The shot at 20 ms expires Life seconds later, so 1 ms past that point nothing is live.
        Assert.False(tracers.HasLive(20 + Tracers.Life * 1000 + 1));
    }

    [Fact]
    public void The_hit_feed_tells_a_new_hit_then_whether_it_went_down_or_ran()
    {
        // The moose is already hurt at the first step, so it is never reported as a new hit.
        var game = new FakeGame().Add(1, "Red Deer", "deer", new(0, 0, 100)).Add(2, "Gray Wolf", "wolves", new(0, 0, 60)).Add(3, "Moose", "deer", new(0, 0, 80), hurt: true);
        var watch = new HitWatch(game);
        watch.Step(0);
        game.Beasts[1].Hurt = game.Beasts[2].Hurt = true;
        // The deer and the wolf become hurt between steps, and each line gives the distance from
        // the player.
        watch.Step(500);
        Assert.Equal(["Red Deer hit at 100 m", "Gray Wolf hit at 60 m"], watch.Lines.OrderBy(l => l.Character).Select(l => l.Text));

        // The wolf moves from 60 to 70 m, so it ran off. The deer stays put, and once DownAfterMs
        // has passed since the hit it counts as down.
        game.Beasts[2].At = new Vec3(0, 0, 70);
        watch.Step(1000);
        watch.Step(500 + HitWatch.DownAfterMs);
        Assert.Equal(["Red Deer hit at 100 m: down", "Gray Wolf hit at 60 m: ran off wounded"], watch.Lines.OrderBy(l => l.Character).Select(l => l.Text));
    }

    [Fact]
    public void A_control_turned_on_without_the_game_says_it_needs_it_and_with_it_runs_until_turned_off()
    {
        // A null link means no game is connected. The view model reads the link through the lambda
        // each time, so changing link later takes effect.
        ControlIos? link = null;
        var said = new List<string>();
        var controls = new ControlsViewModel(() => link, a => a());
        controls.Notify += said.Add;
        var tornado = controls.Row("tornado")!;

        // Running the command without a game leaves the control off and sends exactly one message.
        tornado.Command.Execute(null);
        Assert.False(tornado.IsOn);
        Assert.Equal("Tornado needs the game: start it and Deadeye links to it by itself", Assert.Single(said));

        var game = new FakeGame().Add(1, "Red Deer", "deer", new(5, 0, 5));
        // Every seam, including the camera source, is backed by the same FakeGame.
        link = new ControlIos(game, () => game.View, game, game, game, game, game);
        tornado.IsOn = true;
        Assert.True(tornado.IsOn);
        // This control is not in Manual mode and runs on its own, so the test polls for up to
        // about 2 s (200 × 10 ms) until the ring distance is reached.
        for (int i = 0; i < 200 && Math.Abs(game.Beasts[1].At.HorizontalDistanceTo(game.Player) - AnimalTornado.Ring) > 0.01; i++) Thread.Sleep(10);
        Assert.Equal(AnimalTornado.Ring, game.Beasts[1].At.HorizontalDistanceTo(game.Player), 2);

        tornado.IsOn = false;
        // Turning the tornado off flings the animal at once, before the call returns.
        Assert.Equal(AnimalTornado.FlingUp, game.Beasts[1].Velocity.Y);
        // Once the link is removed, switching the lure on is refused and IsOn reads false again.
        link = null;
        controls.Row("lure")!.IsOn = true;
        Assert.False(controls.Row("lure")!.IsOn);
    }
}
