using System;
using System.Collections.Generic;
using System.Windows.Forms;

class Hotkeys : NativeWindow, IDisposable
{
    const int WM_HOTKEY = 0x0312;

    public event Action<int> Pressed;
    readonly HashSet<int> registered = new HashSet<int>();

    public Hotkeys()
    {
        // A message-only handle is enough here; WM_HOTKEY is delivered to it.
        // The caption is set because Mono refuses a null one.
        CreateHandle(new CreateParams { Caption = "" });
    }

    /// <summary>"Ctrl+Shift+F10" を RegisterHotKey の引数に。空なら false。</summary>
    public static bool Parse(string text, out uint mods, out uint vk)
    {
        mods = 0;
        vk = 0;
        if (string.IsNullOrWhiteSpace(text) || text == "なし") return false;
        foreach (var part in text.Split('+'))
        {
            var p = part.Trim();
            // These are the RegisterHotKey flags MOD_CONTROL, MOD_SHIFT and MOD_ALT.
            if (p.Equals("Ctrl", StringComparison.OrdinalIgnoreCase)) mods |= 0x0002;
            else if (p.Equals("Shift", StringComparison.OrdinalIgnoreCase)) mods |= 0x0004;
            else if (p.Equals("Alt", StringComparison.OrdinalIgnoreCase)) mods |= 0x0001;
            else
            {
                // Any unknown part fails the whole string. When several key names appear, the last
                // one wins.
                if (!Enum.TryParse(p, true, out Keys k)) return false;
                vk = (uint)k;
            }
        }
        // Modifiers with no key, such as "Ctrl+Shift", are rejected.
        return vk != 0;
    }

    public static string Format(Keys key, Keys modifiers)
    {
        string s = "";
        if ((modifiers & Keys.Control) != 0) s += "Ctrl+";
        if ((modifiers & Keys.Shift) != 0) s += "Shift+";
        if ((modifiers & Keys.Alt) != 0) s += "Alt+";
        return s + key;
    }

    /// <returns>false なら割り当てに失敗（他で使われている）。"なし" や読めない指定は登録せず true</returns>
    public bool Register(int id, string text)
    {
        // Re-registering an id first releases its old binding, so a failed new binding leaves
        // none.
        Unregister(id);
        if (!Parse(text, out uint mods, out uint vk)) return true;
        // 0x4000 is MOD_NOREPEAT, so holding the keys does not fire repeatedly.
        mods |= 0x4000;
        if (!Native.RegisterHotKey(Handle, id, mods, vk)) return false;
        registered.Add(id);
        return true;
    }

    public void Unregister(int id)
    {
        // Only ids this instance registered are released.
        if (registered.Remove(id)) Native.UnregisterHotKey(Handle, id);
    }

    public void UnregisterAll()
    {
        // Iterates over a copy because Unregister removes from the set.
        foreach (var id in new List<int>(registered)) Unregister(id);
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WM_HOTKEY && Pressed != null)
            Pressed((int)m.WParam);
        base.WndProc(ref m);
    }

    public void Dispose()
    {
        // Hotkeys are released before the handle they are bound to is destroyed.
        UnregisterAll();
        // Mono's DestroyHandle throws for a window that is not a control; the handle then goes with the process.
        try { DestroyHandle(); } catch (InvalidCastException) { }
    }
}
