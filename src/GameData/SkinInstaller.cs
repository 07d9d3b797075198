using System.IO;
using System.Security.Cryptography;
using Deadeye.Core;
using Deadeye.Domain;

namespace Deadeye.GameData;

/// <summary>Builds the skin pieces the player picked and installs them into the game's dropzone.
/// Everything the installer has ever put in the dropzone is a regular file whose SHA-256 it keeps, so it
/// can tell its own work from anything else's, tidy up what a change no longer needs, and remove itself
/// completely.</summary>
public sealed class SkinInstaller
{
    /// <summary>What was applied, the time order it was applied in (it decides which skin wins where two
    /// reach the same part), and every file the installer has put there.</summary>
    public sealed class Manifest
    {
        public int Schema { get; set; } = 1;
        public string GameVersion { get; set; } = "";
        public Dictionary<string, AppliedSkin> Applied { get; set; } = [];
        /// <summary>
        /// Relative dropzone path (with '/' separators) → SHA-256 of the bytes last written there.
        /// A file counts as the installer's only while its content still hashes to this value.
        /// </summary>
        public Dictionary<string, string> Files { get; set; } = [];
    }

    public sealed class AppliedSkin
    {
        public string Name { get; set; } = "";
        public SkinRecipe Recipe { get; set; } = new();
        /// <summary>The reference textures this skin wrote — what to put back if it's removed.</summary>
        public List<string> Textures { get; set; } = [];
        /// <summary>When it was applied. Breaks ties between skins that both reach the same part.</summary>
        public DateTime AppliedUtc { get; set; }
    }

    private readonly SkinCatalog _catalog;
    private readonly string _manifestPath;

    public SkinInstaller(SkinCatalog catalog, string? dropzone = null, string? manifestPath = null)
    {
        _catalog = catalog;
        Dropzone = dropzone ?? Path.Combine(catalog.GameDir, "dropzone");
        _manifestPath = manifestPath ?? Path.Combine(AppPaths.Root, "skins-applied.json");
    }

    public string Dropzone { get; }
    public Manifest Load() => JsonFile.Load(_manifestPath, () => new Manifest()).Value;

    /// <summary>What's applied to this item, so the screen comes back set to what the game wears.</summary>
    public SkinRecipe? AppliedRecipe(string itemKey)
        => Load().Applied.TryGetValue(itemKey, out var a) ? a.Recipe : null;

    /// <summary>Skins were made against one game build; after an update the reference textures they were
    /// built from have changed, so applying them again would put the game's old appearance back.</summary>
    public bool IsStale(Manifest m) => m.Applied.Count > 0 && m.GameVersion != SkinCatalog.GameVersion(_catalog.GameDir);

