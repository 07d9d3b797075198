using Deadeye.Interop;

namespace Deadeye.Domain;

/// <summary>A stop in the travel history: a position, an in-game clock hour, or both, with a label.</summary>
public sealed record TravelStop(Vec3? Position, double? Hours, string Label)
{
    /// <summary>"Label · 3:00", or a lone clock.</summary>
    public string Describe => Position is not null && Hours is not null ? $"{Label} · {Clock.Format(Hours.Value)}"
        : Hours is { } h ? $"Clock back to {Clock.Format(h)}"
        : Label;
}

/// <summary>A window of clock hours, "from 9:00 til 3:00", which may wrap round through midnight.</summary>
public static class ClockWindow
{
    /// <summary>Whether the hour lies inside the window; a window whose start is after its end wraps round midnight.</summary>
    public static bool Inside(double hour, double from, double to)
    {
        // Comparing only after wrapping all three values lets the start and end tests agree on one
        // clock range.
        hour = Clock.Wrap(hour); from = Clock.Wrap(from); to = Clock.Wrap(to);
        // The start is inside and the end is not. From 21 to 3, hours 23 and 1 are inside but 3 is
        // not. When from equals to, no hour is inside.
        return from <= to ? hour >= from && hour < to : hour >= from || hour < to;
    }

    /// <summary>The hour to set the clock to when it lies outside the window — the window's start — or null when it is already inside.</summary>
    public static double? Loop(double hour, double from, double to) => Inside(hour, from, to) ? null : Clock.Wrap(from);

    /// <summary>Hours the window spans, going forward round the clock.</summary>
    public static double Length(double from, double to) { var l = Clock.Wrap(to) - Clock.Wrap(from); return l > 0 ? l : l + Clock.HoursPerDay; }

    /// <summary>The clock hour the given fraction of the way through the window.</summary>
    public static double Sweep(double from, double to, double t) => Clock.Wrap(from + Length(from, to) * Math.Clamp(t, 0, 1));

    /// <summary>"9:00 – 3:00".</summary>
    public static string Label(double from, double to) => $"{Clock.Format(from)} – {Clock.Format(to)}";
}

/// <summary>Back and forward through where you've stood, the web browser's way: stepping back remembers the present on the forward stack, and any fresh step clears the forward stack. Kept in memory only.</summary>
public sealed class TravelHistory
{
    /// <summary>
    /// Each stack is capped at this count on its own, and the oldest stop goes first.
    /// </summary>
    public const int Max = 30;

    public bool CanBack => _back.Count > 0;
    public bool CanForward => _forward.Count > 0;
    /// <summary>
    /// Newest first, so index 0 is where Back would go next.
    /// </summary>
    public IReadOnlyList<TravelStop> BackStops => _back.AsEnumerable().Reverse().ToList();
    public TravelStop? Peek => _back.Count > 0 ? _back[^1] : null;
    public event Action? Changed;

    private readonly List<TravelStop> _back = new(), _forward = new();

    public void Record(TravelStop from)
    {
        _back.Add(from);
        // Past Max the oldest stop is dropped, not the new one.
        if (_back.Count > Max) _back.RemoveAt(0);
        // A fresh step makes the old forward path unreachable, as in a browser.
        _forward.Clear();
        Changed?.Invoke();
    }

    /// <summary>To where you last stood, remembering <paramref name="current"/> on the way forward.</summary>
    public TravelStop? Back(TravelStop current) => Move(_back, _forward, current);
    public TravelStop? Forward(TravelStop current) => Move(_forward, _back, current);

    private TravelStop? Move(List<TravelStop> from, List<TravelStop> to, TravelStop current)
    {
        // An empty stack returns null and raises no Changed.
        if (from.Count == 0) return null;
        var target = from[^1];
        from.RemoveAt(from.Count - 1);
        // The present is remembered only in the parts the target has. Going back to a clock-only
        // stop stores a clock-only present, so stepping forward again restores the clock but not
        // the position.
        to.Add(current with { Position = target.Position is null ? null : current.Position, Hours = target.Hours is null ? null : current.Hours });
        if (to.Count > Max) to.RemoveAt(0);
        Changed?.Invoke();
        return target;
    }

    /// <summary>Drops the most recently recorded stop.</summary>
    public void DropNewest()
    {
        if (_back.Count == 0) return;
        _back.RemoveAt(_back.Count - 1);
        Changed?.Invoke();
    }

    public void Clear() { _back.Clear(); _forward.Clear(); Changed?.Invoke(); }
}
