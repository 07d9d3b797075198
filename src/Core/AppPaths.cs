namespace Deadeye.Core;

/// <summary>Where Deadeye keeps its own files: the per-user app-data folder "Deadeye".</summary>
public static class AppPaths
{
    public static string Root =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Deadeye");

    public static string Settings => Path.Combine(Root, "settings.json");

    public static string CoopPresets => Path.Combine(Root, "coop-presets.json");

    /// <summary>Downloaded updates, kept until installed.</summary>
    public static string Updates => Path.Combine(Root, "updates");
}
