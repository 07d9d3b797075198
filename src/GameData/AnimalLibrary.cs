/*
 * Holds one animal species from game data: its key, its fur variants and its weight-to-score
 * ranges. Fur and ScoreRange are immutable records, and AnimalType keeps lists of them that it
 * filters by sex and great-one flag. AnimalType also derives a display name and Lookup3 hashes
 * from its keys.
 */
using System.Globalization;

namespace Deadeye.GameData;

/// <summary>
/// One fur variant of an animal.
/// </summary>
public sealed record Fur(
    string Key,
    string Name,
    FurSex Sex,
    FurRarity Rarity,
    uint Weight,
    bool GreatOne,
    int WeightAt)
{
    /// <summary>
    /// A Sex left at the enum default counts as matching either sex.
    /// </summary>
    public bool AppliesTo(FurSex sex) => Sex == default || Sex == sex;
}

/// <summary>
/// The weight↔score mapping for one sex and trophy class.
/// </summary>
public sealed record ScoreRange(
    string Name,
    FurSex Sex,
    bool GreatOne,
    float MinWeight,
    float MaxWeight,
    float MinScore,
    float MaxScore,
    int MinWeightAt,
    int MaxWeightAt,
    int MinScoreAt,
    int MaxScoreAt);

/// <summary>
/// One animal species.
/// </summary>
public sealed class AnimalType
{
    public required string Key { get; init; }
    public required string LocalizationKey { get; init; }
    public string DisplayName => Pretty(Key);
    /// <summary>
    /// Hashed from the key plus "_population" with seed 0, and recomputed on every access.
    /// </summary>
    public uint PopulationHash => Lookup3.Hash(Key + "_population", 0u);
    public uint LocalizationHash => LocalizationKey is null ? 0 : Lookup3.Hash(LocalizationKey, 0u);

    public List<Fur> Furs { get; } = new();
    public List<ScoreRange> Scoring { get; } = new();

    /// <summary>
    /// Great-one furs are left out even when their sex matches.
    /// </summary>
    public IEnumerable<Fur> FursFor(FurSex sex) => Furs.Where(f => !f.GreatOne && f.AppliesTo(sex));

    /// <summary>
    /// Returns the first match, or null if no range fits.
    /// </summary>
    public ScoreRange? Range(FurSex sex, bool greatOne = false)
        => Scoring.FirstOrDefault(s => s.Sex == sex && s.GreatOne == greatOne);

    /// <summary>
    /// Underscores become spaces before title-casing, so "red_deer" gives "Red Deer".
    /// </summary>
    internal static string Pretty(string key)
        => CultureInfo.InvariantCulture.TextInfo.ToTitleCase(key.Replace('_', ' '));

    public override string ToString() => DisplayName;
}
