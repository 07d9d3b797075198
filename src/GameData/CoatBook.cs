using Deadeye.Core;

namespace Deadeye.GameData;

/// <summary>One coat and its overall odds for a (species, sex) draw.</summary>
public sealed record CoatOption(Fur Fur, double Odds)
{
    public string Name => Fur.Name;
    public FurRarity Rarity => Fur.Rarity;

    /// <summary>
    /// A Great One is labelled as such whatever its own rarity says.
    /// </summary>
    public string RarityLabel => Fur.GreatOne ? "Great One"
        : Fur.Rarity switch { FurRarity.Common => "Common", FurRarity.Uncommon => "Uncommon",
                              FurRarity.Rare => "Rare", _ => "Very rare" };

    /// <summary>
    /// Zero or negative odds read "never naturally". From 0.995 up it reads "always", because P0
    /// would print that as 100%. Below 1% the reciprocal is shown: 0.002 reads "1 in 500".
    /// </summary>
    public string OddsLabel => Odds <= 0 ? "never naturally"
        : Odds >= 0.995 ? "always"
        : Odds >= 0.01 ? $"{Odds:P0}" : $"1 in {Math.Round(1 / Odds):N0}";

    public string Label => $"{Name} · {RarityLabel} · {OddsLabel}";
    public override string ToString() => Label;
}

/// <summary>
/// The coat odds, computable both ways: a seed determines a coat,
/// and for a wanted coat a seed is found.
/// </summary>
public static class CoatMath
{
    /// <summary>One linear-congruential step of the seed, scaled to a roll in [0, 1).</summary>
    public static double Roll(uint seed) => ((214013u * seed + 2531011u) >> 16 & 32767u) / 32768d;

    /// <summary>
    /// Walks the running share of each coat and returns the first whose share reaches the roll. For
    /// weights 3 and 1 the shares are 0.75 and 1.0, so a roll of 0.8 gives the second coat. An
    /// empty or all-zero table gives null.
    /// </summary>
    public static T? CoatOf<T>(uint seed, IReadOnlyList<(T Fur, double Weight)> table)
    {
        var total = table.Sum(t => t.Weight);
        if (total <= 0) return default;
        var roll = Roll(seed); double acc = 0;
        foreach (var (fur, w) in table) { acc += w / total; if (acc >= roll) return fur; }
        // Summed fractions can fall just short of 1, so a roll above the last share goes to the
        // last coat with weight.
        return table.LastOrDefault(t => t.Weight > 0).Fur;
    }

    /// <summary>
    /// A seed that makes this coat from this table, found by random search.
    /// Samples land fractionally off each boundary so the roll never sits exactly on one.
    /// </summary>
    public static uint? SeedFor(Fur target, IReadOnlyList<(Fur Fur, double Weight)> table, Random rng, int maxTries = 2_000_000)
    {
        var total = table.Sum(t => t.Weight);
        if (total <= 0) return null;
        // The target's share of the roll, with a sliver in from each end.
        double lo = 0, hi = 0, acc = 0; bool found = false;
        foreach (var (fur, w) in table)
        {
            var before = acc; acc += w / total;
            // Matches by reference or by equality. A target that is present but has zero weight
            // counts as not found.
            if (ReferenceEquals(fur, target) || fur == target) { lo = before; hi = acc; found = w > 0; break; }
        }
        if (!found) return null;
        // The pad is at most 1e-4 and at most a quarter of the band, so a narrow band keeps half
        // its width.
        var pad = Math.Min(1e-4, (hi - lo) / 4);
        for (var i = 0; i < maxTries; i++)
        {
            // The seed is drawn with 0 and uint.MaxValue excluded.
            var seed = (uint)rng.NextInt64(1, uint.MaxValue);
            var roll = Roll(seed);
            // The band is (lo, hi], like CoatOf's acc >= roll, so an accepted seed gives the
            // target under CoatOf.
            if (roll > lo + pad && roll <= hi - pad) return seed;
        }
        // Null after maxTries misses.
        return null;
    }
}

