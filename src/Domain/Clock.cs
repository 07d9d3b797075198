namespace Deadeye.Domain;
/// <summary>A day is 24 game hours. Everything uses hours as doubles.</summary>
public static class Clock
{
    public const double HoursPerDay = 24.0;
    /// <summary>
    /// C# % keeps the sign of a negative input, so a day is added and the modulo repeated: -1
    /// becomes 23 and 25 becomes 1.
    /// </summary>
    public static double Wrap(double hours)=>((hours % HoursPerDay) + HoursPerDay) % HoursPerDay;
    public static string Format(double hours)
    {
        // 23:59:40 rounds up to 1440 minutes, which this modulo turns into 00:00 rather than
        // 24:00.
        int m=(int)Math.Round(Wrap(hours)*60)%(24*60);
        return $"{m/60:00}:{m%60:00}";
    }
    public static string Duration(double hours)
    {
        int m=(int)Math.Round(hours*60);
        if (m<=0) return "now";
        if (m>=60) return m%60==0? $"{m/60} h" : $"{m/60} h {m%60:00} min";
        return $"{m} min";
    }
    /// <summary>Inclusive start, exclusive end; wraps through midnight when start>end.</summary>
    public static bool InWindow(double hour, double start, double end)
    {
        double h=Wrap(hour);
        // When the window crosses midnight, e.g. 22 to 4, an hour matches if it is after the start
        // or before the end.
        return start<=end ? h>=start && h<end : h>=start || h<end;
    }
    /// <summary>Forward distance from now to a target hour.</summary>
    public static double HoursUntil(double fromHour, double toHour)=>Wrap(toHour-fromHour);
    public static string Ago(DateTime utc)
    {
        var d=DateTime.UtcNow-utc;
        if (d.TotalMinutes<1) return "just now";
        if (d.TotalHours<1) return $"{(int)d.TotalMinutes} min ago";
        if (d.TotalDays<1) return $"{(int)d.TotalHours} h ago";
        // Anything a day or older shows a local date instead of a relative time.
        return utc.ToLocalTime().ToString("MMM d, HH:mm");
    }
}
