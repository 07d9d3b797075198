/*
 * Simulates shots at a target that moves along one of several scripted paths, and scores a lead
 * solver against where the target really was when the bullet arrived. Fire builds a noisy motion
 * track and asks LeadSolver for an aim point. It then bisects along the bullet's flight to find
 * when the bullet passes the target's vitals, and records the miss. Volley and Compare repeat
 * this, and RangeStats condenses the results. Compare temporarily overwrites the shared Scenario
 * and Setup properties. PreciseTimer separately offers per-thread sub-millisecond sleeps on a
 * high-resolution waitable timer, with Thread.Sleep as fallback.
 */
using System.Runtime.InteropServices;

namespace Deadeye.Interop;

public sealed record RangeShot(double FiredAt, RangeScenario Scenario, string Setup, double Distance, double Seconds, double Speed,
    Vec3 Predicted, Vec3 Actual, Vec3 Impact, double Miss, double PredictionError)
{
    /// <summary>
    /// Both flags compare the 3D miss distance in metres against the range radii, so every Hit is
    /// also a BodyHit.
    /// </summary>
    public bool Hit => Miss <= PracticeRange.VitalRadius;
    public bool BodyHit => Miss <= PracticeRange.BodyRadius;
}

public sealed record RangeStats(RangeScenario Scenario, string Setup, int Shots, int Hits, int BodyHits, double MeanMiss, double MeanPredictionError)
{
    /// <summary>
    /// An empty volley yields a zero rate and dash labels rather than dividing by zero.
    /// </summary>
    public double HitRate => Shots == 0 ? 0 : (double)Hits / Shots;
    public string HitLabel => Shots == 0 ? "—" : $"{Hits}/{Shots} ({HitRate:P0})";
    /// <summary>
    /// Metres are shown as whole centimetres, e.g. a MeanMiss of 0.123 prints "12 cm".
    /// </summary>
    public string MissLabel => Shots == 0 ? "—" : $"{MeanMiss * 100:0} cm";
    public string ErrorLabel => Shots == 0 ? "—" : $"{MeanPredictionError * 100:0} cm";
    public string ScenarioLabel => PracticeRange.Name(Scenario);

    /// <summary>
    /// Average throws on an empty sequence, hence the Count == 0 guards.
    /// </summary>
    public static RangeStats Of(RangeScenario scenario, string setup, IReadOnlyList<RangeShot> shots)
        => new(scenario, setup, shots.Count, shots.Count(s => s.Hit), shots.Count(s => s.BodyHit),
            shots.Count == 0 ? 0 : shots.Average(s => s.Miss), shots.Count == 0 ? 0 : shots.Average(s => s.PredictionError));
}

public sealed class PracticeRange
{
    /// <summary>
    /// Lengths are in metres and times in seconds throughout.
    /// </summary>
    public const double VitalRadius = 0.2;
    public const double BodyRadius = 0.45;
    public const double LoopSeconds = 14;
    public const double EyeHeight = 1.6;
    public const double VitalsHeight = 0.75;
    public const double LookHz = 60;
    public const double StopAt = 6;
    public const double StopFor = 3;
    public const double TurnRate = 0.2;
    public const double ZigEvery = 2.5;
    public const double ZigAngle = 40;

    public RangeScenario Scenario { get; set; } = RangeScenario.Steady;
    public double Distance { get; set; } = 150;
    public double Speed { get; set; } = 6;
    public BallisticSetup Setup { get; set; } = new(820, 100, true, true);
    public double Noise { get; set; } = 0.02;

    public Vec3 Eye => new(0, EyeHeight, 0);

    public static string Name(RangeScenario s) => s switch
    {
        RangeScenario.Standing => "Standing",
        RangeScenario.Steady => "Steady",
        RangeScenario.SuddenStop => "Sudden stop",
        RangeScenario.Turning => "Turning",
        _ => "Zig-zag",
    };

