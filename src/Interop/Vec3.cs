namespace Deadeye.Interop;

/// <summary>A point or direction in the game's world: X and Z across the map, Y up.</summary>
public readonly record struct Vec3(double X, double Y, double Z)
{
    public static Vec3 operator +(Vec3 a, Vec3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vec3 operator -(Vec3 a, Vec3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vec3 operator -(Vec3 a) => new(-a.X, -a.Y, -a.Z);
    public static Vec3 operator *(Vec3 a, double k) => new(a.X * k, a.Y * k, a.Z * k);
    public static Vec3 operator *(double k, Vec3 a) => a * k;

    public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

    /// <summary>The length across the map, height left out.</summary>
    public double HorizontalLength => Math.Sqrt(X * X + Z * Z);

    public double DistanceTo(Vec3 other) => (other - this).Length;

    public double HorizontalDistanceTo(Vec3 other) => (other - this).HorizontalLength;
}
