using Deadeye.Core;

namespace Deadeye.GameData;

// How a herd should be run over in one pass: what fraction should end up diamonds, what fraction should be
// pushed to the top of their weight band instead, whether to rebalance the sexes, how many coats to re-roll and
// how many bulls to make Great Ones. A zero or null setting leaves that part of the herd alone.
public sealed record HerdOdds(
    double Diamonds,
    double TopWeight,
    double? MaleShare,
    double NewCoats,
    // Great Ones are carved off the male share before diamonds and heavy heads are picked.
    double GreatOnes = 0);

// Decides the edits and nothing else: how big a band to talk about, what to call it, reserve accounting and
// the write all belong to the caller, so the same decisions can be previewed, planned over a whole herd, or
// applied to one record.
public static class AnimalChanger
{
    // Where a weight or score sits within the range the game allows, as a fraction of the way from lowest to
    // highest, between 0 and 1. A degenerate range reads as the bottom rather than dividing by zero.
    public static double Pct(double v, double min, double max) =>
        max <= min ? 0 : Math.Clamp((v - min) / (max - min), 0, 1);

    // Rounded so the .ARC text the game re-reads shows a settled number rather than a float's rounding noise.
    internal static float At(double p, double min, double max) =>
        (float)Math.Round(min + ((max - min) * Math.Clamp(p, 0, 1)), 3);

    /// <summary>
    /// A uniform draw from lo up to but not including hi. Between(rng, 0.970, 1.000) followed by At
    /// on a 100–200 band gives a value from 197 to 200.
    /// </summary>
    internal static double Between(Random rng, double lo, double hi) => lo + (rng.NextDouble() * (hi - lo));

    // Whether a class has any score at all. Unscored species read a MaxScore of 0; the 0.001 threshold keeps a
    // few ulps of rounding error from passing for a score.
    public static bool HasScore(ScoreRange? r) => r is not null && r.MaxScore > 0.001;

    // One record as a preset asks: top of its bands, or its own sex made over into the other class about as
    // big and as good as it already was.
    public static AnimalEdit? Preset(AnimalRecord a, ChangerPreset preset, SpeciesRanges ranges, int reserve, Random rng)
    {
        // The label goes into the edit's Why. Any preset without its own arm is labelled "New
        // coat".
        var e = AnimalEdit.For(a, reserve, preset switch
        {
            ChangerPreset.Diamond => "Diamond",
            ChangerPreset.Trophy => "Trophy",
            ChangerPreset.MaxWeight => "Max weight",
            ChangerPreset.MakeMale => "Made male",
            ChangerPreset.MakeFemale => "Made female",
            ChangerPreset.GreatOne => "Great One",
            _ => "New coat",
        });
        // The band for the record's current sex. It can be null, and then only the coat and sex
        // presets can still produce an edit.
        var band = ranges.For(a.Sex);
        switch (preset)
        {
            // Diamonds need a scored class. A score of 97–100% and a weight of 85–100% of the
            // band.
            case ChangerPreset.Diamond when HasScore(band):
                return e with
                {
                    Score = At(Between(rng, 0.970, 1.000), band!.MinScore, band.MaxScore),
                    Weight = At(Between(rng, 0.850, 1.000), band.MinWeight, band.MaxWeight),
                };
            case ChangerPreset.Trophy when HasScore(band):
                return e with
                {
                    Score = At(Between(rng, 0.850, 0.930), band!.MinScore, band.MaxScore),
                    Weight = At(Between(rng, 0.700, 0.900), band.MinWeight, band.MaxWeight),
                };
            // Unlike Diamond and Trophy, this needs only a band, so unscored classes can take it.
            case ChangerPreset.MaxWeight when band is not null:
                return e with { Weight = At(Between(rng, 0.985, 1.000), band.MinWeight, band.MaxWeight) };
            // A record already of the asked sex gets no edit.
            case ChangerPreset.MakeMale when a.Sex != Sex.Male:
                return SwitchSex(a, Sex.Male, ranges, e, rng);
            case ChangerPreset.MakeFemale when a.Sex != Sex.Female:
                return SwitchSex(a, Sex.Female, ranges, e, rng);
            case ChangerPreset.GreatOne when ranges.HasGreatOne && !a.IsGreatOne:
                return GreatOne(e, ranges.GreatOne!, rng);
            // NextInt64's upper bound is exclusive, so the seed runs from 1 to uint.MaxValue - 1
            // and is never 0.
            case ChangerPreset.NewCoat:
                // Only a new seed: the coat is rerolled from it.
                return e with { Seed = (uint)rng.NextInt64(1, uint.MaxValue) };
        }
        // Null means this preset doesn't apply to this record. Plan's Add drops it.
        return null;
    }