    public Vec3 Feet(double t)
    {
        // Wraps any t, including negative sample times from Watch, into [0, LoopSeconds), because
        // C# % keeps the dividend's sign: -1 becomes 13.
        t = (t % LoopSeconds + LoopSeconds) % LoopSeconds;
        // Starts the path half a loop's travel to the left, so Steady crosses x = 0 mid-loop: at
        // Speed 6, x runs from -42 at t = 0 to 42 at t = 14.
        double back = -Speed * LoopSeconds / 2;
        switch (Scenario)
        {
            case RangeScenario.Standing:
                return new Vec3(4, 0, Distance);

            case RangeScenario.Steady:
                return new Vec3(back + Speed * t, 0, Distance);

            case RangeScenario.SuddenStop:
                {
                    // Walks for 6 s, holds still for 3 s, then resumes, so t = 10 covers 7 s of
                    // travel.
                    double at = t < 6 ? t : t < 9 ? 6 : t - 3;
                    return new Vec3(back + Speed * at, 0, Distance);
                }

            case RangeScenario.Turning:
                {
                    // The circle radius is linear speed over angular rate, 6 / 0.2 = 30 m;
                    // subtracting the start term makes z equal Distance at t = 0.
                    double radius = Speed / TurnRate;
                    double start = -1.4;
                    double angle = start + TurnRate * t;
                    return new Vec3(radius * Math.Sin(angle), 0,
                        Distance + radius * (1 - Math.Cos(angle)) - radius * (1 - Math.Cos(start)));
                }

            default:
                {
                    // Integrates legs of ZigEvery seconds whose heading alternates +ZigAngle and
                    // -ZigAngle from the x axis; a full 14 s loop needs at most 6 legs.
                    double x = back, z = Distance;
                    double remaining = t;
                    int step = 0;
                    while (remaining > 0)
                    {
                        double dt = Math.Min(remaining, ZigEvery);
                        double angle = (step % 2 == 0 ? 1 : -1) * ZigAngle * Math.PI / 180.0;
                        x += Math.Cos(angle) * Speed * dt;
                        z += Math.Sin(angle) * Speed * dt;
                        remaining -= dt;
                        step++;
                    }
                    return new Vec3(x, 0, z);
                }
        }
    }

    public Vec3 Vitals(double t) => Feet(t) + new Vec3(0, VitalsHeight, 0);

    /// <summary>
    /// Looks 50 ms ahead and counts anything over 1 cm of horizontal travel as moving.
    /// </summary>
    public bool Moving(double t) => Scenario != RangeScenario.Standing && Feet(t).HorizontalDistanceTo(Feet(t + 0.05)) > 0.01;

    public MotionTracker Watch(double t, Random rng, double lookback = 1.0)
    {
        var tracker = new MotionTracker();
        // Samples at LookHz over the lookback window ending at t; the 1e-9 slack keeps the final
        // sample at t despite floating-point drift. Timestamps go to the tracker in milliseconds
        // under id 1.
        for (double sample = t - lookback; sample <= t + 1e-9; sample += 1.0 / LookHz)
        {
            // Vertical noise is 30% of horizontal noise.
            var position = Feet(sample) + new Vec3(Jitter(rng), Jitter(rng) * 0.3, Jitter(rng));
            tracker.Observe(1, position, sample * 1000);
        }
        return tracker;
    }

    /// <summary>
    /// Uniform in [-Noise, Noise].
    /// </summary>
    private double Jitter(Random rng) => (rng.NextDouble() * 2 - 1) * Noise;

    public AimSolution Solve(double t, Random rng, MotionTracker? seen = null)
    {
        seen ??= Watch(t, rng);
        var motion = seen.Estimate(1);
        // Without an estimate from the tracker, falls back to the true feet position.
        var target = motion?.At ?? Feet(t);
        return LeadSolver.Solve(Eye, target + new Vec3(0, VitalsHeight, 0), motion, Setup);
    }

    public RangeShot Fire(double t, Random rng)
    {
        var solution = Solve(t, rng);
        var direction = Ballistics.Direction(Eye, solution.AimAt);

        // Projects the gap between the bullet and the target's vitals at the same instant onto the
        // aim direction; it is negative while the bullet is still short of the target.
        double Along(double tau)
        {
            var bullet = Ballistics.At(Eye, direction, tau, Setup);
            return Dot(bullet - Vitals(t + tau), direction);
        }

        // The bracket spans at least 0.05 s, or three times the predicted flight plus 0.5 s. Sixty
        // halvings shrink it far below double precision, which relies on Along changing sign once
        // inside it.
        double low = 0, high = Math.Max(0.05, solution.Seconds * 3 + 0.5);
        for (int i = 0; i < 60; i++)
        {
            double mid = (low + high) / 2;
            if (Along(mid) < 0) low = mid;
            else high = mid;
        }

        var time = (low + high) / 2;
        var impact = Ballistics.At(Eye, direction, time, Setup);
        var actual = Vitals(t + time);
        // PredictionError compares the solver's forecast with the true position at the solver's
        // own flight time, while Miss uses the real crossing time.
        var predicted = Vitals(t + solution.Seconds);

        return new RangeShot(t, Scenario, Setup.Label, solution.Distance, solution.Seconds,
            Moving(t) ? Speed : 0, solution.Predicted, actual, impact, (impact - actual).Length,
            (solution.Predicted - predicted).Length);
    }

