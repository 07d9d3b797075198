using System.Text;
using Deadeye.GameData;

namespace Deadeye.Tests;

/// <summary>A small game folder for tests: archives_win64 with a .tab/.arc pair holding loose files
/// and AAF bundles; and the ADF, SARC and AVTX files that go in it.</summary>
internal static class GameFolder
{
    /// <summary>A new game folder whose one archive holds the files; returns its path.</summary>
    public static string Create(params (string Path, byte[] Data)[] files)
    {
        var dir = Directory.CreateTempSubdirectory("game").FullName;
        Archive(dir, "game0", files);
        return dir;
    }

    /// <summary>archives_win64/{name}.tab ("TAB\0", version 2, 12-byte records from byte 24: lookup3 hash of the
    /// lower-case path, offset, size) and the .arc holding the files one after another.</summary>
    public static void Archive(string gameDir, string name, params (string Path, byte[] Data)[] files)
    {
        var dir = Directory.CreateDirectory(Path.Combine(gameDir, "archives_win64")).FullName;
        using var tab = new BinaryWriter(File.Create(Path.Combine(dir, name + ".tab")));
        using var arc = File.Create(Path.Combine(dir, name + ".arc"));
        tab.Write("TAB\0"u8);
        tab.Write((ushort)2);
        tab.Write(new byte[18]);
        foreach (var (path, data) in files)
        {
            tab.Write(GameArchives.PathHash(path));
            tab.Write((uint)arc.Position);
            tab.Write((uint)data.Length);
            arc.Write(data);
        }
    }

    /// <summary>An AAF bundle of a SARC holding the files.</summary>
    public static byte[] Bundle(params (string Name, byte[] Data)[] files) => AvalancheBundle.PackAaf(Sarc(files));

    /// <summary>SARC version 2: 16-byte header, then entries {name length, NUL-padded name, data offset, size}
    /// ended by a zero name length, then the data.</summary>
    public static byte[] Sarc(params (string Name, byte[] Data)[] files)
    {
        var names = files.Select(f => Encoding.ASCII.GetBytes(f.Name.PadRight((f.Name.Length + 4) & ~3, '\0'))).ToList();
        int table = names.Sum(n => n.Length + 12) + 4, at = 16 + table;
        var m = new MemoryStream();
        var w = new BinaryWriter(m);
        w.Write(4);
        w.Write("SARC"u8);
        w.Write(2);
        w.Write(table);
        for (int i = 0; i < files.Length; i++)
        {
            w.Write(names[i].Length);
            w.Write(names[i]);
            w.Write(at);
            w.Write(files[i].Data.Length);
            at += files[i].Data.Length;
        }
        w.Write(0);
        foreach (var f in files) w.Write(f.Data);
        return m.ToArray();
    }

    /// <summary>A one-level AVTX texture (format 71 is BC1) with its pixels in line.</summary>
    public static byte[] Avtx(int width, int height, byte[] pixels, int format = 71)
    {
        var file = new byte[128 + pixels.Length];
        "AVTX"u8.CopyTo(file);
        BitConverter.TryWriteBytes(file.AsSpan(8), format);
        BitConverter.TryWriteBytes(file.AsSpan(12), (ushort)width);
        BitConverter.TryWriteBytes(file.AsSpan(14), (ushort)height);
        file[20] = 1; file[21] = 1;
        BitConverter.TryWriteBytes(file.AsSpan(32), 128);
        BitConverter.TryWriteBytes(file.AsSpan(36), pixels.Length);
        pixels.CopyTo(file, 128);
        return file;
    }

    // ---- ADF ----

    /// <summary>An ADF type: a primitive (by the hash the reader knows), a structure or an array.</summary>
    public sealed record T(string Name, uint Hash, int Size, AdfMeta Meta, (string Name, T Type)[]? Members = null, T? Element = null);

    public static readonly T U8 = new("uint8", 211976733u, 1, AdfMeta.Primitive);
    public static readonly T U32 = new("uint32", 123620943u, 4, AdfMeta.Primitive);

    public static T Struct(string name, params (string, T)[] members) =>
        new(name, Lookup3.Hash(name), members.Sum(m => m.Item2.Size), AdfMeta.Structure, members);

    public static T Array(T element) => new(element.Name + "[]", Lookup3.Hash(element.Name + "[]"), 16, AdfMeta.Array, Element: element);

    /// <summary>An instance's bytes from a value tree: uint, byte or float for primitives, object[]
    /// for structures (members in order), a list for arrays (byte[] for uint8 arrays). Array
    /// contents follow the root, their offsets counted from the instance start.</summary>
    public static byte[] Lay(T type, object value)
    {
        var data = new List<byte>(new byte[type.Size]);
        var pending = new Queue<(T Type, object Value, int At)>();
        pending.Enqueue((type, value, 0));
        while (pending.TryDequeue(out var item))
            Put(item.Type, item.Value, item.At, data, pending);
        return [.. data];
    }

