using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using Deadeye.Core;

namespace Deadeye.GameData;

/// <summary>One skinnable item: a weapon or an ATV, with what it takes to paint it.</summary>
public sealed class SkinItem
{
    /// <summary>The name the game knows it by (<c>equipment_atv_02</c>).</summary>
    public required string Key { get; init; }

    /// <summary>The game's own name, looked up in the text table.</summary>
    public required string Name { get; init; }

    public required SkinKind Kind { get; init; }

    /// <summary>The group it is shown under.</summary>
    public required string Category { get; init; }

    /// <summary>The bundle that owns the item.</summary>
    public required uint Bundle { get; init; }

    /// <summary>The bundle's own entry name, so the folder it uses can be shown.</summary>
    public required string BundlePath { get; init; }

    /// <summary>The bundled models that make up a weapon.</summary>
    public IReadOnlyList<string> Models { get; init; } = Array.Empty<string>();

    /// <summary>The game's part list for an ATV.</summary>
    public string PartsFile { get; init; }

    public override string ToString() => Name;
}

/// <summary>Which bundles carry weapon, ATV and animal model files, cached per game version.</summary>
public sealed class SkinIndex
{
    /// <summary>The folders a weapon or ATV file lives under, and the animals' models (the live link's AnimalLooks).</summary>
    public static readonly string[] Prefixes =
    {
        "models/hp_weapons/", "models/vehicles/01_land/v001_car_atv/",
        "editor/entities/hp_weapons/", "editor/entities/vehicles/01_land/v001_car_atv/",
        "models/hp_characters/animals/",
    };

    /// <summary>One bundle and the weapon or ATV entries it carries.</summary>
    public sealed class Bundle
    {
        public uint Hash { get; set; }
        public string Name { get; set; }
        public List<string> Entries { get; set; } = new();
    }

    public int Schema { get; set; } = 2;
    public string GameVersion { get; set; } = "";
    public List<Bundle> Bundles { get; set; } = new();

    /// <summary>Whether a contained file is a weapon, an ATV or an animal's model at all.</summary>
    public static bool Interesting(string name) => Prefixes.Any(p => name.StartsWith(p, StringComparison.Ordinal));
}

/// <summary>The catalogue of skinnable weapons and ATVs, with names from the game's own text.</summary>
public sealed class SkinCatalog
{
    public const string TextTable = "settings/hp_settings/string_ids.stringlookup";

    private readonly Dictionary<string, List<uint>> _holders;   // entry -> every bundle that has it
    private readonly Dictionary<uint, SkinIndex.Bundle> _bundles;
    private readonly Dictionary<uint, string> _names = new();

    /// <summary>Recently opened bundles, most recent first; eight at most.</summary>
    private readonly object _sarcGate = new();
    /// <summary>
    /// Guarded by _sarcGate. The most recently used bundle is at the head.
    /// </summary>
    private readonly LinkedList<(uint Hash, Dictionary<string, byte[]> Files)> _sarcs = new();

    private SkinCatalog(GameArchives archives, SkinIndex index, IReadOnlyList<SkinItem> items)
    {
        Archives = archives;
        Index = index;
        Items = items;
        _bundles = index.Bundles.ToDictionary(b => b.Hash);

        _holders = new Dictionary<string, List<uint>>();
        foreach (var b in index.Bundles)
            foreach (var e in b.Entries)
            {
                // When two entry names share a hash, TryAdd keeps the first name seen.
                _names.TryAdd(GameArchives.PathHash(e), e);
                // An entry found in several bundles lists every one of them, in index order.
                if (!_holders.TryGetValue(e, out var list)) _holders[e] = list = new List<uint>();
                list.Add(b.Hash);
            }
    }

    public GameArchives Archives { get; }
    public SkinIndex Index { get; }
    public IReadOnlyList<SkinItem> Items { get; }
    public string GameDir => Archives.GameDir;

    /// <summary>The game's own name for a path that travelled without one.</summary>
    public string PathOf(uint hash) => _names.GetValueOrDefault(hash);

    /// <summary>The indexed bundle with this hash, or null.</summary>
    public SkinIndex.Bundle BundleInfo(uint hash) => _bundles.GetValueOrDefault(hash);

