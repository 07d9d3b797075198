/*
 * Reads three kinds of game files, each parsed with AdfDocument, into plain data. ReadVehicleParts
 * returns each vehicle part with its transform composed up its parent chain. ReadModel returns a
 * model's mesh hash and the name and texture hashes of its materials. ReadMesh returns the
 * lowest-index level of detail of a mesh as flat position, normal, UV and index arrays, plus index
 * ranges per submesh. It finds each buffer's bytes through the AmfMeshBuffers instance and decodes
 * elements with Read3, Read2 and ReadNormal by the format code EnumValue resolves. Matrices are 16
 * floats that Multiply indexes as row i, column j at i * 4 + j.
 */
using System.IO;

namespace Deadeye.GameData;

/// <summary>A part of a vehicle, the model it uses and where it sits.</summary>
public sealed record VehiclePart(string Name, string Model, float[] World);

/// <summary>
/// Holds no state. The constants are the numeric usage and format codes attributes are compared
/// with. EnumValue maps an enum field's name onto them, and a numeric field is compared as it
/// stands.
/// </summary>
public static class GameModels
{
    private const int UsagePosition = 1;
    private const int UsageTexCoord = 2;
    private const int UsageNormal = 3;
    private const int R32G32B32Float = 3;
    private const int R16G16B16Snorm = 14;
    private const int R16G16B16A16Snorm = 9;
    private const int R32G32Float = 16;
    private const int R16G16Snorm = 30;
    private const int R16G16Float = 27;
    private const int R16G16Unorm = 28;
    private const int R32UnitVecAsFloat = 48;
    private const int R8G8B8A8Snorm = 25;
    private const int R8G8B8A8Unorm = 22;

    /// <summary>The parts a vehicle file lists, each with its transform on the vehicle.</summary>
    public static IReadOnlyList<VehiclePart> ReadVehicleParts(byte[] vmodc)
    {
        AdfDocument doc = AdfDocument.Parse(vmodc);
        // Only the first instance whose type is named VehicleParts is read. A file without one
        // gives an empty list rather than an error.
        int at = doc.Instances.FindIndex(i => doc.TypeName(i.TypeHash) == "VehicleParts");
        if (at < 0) return Array.Empty<VehiclePart>();
        Dictionary<string, object?> root = (Dictionary<string, object?>)doc.Read(at);
        List<(string Name, string Model, int Parent, float[] Local)> raw = new();
        // A missing "parts" field yields no parts, and entries that are not records are skipped.
        foreach (Dictionary<string, object?> part in (root.GetValueOrDefault("parts") as List<object?>
            ?? new List<object?>()).OfType<Dictionary<string, object?>>())
        {
            // Name and model are nested records whose text sits in a "string" field. If either
            // level is missing, the result is "".
            string Str(string key) => (part.GetValueOrDefault(key) as Dictionary<string, object?>)
                ?.GetValueOrDefault("string") as string ?? "";
            float[] local = (part.GetValueOrDefault("parent_space_offset") as List<object?>
                ?? new List<object?>()).Select(Convert.ToSingle).ToArray();
            // A transform that is missing or does not hold exactly 16 numbers becomes the
            // identity, so the part sits at its parent's place.
            if (local.Length != 16)
                local = [1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1];
            // A missing parent index becomes -1, which Compose treats as a root.
            raw.Add((Str("name"), Str("model"),
                Convert.ToInt32(part.GetValueOrDefault("parent_part_index") ?? -1), local));
        }
        // Each part carries its transform against its parent. The chain down to the root
        // is what places it on the vehicle.
        var world = new float[raw.Count][];
        // Memoized in world, so each part is composed once however many children share it. A
        // parent that is out of range or is the part itself ends the chain. A depth above 32 also
        // ends it, which stops a loop such as 0 → 1 → 0 from recursing forever, because world[i]
        // is only set after the recursion returns. Example: part 2 with parent 1, whose parent is
        // the root 0, gives local2 × (local1 × local0).
        float[] Compose(int i, int depth)
        {
            if (world[i] != null) return world[i];
            int parent = raw[i].Parent;
            // The local matrix is the left operand and the parent's world the right one, so the
            // order of the arguments matters for the result.
            world[i] = parent < 0 || parent >= raw.Count || parent == i || depth > 32
                ? raw[i].Local : Multiply(raw[i].Local, Compose(parent, depth + 1));
            return world[i];
        }
        return raw.Select((r, i) => new VehiclePart(r.Name, r.Model, Compose(i, 0))).ToList();
    }

