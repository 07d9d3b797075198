using System.Diagnostics;
using Deadeye.Domain;

namespace Deadeye.Interop;

/// <summary>The rodeo's seam over the running game: the mount's pose as the rodeo reads it, the hunter, and the
/// health held while riding.</summary>
public sealed class LiveRodeoIo : IRodeoIo
{
    private readonly LiveGame _live;
    private readonly Func<IReadOnlyList<AimCandidate>> _animals;

    internal LiveRodeoIo(LiveGame live, Func<IReadOnlyList<AimCandidate>> animals)
    {
        _live = live;
        _animals = animals;
    }

    // AnimalRodeo reads the second item as the mount's up (the seat stands along it) and the third as
    // its heading, whatever the names say: the pose is handed over in that order.
    public (Vec3 Position, Vec3 Forward, Vec3 Up)? Pose(ulong character) =>
        _live.AnimalPose(character) is { } p ? (p.Position, p.Up, p.Forward) : null;

    public Vec3? Me() => _live.PlayerPosition();
    public IReadOnlyList<AimCandidate> Animals() => _animals();
    public bool? Hurt(ulong character) => _live.AnimalHurt(character);
    public bool PutMe(Vec3 at, Vec3 velocity) => _live.PutPlayer(at, velocity);
    public bool PutAnimal(ulong character, Vec3 at, Vec3 velocity) => _live.PutAnimal(character, at, velocity);
    public void Safe(bool start) => _live.Safe(start);
}

/// <summary>The gravity gun's seam over the running game and its camera.</summary>
public sealed class LiveGravityIo : IGravityIo
{
    private readonly LiveGame _live;
    private readonly Func<IReadOnlyList<AimCandidate>> _animals;

    internal LiveGravityIo(LiveGame live, Func<IReadOnlyList<AimCandidate>> animals)
    {
        _live = live;
        _animals = animals;
    }

    public CameraPose? Camera() => _live.Camera.Pose();
    public IReadOnlyList<AimCandidate> Animals() => _animals();
    public bool? Hurt(ulong character) => _live.AnimalHurt(character);
    public (Vec3 Position, Vec3 Velocity)? Pose(ulong character) => _live.AnimalPose(character) is { } p ? (p.Position, p.Velocity) : null;
    public bool Put(ulong character, Vec3 at, Vec3 velocity) => _live.PutAnimal(character, at, velocity);
}

/// <summary>
/// The AI hunter's seam over the running game: the hunter and animals through <see cref="LiveGame"/>, the view
/// through <see cref="LiveCamera"/>, and the weapon through the mouse and keys (<see cref="Native"/>), pressed only
/// while the game's window is in front. Walking is a teleport.
/// </summary>
public sealed class LiveAutoHuntIo : IAutoHuntIo
{
    /// <summary>The keys assumed: the first weapon slot draws the rifle, E harvests. The right button shoulders it,
    /// the left fires.</summary>
    public const ushort DrawKey = 0x31, HarvestKey = 0x45;

    /// <summary>How far ahead of the hunter an animal is harvested.</summary>
    private const double HarvestReach = 1.5;

    private readonly LiveGame _live;
    private readonly Func<IReadOnlyList<HuntTarget>> _targets;
    private readonly Func<Vec2, double, string, Task<bool>> _teleport;
    private volatile bool _aiming;

    internal LiveAutoHuntIo(LiveGame live, Func<IReadOnlyList<HuntTarget>> targets, Func<Vec2, double, string, Task<bool>> teleport)
    {
        _live = live;
        _targets = targets;
        _teleport = teleport;
    }

    private bool InFront => Native.InFront(_live.Pid);

    public IEnumerable<HuntTarget> Targets() => _targets();
    public bool? Hurt(ulong character) => _live.AnimalHurt(character);
    public Vec3? Me() => _live.PlayerPosition();
    public Vec3? Drawn(ulong character) => _live.AnimalPosition(character);
    public double? ViewPitch() => _live.Camera.Pitch();
    public void TurnView(double degrees) => _live.Camera.Turn(degrees, 0);
    public bool CanBring => _live.Camera.Pose() is not null;
    public void Hold(ulong character) => _live.HoldAnimal(character);

    /// <summary>Down, the game lets the hunter harvest it from where it lies: Harvest brings it over.</summary>
    public bool HarvestsFromAfar(ulong character) => _live.AnimalDown(character) == true;

    public async Task LevelView(double pitch, CancellationToken token)
    {
        if (ViewPitch() is { } now) _live.Camera.Turn(0, pitch - now);
        await Task.Delay(100, token);
    }

