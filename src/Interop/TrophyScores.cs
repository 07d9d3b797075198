using System.Linq;
using Deadeye.GameData;

namespace Deadeye.Interop;

/// <summary>One animal in the trophy cabinet and what was weighed.</summary>
public readonly record struct LiveTrophy(
    ulong Character, ulong Record, uint Id,
    uint SpeciesKeyHash, bool Male, bool GreatOne,
    float Weight, float Score, uint CoatIndex, ulong TypeObject = 0)
{
    /// <summary>The shared identity/measurement core of this animal.</summary>
    public KillFacts Facts => new(SpeciesKeyHash, Male, GreatOne, Weight, Score, CoatIndex);
}

/// <summary>Score-based trophy bands, computed from the game's own per-species
/// score ranges (<see cref="AnimalType.Range"/>). Great One trumps the
/// score bands.</summary>
public static class TrophyScores
{
    /// <summary>
    /// Thresholds are fractions of the species' own score range, not raw scores. Band tests Diamond
    /// before Gold, so each animal gets the highest band it reaches.
    /// </summary>
    public const double DiamondFrom = 0.96, GoldFrom = 0.85;

    /// <summary>The species' own min→max score bar as a 0–1 fraction;
    /// null when the range isn't known.</summary>
    public static double? Pct(AnimalType t, bool male, float score)
    {
        var sr = t.Range(male ? FurSex.Male : FurSex.Female);
        // A missing range, or one narrower than 0.001, would divide by nearly zero, so the
        // fraction is treated as unknown.
        if (sr is null || sr.MaxScore - sr.MinScore < 0.001f) return null;
        // Scores outside the range clamp to 0 or 1. Example: min 50, max 250, score 240 gives
        // 190/200 = 0.95, which is Gold, not Diamond.
        return Math.Clamp((score - sr.MinScore) / (sr.MaxScore - sr.MinScore), 0.0, 1.0);
    }

    /// <summary>Where an animal sits on the ladder against its own species' range.</summary>
    public static TrophyBand Band(AnimalType t, LiveTrophy a)
    {
        // Great One trumps the score bands.
        if (a.GreatOne) return TrophyBand.GreatOne;
        var pct = Pct(t, a.Male, a.Score);
        // Without a known range, an animal that is not a Great One gets no band.
        if (pct is null) return TrophyBand.None;
        if (pct >= DiamondFrom) return TrophyBand.Diamond;
        if (pct >= GoldFrom) return TrophyBand.Gold;
        return TrophyBand.None;
    }

    /// <summary>"23 kg · 12.3 · GOLD" — the whole trophy, one line.</summary>
    public static string Label(AnimalType t, LiveTrophy a)
    {
        var tag = Band(t, a) switch
        {
            TrophyBand.Diamond => " · DIAMOND",
            TrophyBand.Gold => " · GOLD",
            TrophyBand.GreatOne => " · GREAT ONE",
            _ => "",
        };
        // The score is shown only when the species range is known. A Great One tag can still
        // appear without it.
        return Pct(t, a.Male, a.Score) is not null
            ? $"{a.Weight:0.#} kg · {a.Score:0.#}{tag}"
            : $"{a.Weight:0.#} kg{tag}";
    }

    /// <summary>The animal type a trophy's key hash points at (lookup3 of the
    /// type key, seed 0). Null when no entry matches.</summary>
    public static AnimalType? TypeOf(AnimalTypes types, uint keyHash) =>
        types.Species.FirstOrDefault(s => Lookup3.Hash(s.Key) == keyHash);

    /// <summary>Known animals, best first: Great Ones, then by score fraction. Pure.</summary>
    public static IEnumerable<(LiveTrophy Animal, AnimalType Type, double Pct)> Best(
        AnimalTypes types, IEnumerable<LiveTrophy> animals) =>
        animals.Select(a => (a, Type: TypeOf(types, a.SpeciesKeyHash)))
               .Where(x => x.Type is not null)
               .Select(x => (x.a, x.Type!, Pct: x.a.GreatOne ? 2.0 : Pct(x.Type!, x.a.Male, x.a.Score) ?? -1))
               .Where(x => x.Pct >= 0)
               .OrderByDescending(x => x.Pct);
}
