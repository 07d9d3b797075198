namespace Deadeye.GameData;

/// <summary>
/// global/global_animal_types.bl → color variations, fur states, and the per-species
/// weight/score ranges. The .bl is an AAF bundle holding one SARC with the member
/// global_animal_types.blo; the .blo is RTPC with one CAnimalType node per species.
///
/// CAnimalType properties:
///   3541743236 Name (String, internal key)    343126393 Class       1986754702 LocalizationKey
/// CAnimalType/SAnimalTypeVisualVariation (children):
///   4080448159 Key (String, "animal_visual_variation_X")
///   1776847959 Sex: UInt32   3358259124 Rarity: UInt32   3634380208 Weight: UInt32   3943955667 GreatOne: UInt32 0/1
/// CAnimalType/SAnimalTypeScoringDistributionSettings (children):
///   1776847959 Sex: UInt32 (1 = Female)  3667945025 GreatOne: UInt32  2280276680/703742452 MinMaxWeight: Float
///   335972312/3808832014 MinMaxScore: Float
/// </summary>
public sealed class AnimalTypes
{
    /// <summary>
    /// BundlePath is what the archives are read from; FilePath is the member name searched for
    /// inside its SARC.
    /// </summary>
    public const string BundlePath = "global/global_animal_types.bl";
    public const string FilePath = "global/global_animal_types.blo";

    internal const uint PName = 3541743236u, PClass = 343126393u, PLocKey = 1986754702u;
    internal const uint PFurKey = 4080448159u, PFurSex = 1776847959u, PFurRarity = 3358259124u, PFurWeight = 3634380208u, PFurGreatOne = 3943955667u;
    /// <summary>
    /// PScoreSex is the same hash as PFurSex: both child kinds name their sex property alike.
    /// </summary>
    internal const uint PScoreSex = 1776847959u, PScoreGreatOne = 3667945025u;
    internal const uint PMinWeight = 2280276680u, PMaxWeight = 703742452u, PMinScore = 335972312u, PMaxScore = 3808832014u;

    private AnimalTypes(byte[] data, List<AnimalType> species) { Data = data; Species = species; }

    internal static AnimalTypes ForTests(IEnumerable<AnimalType> species) => new(Array.Empty<byte>(), species.ToList());

    /// <summary>Native .blo bytes (exactly as the game stores it).</summary>
    public byte[] Data { get; }
    /// <summary>
    /// Null when built by Parse or ForTests, so BuildBundle then returns null. Load sets it.
    /// </summary>
    public (byte[] Aaf, AvalancheBundle.File Member)? Bundle { get; internal set; }
    /// <summary>A loadable bundle .bl carrying the given .blo — what the game is handed. Splices
    /// over the AAF we parsed.</summary>
    public byte[]? BuildBundle(byte[] blo) => Bundle is { } b
        ? AvalancheBundle.PackAaf(AvalancheBundle.Splice(b.Aaf, b.Member, blo))
        : null;
    public IReadOnlyList<AnimalType> Species { get; }
    public AnimalType? Find(string key) => Species.FirstOrDefault(s => s.Key == key);

    public static AnimalTypes Load(GameArchives archives)
    {
        var aaf = AvalancheBundle.UnpackAaf(archives.Read(BundlePath)
            ?? throw new InvalidOperationException($"{BundlePath} isn't in the game's archives."));
        var member = AvalancheBundle.ListSarc(aaf).FirstOrDefault(f => f.Name == FilePath)
            ?? throw new InvalidOperationException($"{FilePath} isn't in {BundlePath}.");
        var a = Parse(AvalancheBundle.Extract(aaf, member));
        // Kept so BuildBundle can splice an edited .blo over this same unpacked SARC.
        a.Bundle = (aaf, member);
        return a;
    }

