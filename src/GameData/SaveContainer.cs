using System.IO.Compression;
using System.Text;

namespace Deadeye.GameData;

/// <summary>
/// The game's save containers. The outer container is:
/// <code>
/// 0x00  "SAVE"
/// 0x08  uint64 unpacked length
/// 0x10  "COMP"
/// 0x18  uint32 unpacked length
/// 0x20  ...                       zlib stream
/// </code>
/// The payload is an <see cref="AdfDocument">ADF document</see>.
/// </summary>
public static class SaveContainer
{
    /// <summary>Strip the "SAVE"/"COMP" wrapper; a file that is already the bare payload is returned as-is.</summary>
    public static byte[] Unpack(byte[] file)
    {
        // Needs the 32-byte header plus a 2-byte zlib header. Any other input comes back as the
        // same array, not a copy.
        if (file.Length < 34 || Encoding.ASCII.GetString(file, 0, 4) != "SAVE") return file;
        long unpacked = (long)BitConverter.ToUInt64(file, 8);
        if (Encoding.ASCII.GetString(file, 16, 4) != "COMP")
            throw new InvalidDataException("Unknown save container block.");
        // The zlib stream starts right after the 32-byte header, at 0x20.
        using var source = new MemoryStream(file, 32, file.Length - 32);
        using var zlib = new ZLibStream(source, CompressionMode.Decompress);
        using var output = new MemoryStream((int)Math.Min(unpacked, int.MaxValue));
        zlib.CopyTo(output);
        // Rejects both truncated and overlong streams.
        if (output.Length != unpacked)
            throw new InvalidDataException($"Save file decompressed to {output.Length} bytes, expected {unpacked}.");
        return output.ToArray();
    }

    /// <summary>
    /// Re-wrap an edited payload in <paramref name="originalFile"/>'s header. The compressed
    /// size may differ from the original; the lengths are rewritten.
    /// </summary>
    public static byte[] Pack(byte[] originalFile, byte[] unpacked)
    {
        // A bare payload comes back as a copy, so callers can edit it without touching the input
        // array.
        if (originalFile.Length < 34 || Encoding.ASCII.GetString(originalFile, 0, 4) != "SAVE") return (byte[])unpacked.Clone();
        if (Encoding.ASCII.GetString(originalFile, 16, 4) != "COMP")
            throw new InvalidDataException("Unknown save container block.");
        var output = new MemoryStream();
        // The whole original header is kept; only the two length fields are patched afterwards.
        output.Write(originalFile, 0, 32);
        // leaveOpen keeps output usable. Disposing the zlib stream flushes its end before ToArray.
        using (var zlib = new ZLibStream(output, CompressionLevel.Optimal, leaveOpen: true))
            zlib.Write(unpacked, 0, unpacked.Length);
        byte[] packed = output.ToArray();
        // Rewrites both length fields, at 0x08 as uint64 and at 0x18 as uint32.
        BitConverter.TryWriteBytes(packed.AsSpan(8), (ulong)unpacked.Length);
        BitConverter.TryWriteBytes(packed.AsSpan(24), (uint)unpacked.Length);
        return packed;
    }

    public static AdfDocument Read(string path) => AdfDocument.Parse(Unpack(File.ReadAllBytes(path)));
    public static AdfDocument Read(byte[] file) => AdfDocument.Parse(Unpack(file));
}
