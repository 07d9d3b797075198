namespace Deadeye.Interop;

/// <summary>
/// A virtual memory region as VirtualQueryEx reports it.
/// </summary>
public readonly record struct MemoryRegion(ulong Base, ulong Size, uint Protect, uint Type, ulong AllocationBase = 0)
{
    /// <summary>True when the page protection allows writing.</summary>
    public bool Writable => (Protect & (0x04 | 0x08 | 0x40 | 0x80)) != 0;   // PAGE_READWRITE/WRITECOPY/EXECUTE_READWRITE/EXECUTE_WRITECOPY
    /// <summary>
    /// Type holds a single MEM_* value, so it is compared for equality rather than masked.
    /// </summary>
    public bool IsPrivate => Type == 0x20000;           // MEM_PRIVATE
    public bool IsImage => Type == 0x1000000;           // MEM_IMAGE
    /// <summary>
    /// Size is truncated to whole KB, so 4096 shows as "4 KB".
    /// </summary>
    public override string ToString() => $"0x{Base:X}+{Size / 1024} KB";
}
