using System.IO;
using System.Runtime.InteropServices;

namespace Deadeye.GameData;

/// <summary>
/// Decoding for Avalanche's own texture container, .avtx. Verified against
/// the bucks in shipping data one format code at a time (BC1/BC3 against
/// KTX2 exports of the same maps, RGBA8 against an extraction) and inverted
/// on our own bytes to make sure the table tells the truth in both
/// directions.
/// </summary>
/// <remarks>
/// ASCII "AVTX" + uint32 version + uint32 format + uint16 width +
/// uint16 height + uint16 depth + uint16 layers + uint8 mips + 11 bytes,
/// then the first mip's absolute file offset and the pixel data's size as
/// little-endian int32s. Most data is in line; some ship their pixels in a
/// .avtc of the same handle, which for now are simply said so.
/// </remarks>
public static class AvalancheTexture
{
    public const int Bc1 = 71, Bc1Srgb = 72, Bc3 = 77, Bc3Srgb = 78,
        Rgba8 = 28, Rgba8Srgb = 29, Bgra8 = 87, Bgra8Srgb = 91;

    /// <summary>Format, width, height,
    /// mip count for the handful of things we want to know without paying to
    /// decode.</summary>
    public static (int Format, int Width, int Height, int Mips) Header(byte[] avtx)
    {
        // Anything shorter than 128 bytes is rejected outright, since the pixel offset and size
        // are read from bytes 32 and 36 and would otherwise fall outside the array.
        if (avtx.Length < 128 || new string(System.Text.Encoding.ASCII.GetChars(avtx, 0, 4)) != "AVTX")
            throw new InvalidDataException("Not a game texture (AVTX).");
        // Format at byte 8, width and height at 12 and 14, and the mip count as a single byte at
        // 20.
        return (BitConverter.ToInt32(avtx, 8),
            BitConverter.ToUInt16(avtx, 12), BitConverter.ToUInt16(avtx, 14), avtx[20]);
    }

    public static DecodedImage Decode(byte[] avtx, int mip = 0)
    {
        var (format, width, height, mips) = Header(avtx);
        int offset = BitConverter.ToInt32(avtx, 32);
        int size = BitConverter.ToInt32(avtx, 36);
        // An offset inside the 128-byte header, or data running past the end, means the pixels
        // aren't in this array.
        if (offset < 128 || offset + size > avtx.Length)
            throw new InvalidDataException("This texture keeps its pixels in another file.");
        // A request past the last level gets the smallest one, and a header claiming zero mips is
        // treated as one.
        mip = Math.Clamp(mip, 0, Math.Max(0, mips - 1));
        // Offsets aren't stored: each lower mip follows the one before,
        // back to back from the stored offset.
        int at = offset, w = width, h = height;
        // For example, 256x64 at mip 3 skips 256x64, 128x32 and 64x16 and lands on 32x8. Each side
        // stops halving at 1.
        for (int i = 0; i < mip; i++)
        {
            at += LevelSize(format, w, h);
            w = Math.Max(1, w / 2);
            h = Math.Max(1, h / 2);
        }
        if (at + LevelSize(format, w, h) > avtx.Length)
            throw new InvalidDataException("The texture is shorter than its header says.");

        return format switch
        {
            Bc1 or Bc1Srgb => DecodeBc(avtx, at, w, h, alpha: false),
            Bc3 or Bc3Srgb => DecodeBc(avtx, at, w, h, alpha: true),
            // Straight through.
            Bgra8 or Bgra8Srgb => new DecodedImage(w, h,
                avtx.AsSpan(at, w * h * 4).ToArray()),
            // R and B the other way round from what we hand on, so swap them.
            Rgba8 or Rgba8Srgb => Swizzle(avtx.AsSpan(at, w * h * 4).ToArray(), w, h),
            _ => throw new InvalidDataException($"Texture format {format} isn't supported."),
        };
    }

    /// <summary>Bytes one mip takes: four-by-four blocks stretched over the
    /// whole image for BC (rounded up), four bytes a pixel otherwise.</summary>
    public static int LevelSize(int format, int w, int h) => format switch
    {
        Bc1 or Bc1Srgb => Math.Max(1, (w + 3) / 4) * Math.Max(1, (h + 3) / 4) * 8,
        Bc3 or Bc3Srgb => Math.Max(1, (w + 3) / 4) * Math.Max(1, (h + 3) / 4) * 16,
        _ => w * h * 4,
    };

