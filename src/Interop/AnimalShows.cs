using System.Diagnostics;
using Deadeye.Core;

namespace Deadeye.Interop;

/// <summary>
/// What an animal show needs from the game: where the player is, which animals are around, and a way to move them.
/// </summary>
public interface IAnimalMoverIo
{
    Vec3? Me();
    IReadOnlyList<AimCandidate> Animals();

    /// <summary>False if the character is gone (killed, mod-culled).</summary>
    bool Put(ulong character, Vec3 at, Vec3 velocity);

    /// <summary>Where a character stands right now.</summary>
    Vec3? AnimalAt(ulong character);
}

public sealed class LiveAnimalMoverIo : IAnimalMoverIo
{
    private readonly LiveGame _live;

    /// <summary>
    /// Volatile, so the show thread sees a list swapped in from another thread without a lock.
    /// </summary>
    private volatile IReadOnlyList<AimCandidate> _animals = Array.Empty<AimCandidate>();

    public void SetAnimals(IReadOnlyList<AimCandidate> list) => _animals = list;

    internal LiveAnimalMoverIo(LiveGame live) => _live = live;

    public Vec3? Me() => _live.PlayerPosition();

    /// <summary>
    /// Only animals read as hurt are dropped; an unknown hurt state (null) is kept.
    /// </summary>
    public IReadOnlyList<AimCandidate> Animals() => _animals.Where(a => _live.AnimalHurt(a.Character) != true).ToList();

    public Vec3? AnimalAt(ulong character) => _live.AnimalPosition(character);

    public bool Put(ulong character, Vec3 at, Vec3 velocity) => _live.PutAnimal(character, at, velocity);
}

/// <summary>
/// A show that moves a group of animals on its own background thread while enabled.
/// </summary>
public abstract class AnimalShowBase : IDisposable
{
    protected readonly IAnimalMoverIo Io;
    private readonly object _gate = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private Thread? _thread;
    private volatile bool _enabled;
    private volatile bool _disposed;

    protected AnimalShowBase(IAnimalMoverIo io) => Io = io;

    protected abstract string ThreadName { get; }

    public abstract int Count { get; }

    public abstract IReadOnlyList<ulong> Members { get; }

    internal bool Manual { get; init; }

    protected abstract void Start();

    protected abstract void Release();

    public abstract void Step(double nowMs, double dt);

    public bool Enabled
    {
        get => _enabled;
        set
        {
            if (value == _enabled)
            {
                return;
            }

            _enabled = value;
            if (value)
            {
                Start();
            }
            else
            {
                Release();
            }

            // Turning off never starts a thread, and manual mode never does either; there the
            // caller drives Step.
            if (!value || Manual)
            {
                return;
            }

            lock (_gate)
            {
                // A loop still alive after a quick off/on keeps running, so no second thread is
                // started.
                if (_thread is { IsAlive: true })
                {
                    return;
                }

                _thread = new Thread(Loop) { IsBackground = true, Name = ThreadName, Priority = ThreadPriority.AboveNormal };
                _thread.Start();
            }
        }
    }

    private void Loop()
    {
        Perf.NameThread();
        var lastMs = _clock.Elapsed.TotalMilliseconds;
        while (true)
        {
            // The loop ends under _gate and clears _thread there, so a quick off/on either finds it
            // going on or starts a new one.
            lock (_gate) if (!_enabled || _disposed) { _thread = null; return; }
            var nowMs = _clock.Elapsed.TotalMilliseconds;
            // dt is clamped to 0–0.1 s. The first pass gets about 0, and a 500 ms stall moves
            // animals as if only 100 ms had passed.
            try { Step(nowMs, Math.Clamp((nowMs - lastMs) / 1000, 0, 0.1)); } catch { } // a read that tears mid-step; next pass re-reads.

            lastMs = nowMs;
            Thread.Sleep(15);
        }
    }

    public void Dispose()
    {
        if (_enabled)
        {
            // Disposing bypasses the setter but still releases. A Release that throws doesn't stop
            // disposal.
            _enabled = false;
            try { Release(); } catch { }
        }
        _disposed = true;
    }
}
