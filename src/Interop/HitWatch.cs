namespace Deadeye.Interop;

/// <summary>One animal seen hit: its name, how far from the hunter, and whether it went down (null while that isn't
/// known yet, false when it ran off).</summary>
public sealed record HitLine(ulong Character, string Name, double Distance, bool? Down)
{
    public string Text => $"{Name} hit at {Distance:0} m" + Down switch { true => ": down", false => ": ran off wounded", null => "" };
}

/// <summary>
/// The hit feed: records each animal around the hunter that goes from unhurt to hurt, newest first. A hit animal that
/// stays within <see cref="RanMeters"/> of where it was hit for <see cref="DownAfterMs"/> is down; one that moves
/// farther, or is gone, ran off.
/// </summary>
public sealed class HitWatch
{
    public const double RanMeters = AutoHunter.RanMeters, DownAfterMs = 3000;
    public const int MaxLines = 8;

    private readonly IHitWatchIo _io;
    private readonly HashSet<ulong> _unhurt = [];
    private readonly List<(HitLine Line, Vec3 At, double Ms)> _lines = [];

    public HitWatch(IHitWatchIo io) => _io = io;

    public IReadOnlyList<HitLine> Lines => _lines.Select(l => l.Line).ToList();

    public void Step(double nowMs)
    {
        var me = _io.Me();
        var animals = _io.Animals();
        foreach (var (character, name, at) in animals)
        {
            var hurt = _io.Hurt(character);
            if (hurt == false) _unhurt.Add(character);
            // Only one seen unhurt before counts, so an animal wounded before the watch began is no new hit.
            else if (hurt == true && _unhurt.Remove(character))
            {
                _lines.Insert(0, (new HitLine(character, name, me is { } m ? m.HorizontalDistanceTo(at) : 0, null), at, nowMs));
                if (_lines.Count > MaxLines) _lines.RemoveAt(MaxLines);
            }
        }
        var where = animals.ToDictionary(a => a.Character, a => a.At);
        for (int i = 0; i < _lines.Count; i++)
        {
            var (line, at, ms) = _lines[i];
            if (line.Down is not null) continue;
            if (!where.TryGetValue(line.Character, out var now) || now.HorizontalDistanceTo(at) > RanMeters) _lines[i] = (line with { Down = false }, at, ms);
            else if (nowMs - ms >= DownAfterMs) _lines[i] = (line with { Down = true }, at, ms);
        }
    }
}
