/*
 * Parses a binary ADF buffer in place. Parse finds the header signature within the first 64 bytes,
 * and ReadHeader then fills the member-name table, the string-hash table, the type definitions and
 * the instance table, with every offset taken relative to that signature position. Read then walks
 * an instance's type recursively into dictionaries, lists and primitive values. Locate follows a
 * path of member names and indices to an absolute byte position in Buffer. Type hashes resolve
 * through the file's own Types and a fixed table of primitive hashes, and SizeOf uses both to get
 * element strides.
 */
using System.IO;
using System.Text;

namespace Deadeye.GameData;

/// <summary>
/// An Avalanche ADF document.
/// </summary>
public sealed class AdfDocument
{
    /// <summary>
    /// The whole input array, held by reference, so Buffer and later reads see the same bytes that
    /// were parsed.
    /// </summary>
    byte[] _d;
    /// <summary>
    /// Position of the signature in _d; all header, type and instance offsets are relative to it.
    /// For example, with the signature at 16, header offset 4 is read from _d[20].
    /// </summary>
    int _base;

    public Dictionary<uint, AdfType> Types { get; } = new();
    public List<AdfInstance> Instances { get; } = new();
    /// <summary>
    /// Member-name table, indexed by the 64-bit name values stored in type, member and instance
    /// records.
    /// </summary>
    public string[] Names { get; private set; } = Array.Empty<string>();
    /// <summary>
    /// Maps stored hashes back to text, so that StringHash values read as strings.
    /// </summary>
    public Dictionary<ulong, string> StringHashes { get; } = new();
    public string Comment { get; private set; } = "";

    private AdfDocument(byte[] data, int basePos)
    {
        _d = data;
        _base = basePos;
    }

    /// <summary>
    /// Only start positions 0 through 60 are tried, because of the condition i + 4 &lt;=
    /// min(length, 64), so a short prefix before the header is tolerated.
    /// </summary>
    public static AdfDocument Parse(byte[] data)
    {
        var basePos = -1;
        for (var i = 0; i + 4 <= Math.Min(data.Length, 64); i++)
            if (data[i] == 0x20 && data[i + 1] == 'F' && data[i + 2] == 'D' && data[i + 3] == 'A')
            {
                basePos = i;
                break;
            }
        if (basePos < 0)
            throw new InvalidDataException("Not an ADF document.");

        var doc = new AdfDocument(data, basePos);
        doc.ReadHeader();
        return doc;
    }

    /// <summary>
    /// Both readers add _base and use BitConverter, so they decode in the machine's byte order.
    /// </summary>
    uint U32(long at) => BitConverter.ToUInt32(_d, (int)(_base + at));
    ulong U64(long at) => BitConverter.ToUInt64(_d, (int)(_base + at));

