namespace Deadeye.GameData;

/// <summary>
/// Encodes BC1 and BC3 from BGRA pixels, block by block.
/// </summary>
/// <remarks>
/// Mirrors DecodeBc: the alpha block uses its eight-level mode, with
/// three-bit indices from the low end. Blocks are independent, so large
/// textures are encoded a row of blocks at a time in parallel.
/// </remarks>
public static partial class BcEncoder
{
    /// <summary>BC1, eight bytes a block: a colour, another colour, sixteen
    /// two-bit picks.</summary>
    public static byte[] EncodeBc1(byte[] bgra, int width, int height)
        => Encode(bgra, width, height, alpha: false);

    /// <summary>BC3, sixteen bytes a block: the alpha block, then the
    /// colour one.</summary>
    public static byte[] EncodeBc3(byte[] bgra, int width, int height)
        => Encode(bgra, width, height, alpha: true);

    private static byte[] Encode(byte[] bgra, int width, int height, bool alpha)
    {
        int blocksX = Math.Max(1, (width + 3) / 4), blocksY = Math.Max(1, (height + 3) / 4);
        int blockSize = alpha ? 16 : 8;
        var output = new byte[blocksX * blocksY * blockSize];

        // Each call writes only its own row's blocks and has its own stack buffer, so rows can run
        // concurrently. The 1024-block threshold is reached by a 128x128 image.
        void blockRow(int by)
        {
            Span<byte> px = stackalloc byte[64];
            for (int bx = 0; bx < blocksX; bx++)
            {
                // Off-image texels repeat the nearest ones, so edges don't drag.
                for (int py = 0; py < 4; py++)
                for (int x = 0; x < 4; x++)
                {
                    // For a 6-wide image, the second block's columns 6 and 7 reuse column 5.
                    int nx = Math.Min(bx * 4 + x, width - 1), ny = Math.Min(by * 4 + py, height - 1);
                    int src = (ny * width + nx) * 4, dst = (py * 4 + x) * 4;
                    px[dst] = bgra[src]; px[dst + 1] = bgra[src + 1];
                    px[dst + 2] = bgra[src + 2]; px[dst + 3] = bgra[src + 3];
                }
                // Blocks are row-major. In BC3 the alpha half comes before the colour half.
                int at = (by * blocksX + bx) * blockSize;
                if (alpha) { EncodeAlpha(px, output.AsSpan(at, 8)); EncodeColor(px, output.AsSpan(at + 8, 8)); }
                else EncodeColor(px, output.AsSpan(at, 8));
            }
        }
        // Large textures spread their block rows over the cores.
        if (blocksX * blocksY >= 1024) System.Threading.Tasks.Parallel.For(0, blocksY, blockRow);
        else for (int by = 0; by < blocksY; by++) blockRow(by);
        return output;
    }

    private static void EncodeAlpha(ReadOnlySpan<byte> block, Span<byte> o)
    {
        byte min = 255, max = 0;
        for (int i = 0; i < 16; i++)
        {
            byte a = block[i * 4 + 3];
            if (a < min) min = a;
            if (a > max) max = a;
        }
        // Writing max first makes a0 > a1 whenever they differ, so the decoder takes the branch
        // whose levels this table copies. A flat block leaves every index 0, which reads back as
        // a0 in either mode.
        o[0] = max; o[1] = min;
        ulong bits = 0;
        if (max != min)
        {
            Span<int> level = stackalloc int[8];
            level[0] = max; level[1] = min;
            // Uses the same integer division as the decoder, so the chosen level is exactly the
            // value read back.
            for (int i = 1; i < 7; i++) level[1 + i] = ((7 - i) * max + i * min) / 7;
            // Nearest of the eight levels for each texel.
            for (int i = 0; i < 16; i++)
            {
                byte a = block[i * 4 + 3];
                int best = 0, bestError = int.MaxValue;
                for (int k = 0; k < 8; k++)
                {
                    int error = Math.Abs(level[k] - a);
                    // Strict less-than keeps the lower index on ties.
                    if (error < bestError) { bestError = error; best = k; }
                }
                bits |= (ulong)best << (3 * i);
            }
        }
        for (int i = 0; i < 6; i++) o[2 + i] = (byte)(bits >> (8 * i));
    }

