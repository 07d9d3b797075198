/*
 * Writes, tracks and removes a replacement animal-types file, plus an optional bundle, in the
 * game's dropzone/global folder. Install writes each file through a temporary file. It then saves
 * a manifest holding the SHA-256 hashes of what it wrote, the game version text and the profile
 * name. State compares the files on disk with that manifest. Install and Remove both call State
 * first, so a foreign file is overwritten only on request and is never deleted.
 */
using Deadeye.Core;

namespace Deadeye.GameData;

/// <summary>The one place that writes to the game folder. Only ever the files in <c>{GameDir}/dropzone/global</c>
/// (<c>global_animal_types.blo</c> and optionally its bundle), plus a manifest in the app's own folder.</summary>
public sealed class OddsInstaller
{
    public const string LooseName = "global_animal_types.blo";
    public const string BundleName = "global_animal_types.bl";

    public OddsInstaller(string gameDir) => GameDir = gameDir;

    public string GameDir { get; }
    private string Dir => Path.Combine(GameDir, "dropzone", "global");
    public string TargetPath => Path.Combine(Dir, LooseName);
    public string BundlePath => Path.Combine(Dir, BundleName);
    private static string ManifestPath => Path.Combine(AppPaths.Root, "odds-install.json");

    public sealed class Manifest
    {
        public string GameVersion { get; set; } = "";
        public string WrittenSha256 { get; set; } = "";
        public string BundleSha256 { get; set; } = "";
        public string OriginalSha256 { get; set; } = "";
        public DateTime InstalledUtc { get; set; }
        public string ProfileName { get; set; } = "";
        public int Changes { get; set; }
    }

    /// <summary>
    /// Null when there is no manifest file; otherwise the loaded manifest, with an empty Manifest
    /// given to JsonFile.Load as the fallback.
    /// </summary>
    public Manifest Current => File.Exists(ManifestPath) ? JsonFile.Load(ManifestPath, () => new Manifest()).Value : null;

    /// <summary>The game's version text: the non-empty lines of the first <c>versions.*.txt</c> in the install, joined by spaces.</summary>
    public string GameVersion()
    {
        var manifest = Directory.Exists(GameDir) ? Directory.GetFiles(GameDir, "versions.*.txt").FirstOrDefault() : null;
        // Trimmed lines that are empty or only a brace are dropped, so a file with the lines "{",
        // "1.2", "abc", "}" gives "1.2 abc".
        return manifest is null ? "" : string.Join(" ", File.ReadAllLines(manifest).Select(l => l.Trim()).Where(l => l.Length > 0 && l != "{" && l != "}"));
    }

    public OddsInstallState State()
    {
        var looseOnDisk = File.Exists(TargetPath);
        var bundleOnDisk = File.Exists(BundlePath);
        // Checks run in order: absence, then ownership by hash, then staleness, so a file that
        // fails the hash check is Foreign even if the version also changed.
        if (!looseOnDisk && !bundleOnDisk) return OddsInstallState.NotInstalled;
        var m = Current;
        if (m is null) return OddsInstallState.Foreign;
        if (looseOnDisk && !Same(TargetPath, m.WrittenSha256)) return OddsInstallState.Foreign;
        if (bundleOnDisk && !Same(BundlePath, m.BundleSha256)) return OddsInstallState.Foreign;
        // Both hashes match, but a different version text, or only one of the two files on disk,
        // gives Stale.
        if (m.GameVersion != GameVersion() || !looseOnDisk || !bundleOnDisk) return OddsInstallState.Stale;
        return OddsInstallState.Installed;
    }

    /// <summary>
    /// An empty stored hash never matches, so a bundle on disk with no recorded bundle hash reads
    /// as Foreign; hex case is ignored.
    /// </summary>
    private static bool Same(string path, string sha) => sha.Length > 0 && string.Equals(Sha256(File.ReadAllBytes(path)), sha, StringComparison.OrdinalIgnoreCase);

    public void Install(byte[] data, byte[] bundle, byte[] original, OddsProfile profile, int changes, bool replaceForeign = false)
    {
        // Only Foreign needs replaceForeign; NotInstalled, Stale and Installed are overwritten
        // without asking.
        if (State() == OddsInstallState.Foreign && !replaceForeign) throw new InvalidOperationException("Another mod already replaces global_animal_types in the dropzone folder.");
        Directory.CreateDirectory(Dir);
        Write(TargetPath, data);
        // A null bundle deletes any bundle left from an earlier install, leaving the loose file
        // alone.
        if (bundle is not null) Write(BundlePath, bundle);
        else if (File.Exists(BundlePath)) File.Delete(BundlePath);
        // Saved after both files are written; the stored hashes are what State later compares
        // against disk.
        JsonFile.Save(ManifestPath, new Manifest
        {
            GameVersion = GameVersion(), WrittenSha256 = Sha256(data), BundleSha256 = bundle is null ? "" : Sha256(bundle), OriginalSha256 = Sha256(original),
            InstalledUtc = DateTime.UtcNow, ProfileName = profile.Name, Changes = changes
        });
        Log.Info($"Odds: installed {Dir} ({profile.Name}, {changes} changes{(bundle is null ? ", loose file only" : ", bundle + loose file")})");
    }

    /// <summary>
    /// Writes to a sibling temp file, then moves it over the target with overwrite, so the target
    /// is never left half-written by a failed write.
    /// </summary>
    private static void Write(string path, byte[] data) { var tmp = path + ".deadeye-tmp"; File.WriteAllBytes(tmp, data); File.Move(tmp, path, true); }

    /// <summary>Take ownership of an existing dropzone file so the manager can show it as installed rather than foreign.</summary>
    public void Adopt(byte[] file, byte[] original, string profileName, int changes)
    {
        // Nothing is rewritten on disk; no bundle hash is stored, and the loose file's last write
        // time stands in as the install time.
        JsonFile.Save(ManifestPath, new Manifest { GameVersion = GameVersion(), WrittenSha256 = Sha256(file), OriginalSha256 = Sha256(original), InstalledUtc = File.GetLastWriteTimeUtc(TargetPath), ProfileName = profileName, Changes = changes });
        Log.Info($"Odds: recognised the dropzone file as Deadeye's \"{profileName}\" build");
    }

    /// <summary>Remove our file(s). Never touches the dropzone folder if it holds something else.</summary>
    public bool Remove()
    {
        var state = State();
        // Foreign returns false without touching any file or the manifest.
        if (state is OddsInstallState.NotInstalled or OddsInstallState.Foreign)
        {
            // nothing on disk: clear the manifest rather than leave it behind
            if (state == OddsInstallState.NotInstalled) TryDelete(ManifestPath);
            return false;
        }
        TryDelete(TargetPath);
        TryDelete(BundlePath);
        // The folder is deleted only when empty, so other files keep it; the parent dropzone
        // folder always stays.
        if (Directory.Exists(Dir) && !Directory.EnumerateFileSystemEntries(Dir).Any()) Directory.Delete(Dir);
        TryDelete(ManifestPath);
        Log.Info("Odds: removed Deadeye's dropzone files; the game's own odds apply after a restart");
        return true;
    }

    /// <summary>
    /// Only IOException is swallowed, so Remove moves on; other exceptions, such as
    /// UnauthorizedAccessException, still propagate.
    /// </summary>
    private static void TryDelete(string p) { try { if (File.Exists(p)) File.Delete(p); } catch (IOException) { } }
    /// <summary>
    /// Returns 64 uppercase hex characters.
    /// </summary>
    public static string Sha256(byte[] b) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(b));
}