    /// <summary>The bundles that carry an entry.</summary>
    public IReadOnlyList<SkinIndex.Bundle> Holders(string entry)
        => _holders.TryGetValue(entry, out var list) ? list.Select(h => _bundles[h]).ToList() : Array.Empty<SkinIndex.Bundle>();

    // ---- loading (cached: the walk over the archives is the slow part) ---------------------

    private static string CachePath(string version) =>
        Path.Combine(AppPaths.Root, "cache", "skin-index-" + version + ".json");

    public static SkinCatalog Load(string gameDir, Action<string> progress = null)
    {
        var archives = GameArchives.Shared(gameDir);
        var index = LoadIndex(gameDir, progress);
        var text = ReadText(archives);
        return new SkinCatalog(archives, index, ListItems(index, text));
    }

    /// <summary>The index of this game version, from the cache, else built by walking the archives and cached.</summary>
    public static SkinIndex LoadIndex(string gameDir, Action<string> progress = null)
    {
        var archives = GameArchives.Shared(gameDir);
        var version = GameVersion(gameDir);
        var cached = CachePath(version);

        SkinIndex index = null;
        if (File.Exists(cached))
        {
            var loaded = JsonFile.Load(cached, () => new SkinIndex()).Value;
            // A cached index is used only when its schema, game version and non-empty bundle list
            // all match. An empty index is rebuilt on every load.
            if (loaded.Schema == 2 && loaded.GameVersion == version && loaded.Bundles.Count > 0)
                index = loaded;
        }

        if (index == null)
        {
            progress?.Invoke("Reading the game's weapons and ATVs…");
            index = BuildIndex(archives, version, progress);
            // Only an I/O failure while saving is tolerated. The index is still used for this
            // session.
            try { JsonFile.Save(cached, index); }
            catch (IOException e) { Log.Warn("Skins: couldn't cache the index: " + e.Message); }
        }
        return index;
    }

    public static string GameVersion(string gameDir)
    {
        if (!Directory.Exists(gameDir)) return "unknown";
        var f = Directory.GetFiles(gameDir, "versions.*.txt").FirstOrDefault();
        if (f == null) return "unknown";
        // the numbers in the version file, joined
        var nums = Regex.Matches(File.ReadAllText(f), @"[0-9]+").Select(m => m.Value);
        // For example, a file reading "1.2.3 build 45" gives "1-2-3-45". Any install without a
        // version file shares the "unknown" cache.
        return string.Join("-", nums);
    }

    /// <summary>Walk every archive and record which Avalanche bundles carry a weapon or an ATV.
    /// The work is grouped by the archive a file lives in — one handle open at a time — and
    /// visited in offset order, so each archive is read front to back.</summary>
    public static SkinIndex BuildIndex(GameArchives archives, string version, Action<string> progress = null)
    {
        var index = new SkinIndex { GameVersion = version };
        var byFile = archives.Entries.GroupBy(kv => kv.Value.ArcPath).ToList();

        var done = 0;
        var header = new byte[64];
        foreach (var group in byFile)
        {
            using var f = new FileStream(group.Key, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 64 * 1024);
            foreach (var (hash, entry) in group.OrderBy(kv => kv.Value.Offset))
            {
                // The entry needs room for the 64-byte bundle header plus the 16-byte SARC head,
                // or the reads below would run short.
                if (entry.Size < SarcHeader + 16) continue;
                f.Position = entry.Offset;
                if (f.Read(header, 0, 64) < 64) continue;
                if (BitConverter.ToUInt32(header, 0) != 0x00464141) continue;   // not an AAF bundle

                // The directory is the SARC that follows the bundle's header, stored compressed
                // when its stored size differs from its full size.
                List<AvalancheBundle.File> files;
                // Only data, I/O and argument failures are caught. One unreadable bundle is
                // skipped, and the walk goes on to the next entry.
                try { files = ReadDirectory(f, entry.Offset, entry.Size, header); }
                catch (Exception e) when (e is InvalidDataException or IOException or ArgumentException)
                { files = null; }
                if (files == null) continue;                                   // no readable directory

                var kept = files.Where(x => SkinIndex.Interesting(x.Name)).Select(x => x.Name).ToList();
                if (kept.Count == 0) continue;

                index.Bundles.Add(new SkinIndex.Bundle { Hash = hash, Name = NameOf(hash, files), Entries = kept });
            }

            // Progress is reported every twelve archives. For example, 36 of 120 archives shows
            // 30%. Math.Max keeps an empty archive list from dividing by zero.
            if (++done % 12 == 0)
                progress?.Invoke($"Reading the game's weapons and ATVs… {done * 100 / Math.Max(1, byFile.Count)}%");
        }
        Log.Info($"Skins: indexed {index.Bundles.Count} bundles with weapon or ATV files " +
                 $"({index.Bundles.Count(b => b.Name == null)} unnamed)");
        return index;
    }

