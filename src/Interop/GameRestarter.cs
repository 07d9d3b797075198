namespace Deadeye.Interop;

using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

/// <summary>
/// Asks the game window to close, waits for the process to exit, and
/// starts the game again through Steam.
/// </summary>
internal static class GameRestarter
{
    const uint WM_CLOSE = 0x0010;

    /// <summary>Hand the window WM_CLOSE and let it decide. False when there
    /// is no window or the post itself failed.</summary>
    public static bool RequestClose(IntPtr gameWindow)
        => gameWindow != IntPtr.Zero && Native.PostMessage(gameWindow, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);

    /// <summary>True once the process has actually exited.</summary>
    public static async Task<bool> WaitForExitAsync(int pid, TimeSpan timeout)
    {
        Process p;
        // GetProcessById throws ArgumentException when no process has this id, which counts as
        // exited.
        try { p = Process.GetProcessById(pid); }
        catch (ArgumentException) { return true; } // already gone

        using (p)
        using (var cts = new System.Threading.CancellationTokenSource(timeout))
        {
            // Cancellation means the timeout passed with the process still running;
            // InvalidOperationException is taken as already exited.
            try { await p.WaitForExitAsync(cts.Token); return true; }
            catch (OperationCanceledException) { return false; }
            catch (InvalidOperationException) { return true; }
        }
    }

    /// <summary>The running game and its window; null when it isn't running or has no window (yet).</summary>
    public static (int Pid, IntPtr Window)? Find()
    {
        if (LiveGame.FindProcess() is not int pid) return null;
        try
        {
            using var p = Process.GetProcessById(pid);
            return p.MainWindowHandle != IntPtr.Zero ? (pid, p.MainWindowHandle) : null;
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException) { return null; }
    }

    /// <summary>The game's Steam app id, from the library manifest (steamapps\appmanifest_*.acf)
    /// whose install folder is the game's. Null when no manifest names it or the library can't be read.</summary>
    public static string? SteamAppId(string gameDir)
    {
        var dir = new DirectoryInfo(gameDir);
        // The game sits in steamapps\common\<folder>; the manifests in steamapps.
        if (dir.Parent?.Parent is not { Exists: true } library) return null;
        try
        {
            foreach (var manifest in library.GetFiles("appmanifest_*.acf"))
                if (Regex.Match(File.ReadAllText(manifest.FullName), "\"installdir\"\\s+\"([^\"]*)\"") is { Success: true } m
                    && m.Groups[1].Value.Equals(dir.Name, StringComparison.OrdinalIgnoreCase))
                    return manifest.Name["appmanifest_".Length..^".acf".Length];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return null;
    }

    /// <summary>
    /// Start the game through Steam by its app id.
    /// </summary>
    public static void Launch(string steamAppId)
    {
        try
        {
            var psi = new ProcessStartInfo("steam://rungameid/" + steamAppId) { UseShellExecute = true };
            Process.Start(psi)?.Dispose();
        }
        catch (System.ComponentModel.Win32Exception e)
        {
            throw new InvalidOperationException("Steam couldn't start the game (" + e.Message + ").", e);
        }
    }

    /// <summary>
    /// Whether the process holds at least the given amount of private
    /// memory, taken as a sign that it has loaded a scene. False when the
    /// process cannot be found or has already exited.
    /// </summary>
    public static bool LooksInReserve(int pid, long minimumPrivateBytes = 3000000000L)
    {
        try
        {
            using Process p = Process.GetProcessById(pid);
            // Refresh drops cached process data so the memory figure is current.
            p.Refresh();
            return p.PrivateMemorySize64 >= minimumPrivateBytes;
        }
        catch (ArgumentException) { return false; }
        catch (InvalidOperationException) { return false; }
    }
}
