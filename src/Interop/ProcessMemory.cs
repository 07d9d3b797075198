/*
 * Opens another process by id, read-only or read-write, and wraps the Windows memory calls on its
 * handle: full-length reads and writes, typed helpers over them, allocation of data or executable
 * blocks, and patching of code pages. Region walks over the user address range feed Scan, which
 * cuts each region into overlapping chunks, reads them on several threads and hands each buffer to
 * a match callback. The Find methods are such callbacks over 4-byte-aligned positions. Writes and
 * allocations need Open to have been called with write set.
 */
using System.Buffers.Binary;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Deadeye.Interop;

/// <summary>
/// Read/write access to another process via OpenProcess + ReadProcessMemory/WriteProcessMemory.
/// Nothing here is specific to any one game.
/// </summary>
public sealed class ProcessMemory : IDisposable
{
    /// <summary>
    /// Open always asks for read and query rights and adds the write and operation rights only when
    /// write is requested.
    /// </summary>
    const uint PROCESS_VM_OPERATION = 0x0008, PROCESS_VM_READ = 0x0010, PROCESS_VM_WRITE = 0x0020, PROCESS_QUERY_INFORMATION = 0x0400;
    const uint MEM_COMMIT = 0x1000;
    const uint PAGE_GUARD = 0x100, PAGE_NOACCESS = 0x01;

    nint _h;

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern nint OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll")]
    static extern bool CloseHandle(nint h);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool ReadProcessMemory(nint h, nint addr, ref byte buffer, nint size, out nint read);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool WriteProcessMemory(nint h, nint addr, ref byte buffer, nint size, out nint written);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern nint VirtualQueryEx(nint h, nint addr, out MEMORY_BASIC_INFORMATION64 info, nint length);

    public int Pid { get; }
    public string Name { get; }
    /// <summary>
    /// Fixed at Open from the write flag; Write, WriteCode and the Allocate methods throw
    /// InvalidOperationException when it is false, so WriteValue and MemoryFreezer ticks do too.
    /// </summary>
    public bool CanWrite { get; private set; }

    private ProcessMemory(nint h, int pid, string name) { _h = h; Pid = pid; Name = name; }

    public static ProcessMemory Open(int pid, bool write)
    {
        // Looked up first so the error message can name the process; Process.GetProcessById throws
        // ArgumentException when no process has this id.
        using var proc = Process.GetProcessById(pid);
        uint access = PROCESS_VM_READ | PROCESS_QUERY_INFORMATION | (write ? PROCESS_VM_WRITE | PROCESS_VM_OPERATION : 0);
        nint h = OpenProcess(access, false, pid);
        if (h == nint.Zero)
        {
            int e = Marshal.GetLastWin32Error();
            throw new InvalidOperationException(
                $"Windows refused access to {proc.ProcessName} ({new Win32Exception(e).Message}). " +
                "If the game runs as administrator, run Deadeye as administrator too.");
        }
        return new ProcessMemory(h, pid, proc.ProcessName) { CanWrite = write };
    }

    public bool IsAlive
    {
        get
        {
            // GetProcessById throws ArgumentException once the id no longer names a running
            // process, which is reported as not alive.
            try { using var p = Process.GetProcessById(Pid); return !p.HasExited; }
            catch (ArgumentException) { return false; }
        }
    }

    public bool Read(ulong address, Span<byte> buffer)
    {
        if (buffer.Length == 0) return true;
        Core.Perf.Count("rpm");
        // Success needs the call to return true and every requested byte to be read; a partial
        // read counts as failure.
        return ReadProcessMemory(_h, (nint)address, ref MemoryMarshal.GetReference(buffer), buffer.Length, out nint read)
               && read == buffer.Length;
    }

    public bool Write(ulong address, ReadOnlySpan<byte> data)
    {
        if (!CanWrite) throw new InvalidOperationException("Memory was opened read-only.");
        // The bytes are copied to an array so a ref to its first element can be passed to
        // WriteProcessMemory; a partial write returns false.
        byte[] tmp = data.ToArray();
        return WriteProcessMemory(_h, (nint)address, ref tmp[0], tmp.Length, out nint written) && written == tmp.Length;
    }

    // ---- virtual memory: allocate, set protection, and write executable bytes -----

