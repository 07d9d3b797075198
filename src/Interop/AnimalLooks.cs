using System.IO;
using System.Reflection;
using Deadeye.GameData;

namespace Deadeye.Interop;

/// <summary>One game model (<c>.modelc</c>) path decomposed into species, sex and coat.
/// The remainder after the sex token is kept verbatim.</summary>
public sealed record AnimalLook(string Species, bool? Male, string? Coat, bool GreatOne, string Path)
{
    /// <summary>
    /// The list also holds the misspelled forms, because RareCoat searches the raw coat text before
    /// CoatLabel corrects it.
    /// </summary>
    private static readonly string[] RareWords =
        [.."albino melanistic melanitsic leucistic leusistic piebald pieblad erythristic dilute spirit rare golden crested hybrid".Split(' ')];

    /// <summary>
    /// This is an ordinal substring match, so a rare word anywhere in the coat counts, even inside
    /// a longer word.
    /// </summary>
    public bool RareCoat => Coat is { } c &&
        RareWords.Any(w => c.Contains(w, StringComparison.Ordinal));

    /// <summary>Male / Female — empty when the sex is unknown.</summary>
    public string SexLabel => Male switch { true => "Male", false => "Female", _ => "" };

    /// <summary>Display-ready label: "Male · golden tabby", or "GREAT ONE" for a Great One.</summary>
    public string Label => GreatOne ? "GREAT ONE" : string.Join(" · ", new[] { SexLabel, CoatShown ?? "" }.Where(s => s.Length > 0));

    /// <summary>The coat as words; null when there is no coat or it is plain ("common").</summary>
    public string? CoatShown => Coat is { } c && CoatLabel(c) is var shown && shown != "common" ? shown : null;

    /// <summary>The modelc coat remainder as words: "common" for the plain shell.</summary>
    public static string CoatLabel(string coat)
    {
        // Example: "_veryrare_albino_02" loses the rarity word, then the digits, leaving "albino".
        var s = coat.Trim('_');
        // Drop a leading rarity word.
        foreach (var lead in new[] { "veryrare", "uncommon", "common", "rare" })
        {
            // Only the first matching rarity word is removed.
            if (s.StartsWith(lead, StringComparison.Ordinal)) { s = s[lead.Length..].Trim('_'); break; }
        }
        // Trailing digits go first so that a count word ends up at the end, where the next step
        // looks for it.
        s = s.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9').Trim('_');
        // Drop a trailing count word.
        foreach (var w in new[] { "three", "two", "one" })
        {
            if (s == w) { s = ""; break; }   // a lone count word names nothing
            // A glued count word is cut only when more than two letters remain, so short words
            // ending in "one", such as "bone", stay whole.
            if (s.EndsWith(w, StringComparison.Ordinal) && s.Length > w.Length + 2)
            { s = s[..^w.Length]; break; }
        }
        // Known misspellings in the model names.
        foreach (var (from, to) in new[] { ("pieblad", "piebald"), ("melanitsic", "melanistic"),
                                           ("leusistic", "leucistic"), ("brigth", "bright") })
            s = s.Replace(from, to, StringComparison.Ordinal);
        // A leading shade word glued to what follows is split off.
        foreach (var lead in new[] { "dark", "light", "pale" })
            if (s.StartsWith(lead, StringComparison.Ordinal) && s.Length > lead.Length && s[lead.Length] != '_')
            { s = lead + " " + s[lead.Length..]; break; }
        s = s.Replace('_', ' ').Trim();
        // An empty remainder reads as "common", which CoatShown then hides.
        return s.Length == 0 ? "common" : s;
    }
}

/// <summary>The game's animal models, loaded from the embedded text table
/// (<c>AnimalModels.txt</c>), else read from the installed game's bundles, keyed by the lookup3 hash of the model path.</summary>
public static class AnimalLooks
{
    /// <summary>
    /// Lazy builds the table once, on the first Count or Find, and shares it across threads.
    /// </summary>
    private static readonly Lazy<Dictionary<uint, AnimalLook>> All = new(Load);

    /// <summary>The models found in the game's bundles (<see cref="ReadGame"/>).</summary>
    private static volatile Dictionary<uint, AnimalLook>? _fromGame;

    /// <summary>AnimalModels.txt's table, else the game's once read.</summary>
    private static Dictionary<uint, AnimalLook> Table => All.Value.Count == 0 && _fromGame is { } game ? game : All.Value;

    /// <summary>How many distinct models are known.</summary>
    public static int Count => Table.Count;

