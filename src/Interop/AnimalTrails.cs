using System.Linq;

namespace Deadeye.Interop;

/// <summary>
/// Keeps the path each animal walked for <see cref="KeepSeconds"/> and hands it
/// out as segments in the animal's tone, each segment fading over that time.
/// </summary>
public sealed class AnimalTrails
{
    public const double KeepSeconds = 30;
    public const double StepMetres = 1.2;
    public const double JumpMetres = 40;
    public const double Lift = 0.25;
    public const int MaxPoints = 90;
    public const int MaxAnimals = 80;

    private readonly Dictionary<ulong, Trail> _trails = [];
    private readonly object _gate = new();

    /// <summary>
    /// Only trails with at least two points are counted, since those are the ones Segments can
    /// draw.
    /// </summary>
    public int Count { get { lock (_gate) return _trails.Count(t => t.Value.Points.Count >= 2); } }

    /// <summary>Feed the frame's animals: one point for every <see cref="StepMetres"/>
    /// an animal walked. A frame where an animal moved farther than
    /// <see cref="JumpMetres"/> is not a step, and the trail starts over rather
    /// than being drawn straight across it.</summary>
    public void Record(
        System.Collections.Generic.IEnumerable<(ulong Character, Vec3 Spot, EspTone Tone)> animals,
        double nowMs)
    {
        lock (_gate)
        {
            foreach (var (character, spot, tone) in animals)
            {
                if (!_trails.TryGetValue(character, out var trail))
                {
                    // Once MaxAnimals trails exist, new animals get none until Forget drops one.
                    if (_trails.Count >= MaxAnimals) continue;
                    _trails[character] = trail = new();
                }
                trail.Tone = tone;
                // SeenMs is refreshed even when the animal has not gone far enough for a new
                // point, so a standing animal keeps its trail while its old points age out.
                trail.SeenMs = nowMs;
                if (trail.Points.Count > 0)
                {
                    var last = trail.Points[^1].Item1;
                    var walked = last.HorizontalDistanceTo(spot);
                    // After a jump, the list restarts with only the new spot.
                    if (walked > JumpMetres) trail.Points.Clear();
                    else if (walked < StepMetres) continue;
                }
                trail.Points.Add((spot, nowMs));
                // At one point per 1.2 m, 90 points hold about the last 107 m walked.
                if (trail.Points.Count > MaxPoints)
                    trail.Points.RemoveRange(0, trail.Points.Count - MaxPoints);
            }
            Forget(nowMs);
        }
    }

    /// <summary>The segments to draw this frame: one between each pair of
    /// adjacent points younger than <see cref="KeepSeconds"/>, carrying how much
    /// of that life is left and the animal's tone, lifted a little off the
    /// ground.</summary>
    public IReadOnlyList<TrailSegment> Segments(double nowMs)
    {
        lock (_gate)
        {
            Forget(nowMs);
            var segments = new List<TrailSegment>();
            foreach (var trail in _trails.Values)
            {
                for (var i = 1; i < trail.Points.Count; i++)
                {
                    // The fade follows the older end: a segment whose first point is 15 seconds
                    // old is drawn at alpha 0.5.
                    var age = (nowMs - trail.Points[i - 1].Item2) / 1000;
                    var alpha = Math.Clamp(1 - (age / KeepSeconds), 0, 1);
                    if (alpha <= 0) continue;
                    var lift = new Vec3(0, Lift, 0);
                    segments.Add(new(trail.Points[i - 1].Item1 + lift, trail.Points[i].Item1 + lift,
                        alpha, trail.Tone));
                }
            }
            return segments;
        }
    }

    public void Clear() { lock (_gate) _trails.Clear(); }

    private void Forget(double nowMs)
    {
        var cutoff = nowMs - (KeepSeconds * 1000);
        foreach (var (character, trail) in _trails.ToList())
        {
            var kept = trail.Points.FindIndex(p => p.Item2 >= cutoff);
            if (kept < 0) trail.Points.Clear();
            else if (kept > 0) trail.Points.RemoveRange(0, kept);
            // A trail is removed only once its animal has gone unreported for KeepSeconds; until
            // then it may hold no points at all.
            if (trail.SeenMs < cutoff) _trails.Remove(character);
        }
    }

    private sealed class Trail
    {
        public readonly List<(Vec3, double)> Points = [];
        public EspTone Tone;
        public double SeenMs;
    }
}

/// <summary>One stretch of a trail: a <see cref="Vec3"/> per end, how young it
/// is (1 fresh, 0 about to go), and the animal's tone it is drawn in.</summary>
public readonly record struct TrailSegment(Vec3 From, Vec3 To, double Alpha, EspTone Tone);
