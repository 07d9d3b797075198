using System.IO;
using System.Linq;
using System.Text.Json.Serialization;
using Deadeye.Core;

namespace Deadeye.GameData;

/// <summary>The rarity odds the game uses when it draws a new population: the master
/// multipliers, per-fur weights, equal odds, and the trophy floor.</summary>
public sealed class OddsProfile
{
    /// <summary>
    /// Matches the first preset, so a fresh profile reads as the game default.
    /// </summary>
    public string Name { get; set; } = "Game default";

    /// <summary>Master multipliers applied after the fur's own rarity. 1 leaves the fur as it is;
    /// 10 makes that tier ten times as likely; 0 removes it.</summary>
    public double Common { get; set; } = 1;
    public double Rare { get; set; } = 1;
    public double VeryRare { get; set; } = 1;

    /// <summary>Everything's chance, regardless of fur — what Equal odds makes every animal count.</summary>
    public bool EqualOdds { get; set; }

    /// <summary>Fur weights that replace the fur's own, grouped per species.</summary>
    public Dictionary<string, Dictionary<string, double>> Furs { get; set; } = new();

    /// <summary>The trophy floor, 0 for off. Off by default.</summary>
    public double TrophyFloor { get; set; } = 0;

    /// <summary>True when the profile changes nothing.</summary>
    public bool IsDefault => Common == 1 && Rare == 1 && VeryRare == 1 && !EqualOdds && Furs.Count == 0 && TrophyFloor == 0;

    public OddsProfile Clone()
    {
        // MemberwiseClone is shallow: without the copy below, editing the clone's fur weights
        // would change this profile and any shared preset.
        var p = (OddsProfile)MemberwiseClone();
        p.Furs = Furs.ToDictionary(kv => kv.Key, kv => new Dictionary<string, double>(kv.Value));
        return p;
    }

    private static string PathName => Path.Combine(AppPaths.Root, "odds-profile.json");

    public static OddsProfile Load() => JsonFile.Load(PathName, () => new OddsProfile()).Value;
    public void Save() => JsonFile.Save(PathName, this);

    /// <summary>Ready-made profiles.</summary>
    public static IReadOnlyList<OddsProfile> Presets { get; } =
    [
        new OddsProfile { Name = "Game default" },
        new OddsProfile { Name = "Rare boost", Rare = 10, VeryRare = 25 },
        new OddsProfile { Name = "Rare hunter", Rare = 40, VeryRare = 200 },
        new OddsProfile { Name = "Rares everywhere", Common = 0.02, Rare = 50, VeryRare = 500 },
        new OddsProfile { Name = "Equal odds", EqualOdds = true },
    ];
}