    public static AnimalLook? Find(uint pathHash) => Table.GetValueOrDefault(pathHash);

    /// <summary>The hashes of every known model, for finding animals in the game's memory.</summary>
    public static IReadOnlyCollection<uint> Hashes => Table.Keys;

    /// <summary>When AnimalModels.txt holds no model: the animal models listed in the installed game's bundles, from
    /// the index the Skins page keeps (cached per game version). Slow the first time: call it off the UI thread.</summary>
    public static void ReadGame(string gameDir)
    {
        if (Count > 0) return;
        _fromGame = Build(SkinCatalog.LoadIndex(gameDir).Bundles.SelectMany(b => b.Entries));
    }

    private static Dictionary<uint, AnimalLook> Load()
    {
        var dict = new Dictionary<uint, AnimalLook>();
        using var s = typeof(AnimalLooks).Assembly.GetManifestResourceStream("Deadeye.AnimalModels.txt");
        // Without the resource, Count is 0 and every Find returns null.
        if (s is null)
            return dict;   // resource missing

        using var reader = new StreamReader(s);
        var paths = new List<string>();
        string? line;
        // Blank lines and lines starting with '#' are skipped. Other lines are kept untrimmed, so
        // stray spaces change the hash.
        while ((line = reader.ReadLine()) is not null)
            if (line.Length > 0 && line[0] != '#')
                paths.Add(line);

        return Build(paths);
    }

    /// <summary>The hash→look dictionary from a list of model paths — the same
    /// rules the resource load applies.</summary>
    public static Dictionary<uint, AnimalLook> Build(IEnumerable<string> paths)
    {
        // Paths outside the animal model folder, or without a species folder, are dropped here.
        var all = paths.Select(p => (p, ok: Parse(p)))
                       .Where(x => x.ok is not null)
                       .ToList();
        // Only a species with both male and female models keeps its sex; otherwise
        // the single sex shown would be a guess.
        var fullySexed = all.Where(x => !x.ok!.GreatOne).GroupBy(x => x.ok!.Species)
                            .Where(g => g.Any(x => x.ok!.Male == true) && g.Any(x => x.ok!.Male == false))
                            .Select(g => g.Key).ToHashSet();
        var dict = new Dictionary<uint, AnimalLook>();
        foreach (var (path, loaded) in all)
        {
            // Non-null is guaranteed by the filter in the list above.
            var look = loaded!;
            // Keyed by the hash of the full model path; the first entry wins.
            dict.TryAdd(Lookup3.Hash(path),
                !look.GreatOne && !fullySexed.Contains(look.Species)
                    ? look with { Male = null }
                    : look);
        }
        return dict;
    }

    /// <summary>Decompose a model path into species/sex/coat as an <see cref="AnimalLook"/>.</summary>
    public static AnimalLook? Parse(string path)
    {
        const string Prefix = "models/hp_characters/animals/";
        const string Suffix = ".modelc";
        if (!path.StartsWith(Prefix, StringComparison.Ordinal)
            || !path.EndsWith(Suffix, StringComparison.Ordinal))
            return null;

        var rest = path[Prefix.Length..^Suffix.Length]; // species/.../stem
        var slash = rest.IndexOf('/');
        // A path with no species folder, or an empty one, yields no look.
        if (slash <= 0)
            return null;

        var species = rest[..slash];
        // The stem is the last path segment, so folders between the species and the file are
        // ignored.
        var stem = rest[(rest.LastIndexOf('/') + 1)..];
        var greatOne = stem.Contains("greatone", StringComparison.Ordinal);

        // The first matching sex token wins; "_male" only counts when no "_female"
        // is present. A Great One keeps no coat text.
        bool? male = null;
        string? coat = null;
        // A stem holding both tokens counts as female.
        foreach (var (tok, sex) in new[] { ("_female", false), ("_male", true) })
        {
            var i = stem.IndexOf(tok, StringComparison.Ordinal);
            if (i < 0 || (tok == "_male" && stem.IndexOf("_female", StringComparison.Ordinal) >= 0))
                continue;
            male = sex;
            // Example: stem "deer_male_rare_albino_01" gives coat "rare_albino_01", which
            // CoatLabel shows as "albino".
            var text = stem[(i + tok.Length)..].TrimStart('_');
            if (text.Length > 0 && !greatOne)
                coat = text;
            break;
        }
        // Build keeps a Great One's sex even when its species lacks models of both sexes.
        if (greatOne)
            male ??= true;   // a Great One without a sex token is taken as male

        return new AnimalLook(species, male, coat, greatOne, path);
    }
}
