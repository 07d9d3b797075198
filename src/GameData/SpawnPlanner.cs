namespace Deadeye.GameData;

/// <summary>
/// A row queued to be put at a spawn slot of a reserve's table.
/// </summary>
public sealed record SpawnEdit
{
    /// <summary>Which reserve's table the slot is in.</summary>
    public int Reserve { get; init; }

    /// <summary>That reserve's population.</summary>
    public int Population { get; init; }

    /// <summary>Slot, into that table's entry list (0-based).</summary>
    public int Index { get; init; }

    // What the slot said when the change was chosen.
    public byte ExpectedGender { get; init; }
    public float ExpectedWeight { get; init; }

    // The row's fields to write. A <c>null</c> means <b>don't write that field — keep the
    // row's own</b>. <c>Score</c> <b>= 0 is a real score, not "keep"</b>. <c>Gender</c> is
    // 1 (male) / 2 (female).
    public byte? Gender { get; init; }
    public float? Weight { get; init; }
    public float? Score { get; init; }

    public string Label { get; init; } = "";
    public string Why { get; init; } = "";
    public string Id { get; init; } = Guid.NewGuid().ToString("N")[..12];
    public DateTime QueuedUtc { get; init; } = DateTime.UtcNow;
}

/// <summary>
/// A branch to switch a reserve to.
/// </summary>
public sealed record BranchSwitch
{
    public int Reserve { get; init; }

    /// <summary>The target branch name ("Main", "A", etc.).</summary>
    public string Target { get; init; } = PracticeReserves.Main;

    public string Id { get; init; } = Guid.NewGuid().ToString("N")[..12];
    public DateTime QueuedUtc { get; init; } = DateTime.UtcNow;
}

/// <summary>What the mod has done, for the panel to surface.</summary>
public sealed record ReserveChangeRecord(int Reserve, string Label, string Summary, DateTime AppliedUtc)
{
    /// <summary>
    /// Records with the same reserve and label applied in the same tick share an Id.
    /// </summary>
    public string Id => $"{Reserve}:{Label}@{AppliedUtc.Ticks}";
}

/// <summary>One spawn slot as read from a reserve's table.</summary>
public sealed record SpawnRecord(int Population, int Index, SpeciesRef Species, Sex Sex, float Weight, float Score);

public static class SpawnRecipes
{
    /// <summary>
    /// Any recipe value other than the three named is titled "All females".
    /// </summary>
    public static string Title(SpawnRecipe r) => r switch
    {
        SpawnRecipe.DiamondMales  => "Diamond males",
        SpawnRecipe.TrophyMales   => "Trophy males (gold range)",
        SpawnRecipe.AllMales      => "All males",
        _                         => "All females",
    };

    /// <summary>
    /// Builds one edit per slot that the recipe changes. Slots the recipe leaves alone get no edit,
    /// so the result can be shorter than the queue or empty. The same seeded rng gives the same
    /// plan.
    /// </summary>
    public static List<SpawnEdit> Plan(IEnumerable<SpawnRecord> queue, SpawnRecipe recipe,
        SpeciesRanges ranges, int reserve, Random rng)
    {
        var edits = new List<SpawnEdit>();
        var male   = ranges.Male;
        var female = ranges.Female;
        foreach (var s in queue)
        {
            // Any sex other than Female is recorded as expected gender 1. Label numbers slots from
            // 1 for display.
            var e = new SpawnEdit
            {
                Reserve          = reserve,
                Population       = s.Population,
                Index            = s.Index,
                ExpectedGender   = (byte)(s.Sex == Sex.Female ? 2 : 1),
                ExpectedWeight   = s.Weight,
                Label            = $"{s.Species.Name} spawn {s.Index + 1}",
                Why              = Title(recipe),
            };
            // A slot matching no case is dropped. This includes diamond and trophy recipes when
            // the male range has no score, and either sex recipe when its range is null.
            switch (recipe)
            {
                case SpawnRecipe.DiamondMales when AnimalChanger.HasScore(male):
                    // Score is drawn before weight. Swapping them changes which values a seeded
                    // rng yields.
                    edits.Add(e with {
                        Gender = 1,
                        Score  = AnimalChanger.At(AnimalChanger.Between(rng, 0.97, 1.0), male.MinScore, male.MaxScore),
                        Weight = AnimalChanger.At(AnimalChanger.Between(rng, 0.88, 1.0), male.MinWeight, male.MaxWeight),
                    });
                    break;
                case SpawnRecipe.TrophyMales when AnimalChanger.HasScore(male):
                    edits.Add(e with {
                        Gender = 1,
                        Score  = AnimalChanger.At(AnimalChanger.Between(rng, 0.85, 0.95), male.MinScore, male.MaxScore),
                        Weight = AnimalChanger.At(AnimalChanger.Between(rng, 0.70, 0.95), male.MinWeight, male.MaxWeight),
                    });
                    break;
                // Slots already male are skipped. Diamond and trophy edit every slot regardless of
                // sex.
                case SpawnRecipe.AllMales when male is not null && s.Sex != Sex.Male:
                    // Score 0 is written, not kept, when the range has no score.
                    edits.Add(e with {
                        Gender = 1,
                        Score  = AnimalChanger.HasScore(male) ? AnimalChanger.At(AnimalChanger.Between(rng, 0.25, 0.60), male.MinScore, male.MaxScore) : 0f,
                        Weight = AnimalChanger.At(AnimalChanger.Between(rng, 0.30, 0.70), male.MinWeight, male.MaxWeight),
                    });
                    break;
                case SpawnRecipe.AllFemales when female is not null && s.Sex != Sex.Female:
                    edits.Add(e with {
                        Gender = 2,
                        Score  = AnimalChanger.HasScore(female) ? AnimalChanger.At(AnimalChanger.Between(rng, 0.25, 0.60), female.MinScore, female.MaxScore) : 0f,
                        Weight = AnimalChanger.At(AnimalChanger.Between(rng, 0.30, 0.70), female.MinWeight, female.MaxWeight),
                    });
                    break;
            }
        }
        return edits;
    }
}