    const uint MEM_FREE = 0x10000;
    const uint PAGE_READWRITE = 0x04, PAGE_EXECUTE_READWRITE = 0x40;

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern nint VirtualAllocEx(nint h, nint addr, nint size, uint type, uint protect);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool VirtualProtectEx(nint h, nint addr, nint size, uint newProtect, out uint oldProtect);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool FlushInstructionCache(nint h, nint addr, nint size);

    /// <summary>Reserve + commit a block inside the target. Returns 0 on failure.</summary>
    public ulong Allocate(int size)
    {
        if (!CanWrite) throw new InvalidOperationException("Memory was opened read-only.");
        // Address 0 lets the system choose where the block goes.
        return (ulong)VirtualAllocEx(_h, 0, size, MEM_COMMIT | 0x2000 /*MEM_RESERVE*/, PAGE_READWRITE);
    }

    /// <summary>Allocate a block, execute-read-write, for code. Returns 0 on failure.</summary>
    public ulong AllocateCode(int size)
    {
        if (!CanWrite) throw new InvalidOperationException("Memory was opened read-only.");
        return (ulong)VirtualAllocEx(_h, 0, size, MEM_COMMIT | 0x2000 /*MEM_RESERVE*/, PAGE_EXECUTE_READWRITE);
    }

    /// <summary>
    /// Allocate a small code block close to <paramref name="near"/> (within about 1.5 GB), so a JMP from there
    /// can be a 5-byte relative one. Returns 0 on failure.
    /// </summary>
    public ulong AllocateCodeNear(ulong near, int size)
    {
        if (!CanWrite) throw new InvalidOperationException("Memory was opened read-only.");
        nint msz = Marshal.SizeOf<MEMORY_BASIC_INFORMATION64>();
        // Searches below near first and above it only if nothing below worked, with each probe
        // aligned down to 64 KiB; for near = 0x140025678 the first probes are 0x140010000 going
        // down and 0x140030000 going up.
        foreach (bool down in new[] { true, false })
        {
            ulong probe = down ? (near - 0x10000) & ~0xFFFFul : (near + 0x10000) & ~0xFFFFul;
            // A pass stops after 4096 regions, once the probe is more than 0x60000000 bytes from
            // near or below 0x10000, or when VirtualQueryEx fails.
            for (int i = 0; i < 4096; i++)
            {
                if (down && (near - probe > 0x60000000ul || probe < 0x10000ul)) break;
                if (!down && probe - near > 0x60000000ul) break;
                if (VirtualQueryEx(_h, (nint)probe, out var info, msz) == 0) break;
                if (info.State == MEM_FREE && info.RegionSize >= (ulong)size)
                {
                    // align the candidate to the 64 KiB allocation granularity, nearest to `near`
                    ulong aligned = (info.BaseAddress + 0xFFFF) & ~0xFFFFul;
                    if (!down || aligned + (ulong)size <= info.BaseAddress + info.RegionSize)
                    {
                        // Going down, the block takes the topmost 64 KiB-aligned slot of the free
                        // region, nearest to near; a free region at 0x13FF00000 of 0x100000 bytes
                        // with size 0x200 gives 0x13FFF0000. Going up, the region's first aligned
                        // address is used.
                        ulong cand = down
                            ? (info.BaseAddress + info.RegionSize - (ulong)Math.Max(size, 0x10000)) & ~0xFFFFul
                            : aligned;
                        if (cand >= info.BaseAddress)
                        {
                            ulong a = (ulong)VirtualAllocEx(_h, (nint)cand, size, MEM_COMMIT | 0x2000, PAGE_EXECUTE_READWRITE);
                            if (a != 0) return a;
                        }
                    }
                }
                // Going down, the walk jumps to 64 KiB below the start of the whole allocation, or
                // of the region when it has no allocation base; going up, it continues at the
                // region's end.
                ulong next = down ? ((info.AllocationBase != 0 ? info.AllocationBase : info.BaseAddress) - 0x10000)
                                  : (info.BaseAddress + info.RegionSize);
                probe = next & ~0xFFFFul;
            }
        }
        return 0;
    }