    /// <summary>A bundle's own name, recovered by hashing the names of the files it carries.</summary>
    private static string NameOf(uint hash, List<AvalancheBundle.File> files)
    {
        foreach (var f in files)
        {
            // A name with no dot, or one that starts with its only dot, has no stem to try.
            var dot = f.Name.LastIndexOf('.');
            if (dot <= 0) continue;
            var stem = f.Name[..dot];
            // A bundle is named only when the hash of some stem plus .ee or .bl equals its own
            // hash. Otherwise it stays null and ListItems skips it.
            foreach (var ext in new[] { ".ee", ".bl" })
                if (GameArchives.PathHash(stem + ext) == hash) return stem + ext;
        }
        return null;
    }

    private static List<AvalancheBundle.File> ReadDirectory(FileStream f, long offset, long size, byte[] header)
    {
        var sarcSize = BitConverter.ToInt32(header, 48);
        var sarcOffset = BitConverter.ToInt32(header, 52);
        var magic = Encoding.ASCII.GetString(header, 60, 4);
        // A directory that would run past the end of this entry is rejected, so the read stays
        // inside the entry's own bytes.
        if (magic != "EWAM" || sarcSize <= 0 || SarcHeader + sarcSize > size) return null;

        f.Position = offset + SarcHeader;
        // Deflate reads ahead in blocks, so it sits on the bounded view and cannot pull bytes from
        // the next entry. leaveOpen keeps the archive handle alive for the rest of this archive's
        // entries.
        Stream src = sarcSize != sarcOffset
            ? new DeflateStream(new Bounded(f, sarcSize), CompressionMode.Decompress, leaveOpen: true)
            : new Bounded(f, sarcSize);

        // Neither branch closes the archive FileStream on dispose: Bounded does not override
        // Dispose, and the DeflateStream was opened with leaveOpen.
        using (src)
        {
            var head = new byte[16];
            src.ReadExactly(head);
            if (BitConverter.ToInt32(head, 0) != 4 ||
                Encoding.ASCII.GetString(head, 4, 4) != "SARC") return null;

            var tableLength = BitConverter.ToInt32(head, 12);
            // The directory length comes from the file, so it is capped at 16 MiB and must fit
            // within the value read at header offset 52 before a buffer that size is allocated.
            if (tableLength <= 0 || tableLength > MaxDirectory || 16 + tableLength > sarcOffset) return null;

            // The 16-byte head is kept at the front because ListSarc is given the whole SARC from
            // its start.
            var buffer = new byte[16 + tableLength];
            head.CopyTo(buffer, 0);
            src.ReadExactly(buffer, 16, tableLength);
            return AvalancheBundle.ListSarc(buffer);
        }
    }

    private const int MaxDirectory = 16 * 1024 * 1024;
    // the bundle header, ahead of the directory
    private const int SarcHeader = 64;

    /// <summary>A read-only view of the next <c>length</c> bytes of another stream.</summary>
    private sealed class Bounded : Stream
    {
        private readonly Stream _inner;
        private long _left;

        public Bounded(Stream inner, long length)
        {
            _inner = inner;
            _left = length;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override void Flush() { }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (_left <= 0) return 0;
            // The request is capped by what is left, so the result always fits in an int.
            var read = _inner.Read(buffer, offset, (int)Math.Min(count, _left));
            _left -= read;
            return read;
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }

    // ---- text table: what the game calls it ------------------------------------------------

