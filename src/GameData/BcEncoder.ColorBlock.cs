namespace Deadeye.GameData;

public static partial class BcEncoder
{
    /// <summary>One BC1 colour block from sixteen BGRA texels: the two ends of the line the
    /// colours spread along, written larger first so the decoder builds four colours, and
    /// each texel's pick among them.</summary>
    private static void EncodeColor(ReadOnlySpan<byte> block, Span<byte> o)
    {
        Span<float> c = stackalloc float[48];
        Span<float> mean = stackalloc float[3];
        for (int i = 0; i < 16; i++)
            for (int k = 0; k < 3; k++)
            {
                // BGRA in, r, g, b out: the order To565, Expand and Choose use.
                c[i * 3 + k] = block[i * 4 + 2 - k];
                mean[k] += c[i * 3 + k] / 16f;
            }

        // The main axis of the colours, by a few rounds of power iteration on their covariance.
        Span<float> cov = stackalloc float[9];
        for (int i = 0; i < 16; i++)
            for (int a = 0; a < 3; a++)
                for (int b = 0; b < 3; b++)
                    cov[a * 3 + b] += (c[i * 3 + a] - mean[a]) * (c[i * 3 + b] - mean[b]);
        // Starting from the row of the channel that varies most keeps the start off a line
        // square to the axis (a red-blue ramp would cancel out from grey).
        int widest = cov[0] >= cov[4] && cov[0] >= cov[8] ? 0 : cov[4] >= cov[8] ? 1 : 2;
        Span<float> axis = [cov[widest * 3], cov[widest * 3 + 1], cov[widest * 3 + 2]];
        for (int round = 0; round < 8; round++)
        {
            float x = cov[0] * axis[0] + cov[1] * axis[1] + cov[2] * axis[2];
            float y = cov[3] * axis[0] + cov[4] * axis[1] + cov[5] * axis[2];
            float z = cov[6] * axis[0] + cov[7] * axis[1] + cov[8] * axis[2];
            float length = MathF.Max(MathF.Max(MathF.Abs(x), MathF.Abs(y)), MathF.Abs(z));
            // A flat block has no spread: any axis will do.
            if (length < 1e-6f) break;
            axis[0] = x / length; axis[1] = y / length; axis[2] = z / length;
        }

        // The texels furthest along the axis either way are the endpoints.
        int lo = 0, hi = 0;
        float min = float.MaxValue, max = float.MinValue;
        for (int i = 0; i < 16; i++)
        {
            float t = c[i * 3] * axis[0] + c[i * 3 + 1] * axis[1] + c[i * 3 + 2] * axis[2];
            if (t < min) { min = t; lo = i; }
            if (t > max) { max = t; hi = i; }
        }
        ushort q0 = To565(c.Slice(hi * 3, 3)), q1 = To565(c.Slice(lo * 3, 3));
        // q0 > q1 selects the four-colour mode that Choose builds its palette for.
        if (q0 < q1) (q0, q1) = (q1, q0);
        uint bits = 0;
        // Equal endpoints leave every pick at 0, which reads back as q0 in either mode.
        if (q0 != q1)
        {
            Span<int> idx = stackalloc int[16];
            Choose(c, q0, q1, idx);
            for (int i = 0; i < 16; i++) bits |= (uint)idx[i] << (2 * i);
        }
        BitConverter.TryWriteBytes(o, q0);
        BitConverter.TryWriteBytes(o[2..], q1);
        BitConverter.TryWriteBytes(o[4..], bits);
    }
}
