/*
 * Strings are encoded as UTF-8 and passed to the byte overload. That overload folds each full
 * 12-byte block into three 32-bit accumulators with Mix, adds the last 1 to 12 bytes
 * little-endian, runs Final once and returns c.
 */
namespace Deadeye.GameData;

/// <summary>lookup3's hashlittle over the UTF-8 bytes of a string, so a string can be turned
/// into the 32-bit id the game uses for it.</summary>
public static class Lookup3
{
    public static uint Hash(string s, uint seed = 0) =>
        Hash(System.Text.Encoding.UTF8.GetBytes(s), seed);

    public static uint Hash(byte[] k, uint seed = 0)
    {
        uint len = (uint)k.Length;
        // Length and seed both enter the starting state, so with seed 0 an empty array returns
        // 0xdeadbeef unchanged.
        uint value = 0xdeadbeef + len + seed;
        uint a = value, b = value, c = value;
        int offset = 0, length = k.Length;
        // Stopping at 12 rather than 0 leaves a last full block for the switch and Final; a
        // 24-byte key runs Mix once, then hits case 12.
        while (length > 12)
        {
            a += k[offset] + ((uint)k[offset + 1] << 8) + ((uint)k[offset + 2] << 16) + ((uint)k[offset + 3] << 24);
            b += k[offset + 4] + ((uint)k[offset + 5] << 8) + ((uint)k[offset + 6] << 16) + ((uint)k[offset + 7] << 24);
            c += k[offset + 8] + ((uint)k[offset + 9] << 8) + ((uint)k[offset + 10] << 16) + ((uint)k[offset + 11] << 24);
            Mix(ref a, ref b, ref c);
            length -= 12; offset += 12;
        }
        // Each case adds one byte at its little-endian place and falls through; 5 bytes left puts
        // byte 4 in b and bytes 0–3 in a.
        switch (length)
        {
            case 12: c += (uint)k[offset + 11] << 24; goto case 11;
            case 11: c += (uint)k[offset + 10] << 16; goto case 10;
            case 10: c += (uint)k[offset + 9] << 8; goto case 9;
            case 9: c += k[offset + 8]; goto case 8;
            case 8: b += (uint)k[offset + 7] << 24; goto case 7;
            case 7: b += (uint)k[offset + 6] << 16; goto case 6;
            case 6: b += (uint)k[offset + 5] << 8; goto case 5;
            case 5: b += k[offset + 4]; goto case 4;
            case 4: a += (uint)k[offset + 3] << 24; goto case 3;
            case 3: a += (uint)k[offset + 2] << 16; goto case 2;
            case 2: a += (uint)k[offset + 1] << 8; goto case 1;
            case 1: a += k[offset]; break;
            // Only an empty key gets here, and Final is skipped.
            case 0: return c;
        }
        Final(ref a, ref b, ref c);
        return c;
    }

    private static uint Rot(uint x, int k) => (x << k) | (x >> (32 - k));

    private static void Mix(ref uint a, ref uint b, ref uint c)
    {
        a -= c; a ^= Rot(c, 4); c += b;
        b -= a; b ^= Rot(a, 6); a += c;
        c -= b; c ^= Rot(b, 8); b += a;
        a -= c; a ^= Rot(c, 16); c += b;
        b -= a; b ^= Rot(a, 19); a += c;
        c -= b; c ^= Rot(b, 4); b += a;
    }

    private static void Final(ref uint a, ref uint b, ref uint c)
    {
        c ^= b; c -= Rot(b, 14);
        a ^= c; a -= Rot(c, 11);
        b ^= a; b -= Rot(a, 25);
        c ^= b; c -= Rot(b, 16);
        a ^= c; a -= Rot(c, 4);
        b ^= a; b -= Rot(a, 14);
        c ^= b; c -= Rot(b, 24);
    }
}
