using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Deadeye.GameData;

/// <summary>A game texture as the asset files store it: an AVTX header, the smallest mips inline in
/// the .ddsc, and the large mips in a .hm.ddsc alongside. BC1 and BC3 textures are supported.</summary>
public sealed class GameTexture
{
    private readonly List<Level> _levels;

    private GameTexture(byte[] ddsc, byte[]? hm, List<Level> levels)
    {
        Ddsc = ddsc; Hm = hm; _levels = levels;
        Format = BitConverter.ToInt32(ddsc, 8);
        Width = BitConverter.ToUInt16(ddsc, 12);
        Height = BitConverter.ToUInt16(ddsc, 14);
        Mips = ddsc[20];
    }

    public byte[] Ddsc { get; }
    public byte[]? Hm { get; }
    public int Format { get; }
    public int Width { get; }
    public int Height { get; }
    public int Mips { get; }

    /// <summary>The large mips live in the .hm.ddsc rather than alongside the header.</summary>
    public bool HasHm => _levels.Any(l => l.Source == 1);

    /// <summary>Parse a .ddsc and its .hm.ddsc, or say why it isn't one we know how to open.</summary>
    public static GameTexture? Parse(byte[] ddsc, byte[]? hm, out string? problem)
    {
        problem = null;
        // The 128-byte minimum covers the 32-byte header plus the eight 12-byte stream entries
        // that start at offset 32.
        if (ddsc.Length < 128 || System.Text.Encoding.ASCII.GetString(ddsc, 0, 4) != "AVTX")
        {
            problem = "not a game texture"; return null;
        }
        int format = BitConverter.ToInt32(ddsc, 8);
        // These are the only codes IsBc1 and IsBc3 recognise, so anything else would have no
        // encoder in Rewrite.
        if (format is not (AvalancheTexture.Bc1 or AvalancheTexture.Bc1Srgb or AvalancheTexture.Bc3 or AvalancheTexture.Bc3Srgb))
        {
            problem = $"texture format {format}"; return null;
        }
        int width = BitConverter.ToUInt16(ddsc, 12), height = BitConverter.ToUInt16(ddsc, 14);
        int mipCount = ddsc[20], smallMips = ddsc[21];
        if (width == 0 || height == 0 || mipCount == 0 || smallMips == 0 || smallMips > mipCount)
        { problem = "unexpected texture header"; return null; }

        // Stream entries: one covering the small mips in the .ddsc itself (source 0), one per
        // large mip in the .hm.ddsc (source 1).
        var streams = new List<(int Start, int Size, int Source)>();
        // Each entry holds its start at +0, its size at +4 and its source at +11; a zero size
        // marks an unused slot.
        for (int i = 0; i < 8; i++)
        {
            int entry = 32 + i * 12;
            int size = (int)BitConverter.ToUInt32(ddsc, entry + 4);
            if (size == 0) continue;
            streams.Add(((int)BitConverter.ToUInt32(ddsc, entry), size, ddsc[entry + 11]));
        }
        // The inline stream must start right after the 128-byte header, because the small levels
        // are laid out from there.
        if (streams.Count == 0 || streams[0].Source != 0 || streams[0].Start != 128)
        { problem = "unexpected stream table"; return null; }

        var levels = new List<Level>();
        // The small levels are the last smallMips mips. With mipCount 10 and smallMips 3, mips 7
        // to 9 are inline and mips 0 to 6 are in the .hm.ddsc.
        int largeMips = mipCount - smallMips, offset = 128;
        for (int m = largeMips; m < mipCount; m++)
        {
            // Halving a non-square texture can reach 0 on one side, so each side is clamped to 1.
            int size = AvalancheTexture.LevelSize(format,
                Math.Max(1, width >> m), Math.Max(1, height >> m));
            levels.Add(new Level(m, Source: 0, Offset: offset, Size: size));
            offset += size;
        }
        // The inline levels, packed back to back, must fill stream 0 exactly and fit inside the
        // file.
        if (offset - 128 != streams[0].Size || offset > ddsc.Length)
        { problem = "the small levels don't match the header"; return null; }

        var large = streams.Skip(1).ToList();
        if (large.Count != largeMips)
        { problem = "the large levels don't match the header"; return null; }
        for (int i = 0; i < large.Count; i++)
        {
            // With 7 large mips, entry 0 is mip 6 and entry 6 is mip 0.
            int mip = large.Count - 1 - i; // file order is smallest large mip first
            int size = AvalancheTexture.LevelSize(format,
                Math.Max(1, width >> mip), Math.Max(1, height >> mip));
            if (large[i].Source != 1 || large[i].Size != size)
            { problem = "the large levels don't match the header"; return null; }
            // The length is checked only when the file is given. A missing file is reported below,
            // after the layout itself has been checked.
            if (hm is not null && large[i].Start + size > hm.Length)
            { problem = "the large-level file is too short"; return null; }
            levels.Add(new Level(mip, Source: 1, Offset: large[i].Start, Size: size));
        }
        if (largeMips > 0 && hm is null)
        { problem = "the large-level file is missing"; return null; }

        // Sorting by mip puts the largest level first. Decode relies on this to pick the largest
        // level that fits and to fall back to the last, smallest one.
        return new GameTexture(ddsc, hm, levels.OrderBy(l => l.Mip).ToList());
    }