    /// <summary>
    /// Computes the 4 × 4 product c = a × b, where c[i*4+j] is the sum over k of a[i*4+k] *
    /// b[k*4+j]. If a is the identity, c equals b. Both arrays need at least 16 entries.
    /// </summary>
    public static float[] Multiply(float[] a, float[] b)
    {
        float[] c = new float[16];
        for (int i = 0; i < 4; i++)
            for (int j = 0; j < 4; j++)
            {
                float s = 0;
                for (int k = 0; k < 4; k++) s += a[i * 4 + k] * b[k * 4 + j];
                c[i * 4 + j] = s;
            }
        return c;
    }

    /// <summary>The mesh a model file points at and the name and texture hashes of its
    /// materials.</summary>
    public static GameModel ReadModel(byte[] modelc)
    {
        AdfDocument doc = AdfDocument.Parse(modelc);
        // Instance 0 must parse to a record, or the file is rejected.
        if (doc.Read(0) is not Dictionary<string, object?> root) throw new InvalidDataException("Not a model file.");
        // Reads the raw 32-bit value at the byte position that Locate gives for a field path in
        // instance 0, rather than the parsed value of that field.
        uint U32(params object[] path) => BitConverter.ToUInt32(doc.Buffer, doc.Locate(0, path));
        List<object?> mats = root
            .GetValueOrDefault("Materials") as List<object?> ?? new();
        List<GameMaterial> materials = new();
        // Material i and texture slot t are addressed by position in the path, so the order of the
        // hashes follows the file.
        for (int i = 0; i < mats.Count; i++)
        {
            List<object?> texes = (mats[i] as Dictionary<string, object?>)?
                .GetValueOrDefault("Textures") as List<object?> ?? new();
            materials.Add(new GameMaterial(
                U32("Materials", i, "Name"),
                Enumerable.Range(0, texes.Count).Select(t => U32("Materials", i, "Textures", t)).ToList()));
        }
        return new GameModel
        {
            Mesh = U32("Mesh"),
            Materials = materials,
        };
    }

    /// <summary>The hash a value stands for: a hash as it is, a name hashed.</summary>
    public static uint HashOf(object? v) => v switch
    {
        uint u => u,
        ulong ul => (uint)ul,
        string s when s.Length > 0 => Lookup3.Hash(s),
        _ => 0,
    };

