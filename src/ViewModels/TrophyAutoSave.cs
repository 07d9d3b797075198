using System.Collections.ObjectModel;
using Deadeye.Core;
using Deadeye.GameData;

namespace Deadeye.ViewModels;

/// <summary>
/// Saves the catches worth keeping, on its own.
///
/// What counts is a <see cref="TrophyRules"/> check, not the game's own notion
/// of a trophy.
/// </summary>
public static class TrophyAutoSave
{
    // Medal ranks: None is no trophy at all, GreatOne the top of the range.
    public static readonly Medal[] MedalOrder =
        [Medal.None, Medal.Bronze, Medal.Silver, Medal.Gold, Medal.Diamond, Medal.GreatOne];

    /// <summary>Why a catch is worth keeping, and so should be backed up. Empty when it isn't.</summary>
    public static IReadOnlyList<string> Reasons(HarvestRecord h, Fur? coat, TrophyRules rules)
    {
        // Each rule that matches adds one reason, so a harvest with a qualifying medal and a
        // qualifying coat gets two.
        var reasons = new List<string>();

        // A null MinMedal turns the medal rule off. Medal.None never counts, whatever the minimum.
        if (rules.MinMedal is { } min && h.Medal != Medal.None && Rank(h.Medal) >= Rank(min))
            reasons.Add(h.MedalLabel);

        if (coat is not null)
        {
            // The rare-coat rule takes precedence, so a coat gets at most one reason. A Great One
            // coat counts whatever its rarity. Blank entries in Coats are skipped, and the rest
            // match as trimmed, case-insensitive substrings.
            if (rules.RareCoat && (coat.GreatOne || coat.Rarity is FurRarity.Rare or FurRarity.VeryRare))
                reasons.Add(coat.Name + " coat (" + (coat.GreatOne ? "Great One" : coat.Rarity == FurRarity.Rare ? "rare" : "very rare") + ")");
            else if (rules.Coats.Any(c => c.Length > 0 && coat.Name.Contains(c.Trim(), StringComparison.OrdinalIgnoreCase)))
                reasons.Add(coat.Name + " coat");
        }
        return reasons;
    }

    /// <summary>
    /// Position in MedalOrder. A medal not listed gives -1, which ranks below None.
    /// </summary>
    public static int Rank(Medal m) => Array.IndexOf(MedalOrder, m);

    /// <summary>The name the backup gets: what made it worth keeping.</summary>
    public static string BackupName(HarvestRecord h, Fur? coat) =>
        $"Trophy · {(h.Medal == Medal.None ? "" : h.MedalLabel + " ")}{h.Species.Name} {h.Score:0.##}" +
        (coat is null ? "" : " · " + coat.Name);

    /// <summary>
    /// Score is formatted to two decimals in the current culture, so 251.456 becomes "251.46". Two
    /// harvests with the same species, rounded score and tick collapse to one key.
    /// </summary>
    public static string Key(HarvestRecord h) => $"{h.Species.Hash}:{h.Score:0.00}:{h.When.Ticks}";
}

/// <summary>
/// The settings half: turns the feature on and says what counts.
/// </summary>
public sealed class TrophyAutoSaveViewModel : ObservableObject
{
    private readonly PlayerSettings _ps;

    public ObservableCollection<string> Saved { get; } = new();

    public TrophyAutoSaveViewModel(PlayerSettings ps)
    {
        _ps = ps;
        // "Great One" is the display text. The stored value is the enum name "GreatOne", and
        // MinMedal translates between the two.
        MedalChoices = new[] { "Off", Medal.Bronze.ToString(), Medal.Silver.ToString(), Medal.Gold.ToString(), Medal.Diamond.ToString(), "Great One" };
    }

    public bool On { get => _ps.AutoSaveTrophies; set { _ps.AutoSaveTrophies = value; OnPropertiesChanged(nameof(On), nameof(Summary)); } }
    public bool RareCoat { get => _ps.TrophyRareCoat; set { _ps.TrophyRareCoat = value; OnPropertiesChanged(nameof(RareCoat), nameof(Summary)); } }

    /// <summary>Heads for the medal choice; "Off" out front.</summary>
    public IReadOnlyList<string> MedalChoices { get; }

    public string MinMedal
    {
        // A stored "GreatOne" shows as "Great One", and null or empty shows as "Off".
        get => _ps.TrophyMinMedal == "GreatOne" ? "Great One" : string.IsNullOrEmpty(_ps.TrophyMinMedal) ? "Off" : _ps.TrophyMinMedal;
        // Picking "Off" stores "Off" literally. Rules then fails to parse it as a Medal and passes
        // a null minimum.
        set { _ps.TrophyMinMedal = value == "Great One" ? "GreatOne" : value; OnPropertiesChanged(nameof(MinMedal), nameof(Summary)); }
    }
    public string Coats
    {
        get => string.Join(", ", _ps.TrophyCoats);
        // Entries are trimmed and empty ones dropped, so " , Albino," is stored as ["Albino"].
        set { _ps.TrophyCoats = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(); OnPropertiesChanged(nameof(Coats), nameof(Summary)); }
    }

    /// <summary>The stored settings as the pure check the rest of the app uses.</summary>
    public TrophyRules Rules => new(
        Enum.TryParse<Medal>(_ps.TrophyMinMedal, out var m) ? m : null,
        _ps.TrophyRareCoat,
        _ps.TrophyCoats);

    /// <summary>One plain line saying what it does, or that it does nothing.</summary>
    public string Summary
    {
        get
        {
            if (!On) return "Off: harvests aren't backed up by themselves.";
            var crit = new[]
            {
                Rules.MinMedal is { } m ? (m == Medal.GreatOne ? "a Great One" : m.ToString()) + " or better" : null,
                RareCoat ? "a rare or very rare coat" : null,
                _ps.TrophyCoats.Count > 0 ? "one of: " + Coats : null,
            };
            // Rules that are off come through as null and are left out of the sentence.
            return "On: a backup when a harvest is " + string.Join(" or ", crit.Where(s => s is not null)) + ".";
        }
    }

    public string? CoatNote { get; set; }
}
