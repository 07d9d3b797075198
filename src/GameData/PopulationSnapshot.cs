using System;
using System.Collections.Generic;
using System.Linq;

namespace Deadeye.GameData;

/// <summary>
/// One animal slot: index, game-format seed, weight, score, and one flag byte.
/// </summary>
public readonly record struct SlotAnimal(
    int Population, int Group, int Animal, uint Seed, byte Gender, float Weight, float Score, byte Flags)
{
    /// <summary>"<c>Population/Group/Animal</c>".</summary>
    public string Key => $"{Population}/{Group}/{Animal}";
    /// <summary>
    /// Any gender other than 2 reads as male.
    /// </summary>
    public Sex Sex => Gender == 2 ? Sex.Female : Sex.Male;
    /// <summary>A flags value of 1 marks a Great One.</summary>
    public bool IsGreatOne => Flags == 1;
}

/// <summary>
/// A saved reference population: the <see cref="SlotAnimal"/> slots of a population at a point in
/// time, plus the species of each population index.
/// </summary>
public sealed class PopulationSnapshot
{
    public List<SlotAnimal> Animals { get; init; } = new();
    /// <summary>Population index → hash of that population's species.</summary>
    public Dictionary<uint, uint> SpeciesOfPopulation { get; init; } = new();
    public DateTime WrittenUtc { get; init; }

    /// <summary>
    /// WrittenUtc falls back to the read time when no population write time is set. Slots use
    /// AnimalSwap's encoding. Each population's species comes from its first animal, so a
    /// population with no animals gets no entry.
    /// </summary>
    public static PopulationSnapshot From(GameSnapshot snap) => new()
    {
        WrittenUtc = snap.PopulationWrittenUtc ?? snap.ReadUtc,
        Animals = snap.Animals.Select(a => new SlotAnimal(a.PopulationIndex, a.GroupIndex, a.AnimalIndex,
            a.Seed, a.Sex == Sex.Female ? (byte)2 : (byte)1,
            a.WeightRaw != 0 ? a.WeightRaw : (float)a.WeightKg,
            a.ScoreRaw != 0 || a.Score == 0 ? a.ScoreRaw : (float)a.Score,
            a.IsGreatOne ? (byte)1 : (byte)0)).ToList(),
        SpeciesOfPopulation = snap.Animals.GroupBy(a => a.PopulationIndex)
            .ToDictionary(g => (uint)g.Key, g => g.First().Species.Hash),
    };
}
