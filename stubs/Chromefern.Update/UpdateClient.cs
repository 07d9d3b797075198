// Stands in for Chromefern.Update (outside update library, not served by any registry): checks the
// feed, downloads the package with progress, checks its SHA-256 and keeps it until it is installed.
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace Chromefern.Update;

/// <summary>
/// Talks to one release feed. Prepared packages are kept in <c>folder/&lt;version&gt;/</c> beside a
/// release.json; versions whose install failed are listed in <c>folder/failed.json</c> and skipped.
/// </summary>
public sealed class UpdateClient(Uri feed, Version current, string folder) : IDisposable
{
    private sealed record Kept(ReleaseInfo Release, string File);

    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };

    private string FailedPath => Path.Combine(folder, "failed.json");

    /// <summary>"1.2.3", or all four parts when the last isn't 0.</summary>
    public static string Show(Version version) => version.ToString(version.Revision > 0 ? 4 : version.Build >= 0 ? 3 : 2);

    /// <summary>Reads the feed. A release is newer when it is above the running version and hasn't failed before.</summary>
    public async Task<UpdateCheck> CheckAsync(CancellationToken ct)
    {
        var release = ReleaseFeed.Parse(await Fetch(() => _http.GetStringAsync(feed, ct), ct));
        var version = release.ParsedVersion;
        return new(release, version > current && !Failed().Contains(version));
    }

    /// <summary>Downloads the release's package, reporting the fraction done, and keeps it only if its SHA-256 matches.</summary>
    public async Task<PreparedUpdate> DownloadAsync(ReleaseInfo release, IProgress<double>? progress, CancellationToken ct)
    {
        var url = new Uri(feed, release.Url);
        var dir = Directory.CreateDirectory(Path.Combine(folder, Show(release.ParsedVersion))).FullName;
        var name = Path.GetFileName(url.LocalPath) is { Length: > 0 } n ? n : "package";
        var file = Path.Combine(dir, name);
        using var response = await Fetch(async () => (await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct)).EnsureSuccessStatusCode(), ct);
        var total = response.Content.Headers.ContentLength;
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using (var from = await response.Content.ReadAsStreamAsync(ct))
        await using (var to = File.Create(file + ".part"))
        {
            var buffer = new byte[81920];
            long done = 0;
            int read;
            while ((read = await from.ReadAsync(buffer, ct)) > 0)
            {
                await to.WriteAsync(buffer.AsMemory(0, read), ct);
                hash.AppendData(buffer, 0, read);
                done += read;
                if (total > 0) progress?.Report((double)done / total.Value);
            }
        }
        if (!Convert.ToHexString(hash.GetHashAndReset()).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(file + ".part");
            throw new UpdateException("The download didn't match its checksum.");
        }
        File.Move(file + ".part", file, true);
        File.WriteAllText(Path.Combine(dir, "release.json"), JsonSerializer.Serialize(new Kept(release, name), ReleaseFeed.Json));
        return new(release, file);
    }

    /// <summary>The newest kept package that is above the running version, hasn't failed and still matches its SHA-256.</summary>
    public PreparedUpdate? FindPrepared()
    {
        if (!Directory.Exists(folder)) return null;
        var failed = Failed();
        var kept = new List<PreparedUpdate>();
        foreach (var dir in Directory.EnumerateDirectories(folder))
        {
            try
            {
                var k = JsonSerializer.Deserialize<Kept>(File.ReadAllText(Path.Combine(dir, "release.json")), ReleaseFeed.Json);
                if (k is null || k.Release.ParsedVersion <= current || failed.Contains(k.Release.ParsedVersion)) continue;
                kept.Add(new(k.Release, Path.Combine(dir, k.File)));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { }
        }
        return kept.OrderByDescending(p => p.Version).FirstOrDefault(p => Matches(p.FilePath, p.Release.Sha256));
    }

    /// <summary>Skips this version from now on: checks don't offer it and FindPrepared doesn't return it.</summary>
    public void RememberFailed(Version version)
    {
        var failed = Failed().Select(Show).Append(Show(version)).Distinct().ToList();
        Directory.CreateDirectory(folder);
        File.WriteAllText(FailedPath, JsonSerializer.Serialize(failed, ReleaseFeed.Json));
    }

    public void Dispose() => _http.Dispose();

    private HashSet<Version> Failed()
    {
        try
        {
            var list = File.Exists(FailedPath) ? JsonSerializer.Deserialize<List<string>>(File.ReadAllText(FailedPath)) : null;
            return (list ?? []).Select(ReleaseFeed.ParseVersion).OfType<Version>().ToHashSet();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return []; }
    }

    private static bool Matches(string path, string sha256)
    {
        try
        {
            using var stream = File.OpenRead(path);
            return Convert.ToHexString(SHA256.HashData(stream)).Equals(sha256, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    private static async Task<T> Fetch<T>(Func<Task<T>> get, CancellationToken ct)
    {
        try { return await get(); }
        catch (HttpRequestException e) { throw new UpdateException("The update server couldn't be reached.", e); }
        catch (OperationCanceledException e) when (!ct.IsCancellationRequested) { throw new UpdateException("The update server didn't answer in time.", e); }
    }
}

/// <summary>Whether this copy may replace itself.</summary>
public static class UpdateInstaller
{
    /// <summary>A debug (development) build doesn't update itself: it stops at offering the release.</summary>
    public static bool CanSelfUpdate(out string why)
    {
        var debug = Assembly.GetEntryAssembly()?.GetCustomAttribute<DebuggableAttribute>()?.IsJITOptimizerDisabled == true;
        why = debug ? "this is a development (debug) build, which doesn't update itself" : "";
        return !debug;
    }
}
