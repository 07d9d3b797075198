using System.Runtime.InteropServices;

namespace Deadeye.Interop;

/// <summary>The Windows calls the Interop classes share.</summary>
internal static class Native
{
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
}