    /// <summary>Write bytes into code/rx memory, temporarily making it writable, and flush the
    /// instruction cache afterwards.</summary>
    public bool WriteCode(ulong address, ReadOnlySpan<byte> data)
    {
        if (!CanWrite) throw new InvalidOperationException("Memory was opened read-only.");
        byte[] tmp = data.ToArray();
        // If the protection cannot be changed, nothing is written and false is returned.
        if (!VirtualProtectEx(_h, (nint)address, tmp.Length, PAGE_EXECUTE_READWRITE, out uint old)) return false;
        try
        {
            return WriteProcessMemory(_h, (nint)address, ref tmp[0], tmp.Length, out nint written)
                   && written == tmp.Length;
        }
        finally
        {
            // Runs even when the write fails, putting back the old protection and flushing the
            // instruction cache over the written range so the target does not run stale
            // instructions.
            VirtualProtectEx(_h, (nint)address, tmp.Length, old, out _);
            FlushInstructionCache(_h, (nint)address, tmp.Length);
        }
    }

    public bool TryRead<T>(ulong address, out T value) where T : unmanaged
    {
        // The buffer is exactly the size of T, on the stack; on a failed read value is default(T).
        Span<byte> b = stackalloc byte[Unsafe.SizeOf<T>()];
        if (!Read(address, b)) { value = default; return false; }
        value = MemoryMarshal.Read<T>(b);
        return true;
    }

    public T ReadOr<T>(ulong address, T fallback) where T : unmanaged =>
        TryRead(address, out T v) ? v : fallback;

    public bool WriteValue<T>(ulong address, T value) where T : unmanaged
    {
        Span<byte> b = stackalloc byte[Unsafe.SizeOf<T>()];
        MemoryMarshal.Write(b, in value);
        return Write(address, b);
    }

    public byte[]? ReadBytes(ulong address, int count)
    {
        var b = new byte[count];
        return Read(address, b) ? b : null;
    }

    // ---- region enumeration for scanning ------------------------------------

    /// <summary>Committed, readable, writable, non-guard regions.</summary>
    public List<MemoryRegion> Regions(bool includeImages = false)
    {
        var result = new List<MemoryRegion>();
        // The walk covers the user address range from 0x10000 up to maxUser, one VirtualQueryEx
        // region at a time.
        ulong addr = 0x10000;
        const ulong maxUser = 0x7FFFFFFF0000ul;
        nint msz = Marshal.SizeOf<MEMORY_BASIC_INFORMATION64>();
        while (addr < maxUser)
        {
            if (VirtualQueryEx(_h, (nint)addr, out var info, msz) == 0) break;
            // A region must be committed, not a guard page, not no-access, and have a nonzero
            // protection.
            if (info.State == MEM_COMMIT && (info.Protect & PAGE_GUARD) == 0 && (info.Protect & PAGE_NOACCESS) == 0 && info.Protect != 0)
            {
                var r = new MemoryRegion(info.BaseAddress, info.RegionSize, info.Protect, info.Type, info.AllocationBase);
                // It is then kept only if its Writable is true and it is private, or images were
                // requested, or it is not an image.
                if (r.Writable && (r.IsPrivate || includeImages || !r.IsImage)) result.Add(r);
            }
            ulong next = info.BaseAddress + info.RegionSize;
            // Stops if the next address does not advance, as with a zero-sized region or a wrap
            // past the top, which would otherwise loop forever.
            if (next <= addr) break;
            addr = next;
        }
        return result;
    }

    /// <summary>
    /// Allocation bases of every private region that carries a guard page, i.e. the thread-stack reservations.
    /// </summary>
    public HashSet<ulong> StackAllocations()
    {
        var set = new HashSet<ulong>();
        ulong addr = 0x10000;
        nint msz = Marshal.SizeOf<MEMORY_BASIC_INFORMATION64>();
        while (addr < 0x7FFFFFFF0000ul)
        {
            if (VirtualQueryEx(_h, (nint)addr, out var info, msz) == 0) break;
            // A committed private region with the guard bit set is counted by its allocation base,
            // so several guard regions of one reservation add one entry.
            if (info.State == MEM_COMMIT && (info.Protect & PAGE_GUARD) != 0 && info.Type == 0x20000 /*MEM_PRIVATE*/)
                set.Add(info.AllocationBase);
            ulong next = info.BaseAddress + info.RegionSize;
            if (next <= addr) break;
            addr = next;
        }
        return set;
    }