    private static ushort To565(ReadOnlySpan<float> rgb)
    {
        // Rounds rather than truncates, so 128 maps to 16 of 31, not 15.
        int r = (int)MathF.Round(Math.Clamp(rgb[0], 0, 255) * 31f / 255f);
        int g = (int)MathF.Round(Math.Clamp(rgb[1], 0, 255) * 63f / 255f);
        int b = (int)MathF.Round(Math.Clamp(rgb[2], 0, 255) * 31f / 255f);
        return (ushort)((r << 11) | (g << 5) | b);
    }

    private static void Expand(ushort q, Span<float> rgb)
    {
        int r = (q >> 11) & 31, g = (q >> 5) & 63, b = q & 31;
        // Uses the same bit replication as the decoder, so distances are measured against the
        // colours it will actually produce.
        rgb[0] = (r << 3) | (r >> 2); rgb[1] = (g << 2) | (g >> 4); rgb[2] = (b << 3) | (b >> 2);
    }

    /// <summary>The block's sixteen colours, mapped to the best of the
    /// four the decoder will build from the two endpoints.</summary>
    private static void Choose(ReadOnlySpan<float> c, ushort q0, ushort q1, Span<int> idx)
    {
        Span<float> palette = stackalloc float[12];
        Expand(q0, palette[..3]); Expand(q1, palette[3..6]);
        // Only the four-colour palette is built. This matches the decoder when q0 > q1, or always
        // in BC3.
        for (int i = 0; i < 3; i++)
        { palette[6 + i] = (2f * palette[i] + palette[3 + i]) / 3f; palette[9 + i] = (palette[i] + 2f * palette[3 + i]) / 3f; }
        for (int i = 0; i < 16; i++)
        {
            int best = 0; float bestError = float.MaxValue;
            for (int k = 0; k < 4; k++)
            {
                // c holds three floats per texel in r, g, b order, matching To565 and Expand.
                float dr = c[i * 3] - palette[k * 3], dg = c[i * 3 + 1] - palette[k * 3 + 1], db = c[i * 3 + 2] - palette[k * 3 + 2];
                // Perceptual weights for the error.
                float e = dr * dr * 0.30f + dg * dg * 0.59f + db * db * 0.11f;
                if (e < bestError) { bestError = e; best = k; }
            }
            idx[i] = best;
        }
    }

    /// <summary>One level down: every two-by-two block averaged into one
    /// pixel, alpha included, a box filter with no gamma to get wrong.
    /// Straight layout in and out, so the same array can be decoded for a
    /// mip and handed here for the next.</summary>
    public static DecodedImage Downsample(DecodedImage img)
    {
        int width = Math.Max(1, img.Width / 2), height = Math.Max(1, img.Height / 2);
        var output = new byte[width * height * 4];
        byte[] src = img.Bgra;
        for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++)
        {
            // Clamping lets a one-pixel-wide or one-pixel-tall image average a pixel with itself.
            // An odd last row or column is dropped, so 5 wide becomes 2.
            int x0 = Math.Min(x * 2, img.Width - 1), x1 = Math.Min(x * 2 + 1, img.Width - 1);
            int y0 = Math.Min(y * 2, img.Height - 1), y1 = Math.Min(y * 2 + 1, img.Height - 1);
            int a = (y0 * img.Width + x0) * 4, b = (y0 * img.Width + x1) * 4,
                cc = (y1 * img.Width + x0) * 4, d = (y1 * img.Width + x1) * 4;
            int o = (y * width + x) * 4;
            // The +2 rounds to nearest: 1, 2, 2, 2 gives 9/4 = 2.
            for (int k = 0; k < 4; k++) output[o + k] = (byte)((src[a + k] + src[b + k] + src[cc + k] + src[d + k] + 2) / 4);
        }
        return new DecodedImage(width, height, output);
    }
}
