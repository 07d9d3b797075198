using System.Diagnostics;
using Chromefern.Update;

namespace Deadeye.Core;

/// <summary>The program's side of updates: the running version, and the install the Updates section hands a prepared package to.</summary>
public static class AppUpdates
{
    /// <summary>How long a started package is watched for failing at once.</summary>
    private static readonly TimeSpan Settle = TimeSpan.FromSeconds(3);

    /// <summary>This build's version (the assembly's).</summary>
    public static Version Current { get; } = typeof(AppUpdates).Assembly.GetName().Version ?? new Version(0, 1, 0, 0);

    /// <summary>
    /// Starts the prepared package, which installs the new build once Deadeye has exited. A package that
    /// won't start is an install failure; one that stops at once with an error is the new build failing.
    /// </summary>
    public static async Task<InstallResult> Install(PreparedUpdate update)
    {
        Process? process;
        try { process = Process.Start(new ProcessStartInfo(update.FilePath) { WorkingDirectory = Path.GetDirectoryName(update.FilePath) }); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            return new(false, "Couldn't start " + Path.GetFileName(update.FilePath) + ": " + ex.Message);
        }
        if (process is null) return new(false, "Couldn't start " + Path.GetFileName(update.FilePath));
        using (process)
        {
            using var settle = new CancellationTokenSource(Settle);
            try { await process.WaitForExitAsync(settle.Token); }
            catch (OperationCanceledException) { return new(true); } // still running: it goes on after Deadeye exits
            return process.ExitCode == 0
                ? new(true)
                : new(false, $"The new build stopped at once (exit code {process.ExitCode}).", NewBuildFailed: true);
        }
    }
}
