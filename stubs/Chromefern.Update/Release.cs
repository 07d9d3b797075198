// Stands in for Chromefern.Update (outside update library, not served by any registry): the release
// feed, its versions and the results the host sees. Only what Deadeye calls.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Chromefern.Update;

/// <summary>What the host keeps in its settings file for the library.</summary>
public sealed class UpdateSettings
{
    public bool Check { get; set; } = true;
    public bool InstallOnStart { get; set; }
    public DateTime? LastCheckUtc { get; set; }
}

/// <summary>The newest release, as the feed describes it. <see cref="Url"/> may be relative to the feed.</summary>
public sealed class ReleaseInfo
{
    public string Version { get; set; } = "";
    public string? MinimumVersion { get; set; }
    public List<string> Notes { get; set; } = [];
    public string? NotesUrl { get; set; }
    public string Url { get; set; } = "";
    public string Sha256 { get; set; } = "";

    [JsonIgnore] public Version ParsedVersion => ReleaseFeed.ParseVersion(Version) ?? new Version(0, 0);
}

/// <summary>The answer to a check: the feed's release, and whether it is one to take.</summary>
public sealed record UpdateCheck(ReleaseInfo Release, bool IsNewer);

/// <summary>A downloaded package whose SHA-256 matched the feed.</summary>
public sealed record PreparedUpdate(ReleaseInfo Release, string FilePath)
{
    public Version Version => Release.ParsedVersion;
}

/// <summary>What the host's install function did with a prepared update.</summary>
public sealed record InstallResult(bool Started, string? Error = null, bool NewBuildFailed = false);

public sealed class UpdateException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>Reads the feed: one JSON release object.</summary>
public static class ReleaseFeed
{
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>"1.2", "1.2.3" or "v1.2.3.4", missing parts as 0 (so 1.2 equals 1.2.0.0); null for anything else.</summary>
    public static Version? ParseVersion(string? text) =>
        System.Version.TryParse(text?.Trim().TrimStart('v', 'V'), out var v)
            ? new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0))
            : null;

    public static ReleaseInfo Parse(string json)
    {
        ReleaseInfo? release;
        try { release = JsonSerializer.Deserialize<ReleaseInfo>(json, Json); }
        catch (JsonException e) { throw new UpdateException("The update feed couldn't be read.", e); }
        if (release is null || ParseVersion(release.Version) is null || release.Url.Length == 0 || release.Sha256.Length != 64)
            throw new UpdateException("The update feed is incomplete.");
        return release;
    }
}
