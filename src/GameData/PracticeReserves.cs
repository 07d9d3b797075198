using Deadeye.Core;
using Deadeye.Domain;

namespace Deadeye.GameData;

/// <summary>
/// Practice reserves: named copies of a reserve's population file, kept beside the real one
/// (Main), that the app swaps in and out of the save folder.
///
/// Layout: <c>%APPDATA%\Deadeye\practice\&lt;profile&gt;\&lt;reserve&gt;\&lt;name&gt;.pop</c>, plus
/// <c>state.json</c> recording which name is currently swapped in (absent = Main).
/// </summary>
public static class PracticeReserves
{
    /// <summary>The slot that is always your real animals.</summary>
    public const string Main = "Main";

    /// <summary>
    /// Invariant culture keeps the folder name as plain digits whatever the user's locale, so the
    /// same reserve always maps to the same folder.
    /// </summary>
    private static string Dir(string profile, int reserve) =>
        Path.Combine(AppPaths.Root, "practice", profile, reserve.ToString(System.Globalization.CultureInfo.InvariantCulture));
    private static string StatePath(string profile) =>
        Path.Combine(AppPaths.Root, "practice", profile, "state.json");
    private static string FileOf(string profile, int reserve, string name) =>
        Path.Combine(Dir(profile, reserve), name + ".pop");

    /// <summary>Which name is currently swapped in for this reserve (Main when none).</summary>
    public static string Active(string profile, int reserve)
    {
        var state = JsonFile.Load(StatePath(profile), () => new State()).Value;
        // A reserve with no entry in the state counts as Main.
        return state.Active.TryGetValue(reserve, out var v) ? v : Main;
    }

    private static void SetActive(string profile, int reserve, string name)
    {
        var state = JsonFile.Load(StatePath(profile), () => new State()).Value;
        // Main is never stored. Removing the key keeps state.json listing only reserves that have
        // a practice copy swapped in.
        if (name == Main) state.Active.Remove(reserve);
        else state.Active[reserve] = name;
        JsonFile.Save(StatePath(profile), state);
    }

    /// <summary>Named practice reserves (everything except Main), oldest first.</summary>
    public static IReadOnlyList<string> List(string profile, int reserve)
    {
        var d = Dir(profile, reserve);
        if (!Directory.Exists(d)) return [];
        // Main.pop is left out because Switch banks the live file under the outgoing name, Main
        // included. Names come back oldest first by file creation time.
        return new DirectoryInfo(d).GetFiles("*.pop")
            .Where(f => !Path.GetFileNameWithoutExtension(f.Name).Equals(Main, StringComparison.OrdinalIgnoreCase))
            .OrderBy(f => f.CreationTimeUtc)
            .Select(f => Path.GetFileNameWithoutExtension(f.Name))
            .ToList();
    }

    /// <summary>
    /// Returns null for an empty result or any casing of Main. Otherwise it drops invalid file-name
    /// characters and trailing dots and caps the name at 40 chars, e.g. "  Deer run.. " becomes
    /// "Deer run".
    /// </summary>
    public static string? CleanName(string name)
    {
        char[] bad = Path.GetInvalidFileNameChars();
        var n = new string(name.Trim().Where(c => !bad.Contains(c)).ToArray()).Trim().TrimEnd('.');
        if (n.Length == 0 || n.Equals(Main, StringComparison.OrdinalIgnoreCase)) return null;
        return n.Length > 40 ? n[..40] : n;
    }

    /// <summary>New named reserve from the CURRENT animals — its starting state is the
    /// game's current file, so switching to it changes nothing at first.</summary>
    public static string Create(SaveFolder folder, int reserve, string name)
    {
        var clean = CleanName(name) ?? throw new ArgumentException("Give the practice reserve a name (not \"Main\").");
        var source = PopulationEditor.FileFor(folder.Path, reserve);
        if (!File.Exists(source)) throw new FileNotFoundException("The game hasn't saved this reserve's animals yet.");
        Directory.CreateDirectory(Dir(folder.ProfileId, reserve));
        var dest = FileOf(folder.ProfileId, reserve, clean);
        // Refuses to overwrite a practice copy that already has this name.
        if (File.Exists(dest)) throw new IOException($"There's already a practice reserve called {clean}.");
        File.Copy(source, dest);
        return clean;
    }

    public static void Delete(string profile, int reserve, string name)
    {
        if (name == Main) throw new InvalidOperationException("Main is your real animals; it can't be deleted.");
        // Only the copy that isn't swapped in can be deleted. Main can never be deleted.
        if (Active(profile, reserve) == name) throw new InvalidOperationException("Switch back to Main before deleting the practice reserve you're on.");
        var f = FileOf(profile, reserve, name);
        if (File.Exists(f)) File.Delete(f);
    }

    /// <summary>Swap a practice reserve in for the game, saving whatever was there first.
    /// Idempotent, and safe: the outgoing file is banked in the reserve's own folder before
    /// anything is overwritten.</summary>
    public static void Switch(SaveFolder folder, int reserve, string target)
    {
        string profile = folder.ProfileId;
        string current = Active(profile, reserve);
        // Switching to the name already active does nothing, so repeat calls are harmless.
        if (current == target) return;
        var live = PopulationEditor.FileFor(folder.Path, reserve);
        var src = FileOf(profile, reserve, target);
        // The target is checked before anything is copied, so a missing target leaves both the
        // live file and the state as they were.
        if (!File.Exists(src)) throw new FileNotFoundException($"The {target} copy of this reserve is missing.");
        Directory.CreateDirectory(Dir(profile, reserve));
        // The outgoing file is banked under the current name. The first switch away from Main is
        // what creates Main.pop. If the game has no live file yet, nothing is banked.
        if (File.Exists(live)) File.Copy(live, FileOf(profile, reserve, current), overwrite: true);

        // Write through a temp file and rename over, so the game never reads a half-copied file.
        string tmp = live + ".deadeye-tmp";
        File.Copy(src, tmp, overwrite: true);
        File.Move(tmp, live, overwrite: true);
        // The state is recorded only after the new file is in place, so a failed copy or move
        // leaves the old name active.
        SetActive(profile, reserve, target);
    }

    private sealed class State
    {
        public Dictionary<int, string> Active { get; set; } = [];
    }
}
