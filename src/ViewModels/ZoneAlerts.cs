using Deadeye.Domain;

namespace Deadeye.ViewModels;

/// <summary>One timed zone that may be worth announcing: what it is for, when it is open, and where.</summary>
public readonly record struct AlertZone(string Id, string Species, string Kind, double Start, double End, Vec2 At);

/// <summary>
/// Says, once, when a timing zone is open or about to open near you.
///
/// The rule that keeps it from being noise: a zone already open or about to
/// open, within <see cref="Range"/>.
/// </summary>
public sealed class ZoneAlerts
{
    /// <summary>How far away a zone can be before it is worth saying.</summary>
    public const double Range = 1500;

    /// <summary>"About to open" means this close to <see cref="AlertZone.Start"/>, in game-hours.</summary>
    public const double SoonHours = 0.25;

    /// <summary>
    /// Holds keys "id:open" and "id:soon", so each opening of a zone is announced once per state.
    /// </summary>
    private readonly HashSet<string> said = [];

    /// <summary>
    /// The lines due now and not said yet, nearest first, at most <paramref name="max"/> of them.
    /// </summary>
    public IReadOnlyList<string> Due(double hour, Vec2 me, IEnumerable<AlertZone> zones, int max = 2)
    {
        var lines = new List<(double Distance, string Text)>();
        foreach (var zone in zones)
        {
            var d = me.DistanceTo(zone.At);
            var open = Clock.InWindow(hour, zone.Start, zone.End);
            var until = Clock.HoursUntil(hour, zone.Start);

            // A zone that is closed and not about to open forgets what was said,
            // so its next opening is said again.
            if (!open && until > SoonHours) { said.Remove(zone.Id + ":soon"); said.Remove(zone.Id + ":open"); }
            // Forgetting happens before this range check, so zones out of range still reset.
            if (d > Range) continue;

            var dir = RadarText.Compass(me, zone.At);
            // Add returns false when the line was already said, which is what keeps a line from
            // repeating.
            if (open && said.Add(zone.Id + ":open"))
            {
                said.Add(zone.Id + ":soon"); // open supersedes soon
                lines.Add((d, $"{zone.Species} {zone.Kind.ToLowerInvariant()} is open now, until " +
                              $"{Clock.Format(zone.End)} · {Units.Distance(d)} {dir}"));
            }
            else if (!open && until <= SoonHours && said.Add(zone.Id + ":soon"))
            {
                // Rounded to whole minutes, never below 1. For example, 0.25 h gives 15 min, and
                // 0.004 h gives 1 min.
                lines.Add((d, $"{zone.Species} {zone.Kind.ToLowerInvariant()} opens in " +
                              $"{Math.Max(1, Math.Round(until * 60)):0} min · {Units.Distance(d)} {dir}"));
            }
        }

        // Lines past max are dropped but stay marked as said, so they won't come up again for this
        // opening.
        return lines.OrderBy(l => l.Distance).Take(max).Select(l => l.Text).ToList();
    }

    /// <summary>
    /// After this, every zone that is open or about to open is announced again.
    /// </summary>
    public void Reset() => said.Clear();
}
