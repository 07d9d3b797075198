using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Deadeye.Domain;

namespace Deadeye.Interop;

/// <summary>
/// What an AI hunt came to, used as the headline of the chat reply: <see cref="Outcome"/> for
/// code, <see cref="Text"/> for the player.
/// </summary>
public sealed record HuntResult(HuntOutcome Outcome, string Name, double Distance, int Shots, string Text)
{
    /// <summary>The character id of the animal that was hunted.</summary>
    public ulong Character { get; init; }

    /// <summary>Whether the animal was harvested after going down.</summary>
    public bool Harvested { get; init; }

    /// <summary>True when the animal went down, whether or not it was harvested.</summary>
    /// <remarks>
    /// Computed from <see cref="Outcome"/> rather than stored alongside it, so the two cannot drift.
    /// </remarks>
    public bool Killed => Outcome == HuntOutcome.Down;
}

/// <summary>
/// The autonomous hunter: picks the nearest animal it may hunt, draws the weapon, gets into a spot with
/// a clear shot, aims and fires, then watches whether the animal goes down or runs off. One call here is
/// one hunt end to end.
/// </summary>
/// <remarks>
/// A method may throw <see cref="InvalidOperationException"/> on any step if the game layout changed.
/// Callers must degrade to a chat "couldn't" rather than propagating to UI code.
/// </remarks>
public sealed class AutoHunter
{
    /// <summary>Beyond this nothing is picked.</summary>
    public const double MaxRange = 400;

    /// <summary>How far off the animal the hunter moves to take the shot.</summary>
    public const double ShootFrom = 30;
    /// <summary>
    /// The first spot is shot from only when the animal's horizontal distance is within
    /// MinShot..MaxShot.
    /// </summary>
    public const double MinShot = 12;
    public const double MaxShot = 60;
    public const double ByTheKill = 3;
    public const int ShotsPerSpot = 2;

    /// <summary>How far a hit animal may have moved from where it was shot and still count as lying there.</summary>
    public const double RanMeters = 4;

    /// <summary>The sides the hunter tries, in order: straight off the animal, then each side.</summary>
    private static readonly double[] Angles = { 0, 90, -90 };

    private readonly IAutoHuntIo io;

    public AutoHunter(IAutoHuntIo io) => this.io = io;

    /// <summary>Harvest the animal after a kill, as well as hunting it.</summary>
    public bool HarvestToo { get; set; }

    /// <summary>This hunt's status line, surfaced in chat as it runs.</summary>
    public event Action<string>? Status;

    /// <summary>
    /// The weapon is drawn once per run. NewRun clears this so the next run draws again.
    /// </summary>
    private bool _armed;
    private double? _startPitch;

    /// <summary>How far above the run's starting pitch the view may drift before it is levelled again.</summary>
    public const double PitchDrift = 8;

    /// <summary>
    /// Choose the animal to hunt, or nothing: everything in range with a known character, not in
    /// <paramref name="skip"/>, and known not to be hurt. Nearest first.
    /// </summary>
    public HuntTarget? Pick(Vec3 me, IEnumerable<ulong>? skip = null)
    {
        // A null skip list becomes an empty set, and skip is enumerated only once, here.
        var no = skip != null ? skip.ToHashSet() : new HashSet<ulong>();
        return io.Targets()
            .Where(t => t.Character != 0 && !no.Contains(t.Character) && io.Hurt(t.Character) == false)
            .Select(t => (t, d: t.Position.HorizontalDistanceTo(me)))
            .Where(x => x.d <= MaxRange)
            .OrderBy(x => x.d)
            .Select(x => (HuntTarget?)x.t)
            .FirstOrDefault();
    }

