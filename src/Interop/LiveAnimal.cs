namespace Deadeye.Interop;

/// <summary>One animal as read off the running game: its character id, kind ("red_deer"), group
/// ("deer", "birds"...), where it is, its sex when known and its speed in m/s.</summary>
public sealed record LiveAnimal(ulong Character, string Kind, string Group, Vec3 Position, bool? Female, double Speed);

/// <summary>How the map and overlay tint a live animal: as it is, wounded, or down.</summary>
public enum EspTone { None, Wounded, Down }

/// <summary>An animal a live tool may act on: its character id, its name as shown ("Red Deer"), its group, and where it
/// was last read.</summary>
public readonly record struct AimCandidate(ulong Character, string Name, string Group, Vec3 LastSeen);
