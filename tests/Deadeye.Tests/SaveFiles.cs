/*
 * Builds ADF v4 save files for the tests from a small tree of Node records. Adf first walks the
 * tree through Define to lay out every struct and array type by name. It then emits the values
 * into a byte list behind an 80-byte header, appends the instance, type and name tables, and fills
 * in the header last, once every offset is known. Save wraps the result in the container, Write
 * puts it on disk, and Standard assembles a whole save folder from these helpers.
 */
using System.Text;
using Deadeye.GameData;

namespace Deadeye.Tests;

/// <summary>Builds small save files for the tests: ADF v4 documents, wrapped in SAVE/COMP.</summary>
internal static class SaveFiles
{
    /// <summary>
    /// Prim holds one primitive named in Prims. Struct holds named members in order, and a Size
    /// above the laid-out size pads the struct up to it. Arr holds an Element template that fixes
    /// its type, plus the items that are actually written.
    /// </summary>
    internal abstract record Node;
    internal sealed record Prim(string Type, object Value) : Node;
    internal sealed record Struct(string Type, (string Name, Node Value)[] Members, int Size = 0) : Node;
    internal sealed record Arr(string Type, Node Element, Node[] Items) : Node;

    /// <summary>
    /// Hash and byte size of each primitive the writer knows; a Prim of any other type fails the
    /// lookup in Define. Alignment is taken equal to the size.
    /// </summary>
    private static readonly Dictionary<string, (uint Hash, int Size)> Prims = new()
    {
        ["uint8"] = (211976733u, 1), ["uint32"] = (123620943u, 4), ["int32"] = (422569523u, 4),
        ["float"] = (1964352007u, 4), ["double"] = (3322541667u, 8),
    };

    public static Node U8(int v) => new Prim("uint8", (byte)v);
    public static Node U32(uint v) => new Prim("uint32", v);
    public static Node I32(int v) => new Prim("int32", v);
    public static Node F32(double v) => new Prim("float", (float)v);
    public static Node S(string type, params (string, Node)[] members) => new Struct(type, members);
    public static Node A(string type, Node element, params Node[] items) => new Arr(type, element, items);
    public static Node Xyz(double x, double y, double z) => S("Vector3", ("X", F32(x)), ("Y", F32(y)), ("Z", F32(z)));

    // ---- the standard files ----

    public const string Species = "red_deer";
    /// <summary>
    /// Both hashes are built from names around Species, so the population and the localised name
    /// stay consistent with it.
    /// </summary>
    public static uint PopulationHash => Lookup3.Hash(Species + "_population");
    public static uint NameHash => Lookup3.Hash("animal_" + Species + "_name");

    /// <summary>A 32-byte animal: gender at 0, weight at 4, score at 8, flags at 12, seed at 16.</summary>
    public static Node Animal(int gender, double weight, double score, uint seed, uint id, int flags = 0) =>
        new Struct("Animal", [("Gender", U8(gender)), ("Weight", F32(weight)), ("Score", F32(score)),
            ("FeatureModifiers", S("FeatureModifiers", ("Flags", U8(flags)))), ("VisualVariationSeed", U32(seed)),
            ("Id", U32(id)), ("IsScripted", U8(0))], 32);

    /// <summary>
    /// The Animal node passed to A is only the element template: it gives the array its type even
    /// when a herd has no animals.
    /// </summary>
    public static Node Herd(uint zone, params Node[] animals) => S("Group", ("SpawnAreadId", U32(1)),
        ("NeedZonePathGuids", A("ZoneIds", U32(0), U32(zone))), ("Animals", A("Animals", Animal(0, 0, 0, 0, 0), animals)));

    /// <summary>
    /// Herd(0) and the first Spawn are element templates; only the herds and pool passed in are
    /// written.
    /// </summary>
    public static Node Population(uint nameHash, Node[] herds, params Node[] pool) => S("Population",
        ("NameHashId", U32(nameHash)), ("Groups", A("Groups", Herd(0), herds)),
        ("RepopulateData", A("Pool", Spawn(1, 0, 0), pool)));

    public static Node Spawn(int gender, double weight, double score) =>
        S("Spawn", ("Gender", U8(gender)), ("Weight", F32(weight)), ("Score", F32(score)));

    public static Node Harvest(uint species, double score, int trophy, uint when) => S("Harvest",
        ("SpeciesName", U32(species)), ("Score", F32(score)), ("TrophyScore", I32(trophy)), ("Timestamp", U32(when)));

