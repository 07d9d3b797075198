using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Deadeye.Core;

/// <summary>Counters and timings of the hot paths (memory reads, ticks), kept in memory for a debugger to read.</summary>
public static class Perf
{
    private static readonly ConcurrentDictionary<string, long> Counts = new();
    private static readonly ConcurrentDictionary<string, long> Ticks = new();

    public static void Count(string name) => Counts.AddOrUpdate(name, 1, (_, n) => n + 1);

    /// <summary>Times the block until the result is disposed.</summary>
    public static IDisposable Time(string name) => new Timing(name, Stopwatch.GetTimestamp());

    /// <summary>Names the calling worker thread after the class that runs it.</summary>
    public static void NameThread([CallerFilePath] string file = "")
    {
        var thread = Thread.CurrentThread;
        if (thread.Name is null) thread.Name = Path.GetFileNameWithoutExtension(file.Replace('\\', '/'));
    }

    private sealed record Timing(string Name, long Start) : IDisposable
    {
        public void Dispose()
        {
            Count(Name);
            Ticks.AddOrUpdate(Name, Stopwatch.GetTimestamp() - Start, (_, t) => t + Stopwatch.GetTimestamp() - Start);
        }
    }
}