    public IReadOnlyList<RangeShot> Volley(int shots, Random rng)
        => Enumerable.Range(0, shots).Select(_ => Fire(1.5 + rng.NextDouble() * 11.5, rng)).ToList();

    public IReadOnlyList<RangeStats> Compare(IReadOnlyList<BallisticSetup> setups, int shotsEach, int seed = 7)
    {
        var rows = new List<RangeStats>();
        var savedScenario = Scenario;
        var savedSetup = Setup;
        foreach (var scenario in Enum.GetValues<RangeScenario>())
        {
            Scenario = scenario;
            foreach (var setup in setups)
            {
                Setup = setup;
                // Reseeding for each setup gives every setup in a scenario identical fire times
                // and noise, since each Fire draws a count of values that depends only on its
                // time.
                var rng = new Random(seed);
                rows.Add(RangeStats.Of(scenario, setup.Label, Volley(shotsEach, rng)));
            }
        }
        // Restores the caller's scenario and setup after the sweep.
        Scenario = savedScenario;
        Setup = savedSetup;
        return rows;
    }

    private static double Dot(Vec3 a, Vec3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
}

public static class PreciseTimer
{
    /// <summary>
    /// Windows values for a high-resolution waitable timer with all-access rights, and for process
    /// power-throttling control.
    /// </summary>
    private const uint HighResolution = 2;
    private const uint TimerAllAccess = 0x1F0003;
    private const int ProcessPowerThrottling = 4;
    private const uint ThrottleExecutionSpeed = 0x1;
    private const uint ThrottleIgnoreTimerResolution = 0x4;

    /// <summary>
    /// Each thread lazily creates its own timer; t_tried stops it retrying after a failed creation.
    /// </summary>
    [ThreadStatic] private static nint t_timer;
    [ThreadStatic] private static bool t_tried;

    [StructLayout(LayoutKind.Sequential)]
    private struct PowerThrottlingState { public uint Version; public uint ControlMask; public uint StateMask; }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint CreateWaitableTimerExW(nint attributes, string? name, uint flags, uint access);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetWaitableTimer(nint timer, ref long dueTime, int period, nint completion, nint arg, bool resume);

    [DllImport("kernel32.dll")]
    private static extern uint WaitForSingleObject(nint handle, uint ms);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);

    [DllImport("kernel32.dll")]
    private static extern nint GetCurrentProcess();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetProcessInformation(nint process, int infoClass, ref PowerThrottlingState info, int size);

    [DllImport("winmm.dll")]
    private static extern uint timeBeginPeriod(uint ms);

    public static void Sleep(double ms)
    {
        if (ms <= 0) return;
        if (!t_tried)
        {
            t_tried = true;
            try
            {
                t_timer = CreateWaitableTimerExW(nint.Zero, null, HighResolution, TimerAllAccess);
            }
            catch (DllNotFoundException) { t_timer = nint.Zero; }
            catch (EntryPointNotFoundException) { t_timer = nint.Zero; }
        }
        if (t_timer != nint.Zero)
        {
            // A negative due time is relative, in 100 ns units, so 1.5 ms becomes -15000.
            long due = -(long)(ms * 10_000);
            if (SetWaitableTimer(t_timer, ref due, 0, nint.Zero, nint.Zero, false))
            {
                // The 50 ms allowance on the timeout stops a timer that never fires from blocking
                // indefinitely.
                WaitForSingleObject(t_timer, (uint)Math.Ceiling(ms) + 50);
                return;
            }
        }
        // The fallback sleeps whole milliseconds, at least 1.
        Thread.Sleep(Math.Max(1, (int)Math.Round(ms)));
    }

    /// <summary>
    /// Affects only the calling thread's handle; clearing t_tried lets the next Sleep create a new
    /// one.
    /// </summary>
    public static void Release()
    {
        if (t_timer != nint.Zero) CloseHandle(t_timer);
        t_timer = nint.Zero;
        t_tried = false;
    }

    public static void KeepSharp()
    {
        try
        {
            // Requests 1 ms system timer resolution. The throttling mask with StateMask 0 opts the
            // process out of execution-speed throttling and timer-resolution ignoring. Return
            // values are not checked, and a missing DLL or entry point is ignored.
            timeBeginPeriod(1);
            var throttle = new PowerThrottlingState { Version = 1, ControlMask = ThrottleIgnoreTimerResolution | ThrottleExecutionSpeed, StateMask = 0 };
            SetProcessInformation(GetCurrentProcess(), ProcessPowerThrottling, ref throttle, Marshal.SizeOf<PowerThrottlingState>());
        }
        catch (DllNotFoundException) { }
        catch (EntryPointNotFoundException) { }
    }
}
