namespace Deadeye.Domain;
/// <summary>Everything is metres internally.</summary>
public static class Units
{
    public static string Distance(double meters)=>
        meters>=1000 ? $"{meters/1000:0.00} km" : $"{meters:0} m";

    /// <summary>8-point compass for a bearing (0° = N).</summary>
    public static string Compass(double bearing)
    {
        string[] pts={"N","NE","E","SE","S","SW","W","NW"};
        // Each point covers 45°. 350° gives 7.78, which rounds to 8, and the modulo folds that
        // back to N.
        return pts[(int)Math.Round(bearing/45)%8];
    }
}