    /// <summary>The texture decoded at the largest level that fits <paramref name="maxSize"/>
    /// on its longest side, or the smallest level when none does.</summary>
    public DecodedImage Decode(int maxSize = int.MaxValue)
    {
        var level = _levels.FirstOrDefault(l => Math.Max(Width >> l.Mip, Height >> l.Mip) <= maxSize)
                    ?? _levels[^1];
        return DecodeLevel(level);
    }

    private DecodedImage DecodeLevel(Level level)
    {
        int w = Math.Max(1, Width >> level.Mip), h = Math.Max(1, Height >> level.Mip);
        // Parse rejects a texture that has source-1 levels but no .hm.ddsc, so Hm is set whenever
        // this branch is taken.
        byte[] srcStream = level.Source == 0 ? Ddsc : Hm!;
        int srcSize = 128 + level.Size;
        var file = new byte[srcSize];
        // Only the first 32 bytes are copied, so every stream entry except the one written below
        // stays zero and is skipped as unused.
        Array.Copy(Ddsc, file, 32);
        // Declares a single level that is also the only inline one, so the file decodes as a
        // one-mip texture.
        file[20] = 1; file[21] = 1;
        BitConverter.TryWriteBytes(file.AsSpan(12), (ushort)w);
        BitConverter.TryWriteBytes(file.AsSpan(14), (ushort)h);
        BitConverter.TryWriteBytes(file.AsSpan(32), 128);
        BitConverter.TryWriteBytes(file.AsSpan(36), level.Size);
        Array.Copy(srcStream, level.Offset, file, 128, level.Size);
        return AvalancheTexture.Decode(file, 0);
    }

    /// <summary>The two streams with <paramref name="full"/> laid in: the top mip replaced by the
    /// new image, the smaller ones derived from it. Everything else is copied unchanged, so the
    /// result is the same size as what the game shipped.</summary>
    public (byte[] Ddsc, byte[]? Hm) Rewrite(DecodedImage full)
    {
        if (full.Width != Width || full.Height != Height)
            throw new ArgumentException($"The image must be {Width}×{Height} (got {full.Width}×{full.Height}).");

        // The rewrite works on copies, so this texture keeps the shipped bytes.
        var ddsc = (byte[])Ddsc.Clone();
        var hm = Hm is null ? null : (byte[])Hm.Clone();
        var img = full;
        for (int m = 0; m < Mips; m++)
        {
            // The image halves once per pass, so at pass m it has mip m's size. For example,
            // 1024×512 becomes 256×128 at mip 2.
            if (m > 0) img = BcEncoder.Downsample(img);
            var level = _levels.FirstOrDefault(l => l.Mip == m);
            if (level is null) continue;
            var encoded = IsBc3 ? BcEncoder.EncodeBc3(img.Bgra, img.Width, img.Height)
                                : BcEncoder.EncodeBc1(img.Bgra, img.Width, img.Height);
            // The encoded level must be exactly the size of the slot it replaces, or the bytes
            // after it would shift.
            if (encoded.Length != level.Size)
                throw new InvalidDataException($"Level {m} encoded to {encoded.Length} bytes, expected {level.Size}.");
            encoded.CopyTo(level.Source == 0 ? ddsc : hm!, level.Offset);
        }
        return (ddsc, hm);
    }

    public bool IsBc1 => Format is AvalancheTexture.Bc1 or AvalancheTexture.Bc1Srgb;
    public bool IsBc3 => Format is AvalancheTexture.Bc3 or AvalancheTexture.Bc3Srgb;

    private sealed record Level(int Mip, int Source, int Offset, int Size);
}