    /// <summary>
    /// The geometry a mesh file holds, laid out the way the engine draws it.
    /// </summary>
    public static GameMesh ReadMesh(byte[] meshc)
    {
        AdfDocument doc = AdfDocument.Parse(meshc);
        // Both the header and the buffers instance must be in this file, otherwise the method
        // throws.
        int headerIndex = doc.Instances.FindIndex(i => doc.TypeName(i.TypeHash) == "AmfMeshHeader");
        int buffersIndex = doc.Instances.FindIndex(i => doc.TypeName(i.TypeHash) == "AmfMeshBuffers");
        if (headerIndex < 0 || buffersIndex < 0)
            throw new InvalidDataException("This mesh keeps its data in another file.");

        // Only the level with the lowest index is read. The other levels are the same
        // model at another detail and would draw it on top of itself.
        List<object?> lods = (List<object?>)((Dictionary<string, object?>)doc.Read(headerIndex))["LodGroups"];
        // First throws if there are no LOD groups. The position of the chosen group in the
        // original list is kept in lodAt for the Locate path of the submesh ids.
        Dictionary<string, object?> lod = lods.OfType<Dictionary<string, object?>>()
            .OrderBy(l => Convert.ToUInt32(l["LODIndex"])).First();
        int lodAt = lods.IndexOf(lod);
        var sections = ((List<object?>)lod["Meshes"]).OfType<Dictionary<string, object?>>().ToList();

        byte[] b = doc.Buffer;
        AdfInstance bufInst = doc.Instances[buffersIndex];
        (int At, int Len) Region(string kind, int index)
        {
            // The Data field of a buffer entry holds a 32-bit offset, then at p + 8 a 64-bit
            // length. The offset is relative to the buffers instance, which is itself relative to
            // doc.Base.
            int p = doc.Locate(buffersIndex, kind, index, "Data");
            uint offset = BitConverter.ToUInt32(b, p);
            int length = (int)BitConverter.ToUInt64(b, p + 8);
            return (doc.Base + (int)bufInst.Offset + (int)offset, length);
        }

        var positions = new List<float>();
        var normalsOut = new List<float>();
        var uvs = new List<float>();
        var indices = new List<int>();
        var meshSections = new List<MeshSection>();
        foreach (Dictionary<string, object?> s in sections)
        {
            int vertices = (int)Convert.ToUInt32(s["VertexCount"]);
            int indexCount = (int)Convert.ToUInt32(s["IndexCount"]);
            // Positions hold three floats per vertex. For example, after a first section with 100
            // vertices the second section starts at vertex 100, and its indices are shifted by
            // that much.
            int baseVertex = positions.Count / 3;

            // at maps a stream index to a vertex buffer slot, and offsets gives where that stream
            // begins inside the buffer.
            var at = ((List<object?>)s["VertexBufferIndices"]).Select(Convert.ToInt32).ToList();
            var offsets = ((List<object?>)s["VertexStreamOffsets"]).Select(x => (int)Convert.ToUInt32(x)).ToList();
            var streams = ((List<object?>)s["StreamAttributes"]).OfType<Dictionary<string, object?>>().ToList();

            // The arrays start zeroed, so a section without UVs or normals keeps zeros there while
            // staying aligned with its positions.
            float[] pos = new float[vertices * 3], nrm = new float[vertices * 3], uv = new float[vertices * 2];
            // Only the first attribute of each usage is decoded, and later ones of the same usage
            // are ignored.
            bool gotPos = false, gotUv = false, gotNormal = false;
            foreach (var attr in streams)
            {
                int attrUse = EnumValue(attr["Usage"]);
                int attrFormat = EnumValue(attr["Format"]);
                int stream = Convert.ToInt32(attr["StreamIndex"]);
                int blockOffset = Convert.ToInt32(attr["StreamOffset"]);
                int stride = Convert.ToInt32(attr["StreamStride"]);
                var packing = ((List<object?>)attr["PackingData"]).Select(Convert.ToByte).ToArray();
                // The first eight packing bytes are read as two floats, the U and V scales; the U
                // scale also scales positions.
                float su = BitConverter.ToSingle(packing, 0), sv = BitConverter.ToSingle(packing, 4);
                // An attribute naming a stream beyond the listed buffers is skipped.
                if (stream >= at.Count) continue;
                var (buffer, length) = Region("VertexBuffers", at[stream]);
                // Vertex v of this attribute is read at start + v * stride.
                int start = buffer + offsets[stream] + blockOffset;

                if (attrUse == UsagePosition && !gotPos)
                {
                    gotPos = true;
                    for (int v = 0; v < vertices; v++)
                    {
                        int p = start + v * stride;
                        Read3(b, p, attrFormat, su, pos.AsSpan(v * 3, 3));
                    }
                }
                else if (attrUse == UsageTexCoord && !gotUv)
                {
                    gotUv = true;
                    for (int v = 0; v < vertices; v++)
                        Read2(b, start + v * stride, attrFormat, su == 0 ? 1 : su, sv == 0 ? 1 : sv, uv.AsSpan(v * 2, 2));
                }
                else if (attrUse == UsageNormal && !gotNormal)
                {
                    gotNormal = true;
                    for (int v = 0; v < vertices; v++)
                        ReadNormal(b, start + v * stride, attrFormat, nrm.AsSpan(v * 3, 3));
                }
            }
            // A section without positions adds no vertices, indices or submeshes, which keeps
            // baseVertex in step with the arrays.
            if (!gotPos) continue;

            positions.AddRange(pos);
            normalsOut.AddRange(nrm);
            uvs.AddRange(uv);

            int ibSlot = Convert.ToInt32(s["IndexBufferIndex"]);
            int ibStride = Convert.ToInt32(s["IndexBufferStride"]);
            int ibOffset = (int)Convert.ToUInt32(s["IndexBufferOffset"]);
            int ibStart = Region("IndexBuffers", ibSlot).At;
            // Where this section's indices begin in the combined list. Submesh ranges are relative
            // to it.
            int indexAt = indices.Count;
            for (int i = 0; i < indexCount; i++)
            {
                int p = ibStart + ibOffset + i * ibStride;
                // A stride of 4 reads 32-bit indices and any other stride reads 16-bit ones. The
                // base vertex is then added, so stored index 5 with base 100 becomes 105.
                indices.Add(baseVertex + (int)(ibStride == 4 ? BitConverter.ToUInt32(b, p) : BitConverter.ToUInt16(b, p)));
            }
            var subs = (s.GetValueOrDefault("SubMeshes") as List<object?> ?? new List<object?>())
                .OfType<Dictionary<string, object?>>().ToList();
            // A section without submeshes is drawn as one.
            if (subs.Count == 0) meshSections.Add(new MeshSection(0, indexAt, indexCount));
            for (int k = 0; k < subs.Count; k++)
            {
                var sub = subs[k];
                // The submesh id is read as the raw 32-bit value in the header instance, using the
                // chosen LOD's position and the section's position in the sections list.
                uint id = BitConverter.ToUInt32(b, doc.Locate(headerIndex, "LodGroups", lodAt, "Meshes", sections.IndexOf(s),
                    "SubMeshes", k, "SubMeshId"));
                // IndexStreamOffset counts indices from the start of the section, so adding
                // indexAt makes it an offset into the combined index array.
                int start = (int)Convert.ToUInt32(sub["IndexStreamOffset"]);
                int n = (int)Convert.ToUInt32(sub["IndexCount"]);
                meshSections.Add(new MeshSection(id, indexAt + start, n));
            }
        }
        return new GameMesh
        {
            Positions = positions.ToArray(),
            Normals = normalsOut.ToArray(),
            Uvs = uvs.ToArray(),
            Indices = indices.ToArray(),
            Sections = meshSections,
        };
    }