    void ReadHeader()
    {
        // The signature occupies header bytes 0 to 3, the version is at 4, and four count/offset
        // pairs follow at 8 through 36; only version 4 is accepted.
        var version = U32(4);
        if (version != 4)
            throw new InvalidDataException($"Unsupported ADF version {version}.");

        var numInstances = U32(8);
        var offInstances = U32(12);
        var numTypes = U32(16);
        var offTypes = U32(20);
        var numStrings = U32(24);
        var offStrings = U32(28);
        var numMemberNames = U32(32);
        var offMemberNames = U32(36);

        // Comment
        var comment = _base + 64;
        // The comment is a null-terminated ASCII string that starts at header offset 64.
        var cEnd = Array.IndexOf(_d, (byte)0, comment);
        Comment = cEnd > comment ? Encoding.ASCII.GetString(_d, comment, cEnd - comment) : "";

        // Member names, length-prefixed
        var names = new string[numMemberNames];
        // Names are stored as one length byte per name, followed by the names, each with a
        // one-byte terminator, hence len + 1. For example, with lengths 3 and 5 at offset 100, the
        // first name starts at 102 and the second at 106.
        long p = offMemberNames + numMemberNames;
        for (var i = 0; i < numMemberNames; i++)
        {
            var len = _d[_base + offMemberNames + i];
            names[i] = Encoding.ASCII.GetString(_d, (int)(_base + p), len);
            p += len + 1;
        }
        Names = names;

        // String hash table
        if (numStrings > 0)
        {
            // The null-terminated strings come first and are followed directly by one 8-byte hash
            // per string in the same order, so p ends the first loop where the hashes start.
            var strings = new string[numStrings];
            p = offStrings;
            for (var i = 0; i < numStrings; i++)
            {
                var s = (int)(_base + p);
                var end = Array.IndexOf(_d, (byte)0, s);
                strings[i] = Encoding.ASCII.GetString(_d, s, end - s);
                p += end - s + 1;
            }
            for (var i = 0; i < numStrings; i++)
            {
                StringHashes[U64(p)] = strings[i];
                p += 8;
            }
        }

        // Type definitions
        p = offTypes;
        for (var i = 0; i < numTypes; i++)
        {
            // Each type record has a 40-byte head: Name at 16 is an 8-byte name index, and sub at
            // 36 counts the entries that follow.
            var t = new AdfType
            {
                Meta = (AdfMeta)U32(p),
                Size = U32(p + 4),
                Align = U32(p + 8),
                Hash = U32(p + 12),
                Name = Name(U64(p + 16)),
                ElementHash = U32(p + 28),
                ElementLength = U32(p + 32),
            };
            var sub = U32(p + 36);
            p += 40;

            // Only enumerations (12-byte entries: name index, then value at 8) and structures
            // (32-byte entries) have entries read here.
            switch (t.Meta)
            {
                case AdfMeta.Enumeration:
                    for (var e = 0; e < sub; e++)
                    {
                        t.EnumValues[U32(p + 8)] = Name(U64(p));
                        p += 12;
                    }
                    break;
                case AdfMeta.Structure:
                    for (var m = 0; m < sub; m++)
                    {
                        // The low 24 bits give the member's byte offset and the high 8 bits its
                        // bit offset; for example, 0x03000010 gives Offset 16 and BitOffset 3.
                        var packed = U32(p + 16);
                        t.Members.Add(new AdfMember
                        {
                            Name = Name(U64(p)),
                            TypeHash = U32(p + 8),
                            Offset = packed & 0xFFFFFFu,
                            BitOffset = (int)(packed >> 24),
                        });
                        p += 32;
                    }
                    break;
            }
            // A later type with the same hash replaces an earlier one.
            Types[t.Hash] = t;
        }

        // Instance table
        p = offInstances;
        // Each instance record is 24 bytes, with the type hash at 4, the data offset at 8, the
        // size at 12 and the name index at 16.
        for (var i = 0; i < numInstances; i++)
        {
            Instances.Add(new AdfInstance(
                Name: Name(U64(p + 16)),
                TypeHash: U32(p + 4),
                Offset: U32(p + 8),
                Size: U32(p + 12)));
            p += 24;
        }
    }

    /// <summary>
    /// An index past the table becomes "#n" instead of throwing.
    /// </summary>
    string Name(ulong index) => index < (ulong)Names.Length ? Names[(int)index] : $"#{index}";

    /// <summary>
    /// Checks the file's types before primitives and falls back to the hex hash; it is used in
    /// error messages.
    /// </summary>
    public string TypeName(uint hash) => Types.TryGetValue(hash, out var t)
        ? t.Name
        : Primitives.TryGetValue(hash, out var prim)
            ? prim.Name
            : $"0x{hash:X8}";

    /// <summary>
    /// Unknown hashes throw here, which stops array indexing in Locate and array reads in
    /// ReadValue.
    /// </summary>
    public int SizeOf(uint hash)
    {
        if (Primitives.TryGetValue(hash, out var p))
            return p.Size;
        if (Types.TryGetValue(hash, out var t))
            return (int)t.Size;
        throw new InvalidDataException($"Unknown ADF type 0x{hash:X8}.");
    }

