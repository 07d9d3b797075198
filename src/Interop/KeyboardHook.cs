using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Deadeye.Interop;

/// <summary>One key going down, with the modifiers and the layer key held at the time.</summary>
public readonly record struct KeyPress(int Vk, bool Layer, bool Ctrl, bool Shift, bool Alt);

/// <summary>
/// The global keyboard hook (WH_KEYBOARD_LL): sees every key wherever the focus is, so Deadeye's keys
/// work in the game, and swallows the ones it uses, so the game never sees them. The layer key
/// (CapsLock unless changed) is held for the second layer and never reaches the game itself.
/// </summary>
public static class KeyboardHook
{
    private const int WhKeyboardLl = 13, WmKeyDown = 0x100, WmKeyUp = 0x101, WmSysKeyDown = 0x104, WmSysKeyUp = 0x105;

    private delegate IntPtr HookProc(int code, IntPtr message, IntPtr data);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int hook, HookProc proc, IntPtr module, uint thread);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(IntPtr hook);

    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr message, IntPtr data);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetModuleHandle(string? name);

    private static readonly HookProc Proc = OnHook; // kept alive as long as the hook
    private static IntPtr _hook;
    private static bool _layer, _ctrl, _shift, _alt;
    private static readonly HashSet<int> Swallowed = [];

    /// <summary>A key box is recording: every key passes through untouched.</summary>
    public static bool Paused { get; set; }

    /// <summary>A key box that records the layer key as a plain key is listening: it passes through.</summary>
    public static bool PassLayer { get; set; }

    /// <summary>The layer key's virtual-key code.</summary>
    public static int LayerVk { get; set; } = 0x14;

    /// <summary>The layer key went down (true) or up (false).</summary>
    public static event Action<bool>? LayerChanged;

    /// <summary>A key went down; true when it is one of Deadeye's keys, which the game then doesn't see.</summary>
    public static Func<KeyPress, bool>? Pressed { get; set; }

    /// <summary>Installs the hook on the calling (UI) thread, whose message loop runs it.</summary>
    public static void Start()
    {
        if (_hook != IntPtr.Zero) return;
        _hook = SetWindowsHookEx(WhKeyboardLl, Proc, GetModuleHandle(Process.GetCurrentProcess().MainModule?.ModuleName), 0);
        if (_hook == IntPtr.Zero) Core.Log.Warn("Keys: the keyboard hook couldn't be installed (" + Marshal.GetLastWin32Error() + ")");
    }

    public static void Stop()
    {
        if (_hook != IntPtr.Zero) UnhookWindowsHookEx(_hook);
        _hook = IntPtr.Zero;
    }

    private static IntPtr OnHook(int code, IntPtr message, IntPtr data)
    {
        if (code >= 0)
        {
            int m = (int)message;
            bool down = m is WmKeyDown or WmSysKeyDown;
            if ((down || m is WmKeyUp or WmSysKeyUp) && OnKey(Marshal.ReadInt32(data), down)) return 1;
        }
        return CallNextHookEx(_hook, code, message, data);
    }

    /// <summary>What the hook does with one key event; true swallows it.</summary>
    internal static bool OnKey(int vk, bool down)
    {
        if (vk == LayerVk && !PassLayer)
        {
            if (_layer != down) { _layer = down; LayerChanged?.Invoke(down); }
            return !Paused;
        }
        switch (vk)
        {
            case 0x10 or 0xA0 or 0xA1: _shift = down; return false;
            case 0x11 or 0xA2 or 0xA3: _ctrl = down; return false;
            case 0x12 or 0xA4 or 0xA5: _alt = down; return false;
        }
        if (Paused) return false;
        if (!down) return Swallowed.Remove(vk);
        if (Swallowed.Contains(vk)) return true;
        if (Pressed?.Invoke(new KeyPress(vk, _layer, _ctrl, _shift, _alt)) != true) return false;
        Swallowed.Add(vk);
        return true;
    }
}
