/*
 * Overlay tests that drive real WinForms controls. Buttons are found by name or text and clicked,
 * and mouse events are raised through Control's protected On… methods. The tests cover home and
 * tool buttons and each tray menu item, pressing a move at mouse down with the offset taken off,
 * and reset and try-out calls. They also cover screen placement and saving a dragged spot, and the
 * guide's rows and its one-at-a-time modal window.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

public class OverlayTests
{
    /// <summary>
    /// Searches direct children only; Single also asserts that exactly one control has that name or
    /// text.
    /// </summary>
    static Control Named(Control o, string name) { return o.Controls.Find(name, false).Single(); }
    static Control Texted(Control o, string text) { return o.Controls.Cast<Control>().Single(c => c.Text == text); }
    /// <summary>マウスの出来事を、Windows が送るときと同じ On… から起こす</summary>
    static void Mouse(Control c, string what, int x, int y)
    {
        // Reaches the protected OnMouseDown, OnMouseMove or OnMouseUp by reflection, with the left
        // button and one click at the given point.
        typeof(Control).GetMethod("OnMouse" + what, BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(c, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, y, 0) });
    }

    [Fact]
    public void HomeButtonsOpenToolsAndTrayMenuDoesWhatItNames()
    {
        var app = Env.App();
        try
        {
            var o = app.OverlayForTest;
            app.ShowOverlay();
            foreach (var t in ToolDef.All)
            {
                ((Button)Named(o, t.Id)).PerformClick();
                Assert.False(app.AtHome);
                Assert.Same(t, app.Ctrl.Tool);
                Assert.All(t.MoveKeys, k => Named(o, k));
                ((Button)Texted(o, "ホーム")).PerformClick();
                Assert.True(app.AtHome);
                // After going home the first move button is gone; Controls[name] returns null for
                // a missing name.
                Assert.Null(o.Controls[t.MoveKeys[0]]);
            }

            var tray = (NotifyIcon)typeof(AppMain).GetField("tray", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(app);
            Func<string, ToolStripItem> item = s => tray.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == s);
            var show = item("ウィンドウを出す");
            // The show-window item toggles visibility: one click hides the overlay, the next shows
            // it again.
            show.PerformClick();
            Assert.False(o.Visible);
            show.PerformClick();
            Assert.True(o.Visible);

            // 表示だけ: 覚えて知らせる（Mono では user32 が無く、窓の印は付かないまま進む）
            app.S.Opacity = 1.0;
            // Click-through is saved in settings right away and shown as the hint.
            item("表示だけ（クリックをゲームに通す）").PerformClick();
            Assert.True(Settings.Load().ClickThrough);
            Assert.Equal("表示だけ: クリックはゲームに通ります", Env.Hint(app));
            // Opacity 1.0 is stored as 0.99, because a layered window at 1 does not show.
            Assert.Equal(0.99, o.Opacity, 3);       // LAYERED の窓は 1 だと映らない

            app.OpenTool(ToolDef.Rube);
            app.HideOverlay();
            // The tray's home item also brings a hidden overlay back.
            item("ホーム").PerformClick();
            Assert.True(app.AtHome && o.Visible);

            item("パーティー…").PerformClick();
            var party = Application.OpenForms.OfType<PartyForm>().Single();
            Assert.True(app.PartyOpen);
            party.Close();

            item("設定…").PerformClick();
            Assert.True(app.SettingsOpen);

            // Quit disposes the overlay and closes the settings window as well.
            item("終了").PerformClick();
            Assert.True(o.IsDisposed);
            Assert.False(app.SettingsOpen);
        }
        finally { if (!app.OverlayForTest.IsDisposed) app.Quit(); }
    }

    [Fact]
    public void MoveButtonPressesAtMouseDownResetClearsSayTriesOut()
    {
        var app = Env.App();
        try
        {
            var o = app.OverlayForTest;
            // Offset 0.7 means a press counts 0.7 seconds before the moment of mouse down.
            app.S.Offset = 0.7;
            app.OpenTool(ToolDef.Delmeze);
            app.ShowOverlay();
            var call = Named(o, "call");
            double t = Controller.Clock();
            Mouse(call, "Down", 5, 5);               // 押した瞬間の時刻で数える（離すのを待たない）
            Assert.True(app.Ctrl.Active);
            var p = Assert.Single(app.Ctrl.LocalPresses());
            Assert.Equal("call", p.Key);
            // Expected time is t - 0.7; the range allows 0.01 s early and 0.3 s late for the time
            // the call takes.
            Assert.InRange(p.Value, t - 0.7 - 0.01, t - 0.7 + 0.3);
            Assert.Equal(Color.FromArgb(10, 132, 255), call.BackColor);   // 押したボタンが光る

            ((Button)Named(o, "reset")).PerformClick();
            Assert.False(app.Ctrl.Active);

            ((Button)Named(o, "say:hanten")).PerformClick();
            Assert.Equal("反転（試し聞き。部屋に入ると、仲間に届きます）", Env.Hint(app));
            Assert.False(app.Ctrl.Active);
        }
        finally { app.Quit(); }
    }

    [Fact]
    public void PlacedFromSavedSpotOrBottomRightAndDragSaves()
    {
        var app = Env.App();
        try
        {
            var o = app.OverlayForTest;
            app.ShowOverlay();
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            // Sets the saved spot and places the window again, the same path as at start.
            Action<int, int> at = (x, y) => { app.S.X = x; app.S.Y = y; o.PlaceOnScreen(); };
            // 覚えていない・画面の外 → 右下に同じ余白
            foreach (int x in new[] { int.MinValue, wa.Right + 500 })
            {
                at(x, wa.Top + 10);
                Assert.Equal(wa.Right - o.Right, wa.Bottom - o.Bottom);
                Assert.InRange(wa.Right - o.Right, 1, 60);
            }
            at(wa.Left + 30, wa.Top + 20);
            Assert.Equal(new Point(wa.Left + 30, wa.Top + 20), o.Location);
            // A spot 5 pixels from the corner would overflow, so the window is pushed in to fit
            // exactly.
            at(wa.Right - 5, wa.Bottom - 5);          // はみ出る分は内へ寄せる
            Assert.Equal(new Point(wa.Right - o.Width, wa.Bottom - o.Height), o.Location);

            at(wa.Left + 30, wa.Top + 20);
            // Dragging from (10,10) to (40,30) moves the window by (30,20), from (30,20) to
            // (60,40) inside the work area, and the new spot is saved.
            Mouse(o, "Down", 10, 10);
            Mouse(o, "Move", 40, 30);
            Mouse(o, "Up", 40, 30);
            Assert.Equal(new Point(wa.Left + 60, wa.Top + 40), o.Location);
            var s = Settings.Load();
            Assert.Equal(new[] { o.Left, o.Top }, new[] { s.X, s.Y });
        }
        finally { app.Quit(); }
    }

    static string[] Does(ToolDef t) { return GuideForm.Rows(t).Select(r => r.Does).ToArray(); }

    [Fact]
    public void GuideListsMovesResetAndOwnPhrasesInOneDialog()
    {
        // Rows list the moves, then reset, then the tool's own calls, in that order.
        Assert.Equal(new[] { "サークルカラミティ", "グランドカラミティ", "リセット", "八門崩絶" }, Does(ToolDef.Rube));
        Assert.Equal(new[] { "コールサファイア", "スクランブルサファイア", "ブリリアントサファイア", "リセット", "反転", "そのまま", "リンク確認" }, Does(ToolDef.Delmeze));
        Assert.Equal(new[] { "ザオトーン", "リセット" }, Does(ToolDef.Scorpide));
        // Every phrase for a row is quoted, and the quotes are joined with a full-width space.
        Assert.Equal("「コール」\u3000「コールサファイア」", GuideForm.Rows(ToolDef.Delmeze)[0].Say);
        // 技と同じ言葉を持つ呼びかけは出さない
        var same = new ToolDef { Id = "delmeze", Voice = { { "call", new[] { "はんてん" } } } };
        Assert.Equal(new[] { "リセット", "そのまま", "リンク確認" }, Does(same));

        var app = Env.App();
        // The guide opens with ShowDialog, which blocks PerformClick below; a timer ticks inside
        // that modal loop to inspect and close it.
        var timer = new Timer { Interval = 50 };
        string[] listed = null;
        int open = 0;
        try
        {
            app.OpenTool(ToolDef.Rube);
            app.ShowOverlay();
            timer.Tick += delegate
            {
                var gs = Application.OpenForms.OfType<GuideForm>().Where(x => x.Visible).ToList();
                if (gs.Count == 0) return;
                if (listed == null)
                {
                    listed = gs[0].Controls.OfType<ListView>().Single().Items.Cast<ListViewItem>().Select(i => i.Text).ToArray();
                    // A second OpenGuide is queued while the first is open; on the next tick there
                    // must still be only one visible guide.
                    app.OverlayForTest.BeginInvoke((Action)app.OpenGuide);   // 開いている間は二つ目を出さない
                    return;
                }
                open = gs.Count;
                timer.Stop();
                // Closed newest first, so any nested dialog ends before the one that owns it.
                foreach (var g in Enumerable.Reverse(gs)) g.Close();
            };
            timer.Start();
            ((Button)Texted(app.OverlayForTest, "ガイド")).PerformClick();   // ShowDialog: 閉じるまで戻らない
            Assert.Equal(1, open);
            Assert.Equal(Does(ToolDef.Rube), listed);
            Assert.False(app.GuideOpen);
        }
        finally { timer.Dispose(); app.Quit(); }
    }
}
