using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Speech.Recognition;
using System.Windows.Forms;

/// <summary>
/// 本物のクラスで自分を確かめる（--selftest [名前]）のと、表示の見本を絵にする（--render-samples 置き場）。
/// 設定は使い捨ての置き場に書き、聞いた記録は送らない。
/// </summary>
static class SelfTest
{
    static AppMain app;
    static string loadError;

    static readonly (string Name, Func<string> Check)[] Checks =
    {
        ("tables", Tables), ("press", Press), ("settings", SettingsBack), ("window", Window),
        ("voice", Listen), ("heard", Heard), ("party", Party),
    };

    public static int Run(string only)
    {
        if (only != null && !Checks.Any(c => c.Name == only))
        {
            Console.WriteLine(only + ": NG その名前の確認はありません（" + string.Join(" ", Checks.Select(c => c.Name)) + "）");
            return 1;
        }
        string tmp = Fresh();
        try { Data.LoadAll(null); } catch (Exception e) { loadError = e.Message; }
        int ng = 0;
        foreach (var c in Checks)
        {
            if (only != null && c.Name != only) continue;
            string why;
            try { why = c.Check(); }
            catch (Exception e) { why = e.GetType().Name + ": " + e.Message.Split('\n')[0].Trim(); }
            Console.WriteLine(c.Name + ": " + (why == null ? "ok" : "NG " + why));
            if (why != null) ng++;
        }
        Close(tmp);
        return ng == 0 ? 0 : 1;
    }

    public static int Render(string dir)
    {
        string tmp = Fresh();
        try
        {
            Data.LoadAll(null);
            Directory.CreateDirectory(dir);
            var a = App();
            Shot(a, Path.Combine(dir, "home.png"));
            foreach (var t in ToolDef.All)
            {
                a.OpenTool(t);
                double now = Controller.Clock();
                // 数秒前に押したことにして、数え途中を写す
                for (int i = 0; i < t.MoveKeys.Length; i++) a.PressFromOverlay(t.MoveKeys[i], now - 6 + i);
                Shot(a, Path.Combine(dir, t.Id + ".png"));
            }
            return 0;
        }
        catch (Exception e) { Console.WriteLine("書き出せませんでした: " + e.GetType().Name + ": " + e.Message.Split('\n')[0].Trim()); return 1; }
        finally { Close(tmp); }
    }

