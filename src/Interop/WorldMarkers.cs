namespace Deadeye.Interop;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Points of interest in the world, turned into labelled pins for the
/// screen.
///
/// The pin is lifted a little above the point so a marker on the ground
/// is still readable up close. Points that are too far, too close, behind
/// the camera or off-screen are dropped here.
/// </summary>
public readonly record struct MarkerPoint(Vec3 At, string Name, string Detail, MarkerKind Kind, bool Active);

public readonly record struct WorldMarker(double X, double Y, string Name, string Detail, MarkerKind Kind, bool Active, double Distance, int Row = 0);

public static class WorldMarkers
{
    public const double MaxDistance = 1500; // metres
    public const double Lift = 2.5;         // metres above the point
    public const int MaxShown = 30;         // nearest first

    public static IReadOnlyList<WorldMarker> Layout(
        CameraPose cam, double vfov, double w, double h,
        IEnumerable<MarkerPoint> points, double maxDistance = MaxDistance)
    {
        var visible = new List<WorldMarker>();
        foreach (var p in points)
        {
            // The lift is applied before measuring, so the distance and the 4 m minimum are taken
            // to the lifted point, not the ground.
            var at = p.At + new Vec3(0, Lift, 0);
            double dist = (at - cam.Eye).Length;
            if (dist > maxDistance || dist < 4) continue;
            var proj = ScreenProjection.Project(cam, at, vfov, w, h);
            if (proj is null) continue;
            (double x, double y) = (proj.Value.Item1, proj.Value.Item2);
            if (x < 0 || x > w || y < 0 || y > h) continue;
            // A distance of 1234 m reads "1.2 km"; 999.6 m stays under the threshold and reads
            // "1000 m".
            string d = dist >= 1000 ? $"{dist / 1000:0.0} km" : $"{dist:0} m";
            visible.Add(new(x, y, p.Name, p.Detail.Length > 0 ? $"{p.Detail} · {d}" : d, p.Kind, p.Active, dist));
        }

        // Nearest first claims row 0; a marker that overlaps a placed peer
        // on its row in both axes moves up a row, at most to row 3.
        var placed = new List<WorldMarker>();
        foreach (var m in visible.OrderBy(m => m.Distance).Take(MaxShown))
        {
            int row = 0;
            // Past row 3 nothing moves further, so several overlapping markers can share row 3.
            while (row < 3 && placed.Any(p => p.Row == row
                && Math.Abs(p.X - m.X) < 130 && Math.Abs(p.Y - m.Y) < 24)) row++;
            placed.Add(m with { Row = row });
        }

        // Returned farthest first, so drawing in list order leaves the nearest pin on top.
        return placed.OrderByDescending(m => m.Distance).ToList();
    }
}
