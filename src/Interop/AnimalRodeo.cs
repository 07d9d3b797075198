using System.Diagnostics;
using Deadeye.Core;

namespace Deadeye.Interop;

/// <summary>
/// Everything the rodeo needs from the game, behind a seam so the driver can be stepped without the live game.
/// </summary>
public interface IRodeoIo
{
    (Vec3 Position, Vec3 Forward, Vec3 Up)? Pose(ulong character);
    Vec3? Me();
    IReadOnlyList<AimCandidate> Animals();
    bool? Hurt(ulong character);
    bool PutMe(Vec3 at, Vec3 velocity);
    bool PutAnimal(ulong character, Vec3 at, Vec3 velocity);
    void Safe(bool start);
}

/// <summary>
/// Ride the nearest animal: your character is the passenger, kept on a seat derived from the animal's pose until the
/// ride ends.
/// </summary>
public sealed class AnimalRodeo : IDisposable
{
    /// <summary>How far along the mount's forward the seat sits, scaled from the animal's size.</summary>
    public static double BackHeight(string kind, string group) =>
        Math.Max(0.2, Vitals.For(kind, group).Height * 1.45);

    public const double PickRadius = 80; // metres

    public const double MaxRideMs = 60_000;

    public const double BuckAfterMs = 1_500; // standing somewhere too long: they buck.

    public const double BuckSpeed = 8; // m/s

    public const double StepMs = 15;

    private IRodeoIo? _io;
    private readonly object _gate = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private Thread? _thread;
    private volatile bool _enabled;
    private volatile bool _disposed;

    private ulong _mount;
    private string _kind = "", _group = "", _name = "";
    private double _startMs;
    private double _stillSinceMs = double.NaN;
    private Vec3? _lastSeat;
    private double _lastMs;

    public AnimalRodeo(IRodeoIo io) => _io = io;

    internal bool Manual { get; init; }

    public double NowMs => _clock.Elapsed.TotalMilliseconds;

    public ulong Mount => _mount;

    public string MountName => _name;

    public event Action<string>? Ended;

    public bool Enabled
    {
        get => _enabled;
        set
        {
            if (value == _enabled)
            {
                return;
            }

            // If no mount is found, Enabled stays false and nothing is started.
            if (value)
            {
                if (!TryMount(NowMs))
                {
                    return;
                }

                _enabled = true;
                _io!.Safe(true);

                // In manual mode no thread runs, so the caller drives Step with its own clock.
                if (Manual)
                {
                    return;
                }

                lock (_gate)
                {
                    // A loop still alive after a quick off/on keeps running and picks up the new
                    // ride, so no second thread is started.
                    if (_thread is { IsAlive: true })
                    {
                        return;
                    }

                    _thread = new Thread(Loop) { IsBackground = true, Name = "Deadeye rodeo", Priority = ThreadPriority.AboveNormal };
                    _thread.Start();
                }
            }
            else
            {
                lock (_gate) Dismount(null);
            }
        }
    }

    private bool TryMount(double nowMs)
    {
        if (_io!.Me() is not { } me)
        {
            return false;
        }

        // Birds are left out, and so is any animal whose hurt state can't be read (null). Only
        // animals read as unhurt within 80 m horizontally count.
        var candidates = _io.Animals()
            .Where(a => a.Group != "birds" && _io.Hurt(a.Character) == false)
            .Select(a => (a, d: a.LastSeen.HorizontalDistanceTo(me)))
            .Where(x => x.d <= PickRadius)
            .ToList();

        // A deer anywhere in range wins over a nearer animal of another group. Otherwise the
        // nearest animal is picked.
        var pick = candidates.Where(x => x.a.Group == "deer").OrderBy(x => x.d).Select(x => (AimCandidate?)x.a).FirstOrDefault()
            ?? candidates.OrderBy(x => x.d).Select(x => (AimCandidate?)x.a).FirstOrDefault();
        if (pick is not { } a)
        {
            return false;
        }

        _mount = a.Character;
        _name = a.Name;
        // This is the Vitals lookup key: the display name lowercased, with spaces turned into
        // underscores.
        _kind = a.Name.ToLowerInvariant().Replace(' ', '_');
        _group = a.Group;
        _startMs = nowMs;
        _stillSinceMs = double.NaN;
        _lastSeat = null;
        _lastMs = nowMs;
        return true;
    }

