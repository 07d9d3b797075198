using Deadeye.Core;

namespace Deadeye.GameData;

// A queued pressure clear: the reserve, the cells to clear, a label, and when it was queued.
public sealed record PressureWipe
{
    public int Reserve { get; init; }
    public int[] Cells { get; init; } = [];
    public string Label { get; init; } = "";
    /// <summary>
    /// The first 12 hex characters of a new Guid, made per instance unless set.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N")[..12];
    /// <summary>
    /// Always UTC.
    /// </summary>
    public DateTime QueuedUtc { get; init; } = DateTime.UtcNow;
}