    /// <summary>Pick the nearest animal and hunt it; the answer goes into chat.</summary>
    public async Task<HuntResult> HuntOnceAsync(CancellationToken token, IEnumerable<ulong>? skip = null)
    {
        var me = io.Me();
        if (me == null) return new HuntResult(HuntOutcome.Lost, "", 0, 0, "AI hunter: can't find your hunter");

        var t = Pick(me.Value, skip);
        if (t == null) return new HuntResult(HuntOutcome.NothingInRange, "", 0, 0, $"AI hunter: no animal to hunt within {MaxRange:0} m (the radar's Show filter applies)");

        // Hunt never sets Character, so it is added here, the same way HuntAsync does.
        return (await Hunt(t.Value, me.Value, token)) with { Character = t.Value.Character };
    }

    /// <summary>Hunt one chosen animal, one attempt.</summary>
    public async Task<HuntResult> HuntAsync(HuntTarget t, CancellationToken token)
    {
        var me = io.Me();
        return me == null
            ? new HuntResult(HuntOutcome.Lost, t.Name, 0, 0, "AI hunter: can't find your hunter") { Character = t.Character }
            : (await Hunt(t, me.Value, token)) with { Character = t.Character };
    }

    /// <summary>Start a run: the weapon counts as not drawn and the current view pitch is remembered.</summary>
    public void NewRun()
    {
        _armed = false;
        _startPitch = io.ViewPitch();
    }

    private static readonly Stopwatch Clock = Stopwatch.StartNew();

    /// <summary>The distance ahead and the turn for each try of the bring-and-shoot approach, in order.</summary>
    internal static readonly (double distance, double turn)[] BringTries = { (12, 0), (6, 0), (12, 120) };

    /// <summary>The window a bring shot gets to hurt the animal.</summary>
    public static TimeSpan BringHitWait = TimeSpan.FromMilliseconds(700);

    /// <summary>The window a hit animal gets to become harvestable after a bring shot.</summary>
    public static TimeSpan DeadWait = TimeSpan.FromSeconds(3);

    /// <summary>How much of the rechamber time need not be waited out before the next bring shot.</summary>
    public static double MagicBulletSettleMs = 800;

    private async Task<HuntResult?> Bring(HuntTarget t, Vec3 me, CancellationToken token)
    {
        var name = t.Name;
        var d = t.Position.HorizontalDistanceTo(me);
        // Drawn gives null when the animal is no longer on the radar.
        if (io.Drawn(t.Character) == null) return new HuntResult(HuntOutcome.Lost, name, d, 0, $"AI hunter: the {name} has gone");

        if (!_armed)
        {
            await io.DrawWeapon();
            _armed = true;
        }

        // A failed shoulder returns null, so Hunt falls back to the aimed approach.
        if (!await io.Shoulder(token)) return null;

        var shots = 0; var hit = false;
        foreach (var (ahead, turn) in BringTries)
        {
            token.ThrowIfCancellationRequested();
            // Level the view back to the run's starting pitch when it has drifted too far above it.
            if (_startPitch is { } level && io.ViewPitch() is { } now && now - level > PitchDrift)
                await io.LevelView(level, token);
            if (turn != 0)
            {
                io.TurnView(turn);
                await Task.Delay(120, token);
            }
            // Wait out what is left of the settling window since the last shot.
            var settle = Rechamber.TotalMilliseconds - MagicBulletSettleMs - (Clock.ElapsedMilliseconds - _lastShotMs);
            if (settle > 0) await Task.Delay(TimeSpan.FromMilliseconds(settle), token);
            // If the very first bring fails, null lets Hunt fall back to walking up and aiming.
            // Once a shot has gone off, the attempt ends as a miss instead.
            if (!await io.BringAndShoot(t.Character, name, ahead, token)) return shots == 0 ? null : new HuntResult(HuntOutcome.Missed, name, d, shots, $"AI hunter: the {name} stopped following after a missed shot");
            _lastShotMs = Clock.ElapsedMilliseconds;

            shots++;
            // Each try gets 700 ms, polled every 15 ms. The loop stops at the first try that hurts
            // the animal.
            if (hit = await Until(() => io.Hurt(t.Character) == true, BringHitWait, token, 15)) break;
        }
        // Three tries with no hurt also return null, so Hunt falls back to the aimed approach.
        if (!hit) return null;

        // Going down is judged by the animal becoming harvestable from afar within DeadWait. A hit
        // that never gets there counts as having run.
        if (!await Until(() => io.HarvestsFromAfar(t.Character), DeadWait, token, 25))
            return new HuntResult(HuntOutcome.Ran, name, d, shots, $"AI hunter: hit the {name} but it ran off wounded (follow the red arrow)");

        var kill = $"AI hunter: {name} down with {(shots == 1 ? "one shot" : $"{shots} shots")}";
        if (!HarvestToo)
            return new HuntResult(HuntOutcome.Down, name, d, shots, $"{kill}; it's lying a few metres in front of you, ready to harvest");
        var done = await io.Harvest(t.Character, token);
        return new HuntResult(HuntOutcome.Down, name, d, shots, done ? $"{kill}, harvested" : $"{kill}; the game didn't take the harvest") { Harvested = done };
    }

