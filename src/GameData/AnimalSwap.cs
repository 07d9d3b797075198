using System;

namespace Deadeye.GameData;

/// <summary>
/// Swapping two animals exchanges their genetics: sex, weight, score, seed, flags and coat move with
/// the character. Only animals of the same species can be swapped.
/// </summary>
public static class AnimalSwap
{
    /// <summary>Two edits exchanging the genetics of <paramref name="a"/> and <paramref name="b"/>, or
    /// null when either is a scripted animal, their species differ, or they're the same animal.</summary>
    public static (AnimalEdit toA, AnimalEdit toB)? Plan(AnimalRecord a, AnimalRecord b, int reserve)
    {
        // Both edits read the records before either is applied, so each side gets the other's
        // pre-swap values.
        if (ReferenceEquals(a, b) || a.Species.Hash != b.Species.Hash || a.IsScripted || b.IsScripted) return null;
        var toA = AnimalEdit.For(a, reserve, "Swapped with " + b.Herd.Label) with
        {
            Gender = Gender(b), Weight = Weight(b), Score = Score(b), Seed = b.Seed, Flags = Flags(b), CoatName = b.Coat,
        };
        var toB = AnimalEdit.For(b, reserve, "Swapped with " + a.Herd.Label) with
        {
            Gender = Gender(a), Weight = Weight(a), Score = Score(a), Seed = a.Seed, Flags = Flags(a), CoatName = a.Coat,
        };
        return (toA, toB);
    }

    /// <summary>
    /// This encoding is shared with PopulationSnapshot.From. Gender 2 is female and anything else
    /// is written as 1. Raw weight and score win when nonzero, and flag 1 marks a Great One.
    /// </summary>
    internal static byte Gender(AnimalRecord x) => x.Sex == Sex.Female ? (byte)2 : (byte)1;
    internal static float Weight(AnimalRecord x) => x.WeightRaw != 0 ? x.WeightRaw : (float)x.WeightKg;
    internal static float Score(AnimalRecord x) => x.ScoreRaw != 0 || x.Score == 0 ? x.ScoreRaw : (float)x.Score;
    internal static byte Flags(AnimalRecord x) => x.IsGreatOne ? (byte)1 : (byte)0;
}