    /// <summary>The allocation base of the region containing <paramref name="address"/> ("region id").</summary>
    public ulong AllocationBaseOf(ulong address)
    {
        return VirtualQueryEx(_h, (nint)address, out var info, Marshal.SizeOf<MEMORY_BASIC_INFORMATION64>()) != 0
            ? info.AllocationBase : 0;
    }

    // ---- scanning primitives -------------------------------------------------

    static readonly System.Collections.Concurrent.ConcurrentBag<byte[]> ScanBuffers = new();
    const int ChunkSize = 4 * 1024 * 1024;

    /// <summary>
    /// Parallel scan over every region (or only the given ones). <paramref name="match"/> receives a span into
    /// memory that is only valid for the duration of the call; report absolute addresses via the supplied delegate.
    /// Chunk buffers are pooled, and a chunk that fails to read as a whole gets one
    /// 4 KiB-page fallback pass instead of being dropped.
    /// </summary>
    public List<ulong> Scan(Action<ReadOnlySpan<byte>, ulong, Action<ulong>> match,
        int overlap = 256, CancellationToken token = default, IProgress<double>? progress = null,
        int? maxThreads = null, IReadOnlyList<MemoryRegion>? only = null)
    {
        // Without only, the regions come from Regions() with includeImages false; the total is at
        // least 1 so progress never divides by zero on an empty list.
        var regions = only?.ToList() ?? Regions();
        double total = Math.Max(1, regions.Sum(r => (double)r.Size));
        long done = 0;
        // match runs on several threads at once, so hits and any state a caller's callback touches
        // must allow concurrent use.
        var hits = new System.Collections.Concurrent.ConcurrentBag<ulong>();

        // a region larger than ChunkSize is walked with `overlap` bytes carried between chunks;
        // a pooled buffer is only reused when it is exactly ChunkSize+overlap
        Parallel.ForEach(regions, new ParallelOptions { MaxDegreeOfParallelism = maxThreads ?? Math.Max(2, Environment.ProcessorCount - 1), CancellationToken = token },
            () => ScanBuffers.TryTake(out var bb) && bb.Length == ChunkSize + overlap ? bb : new byte[ChunkSize + overlap],
            (MemoryRegion r, ParallelLoopState _, byte[] buf) =>
            {
                // Chunks start every ChunkSize bytes but read ChunkSize plus overlap, clipped at
                // region end; a 10 MiB region with overlap 256 is read as 4 MiB+256, 4 MiB+256 and
                // 2 MiB at offsets 0, 4 MiB and 8 MiB.
                for (ulong off = 0; off < r.Size; off += (ulong)ChunkSize)
                {
                    // Cancellation ends the chunk loop early; Parallel.ForEach itself throws
                    // OperationCanceledException for the cancelled token.
                    if (token.IsCancellationRequested) break;
                    int len = (int)Math.Min((ulong)(ChunkSize + overlap), r.Size - off);
                    var span = buf.AsSpan(0, len);
                    if (Read(r.Base + off, span))
                        match(span, r.Base + off, a => hits.Add(a));
                    else
                    {
                        // Fallback walks 4 KiB pages over the chunk's own range, reading each
                        // first with the overlap and, if that fails, without it; a page that still
                        // cannot be read is skipped.
                        for (int page = 0; page < Math.Min(ChunkSize, len); page += 4096)
                        {
                            ulong pba = r.Base + off + (ulong)page;
                            var pspan = buf.AsSpan(0, Math.Min(4096 + overlap, len - page));
                            if (!Read(pba, pspan))
                            {
                                pspan = buf.AsSpan(0, Math.Min(4096, len - page));
                                if (!Read(pba, pspan)) continue;
                            }
                            match(pspan, pba, a => hits.Add(a));
                        }
                    }
                }
                // Progress is reported once per finished region as the fraction of all bytes, from
                // whichever thread finished it.
                long d = Interlocked.Add(ref done, (long)r.Size);
                progress?.Report(d / total);
                return buf;
            },
            buf => { Array.Clear(buf); if (ScanBuffers.Count < 4) ScanBuffers.Add(buf); });

        // Overlapping reads see positions near chunk and page edges twice, so hits are made
        // distinct and sorted by address.
        return hits.Distinct().OrderBy(a => a).ToList();
    }

