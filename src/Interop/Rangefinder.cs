namespace Deadeye.Interop;

using System;

/// <summary>
/// How an animal stands relative to the player, from the animal's forward
/// direction and the line from the animal to the player, both taken on the
/// ground plane.
///
/// Broadside and quartering away count as a clean angle.
/// </summary>
public static class Rangefinder
{
    public const double Cone = 3.0;

    public static string Angle(Vec3 animalForward, Vec3 animalAt, Vec3 me)
    {
        double fx = animalForward.X, fz = animalForward.Z;
        double dx = me.X - animalAt.X, dz = me.Z - animalAt.Z;
        double n0 = Math.Sqrt(fx * fx + fz * fz), n1 = Math.Sqrt(dx * dx + dz * dz);
        // With no heading or no ground distance the result is "", which CleanAngle counts as not
        // clean.
        if (n0 < 1e-6 || n1 < 1e-6) return "";

        // Rounding can push the ratio just past ±1, where Acos would give NaN.
        double cos = Math.Clamp((fx * dx + fz * dz) / (n0 * n1), -1.0, 1.0);
        // 0° means the animal faces the player: facing +X with the player straight along +Z gives
        // 90°, "broadside".
        double off = Math.Acos(cos) * 180.0 / Math.PI;
        return off switch
        {
            < 30 => "facing you",
            < 70 => "quartering to you",
            <= 110 => "broadside",
            <= 150 => "quartering away",
            _ => "facing away",
        };
    }

    public static bool CleanAngle(Vec3 animalForward, Vec3 animalAt, Vec3 me)
    {
        string a = Angle(animalForward, animalAt, me);
        return a is "broadside" or "quartering away";
    }
}
