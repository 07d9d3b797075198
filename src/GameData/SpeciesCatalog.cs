namespace Deadeye.GameData;

/// <summary>A species as resolved from a hash: its key, its English display
/// name, whether it was identified (from the built-in list or a user
/// mapping), and the hash, kept either way so two references sharing one are
/// still the same species.</summary>
public sealed record SpeciesRef(string Key, string Name, bool Identified, uint Hash)
{
    /// <summary>
    /// Gives the display name rather than the record's generated member listing.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>Maps the game's hashes to species. Each known key is hashed with
/// Lookup3 (seed 0) three ways: "&lt;key&gt;_population", "animal_&lt;key&gt;_name"
/// and the plain key. Hashes not in the list fall back to a user-supplied name
/// mapping, then to an unidentified entry under the hash.</summary>
public static class SpeciesCatalog
{
    /// <summary>Key and English display name for every species the catalog
    /// knows.</summary>
    private static readonly (string Key, string Name)[] Known =
    {
        ("whitetail", "Whitetail Deer"), ("blacktail", "Blacktail Deer"), ("mule_deer", "Mule Deer"),
        ("elk", "Roosevelt Elk"), ("moose", "Moose"), ("black_bear", "Black Bear"),
        ("brown_bear", "Brown Bear"), ("grizzly_bear", "Grizzly Bear"), ("gray_wolf", "Gray Wolf"),
        ("coyote", "Coyote"), ("lynx", "Eurasian Lynx"), ("mallard", "Mallard"),
        ("jackrabbit", "Jackrabbit"), ("mountain_hare", "Mountain Hare"), ("wild_turkey", "Wild Turkey"),
        ("pheasant", "Ring-necked Pheasant"),
        ("red_deer", "Red Deer"), ("feral_pig", "Feral Pig"), ("feral_goat", "Feral Goat"),
        ("sika_deer", "Sika Deer"), ("chamois", "Chamois"), ("tahr", "Himalayan Tahr"),
        ("plains_bison", "Plains Bison"), ("wood_bison", "Wood Bison"), ("caribou", "Caribou"),
        ("eurasian_wigeon", "Eurasian Wigeon"), ("tufted_duck", "Tufted Duck"), ("goldeneye", "Common Goldeneye"),
        ("eurasian_teal", "Eurasian Teal"), ("harlequin_duck", "Harlequin Duck"), ("wood_duck", "Wood Duck"),
        ("northern_pintail", "Northern Pintail"), ("western_capercaillie", "Western Capercaillie"),
        ("black_grouse", "Black Grouse"), ("hazel_grouse", "Hazel Grouse"), ("dusky_grouse", "Dusky Grouse"),
        ("rock_ptarmigan", "Rock Ptarmigan"), ("willow_ptarmigan", "Willow Ptarmigan"),
        ("pronghorn", "Pronghorn"),
        ("bighorn_sheep", "Bighorn Sheep"), ("mountain_goat", "Mountain Goat"),
        ("north_american_beaver", "North American Beaver"), ("eu_rabbit", "European Rabbit"),
        ("canada_goose", "Canada Goose"), ("red_fox", "Red Fox"), ("roe_deer", "Roe Deer"),
        ("fallow_deer", "Fallow Deer"), ("wild_boar", "Wild Boar"), ("reindeer", "Reindeer"),
        ("bobcat", "Bobcat"), ("puma", "Puma"), ("raccoon_dog", "Raccoon Dog"), ("cinnamon_teal", "Cinnamon Teal"),
        ("eurasian_brown_bear", "Brown Bear"), ("eurasian_lynx", "Eurasian Lynx"),
        ("whitetail_deer", "Whitetail Deer"), ("mountain_lion", "Mountain Lion"),
        ("red_kangaroo", "Red Kangaroo"), ("eastern_grey_kangaroo", "Eastern Grey Kangaroo"),
        ("sambar", "Sambar"), ("blackbuck", "Blackbuck"), ("gemsbok", "Gemsbok"), ("springbok", "Springbok"),
        ("lion", "Lion"), ("cape_buffalo", "Cape Buffalo"), ("warthog", "Warthog"),
        ("lesser_kudu", "Lesser Kudu"), ("blue_wildebeest", "Blue Wildebeest"), ("side_striped_jackal", "Side-striped Jackal"),
        ("collared_peccary", "Collared Peccary"), ("rio_grande_turkey", "Rio Grande Turkey"),
        ("merriam_turkey", "Merriam Turkey"), ("eastern_wild_turkey", "Eastern Wild Turkey"),
        ("ring_necked_pheasant", "Ring-necked Pheasant"), ("european_rabbit", "European Rabbit"),
        ("european_bison", "European Bison"), ("siberian_musk_deer", "Siberian Musk Deer"),
        ("iberian_mouflon", "Iberian Mouflon"), ("iberian_wolf", "Iberian Wolf"),
        ("rocky_mountain_elk", "Rocky Mountain Elk"), ("roosevelt_elk", "Roosevelt Elk"),
    };

    /// <summary>
    /// One table per hashed form, so a population hash is never matched against a localization or
    /// plain-key hash.
    /// </summary>
    private static readonly Dictionary<uint, (string Key, string Name)> ByPopulation = new();
    private static readonly Dictionary<uint, (string Key, string Name)> ByLocalization = new();
    private static readonly Dictionary<uint, (string Key, string Name)> ByPlain = new();