    /// <summary>Enum fields come either as their names or as numbers.</summary>
    private static int EnumValue(object? v) => v switch
    {
        string s => s switch
        {
            "AmfUsage_Position" => UsagePosition,
            "AmfUsage_TextureCoordinate" => UsageTexCoord,
            "AmfUsage_Normal" => UsageNormal,
            _ when s.StartsWith("AmfFormat_", StringComparison.Ordinal) => FormatOf(s),
            _ => -1,
        },
        uint u => (int)u,
        _ => Convert.ToInt32(v),
    };

    /// <summary>
    /// An unknown format name gives -1. Read3 and Read2 reject that code, and ReadNormal falls back
    /// to its default for it.
    /// </summary>
    private static int FormatOf(string name) => name switch
    {
        "AmfFormat_R32G32B32_FLOAT" => R32G32B32Float,
        "AmfFormat_R16G16B16_SNORM" => R16G16B16Snorm,
        "AmfFormat_R16G16B16A16_SNORM" => R16G16B16A16Snorm,
        "AmfFormat_R32G32_FLOAT" => R32G32Float,
        "AmfFormat_R16G16_SNORM" => R16G16Snorm,
        "AmfFormat_R16G16_FLOAT" => R16G16Float,
        "AmfFormat_R16G16_UNORM" => R16G16Unorm,
        "AmfFormat_R32_UNIT_VEC_AS_FLOAT" => R32UnitVecAsFloat,
        "AmfFormat_R8G8B8A8_SNORM" => R8G8B8A8Snorm,
        "AmfFormat_R8G8B8A8_UNORM" => R8G8B8A8Unorm,
        _ => -1,
    };

    /// <summary>
    /// Dividing by 32767 maps -32768 slightly below -1, so the result is clamped to -1.
    /// </summary>
    private static float Snorm(byte[] b, int at) => Math.Max(-1f, BitConverter.ToInt16(b, at) / 32767f);

