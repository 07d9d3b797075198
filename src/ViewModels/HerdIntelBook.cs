using Deadeye.Domain;
using Deadeye.GameData;

namespace Deadeye.ViewModels;

/// <summary>
/// What is known about each visible herd, in a form the minimap and world markers
/// can show: which species, where, one line of save data, and wherever the save has
/// something uncommon worth noticing (a Great One, a rare coat, how the best animal
/// there ranks). Built from <see cref="HerdRecord"/>, which reads your save; the
/// shapes are plain values so the matching and the wording test without a save.
/// </summary>
public static class HerdIntelBook
{
    /// <summary>How close a marker has to be to the matching herd for that herd to
    /// count as the marker's own.</summary>
    public const double MatchWithin = 600;

    /// <summary>
    /// Herds with no location or no animals are left out. Herd numbers shown start at 1, so index 0
    /// reads as herd 1.
    /// </summary>
    public static IReadOnlyList<HerdIntel> From(IEnumerable<HerdRecord> herds, double? hour = null)
    {
        return herds.Where(h => h.Location is not null && h.Animals.Count > 0)
            .Select(h => new HerdIntel(
                h.Species, h.Index + 1, h.Location!.Value,
                Line(h), Highlight(h),
                ZoneNow(h, hour),
                hour is { } t ? h.Zones.FirstOrDefault(z => z.IsActiveAt(t))?.Position : null))
            .ToList();
    }

    /// <summary>Which of this herd's need zones this hour puts it in, and until when
    /// (game hours), so tapping the marker can say "zone in use until 3:30 pm". Null
    /// outside any zone or at the hour unknown.</summary>
    public static string? ZoneNow(HerdRecord h, double? hour)
    {
        // With the hour unknown there is no zone. If zones overlap, the first active one in the
        // list is named.
        var zone = hour is { } t ? h.Zones.FirstOrDefault(z => z.IsActiveAt(t)) : null;
        return zone is null
            ? null
            : $"{zone.KindLabel.ToLowerInvariant()} zone in use until {Clock.Format(zone.EndHour)}";
    }

    /// <summary>
    /// An unknown sex gives an empty word, so callers trim or drop the space it leaves.
    /// </summary>
    static string SexWord(Sex s) => s switch { Sex.Male => "male", Sex.Female => "female", _ => "" };

    /// <summary>The hover line: size, what else this save says is in it. Reads only.</summary>
    public static string Line(HerdRecord h)
    {
        var parts = new List<string> { $"herd {h.Index + 1} in your save", $"{h.Animals.Count} animal{(h.Animals.Count == 1 ? "" : "s")}" };

        var great = h.Animals.Any(a => a.IsGreatOne);
        if (great) parts.Add("a Great One");

        // Each rare coat once, however many animals in the herd wear it.
        var coats = h.Animals.Where(a => a.IsRareCoat && a.Coat is not null)
            .Select(a => $"{a.Coat} {SexWord(a.Sex)}".Trim()).Distinct().Take(2).ToList();
        if (coats.Count > 0) parts.Add("rare: " + string.Join(", ", coats));

        // The scored animal in the herd, when one has been taken from it: the
        // medal and how it ranks on that species' own scale.
        var best = h.Animals.Where(a => a.ScorePct is not null && a.MedalBand.Length > 0)
            .OrderByDescending(a => a.ScorePct).FirstOrDefault();
        if (best is not null)
            parts.Add($"best: {SexWord(best.Sex)}, {best.MedalBand}".Replace("best: , ", "best: "));

        return string.Join(" · ", parts);
    }

    /// <summary>One short phrase for the marker itself when this herd matches a lure by
    /// species and location, in game words: a Great One first, then a rare coat, then
    /// an animal in the Diamond range.</summary>
    public static string? Highlight(HerdRecord h)
    {
        if (h.Animals.Any(a => a.IsGreatOne)) return "a Great One";

        var coat = h.Animals.FirstOrDefault(a => a.IsRareCoat && a.Coat is not null);
        // TrimEnd drops the trailing space when the sex word is empty.
        if (coat is not null) return $"a rare {coat.Coat} {SexWord(coat.Sex)}".TrimEnd();

        var top = h.Animals.Where(a => a.MedalBand == "Diamond range")
            .OrderByDescending(a => a.ScorePct).FirstOrDefault();
        if (top is not null)
        {
            var sex = SexWord(top.Sex);
            return sex.Length > 0 ? $"a {sex} in the Diamond range" : "an animal in the Diamond range";
        }
        return null;
    }

    /// <summary>Letters only, lower case: both sides reduced to this before they're
    /// compared, so "Whitetail buck" and "Whitetail_buck" name the same thing. Animal
    /// names keep digits ("Red Deer B") and keys are dotted ids; letters survive all
    /// of these, and the underscored form ("whitetail_deer_buck") too.</summary>
    static string Letters(string s) => new(s.Where(char.IsLetter).Select(char.ToLowerInvariant).ToArray());

    /// <summary>Whether a marker's kind names this species. Both sides go through
    /// <see cref="Letters"/>: exact on key or name, the name or key ending with the
    /// kind, the kind ending with a key of 4+ letters, or the name starting with the
    /// kind (a "deer" kind matches "Deer White Tail").</summary>
    public static bool SameSpecies(string kind, SpeciesRef s)
    {
        var kindKey = Letters(kind);
        // An empty kind would match every species through EndsWith and StartsWith, so it matches
        // none.
        if (kindKey.Length == 0) return false;
        var byKey = Letters(s.Key);
        var byName = Letters(s.Name);
        if (kindKey == byKey || kindKey == byName) return true;
        return byName.EndsWith(kindKey, StringComparison.Ordinal)
            || byKey.EndsWith(kindKey, StringComparison.Ordinal)
            || (byKey.Length >= 4 && kindKey.EndsWith(byKey, StringComparison.Ordinal))
            || byName.StartsWith(kindKey, StringComparison.Ordinal);
    }

    /// <summary>The known herd of this kind nearest the marker, if there is one within
    /// reach.</summary>
    public static HerdIntel? Match(IReadOnlyList<HerdIntel> book, string kind, Interop.Vec3 at,
        double within = MatchWithin)
    {
        HerdIntel? best = null;
        // Starting at the limit means a farther herd never becomes best, and the result is null
        // when none is in reach.
        var bestD = within;
        foreach (var h in book)
        {
            if (!SameSpecies(kind, h.Species)) continue;
            // Distance is on the ground only: the herd's Y is set against the marker's Z, so the
            // marker's Y plays no part.
            var d = Math.Sqrt((h.At.X - at.X) * (h.At.X - at.X) + (h.At.Y - at.Z) * (h.At.Y - at.Z));
            // Because of <=, a herd exactly at the limit still matches. Of two herds at the same
            // distance, the later one in the book wins.
            if (d <= bestD) { bestD = d; best = h; }
        }
        return best;
    }
}
