namespace Deadeye.GameData;

/// <summary>
/// A queued animal edit.
///
/// It carries *targets*, not just original values. A target is how the animal
/// should end up. Queuing a new edit on an animal that already has one is a
/// merge: any target the new edit does not set keeps the old one, and the
/// first edit's originals stay the undo point.
/// </summary>
public sealed record AnimalEdit
{
    /// <summary>
    /// Reserve, Population, Group and Animal together make up Key, and RecordId is not part of it.
    /// </summary>
    public required int Reserve { get; init; }
    public required int Population { get; init; }
    public required int Group { get; init; }
    public required int Animal { get; init; }
    public required uint RecordId { get; init; }
    /// <summary>
    /// Zero counts as no expected seed, so Reverse then refuses to undo a seed change.
    /// </summary>
    public required uint ExpectedSeed { get; init; }
    public string Label { get; init; } = "";
    public string Why { get; init; } = "";

    /// <summary>
    /// 1 is male and any other value reads as female in Describe; For writes 2 for a female record.
    /// </summary>
    public byte? Gender { get; init; }
    public float? Weight { get; init; }
    public float? Score { get; init; }
    public uint? Seed { get; init; }
    /// <summary>
    /// 1 marks a Great One and 0 an ordinary animal.
    /// </summary>
    public byte? Flags { get; init; }
    /// <summary>
    /// Only taken as a target together with Seed, because Then drops a later coat name that comes
    /// without a seed.
    /// </summary>
    public string? CoatName { get; init; }

    public byte? OriginalGender { get; init; }
    public float? OriginalWeight { get; init; }
    public float? OriginalScore { get; init; }
    public byte? OriginalFlags { get; init; }
    public string? OriginalCoat { get; init; }

