using System.Diagnostics;
using System.Runtime.InteropServices;
using Deadeye.Core;

namespace Deadeye.Interop;

/// <summary>One fired round: where it left, which way, and when.</summary>
public sealed record TracerShot(Vec3 Muzzle, Vec3 Dir, double StartMs);

/// <summary>
/// Watches the fire button and draws the round of every shot fired while it is on: a bright head that
/// streaks along the flight and fades out.
/// </summary>
public sealed class Tracers : IDisposable
{
    /// <summary>The round's speed in metres a second.</summary>
    public const double Speed = 820;

    /// <summary>Gravity, in metres a second squared.</summary>
    public const double Gravity = 9.81;

    /// <summary>How long the round's glow lasts, in seconds.</summary>
    public const double Life = 1.3;

    /// <summary>Length of the visible streak behind the head, in metres.</summary>
    public const double Streak = 45;

    private readonly ITracerIo _io;
    private Thread? _thread;
    /// <summary>
    /// Volatile because the loop thread reads these while other threads set them.
    /// </summary>
    private volatile bool _enabled;
    private volatile bool _disposed;
    private bool _wasHeld;
    private readonly object _gate = new();
    private readonly List<TracerShot> _shots = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();

    /// <summary>The ballistics the streaks are drawn with, read once each time the segments are built.</summary>
    public Func<BallisticSetup> Setup { get; init; } = () => new BallisticSetup(Speed, 0, true, true, 0);

    public Tracers(ITracerIo io)
    {
        _io = io;
    }

    /// <summary>When set, no thread is started and <see cref="Step" /> is driven from outside.</summary>
    internal bool Manual { get; init; }

    public double NowMs => _clock.Elapsed.TotalMilliseconds;

    /// <summary>Whether the fire button is being watched at all. Setting it drops any shots still drawn.</summary>
    public bool Enabled
    {
        get => _enabled;
        set
        {
            _enabled = value;
            // _shots has its own lock, and _gate guards only _thread.
            lock (_shots) _shots.Clear();
            if (!value) return;

            // Start as held, so a press still down when this was switched on is not taken for a shot.
            _wasHeld = true;

            if (Manual) return;
            lock (_gate)
            {
                // A loop still running picks up the re-enable itself, so a second thread is not
                // started.
                if (_thread is { IsAlive: true }) return;
                _thread = new Thread(Loop) { IsBackground = true, Name = "Deadeye tracers" };
                _thread.Start();
            }
        }
    }

    /// <summary>Raised when a shot is recorded.</summary>
    public event Action? Fired;

    private void Loop()
    {
        Perf.NameThread();
        while (true)
        {
            // Clearing the field under _gate, where the loop ends, lets the next Enabled start a
            // fresh thread, and an Enabled set meanwhile finds this loop going on.
            lock (_gate) if (!_enabled || _disposed) { _thread = null; return; }
            try
            {
                Step(NowMs);
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
            {
                // Logged; the next tick tries again.
                Log.Warn("Tracers step failed: " + ex.Message);
            }
            // A 4 ms sleep gives at most about 250 polls a second, enough to catch a short click.
            Thread.Sleep(4);
        }
    }

    /// <summary>One frame of tracer bookkeeping: record a shot when the fire button has just gone down.
    /// Separate from the loop so it can be driven from a test with a canned camera and a canned button,
    /// rather than waiting on the thread.</summary>
    internal void Step(double nowMs)
    {
        if (!_enabled) return;
        var held = _io.FireHeld;
        // Only the edge from up to down counts, so holding the button records one shot.
        if (held && !_wasHeld)
        {
            // With no camera the press is still used up, because _wasHeld becomes true below.
            if (_io.Camera() is { } cam)
            {
                // Out in front of the eye and a little down, so it reads as leaving from the rifle
                // rather than from between the player's eyes.
                var muzzle = cam.Eye + cam.Forward * 0.8 - cam.Up * 0.07;
                lock (_shots)
                {
                    _shots.Add(new TracerShot(muzzle, cam.Forward, nowMs));
                    if (_shots.Count > 20) _shots.RemoveAt(0); // keep at most twenty
                }
                // Raised outside the lock, and on the tracer thread when not Manual.
                Fired?.Invoke();
            }
        }
        _wasHeld = held;
    }

    /// <summary>Where the round is <paramref name="t"/> seconds after it left the muzzle.</summary>
    public static Vec3 At(TracerShot s, double t) => s.Muzzle + s.Dir * (Speed * t) + new Vec3(0, -0.5 * Gravity * t * t, 0);

    /// <summary>
    /// One frame's streaks as world-space segments, each with an alpha that falls to zero over
    /// <see cref="Life"/>; empty when nothing should be drawn.
    /// </summary>
    public IReadOnlyList<(Vec3 From, Vec3 To, double Alpha)> Segments(double nowMs)
    {
        var segs = new List<(Vec3, Vec3, double)>();
        var setup = Setup();
        lock (_shots)
        {
            // Life is 1.3 s, so a shot is dropped 1300 ms after StartMs.
            _shots.RemoveAll(s => (nowMs - s.StartMs) / 1000 > Life); // drop the ones that have burned out
            foreach (var s in _shots)
            {
                var now = (nowMs - s.StartMs) / 1000;

                // Only where the round is now, streaking back along the flight: from 45m behind the
                // head to the head itself, six slices deep.
                var tail = Math.Max(0, now - Streak / Speed);
                for (var i = 0; i < 6; i++)
                {
                    var a = tail + (now - tail) * i / 6;
                    var b = tail + (now - tail) * (i + 1) / 6;
                    // Positions come from Ballistics with the current setup, not from At above.
                    segs.Add((Ballistics.At(s.Muzzle, s.Dir, a, setup), Ballistics.At(s.Muzzle, s.Dir, b, setup),
                        (1 - now / Life) * (0.35 + 0.65 * (i + 1) / 6)));
                }
            }
        }
        return segs;
    }

    public bool HasLive(double nowMs)
    {
        lock (_shots) return _shots.Any(s => (nowMs - s.StartMs) / 1000 <= Life);
    }

    public void Dispose()
    {
        // This only raises flags; the loop notices within one tick and the thread is not joined.
        _disposed = true;
        _enabled = false;
    }
}

/// <summary>The game-side tracer input: the camera from <see cref="LiveCamera" />, and the left mouse
/// button from GetAsyncKeyState, counted only while the game's own window has focus.</summary>
public sealed class LiveTracerIo : ITracerIo
{
    private readonly LiveCamera _camera;
    private readonly int _pid;

    internal LiveTracerIo(LiveCamera camera, int pid)
    {
        _camera = camera;
        _pid = pid;
    }

    public CameraPose? Camera() => _camera.Pose();

    /// <summary>
    /// 0x01 is the left button and 0x8000 marks it as down now. A press counts only when the
    /// foreground window belongs to the game's process.
    /// </summary>
    public bool FireHeld =>
        (GetAsyncKeyState(0x01) & 0x8000) != 0 && Native.GetProcessId(Native.GetForegroundWindow()) == _pid;

    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vk);
}