    /// <summary>Writes a save with a reserve, a player position, one species with two herds (three
    /// animals) sharing one need zone, two harvests and a profile; returns its folder.</summary>
    public static SaveFolder Standard(int reserve = 3, uint zone = 0x1A2B3C4D)
    {
        // Each call gets a fresh temporary folder, so tests that rewrite or delete files don't
        // disturb each other.
        var dir = Directory.CreateTempSubdirectory("save").FullName;
        Write(dir, "reserveworlddata_adf", S("World", ("Reserve", U32((uint)reserve))));
        // The first Remembered is the element template; the one written entry is keyed by this
        // reserve, at x 100 and z 200 with y 0.
        Write(dir, "playerinformation_adf", S("Player", ("TimeOfDay", F32(6.5)),
            ("LastPlayerPositions_Memory", S("Memory", ("ChainMemory", A("Chain", Remembered(0, 0, 0),
                Remembered(reserve, 100, 200)))))));
        // The history holds one harvest, with score 120, besides the top harvest of 250.5 that
        // HuntingLog adds itself.
        Write(dir, "hunting_log_adf", HuntingLog(Harvest(NameHash, 120, 3, 1_700_100_000)));
        // Zones(0) is the element template. The one written collection belongs to this reserve and
        // holds a single zone, open from 5 to 9 at x 300, z 400, whose id matches the herds below.
        Write(dir, "found_need_zones_adf", S("Zones", ("NZData", A("Collections", Zones(0), Zones(reserve,
            S("Zone", ("NeedZoneId", U32(zone)), ("NeedType", U32(1)), ("Position", Xyz(300, 10, 400)),
                ("NeedZoneStartTimeHours", F32(5)), ("NeedZoneEndTimeHours", F32(9)),
                ("AnimalTypeLocalizationName", U32(NameHash))))))));
        // Population(0, []) only fixes the list's element type. The one population written has two
        // herds tied to zone, with three animals scoring 210.5, 0 and 180, a pool of one spawn,
        // and a pressure map of four bytes of which one is non-zero.
        Write(dir, "animal_population_" + reserve, S("Populations",
            ("Populations", A("List", Population(0, []), Population(PopulationHash,
                [Herd(zone, Animal(1, 180, 210.5, 11, 101), Animal(2, 120, 0, 12, 102)), Herd(zone, Animal(1, 150, 180, 13, 103))],
                Spawn(1, 170, 190)))),
            ("HuntingPressureMap", A("Bytes", U8(0), U8(0), U8(3), U8(0)))));
        Write(dir, "thp_player_profile_adf", S("Profile", ("Level", U32(12)), ("Xp", U32(3400)),
            ("Cash", U32(1500)), ("SkillPoints", U32(2)), ("PerkPoints", U32(1))));
        return new SaveFolder(dir, Path.GetFileName(dir), DateTime.UtcNow);
    }

    /// <summary>The hunting log: the species' top harvest (a Diamond, 250.5) and <paramref name="history"/>.</summary>
    public static Node HuntingLog(params Node[] history) => S("Log",
        ("TopHarvestsBySpecies", A("Tops", S("Top", ("SpeciesName", U32(0)), ("TopHarvest", A("Harvests", Harvest(0, 0, 0, 0)))),
            S("Top", ("SpeciesName", U32(Lookup3.Hash(Species))), ("TopHarvest", A("Harvests", Harvest(0, 0, 0, 0),
                Harvest(NameHash, 250.5, 0, 1_700_000_000)))))),
        ("HarvestHistory", A("Harvests", Harvest(0, 0, 0, 0), history)));

    private static Node Remembered(int reserve, double x, double z) =>
        S("Remembered", ("Key", U32((uint)reserve)), ("Value", Xyz(x, 0, z)));

    private static Node Zones(int reserve, params Node[] zones) => S("Collection", ("ReserveId", U32((uint)reserve)),
        ("NeedZoneData", A("ZoneList", S("Zone", ("NeedZoneId", U32(0)), ("NeedType", U32(0)), ("Position", Xyz(0, 0, 0)),
            ("NeedZoneStartTimeHours", F32(0)), ("NeedZoneEndTimeHours", F32(0)), ("AnimalTypeLocalizationName", U32(0))), zones)));

    public static void Write(string dir, string file, Node root) => File.WriteAllBytes(Path.Combine(dir, file), Save(Adf(root)));