/// <summary>
/// The two places the coat odds live: the game's animal_types.xml, and a bundled mod's copy
/// that the game reads when launched with it. The mod's is used when it's there and the game reads it.
/// Re-reading on every selection made the book's fills queue ahead of the animals', so it caches.
/// </summary>
public static class GameBooks
{
    private static readonly object Gate = new();
    private static Task<CoatBook?>? _coats;
    private static string? _dir;
    private static DateTime _modStamp;
    private static bool _useMod;

    public static Task<CoatBook?> CoatsAsync(string? gameDir)
    {
        if (gameDir == null) return Task.FromResult<CoatBook?>(null);
        var mod = new OddsInstaller(gameDir).TargetPath;
        // A missing mod file stamps MinValue, so adding or editing the file forces a reload.
        var stamp = File.Exists(mod) ? File.GetLastWriteTimeUtc(mod) : DateTime.MinValue;
        bool useMod = GameReadsDropzone();
        lock (Gate)
        {
            // A caught load error returns a null book, not a fault. That null stays cached until
            // the folder, stamp or mod use changes. Only an uncaught exception forces a retry.
            if (_coats == null || _dir != gameDir || stamp != _modStamp || useMod != _useMod || _coats.IsFaulted)
            {
                _dir = gameDir; _modStamp = stamp; _useMod = useMod;
                _coats = Task.Run<CoatBook?>(() =>
                {
                    try { return CoatBook.Load(gameDir, useMod); }
                    catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or InvalidOperationException)
                    {
                        Log.Warn($"Game data not read ({ex.Message})"); return null;
                    }
                });
            }
            // Every caller gets the same task until something above changes.
            return _coats;
        }
    }

    /// <summary>
    /// Whether the running game reads the mod's types, from its launch flags; true when the
    /// command line can't be read or the game isn't running.
    /// </summary>
    private static bool GameReadsDropzone()
    {
        try
        {
            // The first matching process decides, and it is disposed before returning.
            foreach (var p in System.Diagnostics.Process.GetProcessesByName("theHunterCotW_F"))
                using (p) return DropzoneLaunch.ReadsDropzone(Interop.ProcessInfo.CommandLine(p.Id));
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
        // When the game isn't running or its command line can't be read, the mod is assumed.
        return true;
    }
}

public sealed class CoatBook
{
    /// <summary>
    /// Null results are cached too, so a population that matched no type isn't tried again.
    /// </summary>
    private readonly Dictionary<uint, AnimalType?> _typeByPopulation = new();
    public CoatBook(AnimalTypes types, bool modded) { Types = types; Modded = modded; }
    public AnimalTypes Types { get; }
    public bool Modded { get; }

    /// <summary>The game's table when the mod file is absent or not used, because then the game has no other.</summary>
    public static CoatBook Load(string gameDir, bool useMod = true)
    {
        // The game's own table is always read first, so its archive errors fail the load even when
        // the mod is used.
        var game = AnimalTypes.Load(GameArchives.Shared(gameDir));
        var modFile = new OddsInstaller(gameDir).TargetPath;
        if (useMod && File.Exists(modFile))
        {
            // An unreadable mod file falls back to the game's table, marked as not modded.
            try { return new CoatBook(AnimalTypes.Parse(File.ReadAllBytes(modFile)), true); }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
            {
                Log.Warn($"Coats: the dropzone animal types couldn't be read ({ex.Message}); using the game's own");
            }
        }
        return new CoatBook(game, false);
    }

    /// <summary>The population's type, matched from its hash and its animals, cached per population.</summary>
    public AnimalType? TypeFor(uint populationHash, IReadOnlyCollection<AnimalRecord> animals)
    {
        if (_typeByPopulation.TryGetValue(populationHash, out var cached)) return cached;
        var t = Types.MatchAnimals(populationHash, animals);
        _typeByPopulation[populationHash] = t;
        return t;
    }

