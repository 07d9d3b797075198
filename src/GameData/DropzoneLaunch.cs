namespace Deadeye.GameData;

/// <summary>Builds and recognises the command line that makes the game read its loose files from the dropzone folder.</summary>
public static class DropzoneLaunch
{
    /// <summary>The launch arguments: the dropzone folder first, then whichever of the game's archive folders exist, then the install root.</summary>
    public static string Required(string gameDir)
    {
        // The dropzone goes first, ahead of the archives and the install root.
        var backing = new List<string> { "--vfs-fs dropzone" };
        // Only archive folders present in this install are listed.
        foreach (var a in new[] { "patch_win64", "archives_win64", "dlc_win64" }) if (Directory.Exists(Path.Combine(gameDir, a))) backing.Add("--vfs-archive " + a);
        backing.Add("--vfs-fs .");
        return string.Join(" ", backing);
    }

    /// <summary>Does this command line make the game overlay the dropzone?</summary>
    public static bool ReadsDropzone(string commandLine)
    {
        if (string.IsNullOrEmpty(commandLine)) return false;
        var t = System.Text.RegularExpressions.Regex.Matches(commandLine, "\"[^\"]*\"|\\S+").Select(x => x.Value.Trim('"')).ToList();
        // A match is "--vfs-fs" followed by any path ending in dropzone, case-insensitive,
        // trailing slashes ignored; a quoted path stays whole. "--vfs-fs C:\x\dropzone\" counts.
        for (var i = 0; i + 1 < t.Count; i++)
            if (t[i].Equals("--vfs-fs", StringComparison.OrdinalIgnoreCase) && t[i + 1].TrimEnd('\\', '/').EndsWith("dropzone", StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
}