    /// <summary>
    /// ReadValue switches on these names, so the names here and that switch must match. "String"
    /// takes 8 bytes of layout, but only a 32-bit instance-relative offset is read; "void" has no
    /// switch arm and reads as null.
    /// </summary>
    static readonly Dictionary<uint, (string Name, int Size)> Primitives = new()
    {
        [211976733u] = ("uint8", 1),
        [1477249634u] = ("int8", 1),
        [2261865149u] = ("uint16", 2),
        [3510620051u] = ("int16", 2),
        [123620943u] = ("uint32", 4),
        [422569523u] = ("int32", 4),
        [2704924703u] = ("uint64", 8),
        [2940286287u] = ("int64", 8),
        [1964352007u] = ("float", 4),
        [3322541667u] = ("double", 8),
        [2304071742u] = ("String", 8),
        [3741223149u] = ("void", 0),
    };

    public int Base => _base;
    public byte[] Buffer => _d;

    /// <summary>
    /// Byte offset of a value reached through (member name | index) steps.
    /// </summary>
    public int Locate(int instance, params object[] path)
    {
        // The variable start stays at the instance offset because array data offsets are relative
        // to the instance start, not to the enclosing value.
        var inst = Instances[instance];
        long at = inst.Offset, start = inst.Offset;
        uint typeHash = inst.TypeHash;
        foreach (var step in path)
        {
            if (!Types.TryGetValue(typeHash, out var type))
                throw new InvalidDataException($"Can't step into {TypeName(typeHash)} with {step}.");
            switch (step)
            {
                // A member step adds only the byte offset; BitOffset is ignored, so the result
                // points at the containing word.
                case string name:
                    var m = type.Members.FirstOrDefault(x => x.Name == name)
                         ?? throw new InvalidDataException($"{type.Name} has no member {name}.");
                    at += m.Offset;
                    typeHash = m.TypeHash;
                    break;
                case int i when type.Meta == AdfMeta.Array:
                    // An array header holds a uint32 data offset at 0 and a uint64 count at 8. For
                    // example, with data offset 0x40, element size 4 and i = 2, at becomes start +
                    // 0x48.
                    var count = U64(at + 8);
                    if (i < 0 || (ulong)i >= count)
                        throw new InvalidDataException($"Index {i} is outside {type.Name} ({count} items).");
                    at = (long)(start + U32(at)) + (long)i * SizeOf(type.ElementHash);
                    typeHash = type.ElementHash;
                    break;
                // Inline elements sit in place, and ElementLength is the bound.
                case int i when type.Meta == AdfMeta.InlineArray:
                    if (i < 0 || i >= (long)type.ElementLength)
                        throw new InvalidDataException($"Index {i} is outside {type.Name}.");
                    at += (long)i * SizeOf(type.ElementHash);
                    typeHash = type.ElementHash;
                    break;
                default:
                    throw new InvalidDataException($"Can't step into {type.Name} with {step}.");
            }
        }
        // The checked cast throws OverflowException if the absolute position exceeds the int
        // range.
        return checked((int)(_base + at));
    }

    /// <summary>Parse an instance into a tree of nested dictionaries and lists.</summary>
    public object? Read(AdfInstance inst) => ReadValue(inst.TypeHash, inst.Offset, inst.Offset, 0, 0);

    /// <summary>
    /// With no argument, reads the first instance.
    /// </summary>
    public object? Read(int index = 0) => Read(Instances[index]);

    object? ReadValue(uint typeHash, long at, long instStart, int bitOffset, int depth)
    {
        // The depth limit stops self-referencing types from recursing without end.
        if (depth > 64) throw new InvalidDataException("ADF nesting too deep.");

        if (Primitives.TryGetValue(typeHash, out var p))
        {
            var o = (int)(_base + at);
            return p.Name switch
            {
                "uint8" => _d[o],
                "int8" => (sbyte)_d[o],
                "uint16" => BitConverter.ToUInt16(_d, o),
                "int16" => BitConverter.ToInt16(_d, o),
                "uint32" => BitConverter.ToUInt32(_d, o),
                "int32" => BitConverter.ToInt32(_d, o),
                "uint64" => BitConverter.ToUInt64(_d, o),
                "int64" => BitConverter.ToInt64(_d, o),
                "float" => BitConverter.ToSingle(_d, o),
                "double" => BitConverter.ToDouble(_d, o),
                "String" => ReadCString(instStart + BitConverter.ToUInt32(_d, o)),
                _ => null,
            };
        }