    /// <summary>One roll of this (animal type, sex, Great One) draw. Great Ones are drawn from the
    /// <i>male</i> table no matter what the roll's sex argument says, so there every Great One is
    /// reachable whatever the sex.</summary>
    public static IReadOnlyList<(Fur Fur, double Weight)> Table(AnimalType t, Sex sex, bool greatOne)
        => (greatOne
            ? t.Furs.Where(f => f.GreatOne && f.AppliesTo(FurSex.Male)).ToList()
            : t.FursFor(sex == Sex.Female ? FurSex.Female : FurSex.Male).ToList())
          .Select(f => (f, (double)f.Weight)).ToList();

    /// <summary>The roll itself — seed × the type's table × the animal's Great One flag.</summary>
    public static Fur? CoatOf(AnimalType t, AnimalRecord a)
        => CoatMath.CoatOf(a.Seed, Table(t, a.Sex, a.IsGreatOne));

    /// <summary>A coat in the trophy book from its variation hash — searched through the book's own species so
    /// variants that share a key across species resolve to the one that's in the book, and falling back to
    /// every species' coats.</summary>
    public Fur? CoatOfHarvest(SpeciesRef species, uint variation)
    {
        // A zero variation means no coat.
        if (variation == 0) return null;
        // Matches on the localization hash first, then on the key ignoring case.
        var ours = Types.Species.FirstOrDefault(t => t.LocalizationHash == species.Hash)
                ?? Types.Species.FirstOrDefault(t => t.Key.Equals(species.Key, StringComparison.OrdinalIgnoreCase));
        // With no matching species, every species' coats are searched and the first hash match
        // wins.
        return (ours?.Furs ?? Types.Species.SelectMany(t => t.Furs))
            .FirstOrDefault(f => Lookup3.Hash(f.Key, 0) == variation);
    }

    /// <summary>Every coat this (type, sex) can produce with its overall chance.</summary>
    public static IReadOnlyList<CoatOption> Options(AnimalType t, Sex sex, bool greatOne)
    {
        var pool = Table(t, sex, greatOne);
        var total = pool.Sum(x => x.Weight);
        // A zero-weight pool gives every coat odds of 0.
        return pool.Select(x => new CoatOption(x.Fur, total <= 0 ? 0 : x.Weight / total)).ToList();
    }

    /// <summary>
    /// Stamps each animal with the coat its roll gives it: seed → float → the type's
    /// furs → the animal's Great One flag. Returns how many carry a coat afterwards.
    /// </summary>
    public int Annotate(IEnumerable<AnimalRecord> animals)
    {
        var stamped = 0;
        foreach (var group in animals.GroupBy(a => a.Species.Hash))
        {
            var list = group.ToList();
            var t = TypeFor(group.Key, list);
            foreach (var a in list)
            {
                var fur = t == null ? null : CoatOf(t, a);
                // Great One coats are stamped VeryRare whatever their own rarity.
                a.SetCoat(fur?.Name, fur == null ? null : fur.GreatOne ? FurRarity.VeryRare : fur.Rarity);
                // Picks the band the same way Table picks its coats: male for Great Ones, and male
                // for any sex but Female.
                var band = t?.Range(a.IsGreatOne ? FurSex.Male : a.Sex == Sex.Female ? FurSex.Female : FurSex.Male, a.IsGreatOne);
                // Null when there is no band, an empty band, or a near-zero maximum. With a band
                // of 100–200, a score of 150 gives 0.5, and scores outside the band clamp to 0 or
                // 1.
                a.ScorePct = band == null || band.MaxScore <= band.MinScore || band.MaxScore <= .001 ? null
                    : Math.Clamp((a.Score - band.MinScore) / (band.MaxScore - band.MinScore), 0, 1);
                if (fur != null) stamped++;
            }
        }
        return stamped;
    }
}
