/*
 * Tests global hotkeys. One test opens a tool with two moves and checks which slots report failure
 * and what labels they show. It then sends WM_HOTKEY straight to the private WndProc by reflection
 * and checks that slot 2 presses a move, slot 3 does nothing and slot 4 resets. The other test
 * checks Parse on modifier and key names.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

public class HotkeyTests
{
    // Under Mono RegisterHotKey fails, so the keys show as failed; WM_HOTKEY still presses and resets.
    [Fact]
    public void Hotkeys_FailuresShown_WmHotkeyPressesAndResets()
    {
        var app = Env.App();
        try
        {
            app.S.Key2 = "なし";                 // not registered, not a failure
            app.S.Key3 = "Ctrl+NumPad3";         // Rube has two moves: slot 3 is skipped
            app.OpenTool(ToolDef.Rube);
            // Slots 1 and 4 fail because RegisterHotKey fails under Mono. Slot 2 is set to the
            // no-key word, and slot 3 is skipped because Rube has no third move.
            Assert.Equal(new[] { true, false, false, true }, new[] { 1, 2, 3, 4 }.Select(app.KeyFailed));
            Assert.Equal(new[] { "", "", "^Num3", "" }, new[] { 1, 2, 3, 4 }.Select(app.KeyLabel));
            Assert.Contains("|1,4|", app.StatusSig());

            var hk = (Hotkeys)typeof(AppMain).GetField("hotkeys", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(app);
            var wndProc = typeof(Hotkeys).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance);
            // 0x0312 is the Windows WM_HOTKEY message, and wParam carries the slot number.
            Action<int> send = slot => wndProc.Invoke(hk, new object[] { Message.Create(hk.Handle, 0x0312, (IntPtr)slot, IntPtr.Zero) });
            send(2);
            send(3);                             // no third move: nothing
            // Only slot 2 left a press; slot 3 added nothing.
            Assert.Equal(new[] { "grand" }, app.Ctrl.LocalPresses().Select(p => p.Key));
            send(4);
            Assert.False(app.Ctrl.Active);

            app.GoHome();                        // home registers no keys
            Assert.False(app.KeyFailed(1));
        }
        finally { app.Quit(); }
    }

    [Fact]
    public void Parse_ModifiersKeysAndRefusals()
    {
        uint m, vk;
        Assert.True(Hotkeys.Parse("Ctrl+Shift+F10", out m, out vk));
        // 0x6 is MOD_CONTROL (2) plus MOD_SHIFT (4); Alt alone below is MOD_ALT (1). Case and
        // spaces around the parts do not matter.
        Assert.Equal(new[] { 0x6u, (uint)Keys.F10 }, new[] { m, vk });
        Assert.True(Hotkeys.Parse(" alt + numpad1 ", out m, out vk));
        Assert.Equal(new[] { 0x1u, (uint)Keys.NumPad1 }, new[] { m, vk });
        // Rejected inputs: the no-key word, blank text, an unknown part, and modifiers with no
        // key.
        foreach (var bad in new[] { "なし", " ", "Ctrl+Foo+F5", "Ctrl+Shift" })
            Assert.False(Hotkeys.Parse(bad, out m, out vk), bad);
    }
}