    /// <summary>
    /// Go back to a wounded animal and harvest it, up to three attempts. True when it was harvested or is no
    /// longer on the radar.
    /// </summary>
    public async Task<bool> RecoverAsync(ulong character, string name, CancellationToken token)
    {
        const int tries = 3;
        for (var attempt = 0; attempt < tries; attempt++)
        {
            token.ThrowIfCancellationRequested();
            // At the start of a try, losing the animal from the radar is a failure.
            if (io.Drawn(character) is not { } at) { Say($"AI hunter: lost the {name}'s trail"); return false; }
            if (io.HarvestsFromAfar(character)) return await io.Harvest(character, token);

            Say($"AI hunter: following the wounded {name}…");
            if (!await io.GoNear(at, ByTheKill, name)) return false;
            await Task.Delay(DropWait, token);
            // After walking up, losing it from the radar counts as success, as the summary says.
            if (io.Drawn(character) is not { } now) return true;
            // Harvest only if the animal is still within RanMeters of where it was walked to.
            // Otherwise the next try follows it again.
            if (now.HorizontalDistanceTo(at) <= RanMeters && await io.Harvest(character, token)) return true;
        }
        Say($"AI hunter: couldn't recover the {name}");
        return false;
    }

    private async Task<HuntResult> Hunt(HuntTarget t, Vec3 me, CancellationToken token)
    {
        var name = t.Name; var d = t.Position.HorizontalDistanceTo(me);
        var shots = 0;
        var keepAim = false;
        try
        {
            // A null from Bring means "not settled this way", so the normal approach runs next.
            if (io.CanBring && await Bring(t, me, token) is { } brought)
            {
                // The finally block then skips StopAiming and leaves the aim as Bring left it.
                // Hold(0) still runs.
                keepAim = true;
                return brought;
            }

            if (io.Drawn(t.Character) is not { } at) return new HuntResult(HuntOutcome.Lost, name, d, 0, $"AI hunter: the {name} has gone");

            io.Hold(t.Character);

            if (!_armed)
            {
                await io.DrawWeapon();
                _armed = true;
            }

            var hit = false;
            var aimed = false;
            // Sides are worked out from where the hunt began, not from where the hunter stands
            // after each move.
            var from = me;
            // Move to a spot off the animal when out of shooting range or after a spot failed, then aim and fire.
            for (var spot = 0; spot < Angles.Length && !hit; spot++)
            {
                token.ThrowIfCancellationRequested();
                me = io.Me() ?? me;
                d = at.HorizontalDistanceTo(me);
                // The first spot moves only if the animal is outside 12–60 m. Every later spot
                // always moves, because reaching it means the earlier spot failed.
                if (spot > 0 || d > MaxShot || d < MinShot)
                {
                    io.StopAiming();
                    Say(spot == 0 ? $"AI hunter: going for the {name} ({d:0} m away)" : $"AI hunter: something's in the way; moving round the {name}");
                    if (!await io.GoTo(Around(at, from, Angles[spot]), at.Y, name)) return new HuntResult(HuntOutcome.Lost, name, d, shots, $"AI hunter: couldn't get near the {name}");
                    await Task.Delay(Settle, token);
                    me = io.Me() ?? me;
                    d = at.HorizontalDistanceTo(me);
                }
                Say($"AI hunter: aiming at the {name} ({d:0} m)");

                for (var n = 0; n < ShotsPerSpot && !hit; n++)
                {
                    var tight = Tight(d);
                    var loose = Tolerance(d);
                    // Tight aim is tried for 2.5 s, then loose aim for the remaining 4.5 s, for 7
                    // s in all. Loose runs only when tight fails. AimAt blocks, so it runs off
                    // this thread.
                    if (!await Task.Run(() => io.AimAt(t.Character, tight, TightWithin, token) || io.AimAt(t.Character, loose, AimWithin - TightWithin, token), token))
                        break; // no steady aim from here; the next spot, or the end
                    aimed = true;
                    io.Fire();

                    shots++;
                    hit = await Until(() => io.Hurt(t.Character) == true, HitWait, token);
                    // The rechamber wait follows only a miss. A hit ends both loops.
                    if (!hit) await Task.Delay(Rechamber, token);
                }
            }
            // Aim and hold are released before the watch, not only in finally, so the animal is
            // watched with the view free.
            io.StopAiming();
            io.Hold(0);

            if (!hit)
            {
                // A hunt that never held a steady aim is not a miss on the animal.
                return !aimed
                    ? new HuntResult(HuntOutcome.NoClearAim, name, d, 0, $"AI hunter: couldn't get a steady aim on the {name}")
                    : new HuntResult(HuntOutcome.Missed, name, d, shots, $"AI hunter: missed the {name} ({shots} {(shots == 1 ? "shot" : "shots")} from 3 sides; something kept getting in the way)");
            }

            Say($"AI hunter: hit the {name}, watching it…");
            // Wait until the animal can be harvested, is gone from the radar, or has moved away from where it was shot.
            await Until(() =>
            {
                if (io.HarvestsFromAfar(t.Character)) return true;
                return io.Drawn(t.Character) is not { } d2 || d2.HorizontalDistanceTo(at) > RanMeters;
            }, DropWait, token, 25);
            var end = io.Drawn(t.Character);
            // A vanished animal counts as having run, the same as one that moved more than
            // RanMeters.
            if (end is null || end.Value.HorizontalDistanceTo(at) > RanMeters)
                return new HuntResult(HuntOutcome.Ran, name, d, shots, $"AI hunter: hit the {name} at {d:0} m but it ran off wounded (follow the red arrow)");

            var kill = $"AI hunter: {name} down at {d:0} m with {(shots == 1 ? "one shot" : $"{shots} shots")}";
            // Harvest from where the hunter stands when the game allows it; otherwise walk up to the animal first.
            if (HarvestToo && io.HarvestsFromAfar(t.Character))
            {
                Say($"{kill}; harvesting it…");
                // If the harvest from afar fails, the code falls through and walks up to try
                // again.
                if (await io.Harvest(t.Character, token))
                    return new HuntResult(HuntOutcome.Down, name, d, shots, $"{kill}, harvested") { Harvested = true };
            }
            if (!await io.GoNear(end.Value, ByTheKill, name))
                return new HuntResult(HuntOutcome.Down, name, d, shots, $"{kill}; couldn't walk up to it");
            if (!HarvestToo)
                return new HuntResult(HuntOutcome.Down, name, d, shots, $"{kill}; you're beside it, ready to harvest");
            Say($"{kill}; harvesting it…");
            await Task.Delay(Settle, token);
            var done = await io.Harvest(t.Character, token);
            return new HuntResult(HuntOutcome.Down, name, d, shots, done ? $"{kill}, harvested" : $"{kill}; you're beside it (press E to harvest)") { Harvested = done };
        }
        catch (OperationCanceledException)
        {
            return new HuntResult(HuntOutcome.Stopped, name, d, shots, "AI hunter stopped");
        }
        finally
        {
            // Hold(0) runs on every exit, including cancellation and exceptions.
            if (!keepAim) io.StopAiming();
            io.Hold(0);
        }
    }

