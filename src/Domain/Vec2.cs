namespace Deadeye.Domain;
/// <summary>Coordinates are kept in metres. mapX = worldX, mapY = worldZ, elevation = worldY.</summary>
public readonly record struct Vec2(double X, double Y)
{
    public static Vec2 operator +(Vec2 a, Vec2 b)=> new(a.X + b.X, a.Y + b.Y);
    public static Vec2 operator -(Vec2 a, Vec2 b)=> new(a.X - b.X, a.Y - b.Y);
    public static Vec2 operator *(Vec2 a, double k)=> new(a.X * k, a.Y * k);
    public double Length => Math.Sqrt(X * X + Y * Y);
    public double DistanceTo(Vec2 o)=>(this-o).Length;
    /// <summary>0° is north.</summary>
    public double BearingTo(Vec2 o)=>((Math.Atan2(o.X - X, Y - o.Y) * 180 / Math.PI) + 360) % 360;
    /// <summary>
    /// Invariant culture keeps the comma as the separator under any locale; both values round to
    /// whole metres.
    /// </summary>
    public override string ToString()=>FormattableString.Invariant($"{X:0},{Y:0}");
}