    public async Task DrawWeapon()
    {
        if (!InFront) return;
        Native.Key(DrawKey, true);
        await Task.Delay(60);
        Native.Key(DrawKey, false);
        await Task.Delay(800);
    }

    public async Task<bool> Shoulder(CancellationToken token)
    {
        if (!InFront) return false;
        _aiming = Native.Mouse(true, true);
        await Task.Delay(400, token);
        return _aiming;
    }

    public void StopAiming()
    {
        if (_aiming) Native.Mouse(true, false);
        _aiming = false;
    }

    public void Fire()
    {
        if (!InFront || !Native.Mouse(false, true)) return;
        Thread.Sleep(40);
        Native.Mouse(false, false);
    }

    /// <summary>Where an animal's vitals are now.</summary>
    private Vec3? Vitals(ulong character)
    {
        if (_live.AnimalPose(character) is not { } pose || _live.AnimalLookOf(character) is not { } look) return null;
        var (height, ahead) = Interop.Vitals.For(look.Species, AnimalEsp.GroupOf(look.Species));
        return pose.Position + new Vec3(0, height, 0) + pose.Forward * ahead;
    }

    public bool AimAt(ulong character, double toleranceDegrees, TimeSpan within, CancellationToken token)
    {
        if (!_aiming && InFront) _aiming = Native.Mouse(true, true);
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed < within)
        {
            token.ThrowIfCancellationRequested();
            if (_live.Camera.Pose() is not { } cam || Vitals(character) is not { } at) return false;
            var to = at - cam.Eye;
            // The view's turn is atan2(forward X, forward Z) and its tilt asin(forward Y), as LiveCamera keeps them.
            double turn = Math.IEEERemainder(Math.Atan2(to.X, to.Z) - Math.Atan2(cam.Forward.X, cam.Forward.Z), 2 * Math.PI) * 180 / Math.PI;
            double tilt = (Math.Asin(Math.Clamp(to.Y / to.Length, -1, 1)) - Math.Asin(Math.Clamp(cam.Forward.Y, -1, 1))) * 180 / Math.PI;
            if (Math.Abs(turn) <= toleranceDegrees && Math.Abs(tilt) <= toleranceDegrees) return true;
            if (!_live.Camera.Turn(turn, tilt)) return false;
            Thread.Sleep(30);
        }
        return false;
    }

    /// <summary>Puts the animal <paramref name="ahead"/> metres along the view, its vitals on the crosshair, and fires.</summary>
    public async Task<bool> BringAndShoot(ulong character, string name, double ahead, CancellationToken token)
    {
        if (!InFront || _live.Camera.Pose() is not { } cam || _live.AnimalPosition(character) is not { } feet
            || Vitals(character) is not { } vitals) return false;
        if (!_live.PutAnimal(character, cam.Eye + cam.Forward * ahead - (vitals - feet), default)) return false;
        await Task.Delay(60, token);
        Fire();
        return true;
    }

    /// <summary>Brings the animal to the hunter's feet and holds the harvest key; true when it is gone from the radar.</summary>
    public async Task<bool> Harvest(ulong character, CancellationToken token)
    {
        if (!InFront || Me() is not { } me || _live.Camera.Pose() is not { } cam) return false;
        var flat = new Vec3(cam.Forward.X, 0, cam.Forward.Z);
        flat = flat.HorizontalLength < 1e-6 ? new Vec3(0, 0, 1) : flat * (1 / flat.HorizontalLength);
        if (!_live.PutAnimal(character, me + flat * HarvestReach, default)) return false;
        Native.Key(HarvestKey, true);
        try { await Task.Delay(1500, token); }
        finally { Native.Key(HarvestKey, false); }
        await Task.Delay(500, token);
        return Drawn(character) is null;
    }

    /// <summary>Puts the hunter there, a little above the ground; true when the move stuck.</summary>
    public Task<bool> GoTo(Vec2 at, double height, string name) => _teleport(at, height, name);

    /// <summary>Puts the hunter <paramref name="within"/> metres short of <paramref name="at"/>, on the line from where it stands.</summary>
    public Task<bool> GoNear(Vec3 at, double within, string name)
    {
        if (Me() is not { } me) return Task.FromResult(false);
        var back = new Vec3(me.X - at.X, 0, me.Z - at.Z);
        back = back.HorizontalLength < 1e-6 ? new Vec3(1, 0, 0) : back * (1 / back.HorizontalLength);
        return GoTo(new Vec2(at.X + back.X * within, at.Z + back.Z * within), at.Y, name);
    }
}