    /// <summary>
    /// Every address where <paramref name="values"/> occur at uniform <paramref name="stride"/>.
    /// The chunk overlap is the full sequence length so a match is never split across a chunk boundary.
    /// </summary>
    public List<ulong> FindU32Sequence(IReadOnlyList<uint> values, int stride, CancellationToken token = default)
    {
        // need spans from the first value to the end of the last: three values at stride 8 give
        // 8*2+4 = 20, checking offsets 0, 8 and 16. It is also the overlap, so a match starting in
        // a chunk fits its buffer.
        uint first = values[0];
        int need = stride * (values.Count - 1) + 4;
        return Scan((span, baseAddr, hit) =>
        {
            for (int i = 0; i + need <= span.Length; i += 4)
            {
                // Only 4-byte-aligned positions relative to each chunk base are tested, and the
                // first value is compared before the rest.
                if (BinaryPrimitives.ReadUInt32LittleEndian(span[i..]) != first) continue;
                bool all = true;
                for (int k = 1; k < values.Count && all; k++)
                    all = BinaryPrimitives.ReadUInt32LittleEndian(span[(i + k * stride)..]) == values[k];
                if (all) hit(baseAddr + (ulong)i);
            }
        }, need, token);
    }

    /// <summary>All occurrences of three contiguous little-endian floats within tolerance of (x,y,z).</summary>
    public List<ulong> FindVector3(float x, float y, float z, float tolerance, CancellationToken token = default)
    {
        return Scan((span, baseAddr, hit) =>
        {
            for (int i = 0; i + 12 <= span.Length; i += 4)
            {
                // Each component is compared with its own absolute tolerance; a NaN in memory
                // never matches because its comparisons are false.
                if (Math.Abs(BinaryPrimitives.ReadSingleLittleEndian(span[i..]) - x) <= tolerance
                 && Math.Abs(BinaryPrimitives.ReadSingleLittleEndian(span[(i + 4)..]) - y) <= tolerance
                 && Math.Abs(BinaryPrimitives.ReadSingleLittleEndian(span[(i + 8)..]) - z) <= tolerance)
                    hit(baseAddr + (ulong)i);
            }
        }, 12, token);
    }

    /// <summary>
    /// Every 4-byte position holding one of <paramref name="values"/>, with the value that was found.
    /// </summary>
    public List<(ulong Address, uint Value)> FindU32Any(IReadOnlyCollection<uint> values, CancellationToken token = default)
    {
        // Each position costs one set lookup; the hit delegate is unused because values are kept
        // with their addresses.
        var set = new HashSet<uint>(values);
        var found = new System.Collections.Concurrent.ConcurrentBag<(ulong, uint)>();
        Scan((span, baseAddr, _) =>
        {
            for (int i = 0; i + 4 <= span.Length; i += 4)
            {
                uint v = BinaryPrimitives.ReadUInt32LittleEndian(span[i..]);
                if (set.Contains(v)) found.Add((baseAddr + (ulong)i, v));
            }
        }, 4, token);
        return found.Distinct().OrderBy(f => f.Item1).ToList();
    }

    /// <summary>Float values inside a range at 4-byte positions. Returns their addresses.</summary>
    public List<ulong> FindFloatsInRange(float min, float max, CancellationToken token = default)
    {
        return Scan((span, baseAddr, hit) =>
        {
            for (int i = 0; i + 4 <= span.Length; i += 4)
            {
                float v = BinaryPrimitives.ReadSingleLittleEndian(span[i..]);
                // Both bounds are inclusive and NaN never passes.
                if (v >= min && v <= max) hit(baseAddr + (ulong)i);
            }
        }, 4, token);
    }

    public void Dispose()
    {
        if (_h != nint.Zero) CloseHandle(_h);
        _h = nint.Zero;
    }

    /// <summary>
    /// Mirrors the 48-byte 64-bit MEMORY_BASIC_INFORMATION layout that VirtualQueryEx fills, with
    /// explicit padding fields after AllocationProtect and Type.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct MEMORY_BASIC_INFORMATION64
    {
        public ulong BaseAddress;
        public ulong AllocationBase;
        public uint AllocationProtect;
        public uint __alignment1;
        public ulong RegionSize;
        public uint State;
        public uint Protect;
        public uint Type;
        public uint __alignment2;
    }
}
