using System.IO;
using System.IO.Compression;

namespace Deadeye.GameData;

/// <summary>
/// Avalanche engine archives. A bundle load takes an "AAF" file: 48-byte header, then the chunks,
/// each a 16-byte record (src_size, uncomp_size, total_size, tag "EWAM") followed by its data and
/// padded to total_size. A chunk with src == uncomp is stored raw; otherwise it's raw deflate.
/// The unpacked data is a SARC.
///
/// SARC version 2: after the 16-byte header, a table of entries {name_length:int32, name,
/// data_offset:int32, size:int32}, NUL-padded names; a zero name length ends the table.
/// SARC version 3: a name block at 20 whose length is at 16, then 20-byte entries
/// {name_offset, data_offset, size, …} up to the table end.
/// </summary>
public static class AvalancheBundle
{
    public const int AafChunk = 0x02000000;

    public static byte[] UnpackAaf(byte[] aaf)
    {
        // The header alone is 48 bytes.
        if (aaf.Length < 48 || System.Text.Encoding.ASCII.GetString(aaf, 0, 4) != "AAF\0")
            throw new InvalidDataException("Not an AAF bundle.");
        // Offsets follow PackAaf's layout: 4 magic + 4 version + 28-byte text = 36 for total size,
        // 40 chunk size, 44 chunk count.
        int total = BitConverter.ToInt32(aaf, 36), chunks = BitConverter.ToInt32(aaf, 44);
        var output = new MemoryStream(total);
        for (int i = 0, p = 48; i < chunks; i++)
        {
            int src = BitConverter.ToInt32(aaf, p), dst = BitConverter.ToInt32(aaf, p + 4), tot = BitConverter.ToInt32(aaf, p + 8);
            if (System.Text.Encoding.ASCII.GetString(aaf, p + 12, 4) != "EWAM")
                throw new InvalidDataException($"AAF chunk {i} has no EWAM tag.");
            // A stored chunk is copied as is, dst bytes long.
            if (src == dst) output.Write(aaf, p + 16, dst);
            else using (var z = new DeflateStream(new MemoryStream(aaf, p + 16, src), CompressionMode.Decompress)) z.CopyTo(output);
            // tot covers the 16-byte record, the data and the padding.
            p += tot;
        }
        // A truncated or overlong result is rejected.
        if (output.Length != total) throw new InvalidDataException($"AAF unpacked to {output.Length} bytes, expected {total}.");
        return output.ToArray();
    }

    public sealed record File(string Name, int Offset, int Size);

    public static List<File> ListSarc(byte[] sarc)
    {
        // Magic 00 00 00 04 'S','A','R','C', then version and table length.
        if (sarc.Length < 16
            || BitConverter.ToInt32(sarc, 0) != 4 || System.Text.Encoding.ASCII.GetString(sarc, 4, 4) != "SARC")
            throw new InvalidDataException("Not a SARC.");
        int version = BitConverter.ToInt32(sarc, 8), tableLen = BitConverter.ToInt32(sarc, 12);
        var files = new List<File>();

        if (version == 2)
        {
            // With the step's 8 and the inner 4+nameLength, each entry advances nameLength+12 bytes.
            for (int p = 16; p < 16 + tableLen; p += 8)
            {
                int nameLength = BitConverter.ToInt32(sarc, p);
                if (nameLength == 0) break;
                string name = System.Text.Encoding.ASCII.GetString(sarc, p + 4, nameLength).TrimEnd('\0');
                p += 4 + nameLength;
                files.Add(new(name, BitConverter.ToInt32(sarc, p), BitConverter.ToInt32(sarc, p + 4)));
            }
        }
        else if (version == 3)
        {
            int namesLen = BitConverter.ToInt32(sarc, 16), namesOff = 20;
            for (int p = namesOff + namesLen; p + 20 <= 16 + tableLen; p += 20)
            {
                int noff = BitConverter.ToInt32(sarc, p);
                // A v3 name runs to the next NUL in the name block.
                int end = Array.IndexOf(sarc, (byte)0, namesOff + noff);
                files.Add(new(System.Text.Encoding.ASCII.GetString(sarc, namesOff + noff, end - namesOff - noff),
                    BitConverter.ToInt32(sarc, p + 4), BitConverter.ToInt32(sarc, p + 8)));
            }
        }
        else throw new InvalidDataException($"SARC version {version} isn't supported.");
        return files;
    }

    public static byte[] Extract(byte[] sarc, File f) => sarc.AsSpan(f.Offset, f.Size).ToArray();

    /// <summary>Replace one member in place. The member MUST keep its exact size — the archive's
    /// offsets aren't rewritten. The output is the same length and the archive TOC unchanged,
    /// only the payload bytes differ.</summary>
    public static byte[] Splice(byte[] sarc, File f, byte[] replacement)
    {
        if (replacement.Length != f.Size)
            throw new ArgumentException($"{f.Name} must stay {f.Size} bytes (got {replacement.Length}).");
        // A copy, so the AAF held in Bundle stays reusable for later splices.
        var output = (byte[])sarc.Clone();
        replacement.CopyTo(output, f.Offset);
        return output;
    }

    /// <summary>Pack a SARC into an AAF: the header (version 1, total size, chunk size, chunk
    /// count), then each 32 MiB slice as a deflated chunk padded to 16 bytes.</summary>
    public static byte[] PackAaf(byte[] sarc)
    {
        const int version = 1;
        // Ceiling division: a 50 MiB SARC gives 2 chunks. An empty one gives 0.
        int chunks = (sarc.Length + AafChunk - 1) / AafChunk;
        var output = new MemoryStream(sarc.Length / 2);
        var w = new BinaryWriter(output);
        w.Write(System.Text.Encoding.ASCII.GetBytes("AAF\0"));
        w.Write(version);
        // This 28-byte text places total size at offset 36, where UnpackAaf reads it.
        w.Write(System.Text.Encoding.ASCII.GetBytes("AVALANCHEARCHIVEFORMATISCOOL"));
        w.Write(sarc.Length);
        w.Write(AafChunk);
        w.Write(chunks);
        for (int i = 0; i < chunks; i++)
        {
            int at = i * AafChunk, uncomp = Math.Min(AafChunk, sarc.Length - at);
            var z = new MemoryStream();
            // The deflater must be disposed before z.ToArray, or the final block is missing.
            // leaveOpen keeps z readable.
            using (var d = new DeflateStream(z, CompressionLevel.SmallestSize, leaveOpen: true))
                d.Write(sarc, at, uncomp);
            var blob = z.ToArray();
            // Rounds the record plus data up to 16: a 100-byte blob gives 116, then 128.
            int total = (16 + blob.Length + 15) & -16;
            w.Write(blob.Length);
            w.Write(uncomp);
            w.Write(total);
            w.Write(System.Text.Encoding.ASCII.GetBytes("EWAM"));
            w.Write(blob);
            w.Write(new byte[total - 16 - blob.Length]);
        }
        w.Flush();
        return output.ToArray();
    }
}
