using System.Globalization;
using System.IO;
using System.Text.Json.Serialization;
using Deadeye.Core;

namespace Deadeye.GameData;

// Carries over pending money, skill points and perk points for one save. Per-field nullable; null = not pending.
public sealed partial class PendingProgress
{
    public long? Cash { get; set; }           // $ (Hunter.Cash)
    public int? SkillPoints { get; set; }     // unspent skill points
    public int? PerkPoints { get; set; }      // unspent perk points
    public string ProfileId { get; set; } = ""; // save folder these were taken from; applies only to that one

    /// <summary>How many of the three values are pending.</summary>
    [JsonIgnore] public int Count => (Cash is null ? 0 : 1) + (SkillPoints is null ? 0 : 1) + (PerkPoints is null ? 0 : 1);

    public void Clear()
    {
        Cash = null;
        SkillPoints = null;
        PerkPoints = null;
    }

    /// <summary>
    /// Returns an empty string when nothing is pending. Otherwise, for example, "money $1,500, 1
    /// skill point".
    /// </summary>
    public string Describe()
    {
        var parts = new List<string>();
        if (Cash is { } cash)
        {
            parts.Add($"money ${cash.ToString("N0", CultureInfo.CurrentCulture)}");
        }

        if (SkillPoints is { } sp)
        {
            parts.Add($"{sp} skill point{(sp == 1 ? "" : "s")}");
        }

        if (PerkPoints is { } perk)
        {
            parts.Add($"{perk} perk point{(perk == 1 ? "" : "s")}");
        }

        return string.Join(", ", parts);
    }

    // Reasonable caps, not the game's hard limits.
    public const long MaxCash = 1_000_000_000;
    /// <summary>
    /// ProgressEditor clamps to these caps rather than rejecting larger values.
    /// </summary>
    public const int MaxPoints = 999;

    static string PathName => Path.Combine(AppPaths.Root, "pending-progress.json");

    /// <summary>
    /// The factory gives a fresh, empty instance for JsonFile to fall back on.
    /// </summary>
    public static PendingProgress Load() => JsonFile.Load(PathName, () => new PendingProgress()).Value;

    public void Save()
    {
        if (Count == 0)
        {
            // nothing pending: drop the file rather than keep an empty one
            try
            {
                // An IOException while deleting falls back to writing the empty queue over it, so
                // its values don't come back on the next Load; if that fails too, the caller hears.
                if (File.Exists(PathName))
                {
                    File.Delete(PathName);
                }
            }
            catch (IOException)
            {
                JsonFile.Save(PathName, this);
            }

            return;
        }

        JsonFile.Save(PathName, this);
    }
}
