using System;
using System.Runtime.InteropServices;

/// <summary>
/// user32 の呼び出し。user32 が無い（Mono など）ときは失敗として false を返し、止めない。
/// </summary>
static class Native
{
    public const int GWL_EXSTYLE = -20;
    public const int WS_EX_TRANSPARENT = 0x20, WS_EX_LAYERED = 0x80000;
    /// <summary>画面の取り込み（録画・配信）に写さない</summary>
    public const uint WDA_NONE = 0, WDA_EXCLUDEFROMCAPTURE = 0x11;

    [DllImport("user32.dll", EntryPoint = "SetProcessDPIAware")] static extern bool SetProcessDPIAwareW32();
    [DllImport("user32.dll", EntryPoint = "RegisterHotKey")] static extern bool RegisterHotKeyW32(IntPtr hWnd, int id, uint mods, uint vk);
    [DllImport("user32.dll", EntryPoint = "UnregisterHotKey")] static extern bool UnregisterHotKeyW32(IntPtr hWnd, int id);
    [DllImport("user32.dll", EntryPoint = "GetWindowLong")] static extern int GetWindowLongW32(IntPtr hWnd, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLong")] static extern int SetWindowLongW32(IntPtr hWnd, int index, int value);
    [DllImport("user32.dll", EntryPoint = "SetWindowDisplayAffinity")] static extern bool SetWindowDisplayAffinityW32(IntPtr hWnd, uint affinity);

    public static bool DpiAware() { try { return SetProcessDPIAwareW32(); } catch { return false; } }

    public static bool RegisterHotKey(IntPtr hWnd, int id, uint mods, uint vk)
    {
        try { return RegisterHotKeyW32(hWnd, id, mods, vk); } catch { return false; }
    }

    public static bool UnregisterHotKey(IntPtr hWnd, int id)
    {
        try { return UnregisterHotKeyW32(hWnd, id); } catch { return false; }
    }

    /// <summary>拡張スタイルの bits を on なら立て、そうでなければ下ろす</summary>
    public static bool SetExStyle(IntPtr hWnd, int bits, bool on)
    {
        try
        {
            int style = GetWindowLongW32(hWnd, GWL_EXSTYLE);
            SetWindowLongW32(hWnd, GWL_EXSTYLE, on ? style | bits : style & ~bits);
            return true;
        }
        catch { return false; }
    }

    public static bool SetDisplayAffinity(IntPtr hWnd, bool hide)
    {
        try { return SetWindowDisplayAffinityW32(hWnd, hide ? WDA_EXCLUDEFROMCAPTURE : WDA_NONE); } catch { return false; }
    }
}