    private static void Put(T type, object value, int at, List<byte> data, Queue<(T, object, int)> pending)
    {
        void Bytes(byte[] b) { for (int i = 0; i < b.Length; i++) data[at + i] = b[i]; }
        switch (type.Meta)
        {
            case AdfMeta.Primitive:
                Bytes(value switch { byte b => [b], float f => BitConverter.GetBytes(f), _ => BitConverter.GetBytes(Convert.ToUInt32(value)) });
                break;
            case AdfMeta.Structure:
                var fields = (object[])value;
                for (int i = 0, offset = at; i < fields.Length; offset += type.Members![i].Type.Size, i++)
                    Put(type.Members![i].Type, fields[i], offset, data, pending);
                break;
            case AdfMeta.Array:
                var items = ((System.Collections.IEnumerable)value).Cast<object>().ToList();
                while (data.Count % 4 != 0) data.Add(0);
                int start = data.Count;
                data.AddRange(new byte[items.Count * type.Element!.Size]);
                Bytes(BitConverter.GetBytes((uint)start));
                at += 8;
                Bytes(BitConverter.GetBytes((ulong)items.Count));
                for (int i = 0; i < items.Count; i++) pending.Enqueue((type.Element, items[i], start + i * type.Element.Size));
                break;
        }
    }

    /// <summary>An ADF v4 document of the instances, with every structure and array type they use.</summary>
    public static byte[] Adf(params (string Name, T Type, byte[] Data)[] instances)
    {
        var types = new List<T>();
        void Collect(T t)
        {
            if (t.Meta == AdfMeta.Primitive || types.Any(x => x.Hash == t.Hash)) return;
            types.Add(t);
            foreach (var m in t.Members ?? []) Collect(m.Type);
            if (t.Element is { } e) Collect(e);
        }
        foreach (var i in instances) Collect(i.Type);
        var names = new List<string>();
        ulong Name(string n) { if (!names.Contains(n)) names.Add(n); return (ulong)names.IndexOf(n); }

        var body = new MemoryStream();
        body.Position = 72;
        var offsets = new List<uint>();
        foreach (var i in instances)
        {
            while (body.Position % 8 != 0) body.WriteByte(0);
            offsets.Add((uint)body.Position);
            body.Write(i.Data);
        }
        var instanceTable = (uint)body.Position;
        for (int k = 0; k < instances.Length; k++)
        {
            body.Write(new byte[4]);
            body.Write(BitConverter.GetBytes(instances[k].Type.Hash));
            body.Write(BitConverter.GetBytes(offsets[k]));
            body.Write(BitConverter.GetBytes((uint)instances[k].Data.Length));
            body.Write(BitConverter.GetBytes(Name(instances[k].Name)));
        }
        var typeTable = (uint)body.Position;
        foreach (var t in types)
        {
            var members = t.Members ?? [];
            body.Write(BitConverter.GetBytes((uint)t.Meta));
            body.Write(BitConverter.GetBytes((uint)t.Size));
            body.Write(BitConverter.GetBytes(4u));
            body.Write(BitConverter.GetBytes(t.Hash));
            body.Write(BitConverter.GetBytes(Name(t.Name)));
            body.Write(new byte[4]);
            body.Write(BitConverter.GetBytes(t.Element?.Hash ?? 0));
            body.Write(new byte[4]);
            body.Write(BitConverter.GetBytes((uint)members.Length));
            for (int m = 0, offset = 0; m < members.Length; offset += members[m].Type.Size, m++)
            {
                body.Write(BitConverter.GetBytes(Name(members[m].Name)));
                body.Write(BitConverter.GetBytes(members[m].Type.Hash));
                body.Write(new byte[4]);
                body.Write(BitConverter.GetBytes((uint)offset));
                body.Write(new byte[12]);
            }
        }
        var nameTable = (uint)body.Position;
        foreach (var n in names) body.WriteByte((byte)n.Length);
        foreach (var n in names) { body.Write(Encoding.ASCII.GetBytes(n)); body.WriteByte(0); }

        var file = body.ToArray();
        " FDA"u8.CopyTo(file);
        uint[] header = [4, (uint)instances.Length, instanceTable, (uint)types.Count, typeTable, 0, 0, (uint)names.Count, nameTable];
        for (int h = 0; h < header.Length; h++) BitConverter.TryWriteBytes(file.AsSpan(4 + 4 * h), header[h]);
        return file;
    }

