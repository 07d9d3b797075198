/*
 * Keeps a table of named addresses, each with the raw bytes of a value, and writes every entry
 * into the target process on a repeating timer. Set, Clear and IsSet change the table under the
 * same lock the timer callback takes. An entry whose write fails is removed, and the Failed event
 * is raised with its key and a message naming the address once the lock is released.
 */
namespace Deadeye.Interop;

/// <summary>
/// Holds named addresses at fixed values, writing them on a timer so the game can't overwrite them.
/// Generic over value type.
/// </summary>
public sealed class MemoryFreezer : IDisposable
{
    private readonly ProcessMemory _mem;
    private readonly System.Threading.Timer _timer;
    private readonly Dictionary<string, (ulong Address, byte[] Bytes)> _items = new();
    private readonly object _gate = new();

    public event Action<string, string>? Failed;

    public MemoryFreezer(ProcessMemory mem, int intervalMs = 50)
    {
        _mem = mem;
        _timer = new System.Threading.Timer(_ => Tick(), null, intervalMs, intervalMs);
    }

    public void Set<T>(string key, ulong address, T value) where T : unmanaged
    {
        var bytes = new byte[System.Runtime.CompilerServices.Unsafe.SizeOf<T>()];
        System.Runtime.InteropServices.MemoryMarshal.Write(bytes, in value);
        // The value is turned into its raw bytes once here, so each tick writes the same bytes
        // whatever T is; setting an existing key replaces its address and bytes.
        lock (_gate) _items[key] = (address, bytes);
    }

    public void Clear(string key) { lock (_gate) _items.Remove(key); }

    public bool IsSet(string key) { lock (_gate) return _items.ContainsKey(key); }

    private void Tick()
    {
        using var _ = Core.Perf.Time("tick.freezer");
        List<(string Key, ulong Address)>? failures = null;
        lock (_gate)
        {
            // The loop works on a copy of the table because failed entries are removed from the
            // dictionary while it runs.
            foreach (var (key, (addr, bytes)) in _items.ToArray())
            {
                if (!_mem.Write(addr, bytes))
                {
                    _items.Remove(key);               // drop a dead address instead of retrying forever
                    (failures ??= new()).Add((key, addr));
                }
            }
        }
        if (failures != null)
            foreach (var (key, addr) in failures) Failed?.Invoke(key, $"0x{addr:X} is no longer writable");
    }

    public void Dispose() => _timer.Dispose();
}