    static string Fresh()
    {
        string dir = Path.Combine(Path.GetTempPath(), "DQXApp-selftest-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Settings.DirOverride = dir;
        return dir;
    }

    /// <summary>試験用の本体。ライセンスは試験口で通し、音・マイク・送信は使わない</summary>
    static AppMain App()
    {
        if (app != null) return app;
        app = new AppMain(true);
        app.Heard.NoSendForTest = true;
        app.Lic.AssumeCheckedForTest();
        app.S.Voice = false;
        app.S.Sound = false;
        return app;
    }

    static void Close(string tmp)
    {
        if (app != null) { app.Quit(); app = null; }
        try { Directory.Delete(tmp, true); } catch { }
    }

    static void Shot(AppMain a, string path)
    {
        var o = a.OverlayForTest;
        o.RefreshView();
        using (var b = new Bitmap(o.Width, o.Height))
        {
            o.DrawToBitmap(b, new Rectangle(0, 0, o.Width, o.Height));
            // Mono の DrawToBitmap は子のボタンを描かないので、ひとつずつ重ねる
            using (var g = Graphics.FromImage(b))
                foreach (Control c in o.Controls)
                    using (var cb = new Bitmap(c.Width, c.Height))
                    {
                        c.DrawToBitmap(cb, new Rectangle(0, 0, c.Width, c.Height));
                        g.DrawImage(cb, c.Left, c.Top);
                    }
            b.Save(path, ImageFormat.Png);
        }
    }

    // ---------- 確認 ----------

    static string Tables()
    {
        if (loadError != null) return "表を読めません: " + loadError;
        foreach (var t in ToolDef.All)
        {
            if (t.Strengths.Count == 0) return t.Id + " に強さがありません";
            foreach (var s in t.Strengths)
                foreach (var k in t.MoveKeys)
                    if (!s.Moves.ContainsKey(k)) return t.Id + " の強さ" + s.Id + " に " + k + " がありません";
        }
        return null;
    }

    static string Press()
    {
        var a = App();
        foreach (var t in ToolDef.All)
        {
            a.OpenTool(t);
            a.ResetFromOverlay();
            a.PressFromOverlay(t.MoveKeys[0], Controller.Clock() - 2);
            int delay;
            View v = a.Ctrl.Render(out delay);
            int n;
            if (!a.Ctrl.Active) return t.Id + " で押しても数えません";
            if (!int.TryParse(v.Count, out n) && !v.Queue.Any(q => q != null)) return t.Id + " でカウントが出ません（" + v.Label + "）";
        }
        a.GoHome();
        return null;
    }

    static string SettingsBack()
    {
        Func<Settings, string> sig = x => string.Join("|", x.Tool, x.Offset, x.Volume, x.Key1, x.Scale, x.ClickThrough, x.StrengthOf(ToolDef.Rube));
        var s = Settings.Load();
        s.Tool = "rube"; s.Offset = 1.7; s.Volume = 0.3; s.Key1 = "F2"; s.Scale = 1.6; s.ClickThrough = true;
        s.Strength["rube"] = ToolDef.Rube.Strengths[0].Id;
        s.Save();
        string want = sig(s), got = sig(Settings.Load());
        return got == want ? null : "読み戻した値がちがいます（" + got + " ≠ " + want + "）";
    }

    static string Window()
    {
        var a = App();
        a.OpenSettings();
        if (a.SettingsHandleForTest == IntPtr.Zero || !a.SettingsOpen) return "設定の窓が開きません";
        a.CloseSettingsForTest();
        return a.SettingsOpen ? "設定の窓が閉じません" : null;
    }

    static string Listen()
    {
        var ji = Voice.Japanese();
        if (ji == null) return "日本語の音声認識がありません";
        var a = App();
        foreach (var t in ToolDef.All)
        {
            string key = t.MoveKeys[0], phrase = t.Voice[key][0];
            List<string> keys;
            using (var e = new SpeechRecognitionEngine(ji))
            {
                foreach (var g in Voice.MakeGrammars(t, ji.Culture)) e.LoadGrammar(g);
                var r = e.EmulateRecognize(phrase);
                keys = r == null || r.Semantics == null ? new List<string>() : Voice.KeysOf(r);
            }
            if (keys.Count == 0 || keys[0] != key) return t.Id + ": 「" + phrase + "」が " + key + " になりません";
            a.OpenTool(t);
            a.ResetFromOverlay();
            a.PressFromOverlay(keys[0]);
            if (!a.Ctrl.LocalPresses().Any(p => p.Key == key)) return t.Id + ": 聞いた " + key + " が押されません";
        }
        a.GoHome();
        return null;
    }

    static string Heard()
    {
        var h = App().Heard;
        h.ForceOnForTest(true);
        h.Record("delmeze", "コールサファイア", "call", "ok", 0.9, 0.94);
        var q = h.PeekForTest();
        h.ForceOnForTest(false);
        h.Flush();
        if (q.Count == 0) return "記録されません";
        var ev = q[q.Count - 1];
        return (string)ev["raw"] == "コールサファイア" && (string)ev["keys"] == "call" ? null : "記録の中身がちがいます";
    }

    static string Party()
    {
        var a = App();
        a.OpenTool(ToolDef.Delmeze);
        a.ResetFromOverlay();
        double t = PartyLink.Round3(Controller.Clock() - 5);
        var st = new Dictionary<string, object>
        {
            { "type", "state" }, { "tool", "delmeze" }, { "strength", a.Ctrl.Strength.Id },
            { "leader", false }, { "mode", "all" }, { "members", 2 },
            { "events", new object[] { new Dictionary<string, object> { { "key", "call" }, { "t", t } } } },
        };
        a.Party.SetForTest(true, st, "1234");
        a.Ctrl.Replay(a.Party.Events(st));
        var got = a.Ctrl.LocalPresses();
        a.Party.SetForTest(false, null);
        a.GoHome();
        return got.Count == 1 && got[0].Key == "call" && Math.Abs(got[0].Value - t) < 0.01 ? null : "部屋の押した記録が入りません（" + got.Count + "件）";
    }
}