    public static AnimalTypes Parse(byte[] blo)
    {
        var rtpc = Rtpc.Parse(blo);
        string? S(RtpcNode n, uint h) => n.Prop(h) is { } p ? rtpc.String(p) : null;
        // A missing property or one that isn't UInt32 reads as 0.
        uint U(RtpcNode n, uint h) => n.Prop(h) is { Type: RtpcType.UInt32 } p ? rtpc.UInt(p) : 0;

        var species = new List<AnimalType>();
        foreach (var n in rtpc.Walk().Where(n => S(n, PClass) == "CAnimalType"))
        {
            var a = new AnimalType { Key = S(n, PName) ?? "", LocalizationKey = S(n, PLocKey) };
            // Variation and scoring nodes sit two levels below the species node, so grandchildren
            // are scanned.
            foreach (var c in n.Children.SelectMany(c => c.Children))
            {
                switch (S(c, PClass))
                {
                    // A variation without a UInt32 weight is skipped. Sex above 2 and rarity above
                    // 3 are clamped before the enum cast.
                    case "SAnimalTypeVisualVariation" when c.Prop(PFurWeight) is { Type: RtpcType.UInt32 } w:
                    {
                        var key = S(c, PFurKey) ?? "";
                        a.Furs.Add(new Fur(key, FurName(key),
                            (FurSex)Math.Min(U(c, PFurSex), 2), (FurRarity)Math.Min(U(c, PFurRarity), 3),
                            rtpc.UInt(w), U(c, PFurGreatOne) != 0, w.ValueAt));
                        break;
                    }
                    // All four bounds must be Float or the range is dropped. Sex 1 means Female;
                    // any other value, including a missing one, means Male.
                    case "SAnimalTypeScoringDistributionSettings" when c.Prop(PMinWeight) is { Type: RtpcType.Float } wlo
                        && c.Prop(PMaxWeight) is { Type: RtpcType.Float } whi
                        && c.Prop(PMinScore) is { Type: RtpcType.Float } slo
                        && c.Prop(PMaxScore) is { Type: RtpcType.Float } shi:
                        a.Scoring.Add(new ScoreRange(S(c, PName) ?? "",
                            U(c, PScoreSex) == 1 ? FurSex.Female : FurSex.Male, U(c, PScoreGreatOne) != 0,
                            rtpc.Float(wlo), rtpc.Float(whi), rtpc.Float(slo), rtpc.Float(shi),
                            wlo.ValueAt, whi.ValueAt, slo.ValueAt, shi.ValueAt));
                        break;
                }
            }
            // A species with no key or no usable fur variation is left out.
            if (a.Key.Length > 0 && a.Furs.Count > 0) species.Add(a);
        }
        // Species is ordered case-insensitively by DisplayName, not by file order.
        return new AnimalTypes(blo, species.OrderBy(s => s.DisplayName, StringComparer.OrdinalIgnoreCase).ToList());
    }

    /// <summary>"animal_visual_variation_dark_blue_black" → "Dark Blue Black"; great ones carry
    /// their collar color ("Great One SW").</summary>
    public static string FurName(string key)
    {
        var k = key.StartsWith("animal_visual_variation_", StringComparison.Ordinal)
            ? key["animal_visual_variation_".Length..] : key;
        // Only a great-one suffix of one or two letters counts as a collar: "great_one_sw" gives
        // "Great One SW", "great_one_blue" gives plain "Great One".
        if (!k.StartsWith("great_one", StringComparison.Ordinal)) return AnimalType.Pretty(k);
        var p = k["great_one".Length..].Trim('_').Split('_', StringSplitOptions.RemoveEmptyEntries);
        return p.Length > 0 && p[^1].Length <= 2 ? "Great One " + p[^1].ToUpperInvariant() : "Great One";
    }

