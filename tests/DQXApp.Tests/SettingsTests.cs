/*
 * Drives the settings form of a live app through its named controls. It checks that each change is
 * saved at once and reaches the app. It also checks that the form opens as a page in the overlay's
 * place from home, but as a separate window on a tool page. Controls are found by name anywhere in
 * the form, keys are pressed by calling the protected OnKeyDown through reflection, and
 * Settings.Load rereads what was written.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

public class SettingsTests
{
    /// <summary>
    /// Single also fails the test if no settings form is open, or more than one.
    /// </summary>
    static SettingsForm Form() { return Application.OpenForms.OfType<SettingsForm>().Single(); }
    static T Find<T>(Control f, string name) where T : Control { return (T)f.Controls.Find(name, true).Single(); }
    static void Key(TextBox b, Keys k)
    {
        typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(b, new object[] { new KeyEventArgs(k) });
    }

    [Fact]
    public void ControlsSaveAndTheAppFollows()
    {
        var app = Env.App();
        try
        {
            var o = app.OverlayForTest;
            int w = o.Width;
            app.OpenSettings();
            var f = Form();
            Assert.False(f.IsPage);                     // ホームでも窓が隠れていれば別の窓
            Find<CheckBox>(f, "sound").Checked = false;
            Find<TrackBar>(f, "volume").Value = 30;
            Find<NumericUpDown>(f, "offset").Value = 1.5m;
            Find<NumericUpDown>(f, "scale").Value = 2.0m;
            // Width follows scale in proportion, so going from 1.3 to 2.0 gives w × 2.0 / 1.3; the
            // ±2 px allows for rounding.
            Assert.InRange(o.Width, w * 2.0 / 1.3 - 2, w * 2.0 / 1.3 + 2);
            Find<TrackBar>(f, "opacity").Value = 60;
            Assert.Equal(0.6, o.Opacity, 3);
            Find<CheckBox>(f, "clickThrough").Checked = true;
            var key1 = Find<TextBox>(f, "key1");
            Key(key1, Keys.F2 | Keys.Control);
            Key(key1, Keys.ShiftKey | Keys.Shift);      // 修飾キーだけでは変えない
            Key(Find<TextBox>(f, "keyReset"), Keys.Delete);

            // Reloaded from disk with no save step, so each change above must already have been
            // written; volume 30 on the track bar is stored as 0.3.
            var s = Settings.Load();
            Assert.Equal(new object[] { false, 0.3, 1.5, 2.0, 0.6, true, "Ctrl+F2", "なし" },
                         new object[] { s.Sound, s.Volume, s.Offset, s.Scale, s.Opacity, s.ClickThrough, s.Key1, s.KeyReset });
            Assert.Equal("^F2", app.KeyLabel(1));

            // 空のキーで登録: LicenseManager の答えが裏から戻って欄に出る
            Find<Button>(f, "activate").PerformClick();
            const string bad = "ライセンスキーの形が正しくありません";
            // The license answer arrives asynchronously, so the test pumps until LicenseMessage
            // holds the format error.
            Assert.True(Env.Pump(() => app.LicenseMessage == bad));
            Assert.EndsWith("\n" + bad, Find<Label>(f, "licenseStatus").Text);
        }
        finally { app.Quit(); }
    }

    [Fact]
    public void PageAtHomeGoesBackWindowOnToolPage()
    {
        var app = Env.App();
        try
        {
            var o = app.OverlayForTest;
            app.ShowOverlay();
            var at = o.Location;
            ((Button)o.Controls.Cast<Control>().Single(c => c.Text == "設定")).PerformClick();
            var f = Form();
            // Opened with the home overlay's own button, the form takes the overlay's place as a
            // page.
            Assert.True(f.IsPage && app.SettingsIsPage);
            Assert.False(o.Visible);                   // ホームの場所にページとして出る
            Assert.Equal(at.X, f.Left);
            Assert.InRange(f.Top, 0, at.Y);             // 高い分は画面の内へ
            Find<Button>(f, "home").PerformClick();
            Assert.False(app.SettingsOpen);
            Assert.True(o.Visible && app.AtHome);

            // On a tool page the same call opens a separate window, and the overlay stays shown.
            app.OpenTool(ToolDef.Delmeze);
            app.OpenSettings();
            Assert.False(Form().IsPage);
            Assert.True(o.Visible);
        }
        finally { app.Quit(); }
    }
}