    /// <summary>Stand down when the run ends: stop aiming, and level the view back to the pitch the run began at if it has moved.</summary>
    public async Task EndRunAsync()
    {
        io.StopAiming();
        // Drift under 1.5° in either direction is left alone. During a run, only upward drift over
        // PitchDrift is corrected.
        if (_startPitch is { } level && io.ViewPitch() is { } now && Math.Abs(now - level) >= 1.5)
        {
            // The run is already over, so a failed or cancelled levelling is swallowed and not
            // reported.
            try { await Task.Delay(200); await io.LevelView(level, CancellationToken.None); }
            catch (Exception ex) when (ex is InvalidOperationException or OperationCanceledException) { }
        }
    }

    /// <summary>Degrees of aim allowed at a given range: about 0.3 m either side, clamped.</summary>
    internal static double Tolerance(double distance) => Math.Clamp(Math.Atan2(0.3, Math.Max(1, distance)) * 180 / Math.PI, 0.15, 1.5);

    /// <summary>The tighter aim tried first: about 0.08 m either side, clamped.</summary>
    internal static double Tight(double distance) => Math.Clamp(Math.Atan2(0.08, Math.Max(1, distance)) * 180 / Math.PI, 0.05, 0.6);

    /// <summary>A point <see cref="ShootFrom"/> metres off the animal, on the hunter's side turned by <paramref name="deg"/> degrees.</summary>
    internal static Vec2 Around(Vec3 animal, Vec3 me, double deg)
    {
        var dx = me.X - animal.X; var dz = me.Z - animal.Z;
        var len = Math.Sqrt(dx * dx + dz * dz);
        // When the hunter stands on the animal there is no direction, so +X is used.
        if (len < 1e-6) { dx = 1; len = 1; dz = 0; }
        var r = deg * Math.PI / 180;
        (dx, dz) = (dx / len * Math.Cos(r) - dz / len * Math.Sin(r), dx / len * Math.Sin(r) + dz / len * Math.Cos(r));
        return new Vec2(animal.X + dx * ShootFrom, animal.Z + dz * ShootFrom);
    }

