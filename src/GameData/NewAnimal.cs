using System.Collections.Generic;

namespace Deadeye.GameData;

/// <summary>An animal to append to a herd's population, carried as five fields.</summary>
/// <param name="Gender">The animal's gender.</param>
/// <param name="Weight">Body weight.</param>
/// <param name="Score">Quality score.</param>
/// <param name="Seed">The animal's seed.</param>
/// <param name="Flags">The animal's flag bits.</param>
public sealed record NewAnimal(byte Gender, float Weight, float Score, uint Seed, byte Flags = 0);

/// <summary>One add-or-remove against a herd's population array.</summary>
public sealed record HerdChange
{
    /// <summary>
    /// Record equality includes Id, so two otherwise identical changes still count as distinct
    /// queue entries.
    /// </summary>
    public string Id { get; init; } = System.Guid.NewGuid().ToString("N");

    public int Reserve { get; init; }
    public int Population { get; init; }
    public int Group { get; init; }
    /// <summary>True when the new animals are to become a herd of their own.</summary>
    public bool NewHerd { get; init; }

    /// <summary>
    /// A copy made with `with` shares this list and RemoveSeeds with the original rather than
    /// duplicating them.
    /// </summary>
    public List<NewAnimal> Add { get; init; } = new();

    /// <summary>The seeds of the animals to remove.</summary>
    public List<uint> RemoveSeeds { get; init; } = new();

    /// <summary>The population's count once this applies.</summary>
    public int ExpectedCount { get; init; }

    public string Summary { get; init; } = "";
    /// <summary>
    /// The time is stamped when the record is constructed, not when the change is applied.
    /// </summary>
    public System.DateTime QueuedUtc { get; init; } = System.DateTime.UtcNow;
    public string Label { get; init; } = "";
}