    /// <summary>Applies changes — a skin that still has colours, or <see cref="SkinRecipe.Original"/> meaning
    /// back to the game's textures — and brings everything else in line. Safe to run any time, including
    /// after an update. Throws on cancel; never touches a file it didn't write.</summary>
    public SkinApplyResult Apply(IReadOnlyDictionary<SkinItem, SkinRecipe> changes, Func<string, DecodedImage?>? images = null, Action<string>? progress = null, CancellationToken token = default)
    {
        var m = Load();
        var notes = new List<string>();

        foreach (var (item, recipe) in changes)
        {
            // Dropping an item means its textures aren't rebuilt. Files only it produced therefore
            // fall out of next below and get deleted.
            if (recipe.IsOriginal) m.Applied.Remove(item.Key);
            else m.Applied[item.Key] = new AppliedSkin { Name = item.Name, Recipe = recipe.Clone(), AppliedUtc = DateTime.UtcNow };
        }

        // ── build every skin's textures ──────────────────────────────────────────────────────
        // texture path → bytes to write, gathered over everything applied so two skins meeting on one
        // texture (the same channel of the same baked skin, say) don't fight over the file.
        var builds = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        var built = new List<string>();
        // Oldest first, so a later skin's bytes overwrite an earlier one's in builds for any
        // texture both reach; the newest applied wins.
        foreach (var (key, applied) in m.Applied.OrderBy(kv => kv.Value.AppliedUtc))
        {
            token.ThrowIfCancellationRequested();
            var item = _catalog.Items.FirstOrDefault(i => i.Key == key);
            // Removing here doesn't disturb the loop, because OrderBy reads the whole dictionary
            // into its own buffer before yielding the first pair.
            if (item is null) { notes.Add($"{applied.Name}: no longer in the game, left out"); m.Applied.Remove(key); continue; }
            progress?.Invoke($"Building {item.Name}…");
            try
            {
                var subject = SkinSubject.Load(_catalog, item, 64);
                applied.Textures.Clear(); // rebuilt from scratch
                foreach (var set in subject.Sets.Where(s => s.Editable && s.Dif is not null))
                {
                    token.ThrowIfCancellationRequested();
                    var difTex = set.Dif!;
                    var difPixels = difTex.Decode(int.MaxValue);
                    // Rewriting needs pixels at the texture's own size. A decode smaller than the
                    // stated size means the top level is absent, so the set is skipped rather than
                    // baked small.
                    if (difPixels.Width != difTex.Width || difPixels.Height != difTex.Height)
                    { notes.Add($"{item.Name}: {Path.GetFileName(set.DifPath)} has no full-size level"); continue; }

                    var map = subject.PartMap(set, Math.Max(difTex.Width, difTex.Height));
                    var mapSize = Math.Max(difTex.Width, difTex.Height);
                    var mask = applied.Recipe.Textures.TryGetValue(set.DifPath, out var f) ? images?.Invoke(f) : null;
                    var metallic = set.Mpm?.Decode(int.MaxValue);
                    var (dif, mpm) = SkinBaker.Bake(item.Kind, subject.Parts, map, mapSize, difPixels, metallic, applied.Recipe, mask, images,
                        SkinBaker.UsesEffects(applied.Recipe) ? subject.PositionMap(set, mapSize) : null);

                    // Only a result that differs from the game's pixels is written. If a skin now
                    // leaves this texture unchanged, the path is missing from builds and the file
                    // from an earlier run is removed below. A chunk file shares the texture's path
                    // with an .hmddsc extension.
                    if (!SameImage(dif, difPixels)) { var (bytes, chunk) = difTex.Rewrite(dif); builds[set.DifPath] = bytes; if (chunk is not null) builds[Path.ChangeExtension(set.DifPath, ".hmddsc")] = chunk; applied.Textures.Add(set.DifPath); }
                    if (mpm is not null && set.Mpm is { } mt && set.MpmPath is not null && metallic is not null && !SameImage(mpm, metallic))
                    { var (bytes, chunk) = mt.Rewrite(mpm); builds[set.MpmPath] = bytes; if (chunk is not null) builds[Path.ChangeExtension(set.MpmPath, ".hmddsc")] = chunk; applied.Textures.Add(set.MpmPath); }
                }
                built.Add(item.Name);
            }
            catch (Exception e) when (e is not OutOfMemoryException and not OperationCanceledException)
            { notes.Add($"{item.Name}: {e.Message}"); Log.Error($"Skins: building {item.Key} failed", e); }
        }

        // ── place them ───────────────────────────────────────────────────────────────────────
        // Changed textures the game's archives hold, and their chunk files, go into the dropzone as loose
        // files. An editor entity's bundle that carries a changed texture is unpacked, the new texture
        // spliced in where its size is unchanged, and written whole at the bundle's own path.
        var onDisk = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var (path, bytes) in builds)
            if (path.EndsWith(".hmddsc", StringComparison.Ordinal) || _catalog.Archives.TryGet(path, out _)) onDisk[path] = bytes;

        var carried = builds.Keys.Where(p => p.EndsWith(".ddsc", StringComparison.Ordinal)).ToList();
        // Several changed textures can sit in one bundle, so bundles are de-duplicated by hash and
        // each is packed once.
        var carriers = carried.SelectMany(_catalog.Carriers).GroupBy(b => b.Hash).Select(g => g.First()).ToList();
        int unknown = 0;
        foreach (var bundle in carriers)
        {
            token.ThrowIfCancellationRequested();
            if (bundle.Name is null) { unknown++; continue; } // no known path to write it to
            if (!bundle.Name.StartsWith("editor/entities/", StringComparison.Ordinal)) continue;
            progress?.Invoke($"Packing {Path.GetFileName(bundle.Name)}…");

            if (!_catalog.Archives.TryGet(bundle.Hash, out var entry)) continue;
            var archive = AvalancheBundle.UnpackAaf(_catalog.Archives.Read(entry));
            bool rewritten = false;
            foreach (var file in AvalancheBundle.ListSarc(archive))
            {
                if (file.Offset <= 0 || !builds.TryGetValue(file.Name, out var replacement)) continue;
                if (!file.Name.EndsWith(".ddsc", StringComparison.Ordinal)) continue;
                // Splicing only works at the same size. One mismatch abandons the whole bundle,
                // including textures already spliced, and leaves it as the game's.
                if (replacement.Length != file.Size)
                {
                    notes.Add($"{Path.GetFileName(file.Name)} changed size; {Path.GetFileName(bundle.Name)} left as the game's");
                    rewritten = false;
                    break;
                }
                archive = AvalancheBundle.Splice(archive, file, replacement);
                rewritten = true;
            }
            // If nothing was spliced, the bundle isn't on onDisk. A copy written by an earlier run
            // is then cleaned up below.
            if (rewritten) onDisk[bundle.Name] = AvalancheBundle.PackAaf(archive);
        }
        if (unknown > 0) Log.Info($"Skins: {unknown} bundle(s) carrying changed textures have no known path and were left as the game's");

