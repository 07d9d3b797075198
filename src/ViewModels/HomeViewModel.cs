using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using Deadeye.GameData;

namespace Deadeye.ViewModels;

/// <summary>
/// One entry on the launcher's What's new page, read from CHANGELOG.md.
/// </summary>
public sealed record ReleaseNote(string Date, string Title, IReadOnlyList<string> Lines)
{
    public string Heading => $"{Date} · {Title}";
}

/// <summary>One line on the launcher's help page.</summary>
public sealed record HelpTopic(string Title, string Text);

/// <summary>A single number the launcher's stats page shows.</summary>
public sealed record StatTile(string Value, string Label);

/// <summary>
/// What the launcher's Home page shows: what this build is, what Deadeye does, its
/// help, credits and recent changes.
/// </summary>
public sealed class HomeViewModel
{
    /// <summary>The maker's credit line.</summary>
    public const string Credit = "by Alrolix";

    public const string Description =
        "Deadeye is a companion for theHunter: Call of the Wild. It reads your "
        + "saves to show every animal on the reserve, their need zones and "
        + "trophies, and while you play it can change the running game: teleport, "
        + "the clock, the animals around you and your gear, each on a key.";

    /// <summary>The short reference shown on the help page.</summary>
    public IReadOnlyList<HelpTopic> Help { get; } =
    [
        new("Showing and hiding", "Press the overlay key (F8 unless you changed it) in the game for the quick panel: what's on, your Favorites, search and presets. Full menu on it opens everything else; Settings can make the key open the full menu instead. Both hide themselves when you switch to another app, and the game never sees Deadeye's keys."),
        new("Keys", "Every control has a key. Hold CapsLock, the layer key, for the second layer: the HUD shows a cheat sheet of every key while you hold it. Change any key on Settings: click its box and press the new key."),
        new("Ask Deadeye", "Type what you want into the box on Controls and press Enter: \"bring 3 moose\", \"take me to the nearest bear\", \"turn on the esp and god mode\", \"noon\". CapsLock+9 lets you say it instead; Windows' own speech recognizer hears it and nothing goes online."),
        new("Turning everything off", "All off (F9), top right of Controls, on the quick panel and in the footer, turns every control off and remembers them. Press it again, now called Restore, to put them back."),
        new("Your saves", "The map and its pages (Animals, Need zones, Trophies, The grind) read your save files; they only change when you use the Animal changer or the money and points editor, and those write only after the game has closed, with a backup first. Changer › Backups keeps your backups."),
        new("Demo mode", "Open Demo, on the launcher, shows Deadeye on your saves without the game. Everything that reads your saves works; the controls that change the running game say they need the game until you Inject."),
    ];

    public IReadOnlyList<HelpTopic> Credits { get; } =
    [
        new("Deadeye by Alrolix", "Deadeye is made and maintained by Alrolix, a small PC game tools maker, for theHunter: Call of the Wild players. It is not made by or connected with the game's developers."),
        new("Thanks", "Fur and Great One rules follow the open-source APC Revived project (MIT licence). Speech uses Windows' own recognizer."),
    ];

    public HomeViewModel(IReadOnlyList<ReleaseNote>? changes = null)
    {
        // A list passed in is used as it stands; only null reads the embedded changelog.
        Changes = changes ?? Load();
    }

