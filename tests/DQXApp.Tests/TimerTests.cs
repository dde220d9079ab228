/*
 * Checks the three timer kinds, Rube, bomb and Zao, both on their own and through the app's
 * overlay. Times are chosen so each expected count, label and queue follows from the strength's
 * numbers. Overlay presses pass a time in the past and the controller takes 1 s off it, so the
 * remaining time is known exactly; Render then gives the view the page draws. Further tests cover
 * saving and resuming a fight, the lock that refuses presses and paid strengths, spoken-cue
 * timing, and how settings are migrated and clamped on load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

/// <summary>The timer pages, fight resume, the lock, and the rules under them.</summary>
public class TimerTests
{
    /// <summary>
    /// A JSON object comes back as a string-keyed dictionary, the shape Restore is given.
    /// </summary>
    static Dictionary<string, object> Json(string s) { return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(s); }
    /// <summary>
    /// Due times only, in list order, so a whole schedule can be compared at once.
    /// </summary>
    static double[] Ats(IEnumerable<Item> l) { return l.Select(x => x.At).ToArray(); }

    // Button times have the 1 s offset removed (S.Offset), so a press at t counts from t - 1.
    [Fact]
    public void RubePage_CountsDown_Cues_Resets()
    {
        var app = Env.App();
        try
        {
            var cues = new List<int>();
            app.Ctrl.OnCue = c => cues.Add(c);
            app.OpenTool(ToolDef.Rube);
            app.SetStrength("3");                                   // circle 10 s, grand 8 s
            int d;
            // Pressed 4.4 s ago less the 1 s offset, the timer counts from 5.4 s ago; circle's
            // first item at 10 s is then 4.6 s away, shown as 5.
            app.PressFromOverlay("circle", Controller.Clock() - 4.4);   // ひかり in 4.6 s
            var v = app.Ctrl.Render(out d);
            Assert.Equal(new object[] { "5", "ひかり", "light", true, false, "サークルカラミティ", 100 },
                         new object[] { v.Count, v.Label, v.Kind, v.Soon, v.Urgent, v.Hint, d });
            Assert.InRange(v.Bar, 0.4, 0.46);

            app.PressFromOverlay("grand", Controller.Clock() - 3.5);    // 虹 in 3.5 s, stops circle
            // Each pump renders again, so v holds the view as of the first cue; 3000 is the wait
            // limit.
            Assert.True(Env.Pump(() => { v = app.Ctrl.Render(out d); return cues.Count > 0; }, 3000));
            Assert.Equal(new[] { 3 }, cues);                        // 4 was passed at the press, 3 beeps
            Assert.Equal(new object[] { "3", "虹", "rain", true }, new object[] { v.Count, v.Label, v.Kind, v.Urgent });

            app.ResetFromOverlay();
            Assert.False(app.Ctrl.Active);
            v = app.Ctrl.Render(out d);
            Assert.Equal(new object[] { "待機中", "--", true, "リセット" }, new object[] { v.Label, v.Count, v.Idle, v.Hint });
        }
        finally { app.Quit(); }
    }

    // Bombs explode at press - 1 + firstAt + after (strength 4: scramble 15, call 21, brilliant 27 then every 38).
    // Items within 1 s of a group's first item join it: 5.5 and 6.1 group, 6.9 does not.
    [Fact]
    public void DelmezePage_CountsDown_GroupsAndQueues()
    {
        var app = Env.App();
        try
        {
            app.OpenTool(ToolDef.Delmeze);
            app.SetStrength("4");
            double now = Controller.Clock();
            // Worked: scramble now - 8.5 - 1 + 15 = now + 5.5; call now - 13.9 - 1 + 21 = now +
            // 6.1; brilliant now - 19.1 - 1 + 27 = now + 6.9, then 38 more each time.
            app.PressFromOverlay("scramble", now - 8.5);            // 5.5
            app.PressFromOverlay("call", now - 13.9);               // 6.1
            app.PressFromOverlay("brilliant", now - 19.1);          // 6.9, 44.9, 82.9
            int d;
            var v = app.Ctrl.Render(out d);
            // Scramble and call lie within 1 s of each other, so they show as one group counted
            // from its first item: 5.5 s, shown as 6. Brilliant at 6.9 is 1.4 s after the group
            // start and goes to the queue.
            Assert.Equal(new object[] { "起爆まで", "スクランブル・コール", "6", "bomb", true, false, 100 },
                         new object[] { v.Label, v.Sub, v.Count, v.Kind, v.Soon, v.Urgent, d });
            Assert.InRange(v.Bar, 0.45, 0.55);
            // Queue seconds round up too, so 6.9, 44.9 and 82.9 become 7, 45 and 83; only the
            // nearest is marked soon.
            Assert.Equal(new[] { "ブリリアント:7", "ブリリアント:45", "ブリリアント:83" }, v.Queue.Select(q => q.Name + ":" + q.Sec));
            Assert.Equal(new[] { true, false, false }, v.Queue.Select(q => q.Soon));
        }
        finally { app.Quit(); }
    }

    // Strength 4: release 30 s after the press, then 6 s of rest. A new press replaces the old one.
    [Fact]
    public void ScorpidePage_ReleaseThenRest_NewPressReplaces()
    {
        var app = Env.App();
        try
        {
            app.OpenTool(ToolDef.Scorpide);
            app.SetStrength("4");
            int d;
            // Counting from 30.5 s ago, release came 0.5 s ago, so 5.5 s of the 6 s rest is left,
            // shown as 6.
            app.PressFromOverlay("zaoton", Controller.Clock() - 29.5);  // released 0.5 s ago, rest left 5.5
            var v = app.Ctrl.Render(out d);
            Assert.Equal(new object[] { "休み", "スコルパイドが動き出すまで", "6", "rest", false },
                         new object[] { v.Label, v.Sub, v.Count, v.Kind, v.Appear });
            Assert.InRange(v.Bar, 0.8, 0.92);

            // This press replaces the first one: counting from 11.5 s ago, release at 30 s is 18.5
            // s away, shown as 19.
            app.PressFromOverlay("zaoton", Controller.Clock() - 10.5);  // release in 18.5
            v = app.Ctrl.Render(out d);
            Assert.Equal(new object[] { "ザオトーン", "解除まで", "19", "zao", true, false, 250 },
                         new object[] { v.Label, v.Sub, v.Count, v.Kind, v.Soon, v.Urgent, d });
            Assert.InRange(v.Bar, 0.58, 0.62);
        }
        finally { app.Quit(); }
    }

    [Fact]
    public void Fight_SavedResumedOnlyAtSameStrength_DroppedWhenTooOld()
    {
        var app = Env.App();
        string dir = Settings.Dir;
        try
        {
            app.OpenTool(ToolDef.Delmeze);
            app.SetStrength("4");
            app.PressFromOverlay("call", Controller.Clock());
            // A press writes the fight to a state file named for the tool in the settings folder
            // at once.
            Assert.True(File.Exists(Path.Combine(dir, "state-delmeze.json")));
            app.Quit();

            app = new AppMain(true);                                // same folder: a restart
            app.Heard.NoSendForTest = true;
            app.Lic.AssumeCheckedForTest();
            int d;
            // The restarted app resumes the saved fight on the Delmeze page rather than at home.
            Assert.True(app.Ctrl.Active && !app.AtHome);
            Assert.Equal("続きから数えています", app.Ctrl.Render(out d).Hint);
            var other = new Settings { Tool = "delmeze" };
            other.Strength["delmeze"] = "3";
            // The same file loaded at strength 3 is not resumed, because the fight was saved at
            // strength 4.
            Assert.False(new Controller(other).Active);

            // Scorpide keeps a fight 100 s at most (the controller alone: the overlay would render it away at once)
            string zao = Path.Combine(dir, "state-scorpide.json");
            var c = new Controller(new Settings { Tool = "scorpide" });
            // 150 s is past the 100 s keep, so the next controller drops the file when it loads,
            // and this one drops it on its next render.
            c.Press("zaoton", Controller.Clock() - 150);
            Assert.True(File.Exists(zao));
            Assert.False(new Controller(new Settings { Tool = "scorpide" }).Active);   // on load
            Assert.False(File.Exists(zao));
            c.Press("zaoton", Controller.Clock() - 150);
            Assert.True(c.Active);
            c.Render(out d);                                        // on render
            Assert.False(c.Active);
            Assert.False(File.Exists(zao));
        }
        finally { app.Quit(); }
    }

    [Fact]
    public void Locked_PressShowsLockRecordsNothing_StrengthRefused()
    {
        // Built with false, this app stays locked: presses and paid strengths are refused, and the
        // reason is shown in the hint.
        var app = Env.App(false);
        try
        {
            app.OpenTool(ToolDef.Rube);
            string before = app.Ctrl.Strength.Id;
            app.PressFromOverlay("circle", Controller.Clock());
            int d;
            Assert.False(app.Ctrl.Active);
            Assert.Equal("ネットにつないでください", app.LockText);
            Assert.Equal(app.LockText + "（" + app.LockHint + "）", app.Ctrl.Render(out d).Hint);
            // A refused press writes no state file.
            Assert.False(File.Exists(Path.Combine(Settings.Dir, "state-rube.json")));

            app.SetStrength("1");
            // The strength stays as it was; only the hint tells why.
            Assert.Equal(before, app.Ctrl.Strength.Id);
            Assert.Equal("強さ1は有料プランで使えます（設定 → ライセンス）", app.Ctrl.Render(out d).Hint);
        }
        finally { app.Quit(); }
    }

    // Gaps [5,7,9]: the whole list repeats unless GapLoop points inside it.
    [Fact]
    public void Rube_GapAtAndFloorAt()
    {
        // Three gaps after a first item at 10 s; without GapLoop, gap i is Gaps[i % 3].
        var m = new MoveDef { FirstAt = 10, Gaps = { 5, 7, 9 } };
        Func<double[]> six = () => Enumerable.Range(0, 6).Select(i => RubeTimer.GapAt(m, i)).ToArray();
        Assert.Equal(new double[] { 5, 7, 9, 5, 7, 9 }, six());
        m.GapLoop = 3;
        Assert.Equal(new double[] { 5, 7, 9, 5, 7, 9 }, six());
        // GapLoop 1 repeats from the second gap after the first pass: 5, 7, 9, then 7, 9, 7.
        m.GapLoop = 1;
        Assert.Equal(new double[] { 5, 7, 9, 7, 9, 7 }, six());

        // FloorAt gives the time of item n for a press at 100: item 0 is 100 + FirstAt = 110.
        Assert.Equal(110, RubeTimer.FloorAt(m, 100, 0));
        // GapLoop 1 is still set, so item 4 is 110 + 5 + 7 + 9 + 7 = 138.
        Assert.Equal(138, RubeTimer.FloorAt(m, 100, 4));
        m.MaxCount = 4;
        // MaxCount 4 allows items 0 to 3, so item 3 is 110 + 5 + 7 + 9 = 131 and item 4 is null.
        Assert.Equal(131, RubeTimer.FloorAt(m, 100, 3));
        Assert.Null(RubeTimer.FloorAt(m, 100, 4));
        // With no gaps, only the first item at FirstAt exists.
        var once = new MoveDef { FirstAt = 3 };
        Assert.Equal(3, RubeTimer.FloorAt(once, 0, 0));
        Assert.Null(RubeTimer.FloorAt(once, 0, 1));
    }

    // Strength 3: circle 10 then every 30 (6 times), grand 8 then every 26; each stops the other.
    [Fact]
    public void Rube_LabelsCycle_StopOn_SecondCircleStartsOver()
    {
        var t = new RubeTimer(ToolDef.Rube.Strength("3"));
        t.Press("circle", 0);
        var l = t.Upcoming(0, 24, 0);
        // Circle alone: 10, then every 30, six items in all, ending at 160.
        Assert.Equal(new double[] { 10, 40, 70, 100, 130, 160 }, Ats(l));
        // Labels alternate per item, starting with ひかり.
        Assert.Equal(new[] { "ひかり:light", "虹:rain", "ひかり:light" }, l.Take(3).Select(x => x.Label + ":" + x.Kind));

        t.Press("grand", 45);
        l = t.Upcoming(0, 24, 0);
        // Grand at 45 stops circle: 10 and 40 came before the press and stay, and 70 on are
        // dropped. Grand adds 45 + 8 = 53, then every 26 up to 183.
        Assert.Equal(new double[] { 10, 40, 53, 79, 105, 131, 157, 183 }, Ats(l));
        Assert.Equal("虹:rain", l[2].Label + ":" + l[2].Kind);

        t.Press("circle", 200);                                     // clears grand too
        l = t.Upcoming(0, 24, 0);
        // A second circle press starts over from 200: 210 to 360, and the grand items are gone.
        Assert.Equal(new double[] { 210, 240, 270, 300, 330, 360 }, Ats(l));
    }

    // Strength 4: brilliant 5 + 22 every 38, call 3 + 18 once.
    [Fact]
    public void Bomb_EveryAfterEnd_StopsReplayedOnRestore()
    {
        var b = new BombTimer(ToolDef.Delmeze.Strength("4"));
        b.Press("brilliant", 0);
        b.Press("call", 0);
        b.Press("brilliant", 50);   // ends the first: appearances 5, 43 stay, 43 explodes at 65
        b.Press("call", 10);        // no every: both calls stay
        var l = b.Upcoming(0, 6, 0);
        // Worked: calls 0 + 3 + 18 = 21 and 10 + 3 + 18 = 31; brilliants 5 + 22 = 27 and 43 + 22 =
        // 65 from the first press, 55 + 22 = 77 and 93 + 22 = 115 from the second.
        Assert.Equal(new double[] { 21, 27, 31, 65, 77, 115 }, Ats(l));
        Assert.Equal("ブリリアント", l[1].Sub);
        // From 40, the items at 65, 77 and 115 remain, and the result holds the first two.
        Assert.Equal(new double[] { 65, 77 }, Ats(b.Upcoming(40, 2, 0)));

        var s = new StrengthDef();
        s.Moves["a"] = new MoveDef { After = 10, Every = 20, StopOn = { "b" } };
        s.Moves["b"] = new MoveDef();
        var r = new BombTimer(s);
        // Restore replays the stop: a used at 0 appears at 0 and 20, exploding at 10 and 30; b
        // marked at 30 ends it, so nothing follows from 40 on.
        r.Restore(Json("{\"uses\":{\"a\":[{\"t0\":0,\"end\":null}]},\"marks\":{\"b\":30}}"));
        Assert.Equal(new double[] { 10, 30 }, Ats(r.Upcoming(0, 24, 0)));
    }

    // Strength 4: release 30 s after the press, rest 6 s after that.
    [Fact]
    public void Zao_TwoRows_RestoreKeepsLatestOnly()
    {
        var z = new ZaoTimer(ToolDef.Scorpide.Strength("4"));
        z.Press("zaoton", 100);
        var l = z.Upcoming(0, 24, 0);
        // A press gives two rows: the Zao row from 100 for 30 s, then a quiet rest row from 130
        // for 6 s; At is each row's end.
        Assert.Equal(new[] { "zao:100:30:False", "rest:130:6:True" }, l.Select(x => x.Kind + ":" + x.Start + ":" + x.Span + ":" + x.Quiet));
        Assert.Equal(new double[] { 130, 136 }, Ats(l));
        // From 131 the release at 130 has passed, and only the end of the rest remains.
        Assert.Equal(new double[] { 136 }, Ats(z.Upcoming(131, 24, 0.5)));

        z.Restore(Json("{\"uses\":{\"zaoton\":[{\"t0\":100},{\"t0\":150},{\"t0\":120}]}}"));
        // Of the three saved uses, the latest start, 150, is kept even though it is not last in
        // the list, giving 180 and 186.
        Assert.Equal(new double[] { 180, 186 }, Ats(z.Upcoming(0, 24, 0)));
    }

    // dur 2.12 and after 1 need 3.0 s before the item.
    [Fact]
    public void SpeakPlan_WorkedExamples()
    {
        // The wait is the remaining time minus 3.0: 3.34 gives 0.34 and 3.2 gives 0.2. At 2.8 it
        // speaks at once (0), while 3.5 returns -1 and 2.7 returns -2.
        Assert.Equal(-1, Controller.SpeakPlan(3.5, 2.12, 0));
        Assert.Equal(0.34, Controller.SpeakPlan(3.34, 2.12, 0), 6);
        Assert.Equal(0.2, Controller.SpeakPlan(3.2, 2.12, 0), 6);
        Assert.Equal(0, Controller.SpeakPlan(2.8, 2.12, 0), 6);
        Assert.Equal(-2, Controller.SpeakPlan(2.7, 2.12, 0));
        Assert.Equal(0.2, Controller.SpeakPlan(3.2, 2.12, 0.24), 6);    // the line before ends in time
        Assert.Equal(-2, Controller.SpeakPlan(3.2, 2.12, 0.3));         // it does not
        // With 10 s after, the lead needed is 12.0 s, so 12.3 leaves 0.3.
        Assert.Equal(0.3, Controller.SpeakPlan(12.3, 2.12, 0, 10), 6);  // Scorpide: 10 s after
    }

    [Fact]
    public void SettingsLoad_MigratesClampsAndRefusesBadTypes()
    {
        string f = Path.Combine(Env.NewDir(), "settings.json");
        // An old file: sens with no step flags, size instead of scale, and wrong types for offset,
        // opacity and key1.
        File.WriteAllText(f, "{\"voiceSens\":0.8,\"size\":2,\"offset\":\"2\",\"volume\":5,\"opacity\":true,\"tool\":\"xyz\",\"callOn\":false,\"key1\":7}");
        var s = Settings.Load();
        Assert.Equal(0.94, s.VoiceSens, 6);     // 0.8 → 0.90 → 0.94
        Assert.Equal(1.6, s.Scale, 6);          // old size 2
        // Bad types fall back to defaults: offset as a string gives 1.0, opacity as a bool 0.95,
        // key1 as a number F6. Volume 5 is clamped to 1.0, an unknown tool becomes delmeze, and
        // callOn false becomes CallVoice off.
        Assert.Equal(new object[] { 1.0, 1.0, 0.95, "delmeze", "off", "F6" },
                     new object[] { s.Offset, s.Volume, s.Opacity, s.Tool, s.CallVoice, s.Key1 });

        // Saved by this version: no migration; scale wins over size, tenths and clamps
        File.WriteAllText(f, "{\"voiceSens\":0.8,\"voiceSens2\":true,\"voiceSens3\":true,\"scale\":1.74,\"size\":0,\"offset\":5}");
        s = Settings.Load();
        Assert.Equal(new object[] { 0.8, 1.7, 3.0 }, new object[] { s.VoiceSens, s.Scale, s.Offset });
        // Only the second step flag is set, so just the last step runs: 0.9 to 0.94.
        File.WriteAllText(f, "{\"voiceSens\":0.9,\"voiceSens2\":true}");
        Assert.Equal(0.94, Settings.Load().VoiceSens, 6);
    }

    [Fact]
    public void SensLevel_RoundTripsAndClamps()
    {
        // Every whole level from 0 to 100 survives a trip through sensitivity and back.
        for (int l = 0; l <= 100; l++) Assert.Equal(l, Settings.LevelFromSens(Settings.SensFromLevel(l)));
        // Levels outside 0 to 100 clamp: -5 gives 0.3, the level-0 value, and 150 gives 1.0.
        Assert.Equal(new[] { 0.3, 0.9, 0.95, 1.0 }, new[] { -5, 50, 75, 150 }.Select(Settings.SensFromLevel));
        // Sensitivities clamp the same way: 0.1 gives 0 and 1.2 gives 100.
        Assert.Equal(new[] { 0, 70, 100 }, new[] { 0.1, 0.94, 1.2 }.Select(Settings.LevelFromSens));
    }
}
