using System.Runtime.InteropServices;

namespace Deadeye.Interop;

/// <summary>The user32 calls Deadeye makes on the game's window.</summary>
internal static class Native
{
    [DllImport("user32.dll")]
    public static extern nint GetForegroundWindow();

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool PostMessage(nint window, uint message, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out int pid);

    /// <summary>The id of the process that owns <paramref name="window"/>; 0 for no window.</summary>
    public static int GetProcessId(nint window)
    {
        GetWindowThreadProcessId(window, out var pid);
        return pid;
    }
}
