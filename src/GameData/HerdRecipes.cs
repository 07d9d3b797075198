using System;
using System.Collections.Generic;
using System.Linq;

namespace Deadeye.GameData;

/// <summary>
/// A whole-herd rearrangement, scoped to one herd on one species: "one monster and his does", a
/// bachelor trophy group, a random fur for the whole herd, and so on. A recipe doesn't add or remove
/// animals — it decides which animal is the monster and what everything else becomes.
/// </summary>
public enum HerdRecipe
{
    /// <summary>The best male becomes a diamond; the other males become does.</summary>
    OneMonster = 0,
    /// <summary>Trophy males only: one diamond, the rest in the gold range.</summary>
    Bachelors = 1,
    /// <summary>A herd where every male scores well; the does stay does.</summary>
    TrophyHerd = 2,
    /// <summary>Every animal gets a rare or very rare coat.</summary>
    FurShow = 3,
    /// <summary>The herd leader is a Great One; for species that have them.</summary>
    GreatOneLeader = 4,
    /// <summary>Every male becomes a doe.</summary>
    Nursery = 5,
    /// <summary>No preset — custom odds.</summary>
    Custom = 6,
}

public static class HerdRecipes
{
    public static string Title(HerdRecipe r) => r switch
    {
        HerdRecipe.OneMonster => "One monster and his does",
        HerdRecipe.Bachelors => "Bachelor trophy group",
        HerdRecipe.TrophyHerd => "Trophy herd",
        HerdRecipe.FurShow => "Fur show",
        HerdRecipe.GreatOneLeader => "Great One leads the herd",
        HerdRecipe.Nursery => "Nursery",
        _ => "Custom odds",
    };

    public static string Blurb(HerdRecipe r) => r switch
    {
        HerdRecipe.OneMonster => "The best male in each herd becomes a diamond; every other male becomes a doe.",
        HerdRecipe.Bachelors => "Every animal becomes a trophy male: one diamond per herd, the rest in the gold range.",
        HerdRecipe.TrophyHerd => "Every male moves into the gold range (85–95% of the species' score range). Does stay as they are.",
        HerdRecipe.FurShow => "Every animal gets a rare or very rare coat, picked by name from the species' furs.",
        HerdRecipe.GreatOneLeader => "The best male in each herd becomes a Great One, for species that have them.",
        HerdRecipe.Nursery => "Every animal becomes a doe.",
        _ => "Set the odds with the sliders.",
    };