        // An unknown hash yields a placeholder string, so the rest of the structure is still read.
        if (!Types.TryGetValue(typeHash, out var t))
            return $"<unknown type 0x{typeHash:X8}>";

        switch (t.Meta)
        {
            case AdfMeta.Structure:
            {
                // Members are added in declaration order, and a duplicate name overwrites the
                // earlier value.
                var obj = new Dictionary<string, object?>(t.Members.Count);
                foreach (var m in t.Members)
                    obj[m.Name] = ReadValue(m.TypeHash, at + m.Offset, instStart, m.BitOffset, depth + 1);
                return obj;
            }
            case AdfMeta.Array:
            {
                // A zero offset or a zero count gives an empty list, and counts above 2,000,000
                // are rejected before any element is read.
                var rel = U32(at);
                var count = U64(at + 8);
                var list = new List<object?>();
                if (rel == 0 || count == 0) return list;
                if (count > 2_000_000) throw new InvalidDataException("ADF array too large.");
                var elementSize = SizeOf(t.ElementHash);
                for (ulong i = 0; i < count; i++)
                    list.Add(ReadValue(t.ElementHash, instStart + rel + (long)i * elementSize, instStart, 0, depth + 1));
                return list;
            }
            case AdfMeta.InlineArray:
            {
                var elementSize = SizeOf(t.ElementHash);
                var list = new List<object?>((int)t.ElementLength);
                for (var i = 0; i < t.ElementLength; i++)
                    list.Add(ReadValue(t.ElementHash, at + i * elementSize, instStart, 0, depth + 1));
                return list;
            }
            case AdfMeta.String:
                // uint32 relative to instance start
                return ReadCString(instStart + U32(at));
            // Size 8 selects a 64-bit hash and any other size a 32-bit one; an unmatched hash is
            // returned as the number itself.
            case AdfMeta.StringHash:
            {
                var h = t.Size == 8 ? U64(at) : U32(at);
                return StringHashes.TryGetValue(h, out var s) ? s : (object)h;
            }
            case AdfMeta.Enumeration:
            {
                var v = U32(at);
                // An unnamed value is returned as the raw uint.
                return t.EnumValues.TryGetValue(v, out var name) ? name : (object)v;
            }
            case AdfMeta.BitField:
            {
                // Reads a container of t.Size bytes (1, 2 or 8, otherwise 4), shifts it by the
                // member's bit offset and masks it to ElementLength bits (0 counts as 1). For
                // example, 0b10110000 with bit offset 4 and width 3 gives 0b011, which is 3.
                ulong v = t.Size switch
                {
                    1 => _d[_base + at],
                    2 => BitConverter.ToUInt16(_d, (int)(_base + at)),
                    8 => U64(at),
                    _ => U32(at),
                };
                var width = (int)(t.ElementLength == 0 ? 1 : t.ElementLength);
                return (v >> bitOffset) & (width >= 64 ? ulong.MaxValue : (1UL << width) - 1);
            }
            // Pointers are not followed, only formatted.
            case AdfMeta.Pointer:
                return $"<pointer 0x{U64(at):X}>";
            default:
                return $"<{t.Meta}>";
        }
    }

    /// <summary>
    /// The offset is relative to _base. An out-of-range start or a missing terminator gives "", and
    /// text is decoded as UTF-8, unlike the ASCII header names.
    /// </summary>
    string ReadCString(long at)
    {
        var o = (int)(_base + at);
        if (o < 0 || o >= _d.Length) return "";
        var end = Array.IndexOf(_d, (byte)0, o);
        return end < 0 ? "" : Encoding.UTF8.GetString(_d, o, end - o);
    }
}