    // ---- the formats ----

    /// <summary>Wraps a payload in the SAVE/COMP container, through the program's own SaveContainer.Pack.</summary>
    public static byte[] Save(byte[] payload)
    {
        // A 34-byte header with the two tags at offsets 0 and 16 and every other byte zero;
        // SaveContainer.Pack does the wrapping.
        var header = new byte[34];
        "SAVE"u8.CopyTo(header);
        "COMP"u8.CopyTo(header.AsSpan(16));
        return SaveContainer.Pack(header, payload);
    }

    /// <summary>
    /// One entry per distinct type name. Meta tells a structure from an array, ElementHash is set
    /// only for arrays, and Members keep the declared order with each member's type hash and byte
    /// offset.
    /// </summary>
    private sealed class TypeDef
    {
        public required string Name;
        public required uint Hash;
        public AdfMeta Meta;
        public int Size, Align;
        public uint ElementHash;
        public List<(string Name, uint Hash, int Offset)> Members = [];
    }

    /// <summary>An ADF v4 document with one instance holding <paramref name="root"/>.</summary>
    public static byte[] Adf(Node root)
    {
        // Keyed by type name, so the first node seen for a name fixes its layout. Later structs
        // with that name need the same members in the same order, because Emit looks offsets up by
        // index.
        var types = new Dictionary<string, TypeDef>();
        var names = new List<string>();
        // Type names, member names and the instance name share one list; a repeated name returns
        // its existing index.
        int NameIndex(string n) { var i = names.IndexOf(n); if (i < 0) { names.Add(n); i = names.Count - 1; } return i; }

        (uint Hash, int Size, int Align) Define(Node n)
        {
            // Returns the hash, size and alignment of a node's type, registering nested types
            // first as it recurses.
            switch (n)
            {
                case Prim p: return (Prims[p.Type].Hash, Prims[p.Type].Size, Prims[p.Type].Size);
                case Struct s:
                    if (!types.TryGetValue(s.Type, out var t))
                    {
                        t = new TypeDef { Name = s.Type, Hash = Lookup3.Hash(s.Type), Meta = AdfMeta.Structure, Align = 1 };
                        int at = 0;
                        foreach (var (name, value) in s.Members)
                        {
                            var (hash, size, align) = Define(value);
                            // Rounds the running offset up to the member's alignment: for a float
                            // after a uint8 at 0, at goes from 1 to (1 + 3) / 4 * 4 = 4.
                            at = (at + align - 1) / align * align;
                            t.Members.Add((name, hash, at));
                            at += size;
                            t.Align = Math.Max(t.Align, align);
                        }
                        // Rounds the end up to the largest member alignment, then takes the larger
                        // of that and Size. Animal ends at 25 after IsScripted, rounds up to 28
                        // and is widened to 32.
                        t.Size = Math.Max(s.Size, (at + t.Align - 1) / t.Align * t.Align);
                        types[s.Type] = t;
                    }
                    return (t.Hash, t.Size, t.Align);
                case Arr a:
                    // An array field is always 16 bytes, aligned to 8, holding a 4-byte offset at
                    // 0 and an 8-byte count at 8. Its element type comes from the template,
                    // defined once.
                    if (!types.TryGetValue(a.Type, out var at2))
                        types[a.Type] = at2 = new TypeDef { Name = a.Type, Hash = Lookup3.Hash(a.Type), Meta = AdfMeta.Array, Size = 16, Align = 8, ElementHash = Define(a.Element).Hash };
                    return (at2.Hash, 16, 8);
                default: throw new ArgumentException(n.ToString());
            }
        }

        var rootType = Define(root);
        // The first 80 bytes are kept for the header, which is written last; offsets inside the
        // instance count from here.
        const int start = 80;
        var data = new List<byte>(new byte[start]);
        int Alloc(int size, int align)
        {
            // Pads up to the alignment, appends the block and returns its start: from 81 bytes,
            // align 4 and size 8, it returns 84 and leaves 92 bytes.
            var at = (data.Count + align - 1) / align * align;
            data.AddRange(new byte[at + size - data.Count]);
            return at;
        }
        void Put(int at, byte[] bytes) { for (int i = 0; i < bytes.Length; i++) data[at + i] = bytes[i]; }
        // Struct members land at their laid-out offsets, while arrays allocate their items after
        // everything written so far, so nested blocks follow their parents.
        void Emit(Node n, int at)
        {
            switch (n)
            {
                case Prim p:
                    Put(at, p.Value switch
                    {
                        byte b => [b], uint u => BitConverter.GetBytes(u), int i => BitConverter.GetBytes(i),
                        float f => BitConverter.GetBytes(f), double d => BitConverter.GetBytes(d), _ => throw new ArgumentException(),
                    });
                    break;
                case Struct s:
                    var t = types[s.Type];
                    for (int i = 0; i < s.Members.Length; i++) Emit(s.Members[i].Value, at + t.Members[i].Offset);
                    break;
                // An empty array matches no case, so its 16-byte field stays zero and reads as
                // offset 0, count 0.
                case Arr a when a.Items.Length > 0:
                    var (_, size, align) = Define(a.Element);
                    var block = Alloc(size * a.Items.Length, Math.Max(align, 4));
                    // Stored relative to start: a block at 112 is written as 32.
                    Put(at, BitConverter.GetBytes((uint)(block - start)));
                    Put(at + 8, BitConverter.GetBytes((ulong)a.Items.Length));
                    for (int i = 0; i < a.Items.Length; i++) Emit(a.Items[i], block + i * size);
                    break;
            }
        }
        // The data is exactly 80 bytes here, already a multiple of 16, so the root lands at start,
        // the offset the instance entry records.
        Emit(root, Alloc(rootType.Size, 16));
        var instanceSize = data.Count - start;

        // The 24-byte instance entry holds the root type hash at 4, the offset at 8, the size at
        // 12 and the name index at 16; its first four bytes stay zero.
        var offInstances = Alloc(24, 16);
        Put(offInstances + 4, BitConverter.GetBytes(rootType.Hash));
        Put(offInstances + 8, BitConverter.GetBytes((uint)start));
        Put(offInstances + 12, BitConverter.GetBytes((uint)instanceSize));
        Put(offInstances + 16, BitConverter.GetBytes((ulong)NameIndex("instance")));
        // The instance entry ends on an 8-byte boundary, so the first type's Alloc adds no padding
        // and the type table starts exactly here.
        var offTypes = data.Count;
        foreach (var t in types.Values)
        {
            // Each type takes 40 bytes plus 32 per member: meta, size, alignment and hash, the
            // name index at 16, the element hash at 28 and the member count at 36, then each
            // member's name index, type hash and offset.
            var at = Alloc(40 + 32 * t.Members.Count, 4);
            Put(at, BitConverter.GetBytes((uint)t.Meta));
            Put(at + 4, BitConverter.GetBytes((uint)t.Size));
            Put(at + 8, BitConverter.GetBytes((uint)t.Align));
            Put(at + 12, BitConverter.GetBytes(t.Hash));
            Put(at + 16, BitConverter.GetBytes((ulong)NameIndex(t.Name)));
            Put(at + 28, BitConverter.GetBytes(t.ElementHash));
            Put(at + 36, BitConverter.GetBytes((uint)t.Members.Count));
            for (int m = 0; m < t.Members.Count; m++)
            {
                Put(at + 40 + 32 * m, BitConverter.GetBytes((ulong)NameIndex(t.Members[m].Name)));
                Put(at + 48 + 32 * m, BitConverter.GetBytes(t.Members[m].Hash));
                Put(at + 56 + 32 * m, BitConverter.GetBytes((uint)t.Members[m].Offset));
            }
        }
        var offNames = data.Count;
        // The name table holds every length first, one byte each, then each name as ASCII followed
        // by a zero byte.
        data.AddRange(names.Select(n => (byte)n.Length));
        foreach (var n in names) { data.AddRange(Encoding.ASCII.GetBytes(n)); data.Add(0); }

        // Bytes 24 to 31 and 44 to 79 of the header stay zero.
        Put(0, [0x20, (byte)'F', (byte)'D', (byte)'A']);
        Put(4, BitConverter.GetBytes(4u));
        Put(8, BitConverter.GetBytes(1u));
        Put(12, BitConverter.GetBytes((uint)offInstances));
        Put(16, BitConverter.GetBytes((uint)types.Count));
        Put(20, BitConverter.GetBytes((uint)offTypes));
        Put(32, BitConverter.GetBytes((uint)names.Count));
        Put(36, BitConverter.GetBytes((uint)offNames));
        Put(40, BitConverter.GetBytes((uint)data.Count));
        return [.. data];
    }
}
