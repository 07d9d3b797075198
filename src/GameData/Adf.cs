/*
 * Describes parsed ADF data: each type records size, alignment, hash, element hash and length,
 * members placed by byte and bit offset, and enum values keyed by number; instances name a type by
 * hash.
 */
namespace Deadeye.GameData;

public sealed class AdfMember
{
    public required string Name { get; init; }
    /// <summary>
    /// Points to an AdfType by its Hash rather than holding the type itself.
    /// </summary>
    public required uint TypeHash { get; init; }
    public required uint Offset { get; init; }
    public required int BitOffset { get; init; }
}

public sealed class AdfType
{
    public required AdfMeta Meta { get; init; }
    public required uint Size { get; init; }
    public required uint Align { get; init; }
    public required uint Hash { get; init; }
    public required string Name { get; init; }
    public required uint ElementHash { get; init; }
    public required uint ElementLength { get; init; }
    public List<AdfMember> Members { get; } = [];
    public Dictionary<uint, string> EnumValues { get; } = [];
}

public sealed record AdfInstance(string Name, uint TypeHash, uint Offset, uint Size);