    /// <summary>Identifies this edit, so it can be removed one at a time.</summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N")[..12];
    /// <summary>
    /// Kept through merges, so a merged edit keeps the time it was first queued.
    /// </summary>
    public DateTime QueuedUtc { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// Position only, so a different animal in the same slot shares the key; PendingAnimalEdits.Add
    /// tells them apart by RecordId.
    /// </summary>
    public string Key => $"{Reserve}/{Population}/{Group}/{Animal}";

    /// <summary>
    /// This edit with a later one applied on top.
    ///
    /// Targets *combine*: the later edit overrides anything it explicitly sets
    /// and keeps the old targets it does not. A new coat name only comes with a
    /// new seed.
    ///
    /// The undo point stays this edit's: its originals win, and the later
    /// edit's originals only fill in the ones this edit lacks. ExpectedSeed,
    /// Id and QueuedUtc are this edit's too. The reasons are joined, without
    /// repeating one that is the same.
    /// </summary>
    public AnimalEdit Then(AnimalEdit later)
    {
        // Starting from the later edit makes its Reserve, position, RecordId and Label, and any
        // field not listed below, win.
        return later with
        {
            ExpectedSeed = ExpectedSeed,
            Gender = later.Gender ?? Gender,
            Weight = later.Weight ?? Weight,
            Score = later.Score ?? Score,
            Seed = later.Seed ?? Seed,
            Flags = later.Flags ?? Flags,
            CoatName = later.Seed != null ? later.CoatName : CoatName,
            OriginalGender = OriginalGender ?? later.OriginalGender,
            OriginalWeight = OriginalWeight ?? later.OriginalWeight,
            OriginalScore = OriginalScore ?? later.OriginalScore,
            OriginalFlags = OriginalFlags ?? later.OriginalFlags,
            OriginalCoat = OriginalCoat ?? later.OriginalCoat,
            Id = Id,
            QueuedUtc = QueuedUtc,
            Why = Why == later.Why || later.Why.Length == 0 ? Why
                : Why.Length == 0 ? later.Why
                : $"{Why}, {later.Why}",
        };
    }

    /// <summary>
    /// Whether no target is set.
    /// </summary>
    public bool IsEmpty => Gender == null && Weight == null && Score == null && Seed == null && Flags == null;

    /// <summary>
    /// What this edit changes, spelled out, with Why in front when it is set.
    /// Falls back to Why alone when nothing is listed.
    /// </summary>
    public string Describe()
    {
        var what = new List<string>();
        // Flags 0 is listed only when the animal was a Great One, so clearing an ordinary one
        // lists nothing.
        if (Flags == 1) what.Add("Great One");
        else if (Flags == 0 && OriginalFlags == 1) what.Add("ordinary again");
        // A gender equal to the original is not listed.
        if (Gender is { } gnd && gnd != OriginalGender) what.Add(gnd == 1 ? "male" : "female");
        // Invariant culture keeps a dot as the decimal separator: 187.256 prints as "score
        // 187.26", and 200 as "score 200".
        if (Score is { } sc) what.Add("score " + sc.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
        // One decimal at most, so 85.46 prints as "85.5 kg".
        if (Weight is { } wt) what.Add(wt.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " kg");
        if (Seed != null) what.Add(CoatName is { } n ? n + " coat" : "new coat");
        // With nothing listed and no Why, this returns an empty string.
        return what.Count == 0 ? Why
             : Why.Length == 0 ? string.Join(", ", what)
             : $"{Why} ({string.Join(", ", what)})";
    }

    /// <summary>
    /// The undo of this edit: a new edit whose targets are this edit's
    /// originals, for exactly the targets this edit sets, with a fresh id and
    /// queue time and the seed read now as its ExpectedSeed. Its originals are
    /// this edit's targets, so undoing the undo comes back here.
    ///
    /// Null when a target this edit sets has no original to go back to, or
    /// when it changes the seed without an expected seed to restore.
    /// </summary>
    public AnimalEdit? Reverse(uint seedNow, string why)
    {
        // Nothing to rewind to when a changed target has no original.
        if (Gender != null && OriginalGender == null ||
            Weight != null && OriginalWeight == null ||
            Score != null && OriginalScore == null ||
            Flags != null && OriginalFlags == null ||
            Seed != null && ExpectedSeed == 0)
            return null;

        // Copying this edit keeps position, RecordId and Label. The undo targets the seed this
        // edit expected to find, and it expects to find seedNow.
        return this with
        {
            Id = Guid.NewGuid().ToString("N")[..12],
            QueuedUtc = DateTime.UtcNow,
            ExpectedSeed = seedNow,
            Why = why,
            Gender = Gender != null ? OriginalGender : null,
            Weight = Weight != null ? OriginalWeight : null,
            Score = Score != null ? OriginalScore : null,
            Flags = Flags != null ? OriginalFlags : null,
            Seed = Seed != null ? ExpectedSeed : null,
            CoatName = Seed != null ? OriginalCoat : null,
            // Rewinding forward again rewinds to here.
            OriginalGender = Gender ?? OriginalGender,
            OriginalWeight = Weight ?? OriginalWeight,
            OriginalScore = Score ?? OriginalScore,
            OriginalFlags = Flags ?? OriginalFlags,
            OriginalCoat = Seed != null ? CoatName : OriginalCoat,
        };
    }

    /// <summary>
    /// Raw values come first. Weight falls back to WeightKg only when WeightRaw is 0, and score
    /// falls back to Score only when ScoreRaw is 0 and Score is not. Any sex but female is stored
    /// as 1.
    /// </summary>
    public static AnimalEdit For(AnimalRecord a, int reserve, string why) => new()
    {
        Reserve = reserve,
        Population = (int)a.PopulationIndex,
        Group = (int)a.GroupIndex,
        Animal = a.AnimalIndex,
        RecordId = a.RecordId,
        ExpectedSeed = a.Seed,
        Label = $"{a.Species.Name} {a.Id}",
        Why = why,
        OriginalGender = a.Sex == Sex.Female ? (byte)2 : (byte)1,
        OriginalWeight = a.WeightRaw != 0 ? a.WeightRaw : (float)a.WeightKg,
        OriginalScore = a.ScoreRaw != 0 || a.Score == 0
                            ? a.ScoreRaw
                            : (float)a.Score,
        OriginalFlags = a.IsGreatOne ? (byte)1 : (byte)0,
        OriginalCoat = a.Coat,
    };
}
