using System.Runtime.InteropServices;

namespace Deadeye.Interop;

/// <summary>The user32 calls Deadeye makes on the game's window, and the mouse and keys it presses as if by hand.</summary>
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

    /// <summary>Whether the foreground window belongs to process <paramref name="pid"/>: pressed input goes there.</summary>
    public static bool InFront(int pid) => GetProcessId(GetForegroundWindow()) == pid;

    /// <summary>Presses (<paramref name="down"/>) or lets go of the left or the right mouse button.</summary>
    public static bool Mouse(bool right, bool down) =>
        Send(new Input { Type = 0, U = new InputUnion { Mouse = new MouseInput { Flags = right ? (down ? 0x0008u : 0x0010u) : (down ? 0x0002u : 0x0004u) } } });

    /// <summary>Presses or lets go of a key, sent by its scan code, which games read.</summary>
    public static bool Key(ushort vk, bool down) =>
        Send(new Input { Type = 1, U = new InputUnion { Key = new KeyInput { Scan = (ushort)MapVirtualKey(vk, 0), Flags = 0x0008u | (down ? 0 : 0x0002u) } } });

    private static bool Send(Input input) => SendInput(1, [input], Marshal.SizeOf<Input>()) == 1;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, Input[] inputs, int size);

    [DllImport("user32.dll")]
    private static extern uint MapVirtualKey(uint code, uint mapType);

    [StructLayout(LayoutKind.Sequential)]
    private struct Input { public uint Type; public InputUnion U; }

    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion { [FieldOffset(0)] public MouseInput Mouse; [FieldOffset(0)] public KeyInput Key; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInput { public int Dx, Dy; public uint Data, Flags, Time; public nint Extra; }

    [StructLayout(LayoutKind.Sequential)]
    private struct KeyInput { public ushort Vk, Scan; public uint Flags, Time; public nint Extra; }
}
