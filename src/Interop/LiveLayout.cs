namespace Deadeye.Interop;

/// <summary>
/// Everything Deadeye assumes about how the running game keeps what it reads, in one place. LiveGame finds the
/// objects themselves at run time (the hunter from the save's last position, animals by their model hash, the
/// population by its seeds, the progress by its values, the camera near the hunter's head); these are only the
/// distances from what it found to what it reads. A game update that moves a field is mended here.
/// </summary>
public static class LiveLayout
{
    // ---- the hunter, from the position found (three floats X Y Z) ----
    public const int PlayerVelocity = 0x10;   // three floats, m/s
    public const int PlayerHealth = 0x20;     // float
    public const int PlayerWind = 0x30;       // three floats: the way the wind blows where the hunter stands, its length the speed in m/s

    // ---- an animal's character, from its start ----
    public const int ModelHash = 0x10;        // u32: lookup3 of its model path (AnimalLooks)
    public const int Transform = 0x40;        // 4x4 floats, rows right, up, forward, position
    public const int Velocity = 0x80;         // three floats, m/s
    public const int Wound = 0x90;            // pointer to its wound record
    public const int Record = 0x98;           // pointer to its population record
    public const int Type = 0xA0;             // pointer to its animal type
    public const int Coat = 0xA8;             // u32: its coat's index in its type's coats
    public const int CharacterSize = 0xB0;    // bytes read at once

    // ---- a wound record ----
    public const int WoundDamage = 0x0;       // float: 0 unhurt, 1 and over down

    // ---- an animal type ----
    public const int TypeKeyHash = 0x0;       // u32: lookup3 of the type's key
    public const int TypeCoats = 0x8;         // pointer to its coats
    public const int TypeCoatCount = 0x10;    // u32
    public const int CoatStride = 0x14;       // each coat: key hash u32, sex u32, rarity u32, weight u32, Great One u32

    // ---- a population record: as the save keeps an animal ----
    public const int RecordStride = GameData.HerdEditor.AnimalSize;
    public const int RecordGender = 0;        // u8: 1 male, 2 female
    public const int RecordWeight = 4;        // float
    public const int RecordScore = 8;         // float
    public const int RecordFlags = 12;        // u8: 1 a Great One
    public const int RecordSeed = 16;         // u32

    // ---- the progress: the save's Cash, SkillPoints and PerkPoints, u32 one after another ----
    public const int ProgressStride = 4;

    // ---- the camera: a 4x4 float matrix, rows right, up, forward, eye; found by its eye ----
    public const double EyeHeight = 1.6;      // the eye above the hunter's position
    public const int CameraRight = -48, CameraUp = -32, CameraForward = -16;   // from the eye

    // The view's turn and tilt are kept as radians: turn = atan2(forward X, forward Z), tilt = asin(forward Y).
    public const double VerticalFov = 55 * Math.PI / 180;   // the view's height as an angle, in radians: the overlay draws with it

    // ---- the clock: the hour of the day as a float (0-24), found by the save's TimeOfDay and kept where it moves on ----
}