    /// <summary>Save weapon/ammo key → species. Exact key first; otherwise a species key that
    /// extends the save key by a leading or trailing word — refuse anything ambiguous.</summary>
    public AnimalType? MatchKey(string? saveKey)
    {
        // Keys containing ':' never match.
        if (string.IsNullOrWhiteSpace(saveKey) || saveKey.Contains(':')) return null;
        if (Species.FirstOrDefault(s => s.Key.Equals(saveKey, StringComparison.OrdinalIgnoreCase)) is { } e) return e;
        // Two hits are enough to prove ambiguity. "moose" would match "moose_x" or "x_moose", but
        // not "x_moose_y".
        var ext = Species.Where(s => s.Key.StartsWith(saveKey + "_", StringComparison.OrdinalIgnoreCase)
                                  || s.Key.EndsWith("_" + saveKey, StringComparison.OrdinalIgnoreCase)).Take(2).ToList();
        return ext.Count == 1 ? ext[0] : null;
    }

    /// <summary>Match a population to its species: the population hash first, then the save's
    /// weapon/ammo key, then the score range. With <paramref name="greatOnes"/> only the male
    /// great-one ranges are compared, otherwise only the regular ones.</summary>
    public AnimalType? MatchPopulation(uint populationHash, double minWeight, double maxWeight,
        double maxScore, string? saveKey = null, bool greatOnes = false)
    {
        if (Species.FirstOrDefault(s => s.PopulationHash == populationHash) is { } hit) return hit;
        if (MatchKey(saveKey) is { } byKey) return byKey;
        (AnimalType Species, double Dist) best = default, second = default;
        foreach (var s in Species)
        {
            // Great-one passes use only male great-one ranges; regular passes use every
            // non-great-one range.
            var rs = s.Scoring.Where(r => r.GreatOne == greatOnes && (!greatOnes || r.Sex == FurSex.Male)).ToList();
            if (rs.Count == 0) continue;
            // A species' ranges are merged into one envelope: lowest min weight, highest max
            // weight, highest max score.
            float lo = rs.Min(r => r.MinWeight), hi = rs.Max(r => r.MaxWeight), sHi = rs.Max(r => r.MaxScore);
            if (hi <= lo || sHi <= 0) continue;
            // Tolerance is 2% on the weights and 2% plus 0.5 on the score. With lo=100 and hi=200,
            // weights from 98 up to 204 pass.
            if (minWeight < lo * 0.98 || maxWeight > hi * 1.02 || maxScore > sHi * 1.02 + 0.5) continue;
            // Each term is normalized. lo=100, hi=200, sHi=300 against observed 110/190/270 gives
            // 0.1+0.1+0.1 = 0.3.
            double d = Math.Abs(minWeight - lo) / (hi - lo) + Math.Abs(maxWeight - hi) / (hi - lo) + Math.Abs(maxScore - sHi) / sHi;
            if (best.Species is null || d < best.Dist) { second = best; best = (s, d); }
            else if (second.Species is null || d < second.Dist) second = (s, d);
        }
        // Accept only if close (0.35 or less) and clear: the runner-up must be at least 30%
        // farther. With best 0.3 that means 0.39 or more.
        return best.Species is not null && best.Dist <= 0.35 && (second.Species is null || second.Dist >= best.Dist * 1.3)
            ? best.Species : null;
    }

    /// <summary>Match an animal export's records to a species: the population hash first (the game's own
    /// identifier), then the save key, then the score range — the regular animals first, and failing that
    /// a great-ones pass, because a great one's score range is disjoint from its species'.</summary>
    public AnimalType? MatchAnimals(uint populationHash, IReadOnlyCollection<AnimalRecord> animals)
    {
        if (animals.Count == 0) return null;
        // Only the first record's key is used for key matching.
        string? key = animals.First().Species.Key;
        static AnimalType? Range(AnimalTypes t, uint h, List<AnimalRecord> xs, bool gr, string? k)
            => xs.Count == 0 ? null : t.MatchPopulation(h,
                xs.Min(a => a.WeightKg), xs.Max(a => a.WeightKg), xs.Max(a => a.Score), k, gr);
        // The population hash and key are tried in both passes; only the range pass differs.
        return Range(this, populationHash, animals.Where(a => !a.IsGreatOne).ToList(), false, key)
            ?? Range(this, populationHash, animals.Where(a => a.IsGreatOne).ToList(), true, key);
    }
}
