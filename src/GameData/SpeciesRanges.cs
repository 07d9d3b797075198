using System.Text.Json;

namespace Deadeye.GameData;

/// <summary>
/// How one species' animals are *generated* in one reserve: the weight and score the game rolls new
/// arrivals between.
/// </summary>
public sealed record SpeciesRanges(ScoreRange? Male, ScoreRange? Female)
{
    /// <summary>
    /// The range for this species by gender: females get the female range, everyone else the male one.
    /// </summary>
    public ScoreRange? For(Sex s) => s == Sex.Female ? Female : Male;

    /// <summary>The Great One range, when one is known.</summary>
    public ScoreRange? GreatOne { get; init; }

    /// <summary>Whether a Great One range is known at all — i.e. the trophy box can appear.</summary>
    public bool HasGreatOne => AnimalChanger.HasScore(GreatOne);

    /// <summary>
    /// Reconstructs the ranges from what this reserve's animals already show. A gender with no animals
    /// gets no range.
    /// </summary>
    public static SpeciesRanges Observed(IEnumerable<AnimalRecord> animals)
    {
        // Each range runs from the lowest to the highest value seen. For example, weights of 40,
        // 55 and 62 kg give 40–62. The remaining fields are set to zero.
        ScoreRange? R(Sex s, FurSex f)
        {
            // Materialised once per gender, so Min and Max don't re-run the source query four
            // times.
            var here = animals.Where(a => a.Sex == s).ToList();
            return here.Count == 0 ? null
                : new("observed", f, false,
                    (float)here.Min(a => a.WeightKg), (float)here.Max(a => a.WeightKg),
                    (float)here.Min(a => a.Score), (float)here.Max(a => a.Score), 0, 0, 0, 0);
        }
        // Animals whose Sex is neither Male nor Female feed neither range, even though For hands
        // them the male one.
        return new(R(Sex.Male, FurSex.Male), R(Sex.Female, FurSex.Female));
    }
}