    private static void Read3(byte[] b, int at, int format, float scale, Span<float> o)
    {
        switch (format)
        {
            // Only the first three components are read for either layout, and a scale of zero
            // means unscaled.
            case R16G16B16Snorm or R16G16B16A16Snorm:
                float s = scale == 0 ? 1 : scale;
                o[0] = Snorm(b, at) * s;
                o[1] = Snorm(b, at + 2) * s;
                o[2] = Snorm(b, at + 4) * s;
                break;
            case R32G32B32Float:
                o[0] = BitConverter.ToSingle(b, at);
                o[1] = BitConverter.ToSingle(b, at + 4);
                o[2] = BitConverter.ToSingle(b, at + 8);
                break;
            // An unsupported position format aborts the whole mesh read, not just the section.
            default: throw new InvalidDataException($"Position format {format} isn't supported.");
        }
    }

    private static void Read2(byte[] b, int at, int format, float su, float sv, Span<float> o)
    {
        switch (format)
        {
            case R16G16Snorm:
                o[0] = Snorm(b, at) * su;
                o[1] = Snorm(b, at + 2) * sv;
                break;
            case R16G16Unorm:
                // Maps 0..65535 onto 0..1 before scaling.
                o[0] = BitConverter.ToUInt16(b, at) / 65535f * su;
                o[1] = BitConverter.ToUInt16(b, at + 2) / 65535f * sv;
                break;
            case R16G16Float:
                o[0] = (float)BitConverter.ToHalf(b, at) * su;
                o[1] = (float)BitConverter.ToHalf(b, at + 2) * sv;
                break;
            case R32G32Float:
                o[0] = BitConverter.ToSingle(b, at) * su;
                o[1] = BitConverter.ToSingle(b, at + 4) * sv;
                break;
            default: throw new InvalidDataException($"Texture coordinate format {format} isn't supported.");
        }
    }

    /// <summary>
    /// The normal is packed into a single 32-bit float: the fractional parts of the value
    /// divided by 1, 256 and 256 * 256 each give one axis. Mapped to -1..1 and normalized
    /// it is the unit normal.
    /// </summary>
    public static void UnpackUnitVector(float packed, Span<float> o)
    {
        // Example: for packed = 384.75, fa is 0.75 and maps to 0.5. fb is the fraction of 1.50293,
        // about 0.50293, and maps to about 0.00586. fc is about 0.00587 and maps to about
        // -0.98826.
        float fa = packed - MathF.Floor(packed);
        float fb = packed / 256f; fb -= MathF.Floor(fb);
        float fc = packed / 65536f; fc -= MathF.Floor(fc);
        o[0] = fa * 2 - 1;
        o[1] = fb * 2 - 1;
        o[2] = fc * 2 - 1;
        // With the example above, the length is about 1.1076, and each axis is divided by it.
        // Lengths near zero are left undivided to avoid blowing up.
        float len = MathF.Sqrt(o[0] * o[0] + o[1] * o[1] + o[2] * o[2]);
        if (len > 0.0001f) { o[0] /= len; o[1] /= len; o[2] /= len; }
    }

    private static void ReadNormal(byte[] b, int at, int format, Span<float> o)
    {
        switch (format)
        {
            case R32UnitVecAsFloat:
                UnpackUnitVector(BitConverter.ToSingle(b, at), o);
                break;
            case R8G8B8A8Snorm:
                // A byte of -128 gives slightly below -1 and is not clamped. The fourth byte is
                // ignored.
                o[0] = (sbyte)b[at] / 127f;
                o[1] = (sbyte)b[at + 1] / 127f;
                o[2] = (sbyte)b[at + 2] / 127f;
                break;
            case R8G8B8A8Unorm:
                // Maps byte 0 to -1 and byte 255 to 1.
                o[0] = b[at] / 127.5f - 1;
                o[1] = b[at + 1] / 127.5f - 1;
                o[2] = b[at + 2] / 127.5f - 1;
                break;
            case R32G32B32Float:
                o[0] = BitConverter.ToSingle(b, at);
                o[1] = BitConverter.ToSingle(b, at + 4);
                o[2] = BitConverter.ToSingle(b, at + 8);
                break;
            // An unknown normal format gives (0, 1, 0) instead of throwing, so the mesh still
            // loads with upward normals.
            default: o[0] = 0; o[1] = 1; o[2] = 0; break;
        }
    }
}