    // What the manual editor asks for: a weight and a score as fractions of the species band, with no ask
    // meaning the value is left alone. Nothing comes back when nothing was asked for, so applying it can't
    // trip over a record it had nothing to say about.
    public static AnimalEdit? Custom(AnimalRecord a, double? weightPct, double? scorePct, SpeciesRanges ranges, int reserve)
    {
        var band = ranges.For(a.Sex);
        if (band is null)
        {
            return null;
        }

        var e = AnimalEdit.For(a, reserve, "Custom");
        if (weightPct is double w)
        {
            // Weight is set even for unscored classes. Score is set only when the class has one.
            e = e with { Weight = At(w, band.MinWeight, band.MaxWeight) };
        }

        if (scorePct is double s && HasScore(band))
        {
            e = e with { Score = At(s, band.MinScore, band.MaxScore) };
        }

        return e.Weight is null && e.Score is null ? null : e;
    }

    // A Great One: gender and flag set, with weight and score drawn from one shared position in the Great One
    // band plus a little jitter, so a heavy one is also a high scorer.
    internal static AnimalEdit GreatOne(AnimalEdit e, ScoreRange r, Random rng)
    {
        // Jitter can push past 1, and At clamps it. For example, p = 0.995 plus 0.008 lands
        // exactly on the band's top.
        var p = Between(rng, 0.01, 1);
        // Gender 1 is the same value SwitchSex writes for a male.
        return e with
        {
            Gender = 1,
            Flags = 1,
            Weight = At(p + Between(rng, -0.01, 0.01), r.MinWeight, r.MaxWeight),
            Score = At(p + Between(rng, -0.01, 0.01), r.MinScore, r.MaxScore),
        };
    }

    // Swapping sex changes the class but not the weight, so the new animal keeps the original's
    // size as a fraction of its old class and takes the other class's band.
    internal static AnimalEdit? SwitchSex(AnimalRecord a, Sex to, SpeciesRanges ranges, AnimalEdit e, Random rng)
    {
        var already = ranges.For(a.Sex);
        var goal = ranges.For(to);
        if (goal is null)
        {
            return null;
        }

        // Without an old band the animal lands mid-band. A female at 38 kg in a 30–50 kg band
        // (0.4) becomes a male at 76 kg in a 60–100 kg band.
        var size = already is null ? 0.5 : Pct(a.WeightKg, already.MinWeight, already.MaxWeight);
        // An unscored old class gives a middling random quality rather than reading as zero.
        var quality = HasScore(already) ? Pct(a.Score, already!.MinScore, already.MaxScore) : Between(rng, 0.25, 0.60);
        return e with
        {
            Gender = (byte)(to == Sex.Male ? 1 : 2),
            Weight = At(size, goal.MinWeight, goal.MaxWeight),
            Score = HasScore(goal) ? At(quality, goal.MinScore, goal.MaxScore) : 0,
        };
    }