        // ── keep the dropzone to our own files ───────────────────────────────────────────────
        // Only paths we'd write go on the manifest, and only written files are ours; anything another
        // mod put there is left alone, and a file the installer merely failed to write or remove this
        // time keeps the entry it had, so a later apply deals with it.
        int written = 0, removed = 0;
        var next = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (rel, bytes) in onDisk)
        {
            // A cancel keeps what this run already wrote on the manifest, so a later apply still
            // knows those files as ours.
            if (token.IsCancellationRequested) { var kept = Load(); foreach (var (r, h) in next) kept.Files[r] = h; JsonFile.Save(_manifestPath, kept); }
            token.ThrowIfCancellationRequested();
            string full = Full(rel);
            string hash = Sha256(bytes);
            // Writing to a temp file and then moving it over means the target never holds a
            // half-written file. A failed write leaves the previous file in place and no temp file.
            var tmp = full + ".deadeye-tmp";
            try
            {
                if (File.Exists(full))
                {
                    // A file already there is adopted if it matches, replaced only if it's still what we
                    // last wrote, and otherwise left to whatever put it there. One the game holds open
                    // fails like a write.
                    string existing = Sha256(File.ReadAllBytes(full));
                    if (existing == hash) { next[rel] = hash; continue; }
                    // Differs from what's on disk, and either was never ours or has been changed since
                    // we wrote it.
                    if (!m.Files.TryGetValue(rel, out string? ours) || ours != existing) { notes.Add($"{rel} belongs to another mod; not replaced"); continue; }
                }
                Directory.CreateDirectory(Path.GetDirectoryName(full)!);
                File.WriteAllBytes(tmp, bytes);
                File.Move(tmp, full, overwrite: true);
                next[rel] = hash;
                written++;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            { notes.Add($"{Path.GetFileName(rel)} couldn't be written ({e.Message.Split('.')[0]}). Close the game and apply again."); if (m.Files.TryGetValue(rel, out string? ours)) next[rel] = ours; if (File.Exists(tmp)) File.Delete(tmp); }
        }
        // Files from the last run that this run didn't produce. Each is deleted only if it still
        // hashes to what we wrote.
        foreach (var (rel, hash) in m.Files)
        {
            if (next.ContainsKey(rel)) continue;
            string full = Full(rel);
            try
            {
                if (!File.Exists(full)) continue;
                if (Sha256(File.ReadAllBytes(full)) != hash) { notes.Add($"{rel} was changed by something else; left in place"); continue; }
                File.Delete(full); removed++;
                // Removes directories left empty by the delete, up to but never including the
                // dropzone itself.
                PruneEmpty(Path.GetDirectoryName(full)!);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            { notes.Add($"{Path.GetFileName(rel)} couldn't be removed ({e.Message.Split('.')[0]}). Close the game and try again."); next[rel] = hash; }
        }
        m.Files = next;
        // Recorded after writing, so IsStale reports false until the game's version changes again.
        m.GameVersion = SkinCatalog.GameVersion(_catalog.GameDir);
        JsonFile.Save(_manifestPath, m);
        Log.Info($"Skins: applied {m.Applied.Count} item(s); wrote {written}, removed {removed} file(s){(notes.Count > 0 ? $"; {notes.Count} problem(s): {string.Join(" | ", notes)}" : "")}");
        return new SkinApplyResult(written, removed, notes, built);
    }

    /// <summary>Back to the game's own appearance: removes every skin we've installed.</summary>
    public SkinApplyResult RemoveAll()
    {
        var m = Load();
        // Keys no longer in the catalog are filtered out here. Apply's build loop then drops them
        // from the manifest with a note.
        var none = m.Applied.Keys.Select(k => _catalog.Items.FirstOrDefault(i => i.Key == k)).OfType<SkinItem>()
                     .ToDictionary(i => i, _ => new SkinRecipe());
        return Apply(none);
    }

    private string Full(string rel) => Path.Combine(Dropzone, rel.Replace('/', Path.DirectorySeparatorChar));

    private void PruneEmpty(string dir)
    {
        string root = Path.GetFullPath(Dropzone).TrimEnd(Path.DirectorySeparatorChar);
        // Stops at the dropzone root, at the first directory that isn't empty, or at a path
        // outside the dropzone. The comparison ignores case.
        while (dir.Length > root.Length && dir.StartsWith(root, StringComparison.OrdinalIgnoreCase)
               && Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any())
        { Directory.Delete(dir); dir = Path.GetDirectoryName(dir)!; }
    }

    private static bool SameImage(DecodedImage a, DecodedImage b)
        => a.Width == b.Width && a.Height == b.Height && a.Bgra.AsSpan().SequenceEqual(b.Bgra);

    /// <summary>
    /// Upper-case hex, 64 characters. Manifest hashes are compared as exact strings, so every hash
    /// must come from here.
    /// </summary>
    public static string Sha256(byte[] b) => Convert.ToHexString(SHA256.HashData(b));
}