    /// <summary>Every string the game shows, keyed by the hash of its lookup key.</summary>
    public static Dictionary<uint, string> ReadText(GameArchives archives)
    {
        var map = new Dictionary<uint, string>();
        var bytes = archives.Read(TextTable);
        if (bytes == null) return map;

        var doc = AdfDocument.Parse(bytes);
        var d = doc.Buffer;
        var instance = doc.Instances[0];
        // Pointers in the table are relative to the first instance, which sits at doc.Base plus
        // the instance offset.
        int Abs(long rel) => (int)(doc.Base + instance.Offset + rel);

        var languages = doc.Locate(0, "Languages");
        var table = doc.Locate(0, "Text");

        // Text points at the string pool; Languages points at a block holding a pointer to
        // 8-byte rows (hash, then the string's offset into the pool) and, after it, their count.
        var strings = Abs(BitConverter.ToUInt32(d, table));
        var langBlock = Abs(BitConverter.ToUInt32(d, languages));
        var rows = Abs(BitConverter.ToUInt32(d, langBlock));
        // The count is stored as 64 bits and narrowed to int.
        var count = (int)BitConverter.ToUInt64(d, langBlock + 8);

        for (var i = 0; i < count; i++)
        {
            var key = BitConverter.ToUInt32(d, rows + 8 * i);
            var at = strings + (int)BitConverter.ToUInt32(d, rows + 8 * i + 4);
            // A string needs a terminating zero after at least one byte. An empty or unterminated
            // string is skipped. A later row with the same key overwrites an earlier one.
            var stop = Array.IndexOf(d, (byte)0, at);
            if (stop > at) map[key] = Encoding.UTF8.GetString(d, at, stop - at);
        }
        return map;
    }

    /// <summary>The game's display name for a lookup key, or null when there isn't one.</summary>
    public static string NameFor(string key, IReadOnlyDictionary<uint, string> text)
    {
        // <key>_name is the item's title
        if (text.TryGetValue(Lookup3.Hash(key + "_name", 0), out var n)) return n.Trim();
        // else the family's title, without the two-digit variant
        var fam = Regex.Match(key, @"^(.*)_[0-9]{2}$");
        // For example, equipment_atv_02 tries equipment_atv_02_name first and then
        // equipment_atv_name.
        if (fam.Success && text.TryGetValue(Lookup3.Hash(fam.Groups[1].Value + "_name", 0), out n)) return n.Trim();
        return null;
    }

    private static readonly Regex WeaponBundle =
        new(@"^editor/entities/hp_weapons/weapon_[a-z0-9_]+/(equipment_weapon_[a-z0-9_]+)\.ee$",
            RegexOptions.Compiled);
    private static readonly Regex AtvBundle =
        new(@"^editor/entities/vehicles/01_land/v001_car_atv/v001_car_atv_(default|black_red|black_silver)\.ee$",
            RegexOptions.Compiled);

    public static string CategoryOf(string key)
    {
        // These tests run in order, so any key containing "bow" is a bow even if it also mentions
        // a pistol. Anything unmatched is a rifle.
        return key.Contains("crossbow") || key.Contains("bow") ? "Bows"
             : key.Contains("pistol") || key.Contains("revolver") ? "Handguns"
             : key.Contains("shotgun") || key.Contains("br_combination") ? "Shotguns"
             : "Rifles";
    }

