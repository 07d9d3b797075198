namespace Deadeye.GameData;

/// <summary>Makes new animals of a species.</summary>
public static class HerdAnimals
{
    /// <param name="sex">The sex of every animal; null takes it at random. Trophies and diamonds are always male.</param>
    public static List<NewAnimal> Make(SpeciesRanges ranges, HerdAddKind kind, Sex? sex, int count, Random rng)
    {
        var made = new List<NewAnimal>();
        for (var i = 0; i < count; i++)
        {
            // Only the default kind honours sex, and null picks either with even odds. Every other
            // kind makes males.
            var s = kind == default
                ? sex ?? (rng.Next(2) == 0 ? Sex.Male : Sex.Female)
                : Sex.Male;

            // A sex with no measured range falls back to the other one.
            var range = ranges.For(s) ?? ranges.For(s == Sex.Male ? Sex.Female : Sex.Male);
            var (weightAt, scoreAt) = kind switch
            {
                // Trophies run in the upper part of the available range; diamonds hug its very
                // top.
                HerdAddKind.Trophy => (AnimalChanger.Between(rng, 0.70, 0.90), AnimalChanger.Between(rng, 0.85, 0.93)),
                HerdAddKind.Diamond => (AnimalChanger.Between(rng, 0.85, 1.00), AnimalChanger.Between(rng, 0.97, 1.00)),
                _ => (AnimalChanger.Between(rng, 0.20, 0.80), AnimalChanger.Between(rng, 0.10, 0.70)),
            };
            // When neither sex has a range, the weight is 1.
            var weight = range is null ? 1f : AnimalChanger.At(weightAt, range.MinWeight, range.MaxWeight);

            // Species without a score leave the field 0.
            var score = AnimalChanger.HasScore(range)
                ? AnimalChanger.At(scoreAt, range.MinScore, range.MaxScore)
                : 0f;

            // Gender byte 1 is male and 2 is female, matching offset 0 in HerdEditor.Animal. The
            // seed comes from NextInt64(1, uint.MaxValue), so it is never 0 and fits the uint
            // cast.
            made.Add(new NewAnimal(
                s == Sex.Female ? (byte)2 : (byte)1,
                weight,
                score,
                (uint)rng.NextInt64(1, uint.MaxValue),
                0));
        }

        return made;
    }
}
