namespace Deadeye.GameData;

/// <summary>Turns profile multipliers into the 'weight' field of <c>global_animal_types.blo</c>, and optionally raises the male trophy
/// score and weight minimums.</summary>
public static class OddsBuilder
{
    /// <summary>Table cap. Weights are clamped to this value rather than uint.MaxValue.</summary>
    public const uint MaxWeight = 50_000_000;

    /// <summary>
    /// A per-fur override wins and is floored at 0. Otherwise the rarity tier's multiplier applies
    /// as given.
    /// </summary>
    public static double Multiplier(OddsProfile p, AnimalType t, Fur f) =>
        p.Furs.TryGetValue(t.Key, out var m) && m.TryGetValue(f.Key, out var v) ? Math.Max(0, v) : f.Rarity switch
        {
            FurRarity.Rare => p.Rare,
            FurRarity.VeryRare => p.VeryRare,
            _ => p.Common,
        };

    /// <summary>What the game would roll for each fur of one species under the profile. Equal odds replaces every base weight
    /// with a shared one, so per-fur multipliers don't compound. 'Great One' furs keep the game's weight unless the profile sets
    /// them explicitly.</summary>
    public static Dictionary<Fur, uint> Weights(AnimalType t, OddsProfile p)
    {
        var result = new Dictionary<Fur, uint>();
        // This is the mean of the live, non-Great-One base weights, e.g. 100 and 300 give 200.
        // DefaultIfEmpty(1) keeps Average from throwing when none qualify.
        var shared = t.Furs.Where(f => f.Weight > 0 && !f.GreatOne).Select(f => (double)f.Weight).DefaultIfEmpty(1).Average();
        foreach (var f in t.Furs)
        {
            // A fur the game never rolls stays at 0, even under equal odds.
            if (f.Weight == 0) { result[f] = 0; continue; }
            var explicitly = p.Furs.TryGetValue(t.Key, out var m) && m.ContainsKey(f.Key);
            if (f.GreatOne && !explicitly) { result[f] = f.Weight; continue; }
            // Under equal odds, Great One furs still start from their own weight, not the shared
            // one.
            var v = (p.EqualOdds && !f.GreatOne ? shared : f.Weight) * Multiplier(p, t, f);
            // Rounding happens before the clamp, e.g. 200 × 2.5 gives 500, and 1e9 gives
            // MaxWeight.
            result[f] = (uint)Math.Clamp(Math.Round(v), 0, MaxWeight);
        }
        // never produce a table with nothing rollable for a sex
        foreach (var sex in new[] { FurSex.Male, FurSex.Female })
            if (t.FursFor(sex).Any() && t.FursFor(sex).Sum(f => result[f]) <= 0) foreach (var f in t.Furs) result[f] = f.Weight;
        return result;
    }

    /// <summary>Chance a kill of <paramref name="t"/> is this fur for this sex, given the weights in force (base weights if none given).
    /// 'Great One' furs report 0.</summary>
    public static double Chance(AnimalType t, Fur fur, FurSex sex, IReadOnlyDictionary<Fur, uint> weights = null)
    {
        if (fur.GreatOne || !fur.AppliesTo(sex)) return 0;
        // Indexing assumes the dictionary covers every fur of t, as Weights returns.
        var sum = t.FursFor(sex).Sum(f => (double)(weights is null ? f.Weight : weights[f]));
        return sum > 0 ? (weights is null ? fur.Weight : weights[fur]) / sum : 0;
    }

    /// <summary>
    /// This sums the chances of every fur whose rarity compares at or above the given one.
    /// </summary>
    public static double ChanceOf(AnimalType t, FurRarity rarity, FurSex sex, IReadOnlyDictionary<Fur, uint> weights = null) =>
        t.FursFor(sex).Where(f => f.Rarity >= rarity).Sum(f => Chance(t, f, sex, weights));

    /// <summary>Apply a profile. Weights only change where the profile differs from the game's. Trophy score/weight floors are placed
    /// within the table's own male range and never exceed its maximum.</summary>
    public static (byte[] Data, List<OddsChange> Changes) Build(AnimalTypes types, OddsProfile p)
    {
        // Work on a copy so types.Data keeps the game's bytes. Only known offsets are overwritten.
        var data = (byte[])types.Data.Clone();
        var changes = new List<OddsChange>();
        foreach (var t in types.Species)
        {
            foreach (var (f, w) in Weights(t, p))
                if (w != f.Weight)
                {
                    // Only weights that differ are written and reported, as 4 bytes at the fur's
                    // offset.
                    BitConverter.TryWriteBytes(data.AsSpan(f.WeightAt), w);
                    changes.Add(new(t.DisplayName, $"{f.Name} ({f.Sex}) weight", f.Weight, w));
                }
            // This only applies to male, non-Great-One rows with a real range. A floor of 0 leaves
            // scoring untouched.
            if (p.TrophyFloor > 0) foreach (var r in t.Scoring.Where(r => r.Sex == FurSex.Male && !r.GreatOne && r.MaxScore > r.MinScore))
            {
                // The floor is a fraction of the range, e.g. min 100, max 200, 0.25 gives 125. The
                // clamp keeps it at or below max.
                var frac = Math.Clamp(p.TrophyFloor, 0, 1);
                var score = (float)(r.MinScore + (r.MaxScore - r.MinScore) * frac);
                var wt = (float)(r.MinWeight + (r.MaxWeight - r.MinWeight) * frac);
                BitConverter.TryWriteBytes(data.AsSpan(r.MinScoreAt), score);
                BitConverter.TryWriteBytes(data.AsSpan(r.MinWeightAt), wt);
                changes.Add(new(t.DisplayName, "male minimum score", r.MinScore, score));
                changes.Add(new(t.DisplayName, "male minimum weight", r.MinWeight, wt));
            }
        }
        return (data, changes);
    }
}
