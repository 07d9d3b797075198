using System.IO;
using System.Text.Json.Serialization;
using Deadeye.Core;

namespace Deadeye.GameData;

/// <summary>A nickname per animal, kept beside the rest of your data. Keyed by profile,
/// reserve and seed rather than by slot, because slots change and names should not.</summary>
public sealed class AnimalNames
{
    public Dictionary<string, string> Names { get; set; } = new();

    private static string PathName => Path.Combine(AppPaths.Root, "animal-names.json");

    /// <summary>
    /// Invariant formatting keeps keys identical whatever the machine's culture.
    /// </summary>
    private static string Key(string profile, int reserve, uint seed) =>
        $"{profile}/{reserve.ToString(System.Globalization.CultureInfo.InvariantCulture)}/{seed.ToString(System.Globalization.CultureInfo.InvariantCulture)}";

    public static AnimalNames Load() =>
        JsonFile.Load(PathName, () => new AnimalNames()).Value;

    /// <summary>
    /// Set and Move change memory only; nothing persists until this is called.
    /// </summary>
    public void Save() => JsonFile.Save(PathName, this);

    public string? Get(string profile, int reserve, uint seed) =>
        Names.TryGetValue(Key(profile, reserve, seed), out var n) ? n : null;

    public void Set(string profile, int reserve, uint seed, string? name)
    {
        string k = Key(profile, reserve, seed);
        if (string.IsNullOrWhiteSpace(name)) Names.Remove(k);
        else Names[k] = name.Trim().Length > 32 ? name.Trim()[..32] : name.Trim();
    }

    /// <summary>An animal keeps its name when it changes slot. The seed is what makes it the
    /// same animal, so that is what the name follows.</summary>
    public bool Move(string profile, int reserve, uint fromSeed, uint toSeed)
    {
        // An existing name under toSeed is overwritten by the moved one.
        if (fromSeed == toSeed || Get(profile, reserve, fromSeed) is not { } n) return false;
        Names.Remove(Key(profile, reserve, fromSeed));
        Names[Key(profile, reserve, toSeed)] = n;
        return true;
    }

    /// <summary>Stamps nicknames onto what was just read, so the tables and the detail card can
    /// show them without each doing the lookup.</summary>
    public void Annotate(GameSnapshot snap)
    {
        // Animals without a name get null, clearing any nickname left from an earlier annotation.
        foreach (var a in snap.Animals)
            a.Nickname = Get(snap.Folder.ProfileId, snap.ReserveIndex, a.Seed);
    }
}
