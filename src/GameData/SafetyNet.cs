/*
 * Keeps zip snapshots of a profile's save folder and rolls the folder back from them. Each
 * snapshot is a zip plus a JSON sidecar that share an Id stem, stored in a directory per profile.
 * Create writes the zip under a .tmp name, moves it into place, then saves the sidecar last. List
 * reads only the sidecars and keeps those whose zip exists, so a backup that stopped partway is
 * not listed. Restore calls Create for an automatic backup of the target before extracting
 * anything over it.
 */
using System.IO.Compression;
using Deadeye.Core;

namespace Deadeye.GameData;

/// <summary>A named snapshot of a save folder.</summary>
public sealed class BackupInfo
{
    /// <summary>
    /// Create sets this from the UTC time to the millisecond. It names both the zip and the
    /// sidecar.
    /// </summary>
    public string Id { get; set; } = "";            // file stem
    public string Name { get; set; } = "";
    public string ProfileId { get; set; } = "";
    public string Reserve { get; set; } = "";
    public DateTime CreatedUtc { get; set; }
    public int FileCount { get; set; }
    public long SizeBytes { get; set; }
    public bool Automatic { get; set; }             // taken automatically as a safety net

    /// <summary>For display, in local time.</summary>
    public string WhenLabel => CreatedUtc.ToLocalTime().ToString("MMM d, HH:mm");
    /// <summary>
    /// Size shown in megabytes with one decimal: 3,145,728 bytes shows as 3.0 MB.
    /// </summary>
    public string Summary => $"{Reserve} · {FileCount} files · {SizeBytes / 1024.0 / 1024:0.0} MB{(Automatic ? " · automatic" : "")}";
    public override string ToString() => Name;
}

/// <summary>
/// Snapshots and rollback. Each backup is one zip of every file in the save folder, named and
/// dated; restore unpacks over the live folder.
/// Backups live under %APPDATA%\Deadeye\backups\&lt;profileId&gt;\ with a JSON sidecar each.
/// </summary>
public sealed class BackupStore
{
    public BackupStore(string? root = null) => Root = root ?? Path.Combine(AppPaths.Root, "backups");
    public string Root { get; }

    private string Dir(string profileId) => Path.Combine(Root, profileId);
    private string ZipPath(BackupInfo b) => Path.Combine(Dir(b.ProfileId), b.Id + ".zip");
    private string MetaPath(BackupInfo b) => Path.Combine(Dir(b.ProfileId), b.Id + ".json");

    public List<BackupInfo> List(string profileId)
    {
        var d = Dir(profileId);
        if (!Directory.Exists(d)) return [];
        var found = new List<BackupInfo>();
        foreach (var meta in Directory.GetFiles(d, "*.json"))
        {
            var loaded = JsonFile.Load(meta, () => new BackupInfo()).Value;
            // Sidecars whose loaded Id is empty, or whose zip is gone, are left out.
            if (loaded.Id.Length > 0 && File.Exists(ZipPath(loaded))) found.Add(loaded);
        }
        return found.OrderByDescending(b => b.CreatedUtc).ToList();
    }

    public BackupInfo Create(SaveFolder folder, string name, string reserve, bool automatic = false)
    {
        var info = new BackupInfo
        {
            Id = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff"),
            Name = Clean(name), ProfileId = folder.ProfileId, Reserve = reserve,
            CreatedUtc = DateTime.UtcNow, Automatic = automatic,
        };
        Directory.CreateDirectory(Dir(folder.ProfileId));
        string tmp = ZipPath(info) + ".tmp";
        int count = 0;
        // The archive is closed when this using block ends, before the Move, so the final zip name
        // only ever holds a finished archive.
        using (var zip = ZipFile.Open(tmp, ZipArchiveMode.Create))
            foreach (var file in Directory.GetFiles(folder.Path, "*", SearchOption.AllDirectories))
            {
                string rel = Path.GetRelativePath(folder.Path, file);
                // Entry names are relative to the save folder and use forward slashes, so nested
                // folders survive a restore.
                var entry = zip.CreateEntry(rel.Replace('\\', '/'), CompressionLevel.Optimal);
                entry.LastWriteTime = File.GetLastWriteTime(file);
                using var src = entry.Open();
                var bytes = GameSnapshotReader.ReadShared(file);
                src.Write(bytes, 0, bytes.Length);
                count++;
            }
        File.Move(tmp, ZipPath(info), overwrite: true);
        info.FileCount = count;
        // This is the compressed zip's size, measured after the move, not the folder's size.
        info.SizeBytes = new FileInfo(ZipPath(info)).Length;
        JsonFile.Save(MetaPath(info), info);
        return info;
    }

    public void Rename(BackupInfo info, string name)
    {
        info.Name = Clean(name);
        JsonFile.Save(MetaPath(info), info);
    }

    public void Delete(BackupInfo info)
    {
        File.Delete(ZipPath(info));
        File.Delete(MetaPath(info));
    }

    /// <summary>Overwrite the target folder's files from a backup. Takes an automatic
    /// safety backup of the current files first and returns it.</summary>
    public BackupInfo Restore(BackupInfo info, SaveFolder target, string currentReserve)
    {
        // Taken before any file is overwritten and returned, so the caller can undo the restore.
        // Files in the target that are absent from the backup are left as they are.
        var safety = Create(target, $"Before restoring “{info.Name}”", currentReserve, automatic: true);
        using var zip = ZipFile.OpenRead(ZipPath(info));
        string root = Path.GetFullPath(target.Path);
        foreach (var entry in zip.Entries)
        {
            // Entries for directories are skipped. Folders are created from each file's own path
            // below.
            if (entry.FullName.EndsWith('/')) continue;
            string dest = Path.GetFullPath(Path.Combine(root, entry.FullName));
            if (!dest.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue; // no zip slips
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            entry.ExtractToFile(dest, overwrite: true);
        }
        return safety;
    }

    private static string Clean(string name)
    {
        // A null or blank name gets a default built from local time. Names are cut to 60
        // characters.
        var n = (name ?? "").Trim();
        if (n.Length == 0) n = $"Backup {DateTime.Now:MMM d HH:mm}";
        return n.Length > 60 ? n[..60] : n;
    }
}