    private void Loop()
    {
        Perf.NameThread();
        while (true)
        {
            // Step runs under _gate, as a dismount from another thread does, so a ride turned off is
            // not put back on the seat. The loop ends there too and clears _thread, so a quick off/on
            // either finds it going on or starts a new one.
            lock (_gate)
            {
                if (!_enabled || _disposed) { _thread = null; return; }
                try { Step(NowMs); } catch { } // a read that tears mid-step; next pass re-reads.
            }

            Thread.Sleep((int)StepMs);
        }
    }

    public void Step(double nowMs)
    {
        if (!_enabled || _mount == 0)
        {
            return;
        }

        if (_io!.Pose(_mount) is not var (ap, afwd, aup))
        {
            Dismount("Rodeo over: the " + _name + " is gone");
            return;
        }

        if (_io.Hurt(_mount) == true)
        {
            Dismount("Rodeo over: the " + _name + " is down");
            return;
        }

        // 60_000 ms shows as "60 s" in the message.
        if (nowMs - _startMs >= MaxRideMs)
        {
            Dismount($"Rodeo over: you rode the {_name} for {MaxRideMs / 1000:0} s");
            return;
        }

        // The seat: along the mount's forward, scaled by its size.
        var fwdFlat = afwd.Length > 0.5 ? afwd * (1.0 / afwd.Length) : new Vec3(0, 1, 0);
        var seat = ap + fwdFlat * BackHeight(_kind, _group);

        // The 5 ms floor keeps the velocity finite when two steps share a timestamp.
        var dt = Math.Max(0.005, (nowMs - _lastMs) / 1000);
        // Velocity from the drift of the seat between steps.
        var vel = _lastSeat is { } last ? (seat - last) * (1.0 / dt) : new Vec3();
        // At 15 ms steps, a seat drift of 0.15 m reads as 10 m/s, and 40 m/s is a 0.6 m jump.
        if (vel.Length > 40)
        {
            vel = new Vec3(); // a teleport reads as a teleport, not a hurtle — don't fling the rider off for it.
        }
        _io.PutMe(seat, vel);

        var hvel = new Vec3(vel.X, 0, vel.Z);
        // Only horizontal drift counts, so vertical bobbing still reads as standing.
        if (hvel.Length < 0.8) // standing still; bucking only after a beat.
        {
            // NaN means "not standing still", so the first still step starts the timer.
            if (double.IsNaN(_stillSinceMs))
            {
                _stillSinceMs = nowMs;
            }
            else if (nowMs - _stillSinceMs >= BuckAfterMs)
            {
                // A sideways shove with a small upward kick.
                var side = new Vec3(aup.X, 0, aup.Z);
                var sl = side.Length;
                if (sl > 1e-6)
                {
                    _io.PutAnimal(_mount, ap + side * (0.6 / sl) + new Vec3(0, 0.15, 0), side * (BuckSpeed / sl) + new Vec3(0, 1.5, 0));
                }
                // Restarting the timer spaces bucks at least 1.5 s apart while the mount stays
                // still.
                _stillSinceMs = nowMs;
            }
        }
        else
        {
            _stillSinceMs = double.NaN;
        }

        _lastSeat = seat;
        _lastMs = nowMs;
    }

    private void Dismount(string? why)
    {
        // Read the mount before clearing it. Clearing _enabled also ends the loop after its
        // current pass.
        var mount = _mount;
        _enabled = false;
        _mount = 0;
        if (mount != 0)
        {
            // Set the rider down at the mount's side, a little above it.
            if (_io!.Pose(mount) is var (mp, _, mup))
            {
                var side = new Vec3(-mup.Z, 0, mup.X);
                var sl = side.Length;
                // The 1.8 m side offset falls back to +X when the side vector has no horizontal
                // length.
                _io.PutMe(mp + (sl > 1e-6 ? side * (1.8 / sl) : new Vec3(1.8, 0, 0)) + new Vec3(0, 0.6, 0), new Vec3());
            }
        }
        // This undoes Safe(true) even when the mount's pose can no longer be read.
        _io!.Safe(false);
        // Turning off by hand or disposing passes null, so Ended fires only when the ride ends on
        // its own.
        if (why != null)
        {
            Ended?.Invoke(why);
        }
    }

    public void Dispose()
    {
        if (_enabled)
        {
            lock (_gate) Dismount(null);
        }
        _disposed = true;
    }
}
