using Deadeye.Domain;

namespace Deadeye.Interop;

/// <summary>What the gravity gun needs from the game: the camera, the animals around, and a way to move them.</summary>
public interface IGravityIo
{
    CameraPose? Camera();
    IReadOnlyList<AimCandidate> Animals();
    bool? Hurt(ulong character);

    /// <summary>Where a character is and how it moves; null when it's gone.</summary>
    (Vec3 Position, Vec3 Velocity)? Pose(ulong character);

    /// <summary>False if the character is gone (killed, mod-culled).</summary>
    bool Put(ulong character, Vec3 at, Vec3 velocity);
}

/// <summary>What the tracers need from the game: the camera, and whether the fire button is down.</summary>
public interface ITracerIo
{
    CameraPose? Camera();
    bool FireHeld { get; }
}

/// <summary>What the hit feed needs from the game: the animals around, whether each is hurt, and where the hunter is.</summary>
public interface IHitWatchIo
{
    IReadOnlyList<(ulong Character, string Name, Vec3 At)> Animals();
    bool? Hurt(ulong character);
    Vec3? Me();
}

/// <summary>An animal the AI hunter may hunt: its character id, its name as shown, and where it was read.</summary>
public readonly record struct HuntTarget(ulong Character, string Name, Vec3 Position);

/// <summary>How an AI hunt ended.</summary>
public enum HuntOutcome { Down, Ran, Missed, NoClearAim, NothingInRange, Lost, Stopped }

/// <summary>What the AI hunter needs from the game: the hunter and the animals, the view, and the hands (draw,
/// shoulder, aim, fire, harvest) and feet (go to) of the hunter.</summary>
public interface IAutoHuntIo
{
    IEnumerable<HuntTarget> Targets();
    bool? Hurt(ulong character);
    Vec3? Me();

    /// <summary>Where an animal on the radar is now; null when it is no longer on it.</summary>
    Vec3? Drawn(ulong character);

    /// <summary>How far the view looks up (negative: down), in degrees; null when not readable.</summary>
    double? ViewPitch();
    Task LevelView(double pitch, CancellationToken token);
    void TurnView(double degrees);
    Task DrawWeapon();
    Task<bool> Shoulder(CancellationToken token);
    void StopAiming();

    /// <summary>Turns the view onto the animal's vitals until it holds within <paramref name="toleranceDegrees"/>;
    /// false when no steady aim came within <paramref name="within"/>. Blocks.</summary>
    bool AimAt(ulong character, double toleranceDegrees, TimeSpan within, CancellationToken token);
    void Fire();

    /// <summary>Whether the animal can be brought to the crosshair and shot there.</summary>
    bool CanBring { get; }
    Task<bool> BringAndShoot(ulong character, string name, double ahead, CancellationToken token);

    /// <summary>Holds an animal where it stands; 0 lets go.</summary>
    void Hold(ulong character);
    bool HarvestsFromAfar(ulong character);
    Task<bool> Harvest(ulong character, CancellationToken token);
    Task<bool> GoTo(Vec2 at, double height, string name);
    Task<bool> GoNear(Vec3 at, double within, string name);
}

public sealed partial class GravityGun
{
    /// <summary>A thrown animal is still in its flight.</summary>
    public bool Flying { get { lock (gate) return flight != null; } }
}