    /// <summary>The game's text table with one string per lookup key.</summary>
    public static byte[] TextTable(params (string Key, string Text)[] rows)
    {
        // Languages points at a block holding the rows' offset and count; Text at the string pool.
        var data = new List<byte>();
        int rowsAt = 24, pool = rowsAt + 8 * rows.Length;
        data.AddRange(BitConverter.GetBytes(8u));
        data.AddRange(BitConverter.GetBytes((uint)pool));
        data.AddRange(BitConverter.GetBytes((uint)rowsAt));
        data.AddRange(new byte[4]);
        data.AddRange(BitConverter.GetBytes((ulong)rows.Length));
        var strings = new List<byte>();
        foreach (var (key, text) in rows)
        {
            data.AddRange(BitConverter.GetBytes(Lookup3.Hash(key)));
            data.AddRange(BitConverter.GetBytes((uint)strings.Count));
            strings.AddRange(Encoding.UTF8.GetBytes(text + "\0"));
        }
        data.AddRange(strings);
        return Adf(("StringLookup", Struct("StringLookup", ("Languages", U32), ("Text", U32)), [.. data]));
    }

    // ---- one weapon ----

    public const string WeaponKey = "equipment_weapon_test_01";
    public const string WeaponBundle = "editor/entities/hp_weapons/weapon_test_01/" + WeaponKey + ".ee";
    public const string WeaponDif = "models/hp_weapons/weapon_test_01/textures/test_01_dif.ddsc";

    /// <summary>A game with one rifle: a flat square whose left half of the texture is drawn,
    /// one 16×16 BC1 grey texture, its model, mesh and title.</summary>
    public static string OneWeapon(string version = "1.0")
    {
        const string model = "models/hp_weapons/weapon_test_01/test_01.modelc";
        const string mesh = "models/hp_weapons/weapon_test_01/test_01.meshc";
        var modelType = Struct("ModelC", ("Mesh", U32), ("Materials", Array(Struct("Material", ("Name", U32), ("Textures", Array(U32))))));
        var modelc = Adf(("Model", modelType, Lay(modelType,
            new object[] { GameArchives.PathHash(mesh), new[] { new object[] { 0u, new[] { GameArchives.PathHash(WeaponDif) } } } })));

        var attribute = Struct("AmfStreamAttribute", ("Usage", U32), ("Format", U32), ("StreamIndex", U32),
            ("StreamOffset", U32), ("StreamStride", U32), ("PackingData", Array(U8)));
        var amfMesh = Struct("AmfMesh", ("VertexCount", U32), ("IndexCount", U32), ("VertexBufferIndices", Array(U32)),
            ("VertexStreamOffsets", Array(U32)), ("StreamAttributes", Array(attribute)),
            ("IndexBufferIndex", U32), ("IndexBufferStride", U32), ("IndexBufferOffset", U32));
        var header = Struct("AmfMeshHeader", ("LodGroups", Array(Struct("AmfLodGroup", ("LODIndex", U32), ("Meshes", Array(amfMesh))))));
        var buffer = Struct("AmfBuffer", ("Data", Array(U8)));
        var buffers = Struct("AmfMeshBuffers", ("VertexBuffers", Array(buffer)), ("IndexBuffers", Array(buffer)));
        // Position (x, y, 0) and uv (x / 2, y) for each corner of the unit square.
        float[][] corners = [[0, 0], [1, 0], [1, 1], [0, 1]];
        var vertices = corners.SelectMany(c => new[] { c[0], c[1], 0f, c[0] / 2, c[1] }).SelectMany(BitConverter.GetBytes).ToArray();
        var indices = new ushort[] { 0, 1, 2, 0, 2, 3 }.SelectMany(BitConverter.GetBytes).ToArray();
        var meshc = Adf(
            ("Header", header, Lay(header, new object[] { new[] { new object[] { 0u, new[] { new object[] {
                4u, 6u, new[] { 0u }, new[] { 0u },
                new[] { new object[] { 1u, 3u, 0u, 0u, 20u, new byte[8] }, new object[] { 2u, 16u, 0u, 12u, 20u, new byte[8] } },
                0u, 2u, 0u } } } } })),
            ("Buffers", buffers, Lay(buffers, new object[] { new[] { new object[] { vertices } }, new[] { new object[] { indices } } })));

        // Sixteen grey BC1 blocks (both ends 0x8410, every pick 0).
        var grey = Enumerable.Repeat(new byte[] { 0x10, 0x84, 0x10, 0x84, 0, 0, 0, 0 }, 16).SelectMany(b => b).ToArray();
        var game = Create(
            (WeaponBundle, Bundle(
                (WeaponBundle.Replace(".ee", ".epe"), [1, 2, 3, 4]),
                (model, modelc), (mesh, meshc), (WeaponDif, Avtx(16, 16, grey)))),
            (SkinCatalog.TextTable, TextTable((WeaponKey + "_name", "Test Rifle"))));
        File.WriteAllText(Path.Combine(game, "versions.test.txt"), version);
        return game;
    }
}