    /// <summary>The weapons and ATVs the named bundles hold, titled from the game's text.
    /// A weapon's models leave out attachments, sights, ammunition and lower details.</summary>
    private static IReadOnlyList<SkinItem> ListItems(SkinIndex index, IReadOnlyDictionary<uint, string> text)
    {
        var items = new List<SkinItem>();
        foreach (var b in index.Bundles.Where(b => b.Name != null))
        {
            var w = WeaponBundle.Match(b.Name);
            if (w.Success)
            {
                var key = w.Groups[1].Value;
                if (key.Contains("_rail")) continue;
                var name = NameFor(key, text);
                // A weapon with no title in the text table is left out. An ATV falls back to its
                // key instead.
                if (name == null) continue;

                // SkipModel is matched as a substring of the file name only, not the folder. The
                // models are sorted ordinally so the list order is stable.
                var models = b.Entries.Where(e => e.StartsWith("models/hp_weapons/", StringComparison.Ordinal)
                                               && e.EndsWith(".modelc", StringComparison.Ordinal)
                                               && !SkipModel.Any(s => Path.GetFileName(e).Contains(s, StringComparison.Ordinal)))
                                      .OrderBy(e => e, StringComparer.Ordinal).ToList();
                if (models.Count == 0) continue;

                items.Add(new SkinItem {
                    Key = key, Name = name, Kind = SkinKind.Weapon, Category = CategoryOf(key),
                    Bundle = b.Hash, BundlePath = b.Name, Models = models,
                });
                continue;
            }

            var a = AtvBundle.Match(b.Name);
            if (!a.Success) continue;
            // The regex admits only three variants, so anything other than default and black_red
            // is black_silver.
            var atvKey = a.Groups[1].Value switch
            {
                "default" => "equipment_atv_01",
                "black_red" => "equipment_atv_02",
                _ => "equipment_atv_03",
            };
            var parts = b.Entries.FirstOrDefault(e => e.EndsWith("atv_vehicle_parts.vmodc", StringComparison.Ordinal));
            if (parts == null) continue;
            items.Add(new SkinItem {
                Key = atvKey, Name = NameFor(atvKey, text) ?? atvKey, Kind = SkinKind.Atv, Category = "ATVs",
                Bundle = b.Hash, BundlePath = b.Name, PartsFile = parts,
            });
        }

        // one item per key, the first found
        return items.GroupBy(i => i.Key).Select(g => g.First())
                    .OrderBy(i => i.Kind).ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// "sight" also catches "ironsight", and "_lod" drops the lower-detail models.
    /// </summary>
    private static readonly string[] SkipModel =
        { "rail", "ammo", "shell", "ironsight", "illuminated", "trophy", "bullet", "arrow", "sight", "scope", "_lod" };

    // ---- reading one thing out -------------------------------------------------------------

    /// <summary>The extracted contents of one bundle, kept among the eight most recently
    /// opened so the same bundle is not read again.</summary>
    public Dictionary<string, byte[]> Open(uint bundle)
    {
        // A hit moves the bundle to the front. The lock is released before reading, so a slow read
        // doesn't hold up other lookups.
        lock (_sarcGate)
            for (var n = _sarcs.First; n != null; n = n.Next)
                if (n.Value.Hash == bundle) { _sarcs.Remove(n); _sarcs.AddFirst(n); return n.Value.Files; }

        if (!Archives.TryGet(bundle, out var entry))
            throw new FileNotFoundException($"Bundle {bundle:X8} isn't in the game's archives.");

        var packet = AvalancheBundle.UnpackAaf(Archives.Read(entry));
        var files = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var f in AvalancheBundle.ListSarc(packet))
            files[f.Name] = f.Offset > 0 && (long)f.Offset + f.Size <= packet.Length
                ? AvalancheBundle.Extract(packet, f) : Array.Empty<byte>();

        lock (_sarcGate)
        {
            _sarcs.AddFirst((bundle, files));
            while (_sarcs.Count > 8) _sarcs.RemoveLast();
        }
        return files;
    }

    /// <summary>Drop the opened bundles.</summary>
    public void Trim()
    {
        lock (_sarcGate) _sarcs.Clear();
    }

    /// <summary>Bytes for a game path, wherever they live.</summary>
    public byte[] ReadFile(string path, uint bundle)
    {
        // Lookup order is the item's own bundle, then the loose archive file, then any other
        // bundle carrying the path. Each Open may push an older bundle out of the eight kept.
        if (Open(bundle).TryGetValue(path, out var own) && own.Length > 0) return own;
        var loose = Archives.Read(path);
        if (loose != null) return loose;

        // else any other bundle that carries it
        foreach (var h in Holders(path))
            if (h.Hash != bundle && Open(h.Hash).TryGetValue(path, out var found) && found.Length > 0)
                return found;
        return null;
    }

    /// <summary>Every bundle that carries a non-empty copy of an entry.</summary>
    public IReadOnlyList<SkinIndex.Bundle> Carriers(string path)
        => Holders(path).Where(b => Open(b.Hash).TryGetValue(path, out var v) && v.Length > 0).ToList();
}

/// <summary>The outcome of applying skins.</summary>
public sealed record SkinApplyResult(int Written, int Removed, IReadOnlyList<string> Problems, IReadOnlyList<string> Applied)
{
    public bool Ok => Problems.Count == 0;
}
