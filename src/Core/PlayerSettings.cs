namespace Deadeye.Core;

/// <summary>The player's own choices kept with the settings: the trophy auto-backup and what counts for it.</summary>
public sealed class PlayerSettings
{
    /// <summary>Back up the save by itself when a harvest is worth keeping.</summary>
    public bool AutoSaveTrophies { get; set; }

    /// <summary>A rare or very rare (or Great One) coat counts.</summary>
    public bool TrophyRareCoat { get; set; } = true;

    /// <summary>The lowest medal that counts, as the Medal's name; null, empty or "Off" turns the medal rule off.</summary>
    public string? TrophyMinMedal { get; set; } = "Diamond";

    /// <summary>Coat names that count, matched as parts of the coat's name.</summary>
    public List<string> TrophyCoats { get; set; } = [];
}
