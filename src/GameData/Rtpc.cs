/*
 * Parses a binary RTPC v1 buffer into a tree of nodes. Parsing records each property's name hash,
 * type and value position, and the typed accessors read the values later from the buffer on
 * demand. Parse checks the 8-byte file header and reads the root node header at offset 8. Each
 * node header is 12 bytes: name hash, property table offset, property count and child count. Child
 * headers sit after the property table.
 */
using System.Text;

namespace Deadeye.GameData;

/// <summary>
/// Stored as the last byte of each property row, and ReadNode relies on the order: every type up to
/// UChar is treated as stored inline.
/// </summary>
public enum RtpcType : byte
{
    Bool = 0, Char = 1, UChar = 2, Int16 = 3, UInt16 = 4, Int32 = 5, UInt32 = 6, Int64 = 7, UInt64 = 8,
    Float = 9, Double = 10, String = 11, Vec2 = 12, Vec3 = 13, Vec4 = 14, Quat = 15,
    Mat3x3 = 16, Mat4x4 = 17, FloatArray = 18, UInt32Array = 19, Int16Array = 20, UInt8Array = 21,
}

/// <summary>
/// ValueAt is the absolute buffer offset the accessors read from. Raw is the row's stored 32-bit
/// field, either the value itself or an offset.
/// </summary>
public sealed record RtpcProperty(uint NameHash, RtpcType Type, int ValueAt, uint Raw);

public sealed class RtpcNode
{
    public required uint NameHash { get; init; }
    public List<RtpcProperty> Properties { get; } = [];
    public List<RtpcNode> Children { get; } = [];
    /// <summary>
    /// Returns the first property with that hash, or null when none matches.
    /// </summary>
    public RtpcProperty? Prop(uint hash) => Properties.Find(p => p.NameHash == hash);
}

/// <summary>
/// Read-only RTPC v1 parser. Values are kept as offsets into the buffer.
/// </summary>
public sealed class Rtpc
{
    private Rtpc(byte[] data, RtpcNode root) { Data = data; Root = root; }
    public byte[] Data { get; }
    public RtpcNode Root { get; }

    public static Rtpc Parse(byte[] data)
    {
        // Twenty bytes is the 8-byte file header plus the 12-byte root node header.
        if (data.Length < 20 || Encoding.ASCII.GetString(data, 0, 4) != "RTPC" ||
            BitConverter.ToUInt32(data, 4) != 1)
            throw new InvalidDataException("Not an RTPC v1 file.");
        return new Rtpc(data, ReadNode(data, 8, 0));
    }

    private static RtpcNode ReadNode(byte[] d, int header, int depth)
    {
        // Caps recursion at 65 levels, so child offsets that lead back into earlier headers end in
        // an exception instead of unbounded recursion.
        if (depth > 64) throw new InvalidDataException("RTPC nesting is too deep.");
        var node = new RtpcNode { NameHash = BitConverter.ToUInt32(d, header) };
        int propsAt = BitConverter.ToInt32(d, header + 4);
        int propCount = BitConverter.ToUInt16(d, header + 8);
        int childCount = BitConverter.ToUInt16(d, header + 10);
        for (int i = 0; i < propCount; i++)
        {
            // Rows are packed at 9 bytes with no padding: hash, 32-bit field, then the type byte.
            int p = propsAt + i * 9;
            var type = (RtpcType)d[p + 8];
            uint raw = BitConverter.ToUInt32(d, p + 4);
            // Bool, Char and UChar live inline in the row; for everything else Raw is an
            // offset into the buffer.
            bool inline = type <= RtpcType.UChar;
            // For inline types ValueAt points at the row's own 32-bit field (p + 4), so accessors
            // read every type through one offset.
            node.Properties.Add(new RtpcProperty(BitConverter.ToUInt32(d, p), type, (int)(inline ? (uint)(p + 4) : raw), raw));
        }
        // The child header table starts at the next 4-byte boundary: props at 100 with 3 rows end
        // at 127, so children begin at 128.
        int childTable = Align4(propsAt + propCount * 9);
        for (int i = 0; i < childCount; i++)
            node.Children.Add(ReadNode(d, childTable + i * 12, depth + 1));
        return node;
    }

    private static int Align4(int v) => (v + 3) & ~3;

    public float Float(RtpcProperty p) => BitConverter.ToSingle(Data, p.ValueAt);
    public uint UInt(RtpcProperty p) => BitConverter.ToUInt32(Data, p.ValueAt);
    public string? String(RtpcProperty p)
    {
        if (p.Type != RtpcType.String || p.ValueAt <= 0 || p.ValueAt >= Data.Length) return null;
        int end = Array.IndexOf(Data, (byte)0, p.ValueAt);
        return end < 0 ? null : Encoding.UTF8.GetString(Data, p.ValueAt, end - p.ValueAt);
    }
    public float[] Floats(RtpcProperty p)
    {
        if (p.Type != RtpcType.FloatArray) return [];
        // Arrays begin with a 32-bit element count, followed by that many 4-byte elements.
        int n = BitConverter.ToInt32(Data, p.ValueAt);
        var r = new float[n];
        for (int i = 0; i < n; i++) r[i] = BitConverter.ToSingle(Data, p.ValueAt + 4 + i * 4);
        return r;
    }
    public uint[] UInts(RtpcProperty p)
    {
        if (p.Type != RtpcType.UInt32Array) return [];
        int n = BitConverter.ToInt32(Data, p.ValueAt);
        var r = new uint[n];
        for (int i = 0; i < n; i++) r[i] = BitConverter.ToUInt32(Data, p.ValueAt + 4 + i * 4);
        return r;
    }
    public float[] Vec(RtpcProperty p)
    {
        // Matrices come back flattened in stored order. Any other type yields an empty array.
        int n = p.Type switch { RtpcType.Vec2 => 2, RtpcType.Vec3 => 3, RtpcType.Vec4 => 4, RtpcType.Mat3x3 => 9, RtpcType.Mat4x4 => 16, _ => 0 };
        var r = new float[n];
        for (int i = 0; i < n; i++) r[i] = BitConverter.ToSingle(Data, p.ValueAt + i * 4);
        return r;
    }

    public IEnumerable<RtpcNode> Walk() => Walk(Root);
    /// <summary>
    /// Pre-order and depth-first: a node, then each child's whole subtree in list order.
    /// </summary>
    private static IEnumerable<RtpcNode> Walk(RtpcNode n)
    {
        yield return n;
        foreach (var c in n.Children) foreach (var d in Walk(c)) yield return d;
    }
}