    private static DecodedImage Swizzle(byte[] rgba, int w, int h)
    {
        // Works in place on the copy made by ToArray, so the file's bytes are left unchanged.
        for (int i = 0; i < rgba.Length; i += 4)
            (rgba[i], rgba[i + 2]) = (rgba[i + 2], rgba[i]);
        return new DecodedImage(w, h, rgba);
    }

    private static DecodedImage DecodeBc(byte[] src, int at, int width, int height, bool alpha)
    {
        var output = new byte[width * height * 4];
        // Partial blocks round up, so a 5x3 image takes 2x1 blocks.
        int blocksX = Math.Max(1, (width + 3) / 4), blocksY = Math.Max(1, (height + 3) / 4);
        Span<byte> c = stackalloc byte[16];   // four colours, bgra
        Span<byte> a = stackalloc byte[8];    // eight alphas
        for (int by = 0; by < blocksY; by++)
        for (int bx = 0; bx < blocksX; bx++)
        {
            ulong alphaBits = 0;
            if (alpha)
            {
                a[0] = src[at]; a[1] = src[at + 1];
                // a0 > a1 selects six interpolated levels between them. Otherwise there are four,
                // plus fixed 0 and 255. With a0 = 255 and a1 = 0, a[2] is 6*255/7 = 218.
                if (a[0] > a[1])
                    for (int i = 1; i < 7; i++) a[1 + i] = (byte)(((7 - i) * a[0] + i * a[1]) / 7);
                else
                {
                    for (int i = 1; i < 5; i++) a[1 + i] = (byte)(((5 - i) * a[0] + i * a[1]) / 5);
                    a[6] = 0; a[7] = 255;
                }
                // Six bytes give 48 bits of alpha indices, three per texel.
                for (int i = 0; i < 6; i++) alphaBits |= (ulong)src[at + 2 + i] << (8 * i);
                at += 8;
            }

            // The endpoints are compared as raw 565 integers, and their order is what selects the
            // BC1 mode.
            ushort q0 = BitConverter.ToUInt16(src, at), q1 = BitConverter.ToUInt16(src, at + 2);
            uint bits = BitConverter.ToUInt32(src, at + 4);
            at += 8;

            Expand(q0, c[..4]); Expand(q1, c[4..8]);
            // BC3 colour blocks always use four colours whatever the endpoint order. Only BC1
            // switches to three colours plus transparent black when q0 <= q1.
            if (q0 > q1 || alpha)
            {
                for (int i = 0; i < 3; i++)
                {
                    c[8 + i] = (byte)((2 * c[i] + c[4 + i]) / 3);
                    c[12 + i] = (byte)((c[i] + 2 * c[4 + i]) / 3);
                }
                c[11] = 255; c[15] = 255;
            }
            else
            {
                for (int i = 0; i < 3; i++) c[8 + i] = (byte)((c[i] + c[4 + i]) / 2);
                c[11] = 255;
                c[12] = c[13] = c[14] = c[15] = 0; // transparent black, the 1-bit alpha case
            }

            for (int y = 0; y < 4; y++)
            {
                int py = by * 4 + y;
                // Edge blocks cover texels past the image. Those are dropped, but the block was
                // already read whole, so the next block's position stays right.
                if (py >= height) break;
                for (int x = 0; x < 4; x++)
                {
                    int px = bx * 4 + x;
                    if (px >= width) continue;
                    int texel = y * 4 + x;
                    int index = (int)((bits >> (2 * texel)) & 3);
                    int dst = (py * width + px) * 4;
                    output[dst] = c[index * 4];
                    output[dst + 1] = c[index * 4 + 1];
                    output[dst + 2] = c[index * 4 + 2];
                    // For BC3 the alpha comes from the three-bit index, texel 0 in the lowest
                    // bits. For BC1 it is the palette entry's own alpha, which is zero only for
                    // index 3 in three-colour mode.
                    output[dst + 3] = alpha ? a[(int)((alphaBits >> (3 * texel)) & 7)] : c[index * 4 + 3];
                }
            }
        }
        return new DecodedImage(width, height, output);
    }

    private static void Expand(ushort c, Span<byte> bgra)
    {
        // Five- and six-bit fields widen by repeating their top bits, so 31 becomes 255 and 16
        // becomes 132 rather than 128.
        int r = (c >> 11) & 31, g = (c >> 5) & 63, b = c & 31;
        bgra[0] = (byte)((b << 3) | (b >> 2));
        bgra[1] = (byte)((g << 2) | (g >> 4));
        bgra[2] = (byte)((r << 3) | (r >> 2));
        bgra[3] = 255;
    }
}