    // A mixed herd pass: split each species band into diamonds, top weights and the rest, stretch the sex
    // mix, and re-roll a share of the coats. A head picked more than once has its edits merged into one.
    public static List<AnimalEdit> Plan(
        IEnumerable<AnimalRecord> scope,
        HerdOdds odds,
        Func<AnimalRecord, SpeciesRanges> rangesOf,
        int reserve,
        Random rng)
    {
        var edits = new Dictionary<AnimalRecord, AnimalEdit>();
        void Add(AnimalRecord a, AnimalEdit? e)
        {
            if (e is null)
            {
                return;
            }

            // Merges run in pass order: sex, Great One, diamond, heavy, coat. A later edit is laid
            // over the earlier one.
            edits[a] = edits.TryGetValue(a, out var prior) ? prior.Then(e) : e;
        }

        // A random share of a list, rounded to whole heads.
        List<T> Pick<T>(List<T> from, double share) =>
            from.OrderBy(_ => rng.Next()).Take((int)Math.Round(from.Count * Math.Clamp(share, 0, 1))).ToList();

        // Scripted animals are never edited. Ranges come from the first head, so every head
        // sharing a species hash must share ranges.
        foreach (var species in scope.Where(a => !a.IsScripted).ToList().GroupBy(a => a.Species.Hash))
        {
            var animals = species.ToList();
            var ranges = rangesOf(animals[0]);
            // Holds each head's sex after the swap pass, so later passes judge by the planned sex.
            var sexOf = animals.ToDictionary(a => a, a => a.Sex);

            if (odds.MaleShare is double maleShare)
            {
                // Math.Round rounds halves to even: 10 heads at 0.65 gives 6.5, which becomes a
                // target of 6 males. Heads of neither sex are never swapped.
                var target = (int)Math.Round(animals.Count * Math.Clamp(maleShare, 0, 1));
                var males = animals.Where(a => a.Sex == Sex.Male).ToList();
                var females = animals.Where(a => a.Sex == Sex.Female).ToList();
                // which heads move is random
                var swap = target <= males.Count
                    ? males.OrderBy(_ => rng.Next()).Take(males.Count - target)
                    : females.OrderBy(_ => rng.Next()).Take(target - males.Count);
                foreach (var a in swap)
                {
                    var to = a.Sex == Sex.Male ? Sex.Female : Sex.Male;
                    // Preset still sees the unswapped a.Sex, which is why it accepts the swap.
                    Add(a, Preset(a, to == Sex.Male ? ChangerPreset.MakeMale : ChangerPreset.MakeFemale, ranges, reserve, rng));
                    sexOf[a] = to;
                }
            }

            // Picked before diamonds and heavy heads, which then leave these bulls alone. At least one is made
            // whenever any are asked for.
            var greatOnes = new HashSet<AnimalRecord>();
            if (odds.GreatOnes > 0 && ranges.HasGreatOne)
            {
                var males = animals.Where(a => sexOf[a] == Sex.Male && !a.IsGreatOne).OrderBy(_ => rng.Next()).ToList();
                // With 4 bulls at 0.1, the rounded 0 is lifted to 1. With no bulls, nothing is
                // made.
                foreach (var a in males.Take(Math.Max(1, (int)Math.Round(males.Count * Math.Clamp(odds.GreatOnes, 0, 1)))))
                {
                    Add(a, GreatOne(AnimalEdit.For(a, reserve, "Great One"), ranges.GreatOne!, rng));
                    greatOnes.Add(a);
                }
            }

            if (odds.Diamonds > 0)
            {
                var males = animals.Where(a => sexOf[a] == Sex.Male && !greatOnes.Contains(a) && !a.IsGreatOne).ToList();
                foreach (var a in Pick(males, odds.Diamonds))
                {
                    // A head swapped to male in this plan takes the male band here even though its
                    // record still reads female.
                    var band = ranges.Male; // diamonds are bulls, no other sex is eligible
                    if (!HasScore(band))
                    {
                        continue;
                    }

                    var e = AnimalEdit.For(a, reserve, "Diamond") with
                    {
                        Score = At(Between(rng, 0.970, 1.000), band.MinScore, band.MaxScore),
                        Weight = At(Between(rng, 0.850, 1.000), band.MinWeight, band.MaxWeight),
                    };
                    Add(a, e);
                }
            }

            if (odds.TopWeight > 0)
            {
                // Picks come from the whole herd. Great Ones and diamonds among them are skipped
                // but still use up the share, so fewer heads may get heavier.
                foreach (var a in Pick(animals, odds.TopWeight))
                {
                    var band = ranges.For(sexOf[a]);
                    if (band is null || greatOnes.Contains(a) || a.IsGreatOne)
                    {
                        continue;
                    }

                    // a diamond already has its weight
                    if (edits.TryGetValue(a, out var prior) && prior.Why.Contains("Diamond"))
                    {
                        continue;
                    }

                    Add(a, AnimalEdit.For(a, reserve, "Heavy") with
                    {
                        Weight = At(Between(rng, 0.900, 1.000), band.MinWeight, band.MaxWeight),
                    });
                }
            }

            if (odds.NewCoats > 0)
            {
                // Coat picks are independent of the other passes, so a head can also carry a sex,
                // diamond or weight edit.
                foreach (var a in Pick(animals, odds.NewCoats))
                {
                    Add(a, Preset(a, ChangerPreset.NewCoat, ranges, reserve, rng));
                }
            }
        }

        // There is one edit per head, in no set order.
        return edits.Values.ToList();
    }
}
