using System.Text;

namespace Deadeye.GameData;

/// <summary>
/// theHunter: COTW keeps its game files in .arc archives, each with a
/// .tab index of 12-byte records: path hash · offset · size. This reads those indexes whole
/// and then pulls individual entries out of the archives on demand, without unpacking anything.
/// </summary>
public sealed class GameArchives
{
    private readonly Dictionary<uint, Entry> _entries = new();

    private GameArchives(string gameDir) => GameDir = gameDir;

    public string GameDir { get; }
    public int Count => _entries.Count;
    public IEnumerable<KeyValuePair<uint, Entry>> Entries => _entries;

    /// <summary>This Steam install's game folder, or null when the game isn't found.</summary>
    public static string? FindGameDir()
    {
        // Only these two Steam folders are checked.
        foreach (var dir in new[]
        {
            @"C:\Program Files (x86)\Steam\steamapps\common\theHunterCotW",
            @"C:\Program Files\Steam\steamapps\common\theHunterCotW",
        })
            if (File.Exists(Path.Combine(dir, "theHunterCotW_F.exe"))) return dir;
        return null;
    }

    /// <summary>
    /// One open archive set per game folder, reused so the indexes are read once per session
    /// rather than on every lookup.
    /// </summary>
    private static GameArchives? _shared;
    private static readonly object SharedGate = new();
    public static GameArchives Shared(string gameDir)
    {
        lock (SharedGate)
        {
            // Folders compare ignoring case. A different folder replaces the shared set.
            if (_shared == null || !string.Equals(_shared.GameDir, gameDir, StringComparison.OrdinalIgnoreCase))
                _shared = Open(gameDir);
            return _shared;
        }
    }

    /// <summary>Loads every archive index in the game folder.</summary>
    public static GameArchives Open(string gameDir)
    {
        var archives = new GameArchives(gameDir);
        foreach (var tab in Directory.GetFiles(Path.Combine(gameDir, "archives_win64"), "*.tab"))
        {
            var bytes = File.ReadAllBytes(tab);
            // Header needs at least 24 bytes, "TAB\0" and version 2 at offset 4. Records start at
            // byte 24.
            if (bytes.Length < 24 || Encoding.ASCII.GetString(bytes, 0, 4) != "TAB\0"
                || BitConverter.ToUInt16(bytes, 4) != 2)
                throw new InvalidDataException($"{Path.GetFileName(tab)} isn't a version-2 archive index.");
            var arc = Path.ChangeExtension(tab, ".arc");
            // A trailing partial record is skipped. TryAdd keeps the first archive's entry for a
            // hash, in the order the files are listed.
            for (int pos = 24; pos + 12 <= bytes.Length; pos += 12)
                archives._entries.TryAdd(
                    BitConverter.ToUInt32(bytes, pos),
                    new Entry(arc, BitConverter.ToUInt32(bytes, pos + 4), BitConverter.ToUInt32(bytes, pos + 8)));
        }
        return archives;
    }

    /// <summary>The hash the archive index uses for a file path.</summary>
    public static uint PathHash(string path) =>
        Lookup3.Hash(path.Replace('\\', '/').ToLowerInvariant(), 0);

    /// <summary>
    /// Backslashes and case are normalised before hashing, so either form finds the same entry.
    /// </summary>
    public bool TryGet(string path, out Entry entry) => _entries.TryGetValue(PathHash(path), out entry);
    public bool TryGet(uint hash, out Entry entry) => _entries.TryGetValue(hash, out entry);

    public byte[] Read(Entry e)
    {
        // ReadWrite sharing lets the archive be read while another process holds it open.
        using var f = new FileStream(e.ArcPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        f.Position = e.Offset;
        var data = new byte[e.Size];
        // Throws if the archive ends before Size bytes.
        f.ReadExactly(data);
        return data;
    }

    public byte[]? Read(string path) => TryGet(path, out var e) ? Read(e) : null;

    public sealed record Entry(string ArcPath, uint Offset, uint Size);
}