    private void Say(string s) => Status?.Invoke(s);

    /// <summary>Poll <paramref name="test"/> until it holds or <paramref name="within"/> has passed, then test once more.</summary>
    private static async Task<bool> Until(Func<bool> test, TimeSpan within, CancellationToken token, int pollMs = 50)
    {
        // A zero window still tests once. The final test catches a change during the last poll.
        // Cancellation surfaces as an exception from Task.Delay.
        var sw = Stopwatch.StartNew();
        while (sw.Elapsed < within)
        {
            if (test()) return true;
            await Task.Delay(pollMs, token);
        }
        return test();
    }

    /// <summary>The window a shot gets to hurt the animal.</summary>
    public static TimeSpan HitWait = TimeSpan.FromMilliseconds(1500);

    /// <summary>How long the crosshair may take to hold steady in all.</summary>
    public static TimeSpan AimWithin = TimeSpan.FromSeconds(7);

    /// <summary>How long the tighter aim is tried before falling back to the looser one.</summary>
    public static TimeSpan TightWithin = TimeSpan.FromSeconds(2.5);

    /// <summary>The window a hit animal gets to go down.</summary>
    public static TimeSpan DropWait = TimeSpan.FromSeconds(3);

    /// <summary>The wait after a missed shot before the next one.</summary>
    public static TimeSpan Rechamber = TimeSpan.FromMilliseconds(1100);

    /// <summary>
    /// Pause after moving to a spot, and before a walk-up harvest.
    /// </summary>
    public static TimeSpan Settle = TimeSpan.FromMilliseconds(2500);

    /// <summary>Far in the past when nothing has been shot yet, so the first shot waits nothing; halved so the subtraction cannot overflow.</summary>
    private long _lastShotMs = long.MinValue / 2;
}
