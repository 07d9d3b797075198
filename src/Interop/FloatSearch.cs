using System.Buffers.Binary;

namespace Deadeye.Interop;

/// <summary>
/// The scanner backend. One responsibility: hold a set of float addresses and narrow them over rescans.
/// Every rescan keeps the candidates the supplied predicate accepts and drops the rest.
/// </summary>
public sealed class FloatSearch
{
    private readonly ProcessMemory _mem;
    private ulong[] _addr;
    private float[] _val;

    private FloatSearch(ProcessMemory mem, ulong[] addr, float[] val) { _mem = mem; _addr = addr; _val = val; }

    public int Count => _addr.Length;
    public IEnumerable<(ulong Address, float Value)> Items => _addr.Zip(_val);

    public static FloatSearch InRange(ProcessMemory mem, float min, float max, CancellationToken token = default)
    {
        var found = new System.Collections.Concurrent.ConcurrentBag<(ulong, float)>();
        mem.Scan((span, baseAddr, hit) =>
        {
            for (int i = 0; i + 4 <= span.Length; i += 4)
            {
                float v = BinaryPrimitives.ReadSingleLittleEndian(span[i..]);
                if (v >= min && v <= max) found.Add((baseAddr + (ulong)i, v));
            }
        }, 0, token: token);
        // Ascending order is required by Refine, which groups candidates by 64 KiB block.
        var sorted = found.Distinct().OrderBy(f => f.Item1).ToArray();
        return new FloatSearch(mem, sorted.Select(s => s.Item1).ToArray(), sorted.Select(s => s.Item2).ToArray());
    }

    public static FloatSearch FromAddresses(ProcessMemory mem, IEnumerable<ulong> addresses)
    {
        var addrs = addresses.Distinct().OrderBy(x => x).ToArray();
        var s = new FloatSearch(mem, addrs, new float[addrs.Length]);
        // Accepting everything stores each readable address's current value as the first baseline
        // and drops unreadable ones.
        s.Refine((_, _) => true);   // seed values
        return s;
    }

    /// <summary>
    /// keep receives (previous, current). Kept entries store current as the next baseline, and
    /// addresses that cannot be read are dropped.
    /// </summary>
    public void Refine(Func<float, float, bool> keep)
    {
        var outAddr = new List<ulong>(_addr.Length / 4);
        var outVal = new List<float>(_addr.Length / 4);
        byte[] page = new byte[65536];
        // addresses are sorted, so read each 64 KiB block once instead of one
        // ReadProcessMemory per candidate
        int i = 0;
        while (i < _addr.Length)
        {
            // Example: 0x12345678 belongs to block 0x12340000 at offset 0x5678.
            ulong p = _addr[i] & ~0xFFFFul;
            bool ok = _mem.Read(p, page);
            for (; i < _addr.Length && (_addr[i] & ~0xFFFFul) == p; i++)
            {
                float cur;
                if (ok) cur = BinaryPrimitives.ReadSingleLittleEndian(((ReadOnlySpan<byte>)page).Slice((int)(_addr[i] - p)));
                else if (!_mem.TryRead(_addr[i], out cur)) continue;
                if (keep(_val[i], cur)) { outAddr.Add(_addr[i]); outVal.Add(cur); }
            }
        }
        _addr = outAddr.ToArray();
        _val = outVal.ToArray();
    }
}
