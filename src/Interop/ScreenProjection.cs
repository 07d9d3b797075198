namespace Deadeye.Interop;

/// <summary>Projects world points onto the screen through a camera pose.</summary>
public static class ScreenProjection
{
    /// <summary>The nearest distance in front of the eye that is drawn.</summary>
    public const double Near = 0.3;

    /// <summary>Where <paramref name="p" /> lands on a <paramref name="w" /> by <paramref name="h" />
    /// screen with vertical field of view <paramref name="vfov" /> in radians, or null when it is
    /// closer than <see cref="Near" /> or behind the eye.</summary>
    public static (double, double)? Project(CameraPose cam, Vec3 p, double vfov, double w, double h)
    {
        var (x, y, z) = ToCamera(cam, p);
        // z is the distance along Forward, so anything behind the eye is negative and is rejected
        // here too.
        if (z < Near) return null;
        return ToScreen(x, y, z, vfov, w, h);
    }

    /// <summary>A segment's two ends on the screen, with whichever end lies behind the near plane
    /// clipped back onto it; null when both ends do.</summary>
    public static ((double, double), (double, double))? Segment(
        CameraPose cam, Vec3 a, Vec3 b, double vfov, double w, double h)
    {
        var (ax, ay, az) = ToCamera(cam, a);
        var (bx, by, bz) = ToCamera(cam, b);
        if (az < Near && bz < Near) return null;
        if (az < Near)
        {
            // k is the fraction from a to b where z reaches Near. Here bz ≥ Near, so the divisor
            // is positive. For example, az = -1 and bz = 3 give k = 1.3 / 4 = 0.325.
            var k = (Near - az) / (bz - az);
            ax += (bx - ax) * k;
            ay += (by - ay) * k;
            az = Near;
        }
        if (bz < Near)
        {
            var k = (Near - bz) / (az - bz);
            bx += (ax - bx) * k;
            by += (ay - by) * k;
            bz = Near;
        }
        return (ToScreen(ax, ay, az, vfov, w, h), ToScreen(bx, by, bz, vfov, w, h));
    }

    /// <summary>The point in the camera's own axes: across, up, and forward.</summary>
    private static (double, double, double) ToCamera(CameraPose c, Vec3 p)
    {
        var d = p - c.Eye;
        var f = c.Forward;
        // Dot products give true camera coordinates only if Right, Up and Forward are unit length
        // and at right angles to each other.
        return (d.X * c.Right.X + d.Y * c.Right.Y + d.Z * c.Right.Z,
                d.X * c.Up.X + d.Y * c.Up.Y + d.Z * c.Up.Z,
                d.X * f.X + d.Y * f.Y + d.Z * f.Z);
    }

    private static (double, double) ToScreen(double x, double y, double z, double vfov, double w, double h)
    {
        var tanY = Math.Tan(vfov / 2);
        // This is the horizontal half-angle tangent from the aspect ratio. For example, a 60° vfov
        // on 1920 by 1080 gives tanY 0.577 and tanX 1.026.
        var tanX = tanY * w / h;
        // Screen y grows downward, hence the minus.
        return (w / 2 + x / z / tanX * w / 2, h / 2 - y / z / tanY * h / 2);
    }
}