    /// <summary>The version number over when it was built (embedded by the script that
    /// builds the portable exe).</summary>
    public static string Build
    {
        get
        {
            var assembly = typeof(HomeViewModel).Assembly;
            var version = assembly.GetName().Version;
            // Only major, minor and build are shown. An assembly with no version shows as 0.1.
            var v = version is null ? "0.1" : $"{version.Major}.{version.Minor}.{version.Build}";
            var date = assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(a => a.Key == "BuildDate")?.Value;
            // A missing or malformed BuildDate gives just the version. TryParseExact returns false
            // for null rather than throwing.
            return DateTime.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var when)
                ? $"Build {v} · {when:MMM d yyyy}"
                : $"Build {v}";
        }
    }

    /// <summary>"Since Deadeye started" line for the Session page: what your game saves
    /// say you did since <paramref name="since"/> (shots checked, harvests taken, the
    /// best medal and animal among them). Cash shows only when both amounts are known
    /// and differ.</summary>
    public static string SessionLine(IReadOnlyList<LiveShot> shots, IEnumerable<HarvestRecord> harvests,
        DateTime since, long? cashStart, long? cashNow)
    {
        var parts = new List<string>();
        if (shots.Count > 0)
        {
            // Hit is nullable, so shots whose outcome is unknown count as checked but not as hits.
            var hit = shots.Count(s => s.Hit == true);
            parts.Add($"{shots.Count} shot{(shots.Count == 1 ? "" : "s")} checked, {hit} hit{(hit == 1 ? "" : "s")}");
        }

        // A harvest stamped exactly at the start time counts.
        var made = harvests.Where(h => h.When >= since).ToList();
        if (made.Count > 0)
        {
            // Sorted by the Medal value first; among equal medals, the higher score wins.
            var top = made.OrderBy(h => h.Medal).ThenByDescending(h => h.Score).First();
            parts.Add($"{made.Count} harvest{(made.Count == 1 ? "" : "s")}, best {(top.Medal == Medal.None ? "" : top.MedalLabel + " ")}{top.Species.Name}");
        }

        // Both amounts must be known and differ. A change from 1500 to 1200 shows "-$300", and the
        // invariant N0 format groups thousands with commas.
        if (cashStart is { } a && cashNow is { } b && b != a)
            parts.Add((b > a ? "+" : "-") + "$" + Math.Abs(b - a).ToString("N0", CultureInfo.InvariantCulture));

        return parts.Count > 0 ? string.Join(" · ", parts) : "Nothing yet: shots, harvests and cash earned since Deadeye started show here";
    }

    public IReadOnlyList<ReleaseNote> Changes { get; }

    /// <summary>The most recent entries (the file is in date order; the launcher is
    /// not the place for the whole history).</summary>
    public IReadOnlyList<ReleaseNote> RecentChanges => Changes.Take(3).ToList();

    public bool HasChanges => Changes.Count > 0;

    public static IReadOnlyList<ReleaseNote> Load()
    {
        try
        {
            // The name must match the embedded resource. If it is absent the list is empty and
            // HasChanges is false.
            using var stream = typeof(HomeViewModel).Assembly
                .GetManifestResourceStream("Deadeye.CHANGELOG.md");
            if (stream is null)
                return Array.Empty<ReleaseNote>();
            using var reader = new StreamReader(stream);
            return Parse(reader.ReadToEnd());
        }
        catch (IOException)
        {
            // Only read failures are caught; any other exception reaches the caller.
            return Array.Empty<ReleaseNote>();
        }
    }

    /// <summary>
    /// Release notes in the changelog's own format: a "## date · summary" heading
    /// followed by "- " lists.
    /// </summary>
    public static IReadOnlyList<ReleaseNote> Parse(string text)
    {
        var entries = new List<ReleaseNote>();
        string? date = null, title = null;
        var lines = new List<string>();

        void Flush()
        {
            if (date is not null && title is not null)
                entries.Add(new ReleaseNote(date, title, lines.ToList()));
            lines.Clear();
        }

        foreach (var raw in text.Split('\n'))
        {
            // Splitting on '\n' leaves '\r' on files with Windows line endings.
            var line = raw.TrimEnd('\r');
            // The date is everything before the first "·" and the title is the rest. Both are
            // trimmed.
            var match = Regex.Match(line, @"^##\s+(?<date>[^·]+?)\s*·\s*(?<title>.+)$");
            if (match.Success)
            {
                // The previous entry is closed before the new heading replaces its date and title.
                Flush();
                date = match.Groups["date"].Value.Trim();
                title = match.Groups["title"].Value.Trim();
            }
            else if (date is not null && line.StartsWith("- ", StringComparison.Ordinal))
            {
                // The marker and surrounding spaces go. List lines before the first heading are
                // skipped by the date check.
                lines.Add(line[2..].Trim());
            }
        }

        // The last entry has no heading after it to close it.
        Flush();
        return entries;
    }
}
