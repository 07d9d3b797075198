/*
 * Appends each message as a timestamped line with its level to a log file under the app root, and
 * echoes it to the debug output. A lock serialises writers, and disk or permission errors are
 * swallowed so logging never passes them to the caller.
 */
namespace Deadeye.Core;

/// <summary>The app's log: lines appended to deadeye.log under <see cref="AppPaths.Root"/>.</summary>
public static class Log
{
    private static readonly object Gate = new();

    public static string PathName => Path.Combine(AppPaths.Root, "deadeye.log");

    public static void Info(string message) => Write("INFO", message);

    public static void Warn(string message) => Write("WARN", message);

    public static void Error(string message, Exception ex) => Write("ERROR", $"{message}: {ex}");

    private static void Write(string level, string message)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} {message}";
        System.Diagnostics.Debug.WriteLine(line);
        // The lock keeps lines written by different threads of this process from interleaving or
        // colliding on the file.
        lock (Gate)
        {
            try
            {
                // The folder is created on every write, so logging keeps working even if the
                // folder is removed while the app runs.
                Directory.CreateDirectory(AppPaths.Root);
                File.AppendAllText(PathName, line + Environment.NewLine);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }
}