    static SpeciesCatalog()
    {
        // Lookup3, seed 0; the first key to claim a hash keeps it.
        foreach (var (key, name) in Known)
        {
            // TryAdd silently drops a later key whose hash collides with an earlier one in the
            // same table.
            ByPopulation.TryAdd(Lookup3.Hash(key + "_population", 0), (key, name));

            // animal_<key>_name.
            ByLocalization.TryAdd(Lookup3.Hash("animal_" + key + "_name", 0), (key, name));

            // The plain key.
            ByPlain.TryAdd(Lookup3.Hash(key, 0), (key, name));
        }
    }

    public static SpeciesRef FromPopulationHash(uint hash, IReadOnlyDictionary<string, string>? userNames = null)
        => Resolve(hash, ByPopulation, userNames);

    public static SpeciesRef FromLocalizationHash(uint hash, IReadOnlyDictionary<string, string>? userNames = null)
        => Resolve(hash, ByLocalization, userNames);

    /// <summary>The species for a hash of the plain key.</summary>
    public static SpeciesRef FromPlainHash(uint hash, IReadOnlyDictionary<string, string>? userNames = null)
        => Resolve(hash, ByPlain, userNames);

    /// <summary>The key under which a species without a built-in name is
    /// looked up in the user-names mapping: the 32-bit hash as eight
    /// uppercase hex digits, no 0x prefix.</summary>
    public static string UserKey(uint hash) => hash.ToString("X8");

    /// <summary>
    /// The built-in table wins over the user mapping, which is consulted only for hashes the table
    /// lacks.
    /// </summary>
    private static SpeciesRef Resolve(uint hash, Dictionary<uint, (string Key, string Name)> table,
        IReadOnlyDictionary<string, string>? userNames)
    {
        // Different keys can share a display name, such as brown_bear and eurasian_brown_bear.
        // They resolve to distinct keys and hashes, but SameSpecies treats them as one because it
        // compares names.
        if (table.TryGetValue(hash, out var known))
            return new(known.Key, known.Name, true, hash);

        // Hash 0x1A2B gives "00001A2B". Unidentified entries show only the first four digits, so
        // different hashes can share a display name while their keys stay distinct.
        string serial = UserKey(hash);
        // The lookup uses the uppercase eight-digit key, so an ordinal mapping keyed in lowercase
        // hex won't match. Blank or whitespace-only names count as missing, and names are trimmed.
        if (userNames is not null && userNames.TryGetValue(serial, out var name) && !string.IsNullOrWhiteSpace(name))
            return new("user:" + serial, name.Trim(), true, hash);

        // Honest rather than a blank: the hash identifies it even when no name
        // does.
        return new("unknown:" + serial, "Unidentified " + serial[..4], false, hash);
    }

    /// <summary>Two identified species are the same when their names match;
    /// otherwise when their hashes do.</summary>
    public static bool SameSpecies(SpeciesRef a, SpeciesRef b)
        => a.Identified && b.Identified ? a.Name == b.Name : a.Hash == b.Hash;
}

/// <summary>Names reserves by index: a user-supplied name first, then the
/// known indices, then the species that mark a reserve.</summary>
public static class ReserveCatalog
{
    /// <summary>
    /// User names override these entries. Indices not listed here fall through to the signatures.
    /// </summary>
    private static readonly Dictionary<int, string> ByIndex = new()
    {
        [0] = "Hirschfelden Hunting Reserve",
        [1] = "Layton Lake District",
        [6] = "Yukon Valley",
        [10] = "Te Awaroa National Park",
        [13] = "Revontuli Coast",
    };

    /// <summary>Species whose presence together marks the reserve.</summary>
    private static readonly (string Name, string[] Only)[] Signatures =
    {
        ("Revontuli Coast", new[] { "hazel_grouse", "rock_ptarmigan", "western_capercaillie" }),
        ("Yukon Valley", new[] { "caribou", "grizzly_bear", "harlequin_duck" }),
        ("Layton Lake District", new[] { "blacktail", "elk", "coyote" }),
        ("Te Awaroa National Park", new[] { "feral_goat", "sika_deer", "chamois" }),
        ("Hirschfelden Hunting Reserve", new[] { "eu_rabbit", "pheasant" }),
    };

    /// <summary>
    /// The user mapping is keyed by the decimal index in invariant form, so index 13 is looked up
    /// as "13".
    /// </summary>
    public static (string Name, bool Known) Resolve(int index, IEnumerable<string> speciesKeys,
        IReadOnlyDictionary<string, string>? userNames = null)
    {
        // A user-supplied name for the index wins.
        if (userNames is not null && userNames.TryGetValue(index.ToString(System.Globalization.CultureInfo.InvariantCulture), out var userName)
            && !string.IsNullOrWhiteSpace(userName))
            return (userName.Trim(), true);
        // Then the indices whose names are known.
        if (ByIndex.TryGetValue(index, out var known))
            return (known, true);

        // Comparison is ordinal against plain keys such as "eu_rabbit", so a set holding only
        // "european_rabbit" won't match the Hirschfelden signature. Duplicates in the input are
        // harmless.
        var species = speciesKeys.ToHashSet(StringComparer.Ordinal);
        // Signatures are tried in order and the first fully present one wins. A set holding both
        // the Revontuli and Yukon species is named Revontuli Coast. Extra species never prevent a
        // match.
        foreach (var (name, only) in Signatures)
            if (only.All(species.Contains))
                return (name, true);
        // Without a match the index is reported as unknown, for example "Reserve 7".
        return ($"Reserve {index}", false);
    }

    /// <summary>
    /// With no species keys no signature can match, so only user names and the listed indices give
    /// a name.
    /// </summary>
    public static string NameOrIndex(int index, IReadOnlyDictionary<string, string>? userNames = null)
        => Resolve(index, Array.Empty<string>(), userNames).Name;
}