    /// <summary>Builds the edit list for one recipe over the given animals (already scoped to herds
    /// of one species). <paramref name="coatTable"/> yields a species' picker entries for a sex
    /// (used by FurShow); <paramref name="rangesOf"/> yields that species' score ranges.</summary>
    public static List<AnimalEdit> Plan(
        IEnumerable<AnimalRecord> scope, HerdRecipe recipe,
        Func<AnimalRecord, SpeciesRanges> rangesOf,
        Func<AnimalRecord, Sex, bool, IReadOnlyList<(Fur fur, double weight)>?> coatTable,
        int reserve, Random rng)
    {
        var edits = new List<AnimalEdit>();
        // Every edit records the recipe's title as its reason.
        string why = Title(recipe);

        // Scripted animals are dropped before grouping. They are never edited and never count as a
        // herd's best male or existing Great One.
        foreach (var herd in scope.Where(a => !a.IsScripted).GroupBy(a => a.Herd))
        {
            // The first male in this list is the herd's highest-scoring male, with weight breaking
            // ties, and the recipes below rely on that.
            var animals = herd.OrderByDescending(a => a.Score).ThenByDescending(a => a.WeightKg).ToList();
            if (animals.Count == 0) continue;
            // The scope is one species, so the first animal's ranges hold for the whole herd.
            var ranges = rangesOf(animals[0]);
            var maleRange = ranges.Male;

            switch (recipe)
            {
                case HerdRecipe.OneMonster:
                {
                    // The male with the highest score becomes the monster; a herd without males
                    // uses its heaviest animal instead.
                    AnimalRecord monster = animals.FirstOrDefault(a => a.Sex == Sex.Male)
                                           ?? animals.OrderByDescending(a => a.WeightKg).First();
                    // Skipped when the species has no male score range, and a Great One monster is
                    // left as it is. The other males still become does.
                    if (AnimalChanger.HasScore(maleRange) && !monster.IsGreatOne)
                        edits.Add(Diamond(monster, ranges, reserve, why, rng));
                    // Great Ones are never switched, and a null from SwitchSex adds no edit.
                    foreach (var doe in animals.Where(a => !ReferenceEquals(a, monster) && a.Sex == Sex.Male && !a.IsGreatOne))
                    {
                        var edit = AnimalChanger.SwitchSex(doe, Sex.Female, ranges, AnimalEdit.For(doe, reserve, why), rng);
                        if (edit != null) edits.Add(edit);
                    }
                    break;
                }
                case HerdRecipe.Bachelors:
                    if (AnimalChanger.HasScore(maleRange))
                    {
                        bool first = true;
                        // The first non-Great-One in score order becomes the diamond. Every other
                        // one becomes a male at 85–93% of the male score range and 75–100% of the
                        // weight range. A null Gender leaves males as they are, and 1 turns the
                        // rest male.
                        foreach (var a in animals.Where(a => !a.IsGreatOne))
                        {
                            if (first) { edits.Add(Diamond(a, ranges, reserve, why, rng)); first = false; continue; }
                            edits.Add(AnimalEdit.For(a, reserve, why) with
                            {
                                Gender = a.Sex != Sex.Male ? (byte)1 : null,
                                Score = AnimalChanger.At(AnimalChanger.Between(rng, 0.85, 0.93), maleRange.MinScore, maleRange.MaxScore),
                                Weight = AnimalChanger.At(AnimalChanger.Between(rng, 0.75, 1.0), maleRange.MinWeight, maleRange.MaxWeight),
                            });
                        }
                    }
                    break;

                case HerdRecipe.TrophyHerd:
                    // Only males change, to 85–95% of the score range and 70–95% of the weight
                    // range. Does and Great Ones are untouched.
                    if (AnimalChanger.HasScore(maleRange))
                        foreach (var a in animals.Where(a => a.Sex == Sex.Male && !a.IsGreatOne))
                            edits.Add(AnimalEdit.For(a, reserve, why) with
                            {
                                Score = AnimalChanger.At(AnimalChanger.Between(rng, 0.85, 0.95), maleRange.MinScore, maleRange.MaxScore),
                                Weight = AnimalChanger.At(AnimalChanger.Between(rng, 0.7, 0.95), maleRange.MinWeight, maleRange.MaxWeight),
                            });
                    break;

                case HerdRecipe.FurShow:
                    if (coatTable != null)
                        foreach (var a in animals)
                        {
                            var list = coatTable(a, a.Sex, a.IsGreatOne);
                            // Great Ones keep their coat. Every rare fur with a nonzero weight
                            // gets equal odds, whatever its weight.
                            if (list == null || a.IsGreatOne) continue;
                            var rare = list.Where(t => t.weight > 0 && t.fur.Rarity is FurRarity.Rare or FurRarity.VeryRare).Select(t => t.fur).ToList();
                            if (rare.Count == 0) continue;
                            var pick = rare[rng.Next(rare.Count)];
                            // No edit when SeedFor yields no seed for the picked fur.
                            if (CoatMath.SeedFor(pick, list, rng, 2000000) is { } seed)
                                edits.Add(AnimalEdit.For(a, reserve, why) with { Seed = seed, CoatName = pick.Name });
                        }
                    break;

                case HerdRecipe.GreatOneLeader:
                    // At most one Great One per herd, so herds that already have one are skipped.
                    if (ranges.HasGreatOne && !animals.Any(a => a.IsGreatOne))
                    {
                        // This is the best-scoring male, or the best-scoring animal when the herd
                        // has no males.
                        var leader = animals.FirstOrDefault(a => a.Sex == Sex.Male) ?? animals[0];
                        edits.Add(AnimalChanger.GreatOne(AnimalEdit.For(leader, reserve, why), ranges.GreatOne!, rng));
                    }
                    break;

                case HerdRecipe.Nursery:
                    // Great Ones stay male, and a null from SwitchSex adds nothing.
                    foreach (var a in animals.Where(a => a.Sex == Sex.Male && !a.IsGreatOne))
                    {
                        var edit = AnimalChanger.SwitchSex(a, Sex.Female, ranges, AnimalEdit.For(a, reserve, why), rng);
                        if (edit != null) edits.Add(edit);
                    }
                    break;
            }
        }
        return edits;
    }

    /// <summary>
    /// Score goes to 97–100% and weight to 88–100% of the male range, and a non-male is set to
    /// gender 1.
    /// </summary>
    private static AnimalEdit Diamond(AnimalRecord a, SpeciesRanges ranges, int reserve, string why, Random rng)
    {
        var m = ranges.Male;
        return AnimalEdit.For(a, reserve, why) with
        {
            Gender = a.Sex != Sex.Male ? (byte)1 : null,
            Score = AnimalChanger.At(AnimalChanger.Between(rng, 0.97, 1.0), m.MinScore, m.MaxScore),
            Weight = AnimalChanger.At(AnimalChanger.Between(rng, 0.88, 1.0), m.MinWeight, m.MaxWeight),
        };
    }
}
