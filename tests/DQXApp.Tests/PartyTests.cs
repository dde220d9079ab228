/*
 * Party tests, most of them against the live party server. Pair starts a leader app on Delmeze
 * that creates a room, possibly carrying presses in, and a member app that joins by the four-digit
 * code. The tests follow shared presses, leader-only mode, calls and their delivery count, and
 * disband, leave and wrong codes. Others drive PartyLink directly: BestOffset picks the clock
 * offset, Handle is fed raw JSON by reflection, and messages are held and merged before the clock
 * is known.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

public class PartyTests
{
    const string Refused = "リーダーの操作・音声だけ反映されます";

    /// <summary>
    /// Builds a message dictionary from alternating key and value arguments.
    /// </summary>
    static Dictionary<string, object> Msg(params object[] kv)
    {
        var m = new Dictionary<string, object>();
        for (int i = 0; i < kv.Length; i += 2) m[(string)kv[i]] = kv[i + 1];
        return m;
    }

    /// <summary>リーダーがデルメゼで部屋を作り（press は持ち込む）、仲間が番号で入る。</summary>
    static void Pair(List<AppMain> apps, out AppMain a, out AppMain b, params string[] carry)
    {
        a = Env.App(); apps.Add(a);
        // Voice is turned off on both apps so that speech plays no part in the test.
        a.S.Voice = false;
        a.OpenTool(ToolDef.Delmeze);
        foreach (var k in carry) a.PressFromOverlay(k);
        // Presses made before CreateParty are carried into the room.
        a.CreateParty();
        var la = a;
        Assert.True(Env.Pump(() => la.Party.Status == "open" && la.Party.Leader, 10000));
        // The room code is four digits, and only the leader gets a token.
        Assert.Matches("^[0-9]{4}$", a.S.PartyCode);
        Assert.NotEqual("", a.S.PartyToken);
        Assert.True(a.Party.Active);

        b = Env.App(); apps.Add(b);
        b.S.Voice = false;
        b.JoinParty(a.S.PartyCode, null);
        var lb = b;
        // The join is done when the member is open with a state and the leader counts two members.
        Assert.True(Env.Pump(() => lb.Party.Status == "open" && lb.Party.Last != null && la.Party.Members == 2, 10000));
        Assert.False(b.Party.Leader);
        Assert.Equal("", b.S.PartyToken);
    }

    [Fact]
    public void PartySharesPressesLeaderModeCallsAndDisband()
    {
        var apps = new List<AppMain>();
        var click = new Timer { Interval = 50 };
        try
        {
            AppMain a, b;
            Pair(apps, out a, out b, "call");
            // 持ち込んだ press も、その後の press も、仲間の盤で同じ時刻に流し直される
            Assert.True(Env.Pump(() => b.Ctrl.Active && b.Ctrl.LocalPresses().Count == 1));
            a.PressFromOverlay("scramble");
            Assert.True(Env.Pump(() => b.Ctrl.LocalPresses().Count == 2 && a.Ctrl.LocalPresses().Count == 2));
            var pa = a.Ctrl.LocalPresses(); var pb = b.Ctrl.LocalPresses();
            for (int i = 0; i < 2; i++)
            {
                Assert.Equal(pa[i].Key, pb[i].Key);
                // Replayed times stay within 0.25 s of the leader's, after conversion through each
                // side's clock offset.
                Assert.InRange(pb[i].Value - pa[i].Value, -0.25, 0.25);
            }

            // リーダーだけ: 仲間の press は手元で止まり、部屋へ直接送っても断られる
            a.SetPartyMode(true);
            Assert.True(Env.Pump(() => b.Party.Locked));
            // The member's press is stopped locally: the count stays at 2 and the refusal hint
            // shows.
            b.PressFromOverlay("brilliant");
            Assert.Equal(2, b.Ctrl.LocalPresses().Count);
            Assert.Equal(Refused, Env.Hint(b));
            // Clears the hint so that the server's refusal shows up as a fresh hint.
            b.Ctrl.Say("", 0);
            // Bypasses the local check; the room refuses it too, and the leader still has only two
            // events.
            b.Party.Send(Msg("type", "press", "key", "brilliant", "local", Controller.Clock()));
            Assert.True(Env.Pump(() => Env.Hint(b) == Refused));
            Assert.Equal(2, a.Party.Events(a.Party.Last).Count);

            // 呼びかけ: 仲間に届き、送った側は 1 人に届いたと知る
            a.SpeakFromOverlay("hanten");
            // The leader's hint reports how many members received the call, here one.
            Assert.True(Env.Pump(() => b.CallsHeard == "反転" && Env.Hint(a) == "声\u3000反転 → 1人に届けました"));

            // 解散: 確かめの窓で「解散」を押すと、全員が 4410 で閉じられる
            click.Tick += delegate {
                foreach (Form f in Application.OpenForms)
                    if (f.Modal && f.Text == "解散")
                        foreach (Control c in f.Controls)
                            if (c is Button && ((Button)c).DialogResult == DialogResult.OK) { click.Stop(); ((Button)c).PerformClick(); return; }
            };
            click.Start();
            a.AskLeaveParty();
            // Close code 4410 is the disband text every member sees.
            string gone = PartyLink.CloseText[4410];
            Assert.True(Env.Pump(() => a.PartyMessage == gone && b.PartyMessage == gone, 10000));
            Assert.Equal("", a.S.PartyCode);
            Assert.Equal("", b.S.PartyCode);
            Assert.False(a.Party.Active || b.Party.Active);
        }
        finally { click.Dispose(); foreach (var x in apps) x.Quit(); }
    }

    [Fact]
    public void LeaveAndWrongCodes()
    {
        var apps = new List<AppMain>();
        try
        {
            AppMain a, b;
            Pair(apps, out a, out b);
            b.LeaveParty();
            Assert.Equal("", b.S.PartyCode);
            Assert.False(b.Party.Active);
            Assert.True(Env.Pump(() => a.Party.Members == 1));

            // A code that is not four digits is refused as 4400 without connecting, and no code is
            // saved.
            b.JoinParty("12a4", null);                      // 形がちがう: つながずに断る
            Assert.Equal(PartyLink.CloseText[4400], b.PartyMessage);
            Assert.Equal("off", b.Party.Status);
            Assert.Equal("", b.S.PartyCode);

            // Picks a code that differs from the live room, so the server answers 4404.
            b.JoinParty(a.S.PartyCode == "9999" ? "9998" : "9999", null);   // ない部屋
            Assert.True(Env.Pump(() => b.PartyMessage == PartyLink.CloseText[4404], 10000));
            Assert.Equal("", b.S.PartyCode);
            Assert.False(b.Party.Active);
        }
        finally { foreach (var x in apps) x.Quit(); }
    }

    [Fact]
    public void BestOffsetTakesShortestValidRoundTrip()
    {
        // Each entry is client send, client receive, server time. A negative round trip or a NaN
        // time is skipped, and null means no usable entry.
        var bad = new List<double[]> { new[] { 5, 4.0, 99 }, new[] { 1, 1.01, double.NaN } };   // 負の往復・壊れた時刻
        Assert.Null(PartyLink.BestOffset(bad));
        // Round trip 0.2 gives 15.1 - 10.1 = 5.0, and round trip 0.1 gives 30.05 - 20.05 = 10.0.
        // The shorter round trip wins, so the result is 10.0.
        bad.Add(new[] { 10, 10.2, 15.1 });
        bad.Add(new[] { 20, 20.1, 30.05 });
        Assert.Equal(10.0, PartyLink.BestOffset(bad).Value, 6);
    }

    [Fact]
    public void EventsUseClockOffsetAndSkipBadEntries()
    {
        var link = new PartyLink();
        var handle = typeof(PartyLink).GetMethod("Handle", BindingFlags.NonPublic | BindingFlags.Instance);
        // Handle is private; it gets the raw JSON and 0 as its second argument.
        Action<string> feed = json => handle.Invoke(link, new object[] { json, 0 });
        // An unknown type is ignored without error.
        feed("{\"type\":\"none\"}");
        double now = Controller.Clock();
        // A pong with c = now and s = now + 100 sets an offset of about 100 and opens the link.
        feed("{\"type\":\"pong\",\"c\":" + now.ToString("R", CultureInfo.InvariantCulture) + ",\"s\":"
             + (now + 100).ToString("R", CultureInfo.InvariantCulture) + "}");   // 部屋の時計は 100 秒先
        Assert.Equal("open", link.Status);
        // Only the first event has both a key and a numeric t; 1100.5 minus the 100 offset gives
        // about 1000.5.
        feed("{\"type\":\"state\",\"events\":[{\"key\":\"call\",\"t\":1100.5},{\"key\":\"x\"},{\"t\":5},{\"key\":\"y\",\"t\":\"abc\"},7]}");
        var ev = Assert.Single(link.Events(link.Last));
        Assert.Equal("call", ev.Key);
        Assert.InRange(ev.Value, 1000.49, 1001);
        // A null state, or events that are not an array, yields no events.
        Assert.Empty(link.Events(null));
        feed("{\"type\":\"state\",\"events\":\"x\"}");
        Assert.Empty(link.Events(link.Last));
    }

    [Fact]
    public void SendHoldsUntilClockKeepsNewestModeAndThreeSays()
    {
        string code, token;
        // Creates a real room on the server; null means no error came back.
        Assert.Null(Online.PartyCreate("delmeze", "4", out code, out token));
        var link = new PartyLink();
        var got = new List<string>();
        link.Delivered += (id, n) => { lock (got) got.Add(id); };
        try
        {
            link.Join(code, token);
            // Before the clock is known, sends are held. Mode and strength keep only their newest
            // value, so five sends leave three pending.
            link.Send(Msg("type", "mode", "mode", "all"));
            link.Send(Msg("type", "mode", "mode", "leader"));
            link.Send(Msg("type", "strength", "strength", "2"));
            link.Send(Msg("type", "strength", "strength", "3"));
            link.Send(Msg("type", "press", "key", "call", "local", 1000.0));
            Assert.Equal(3, link.PendingCount);
            // At most three calls are queued; the fourth is still accepted, and the oldest, p02,
            // is the one dropped.
            foreach (var id in new[] { "p02", "hanten", "sonomama", "link" })
                Assert.Equal("queued", link.Send(Msg("type", "say", "id", id)));
            Assert.Equal(3, link.QueuedSays);

            Assert.True(Env.Pump(() => {
                var st = link.Last;
                // Done when the three remaining calls are delivered and the state shows the newest
                // mode, strength 3 and the one press.
                lock (got) return got.Count == 3 && st != null && link.Mode == "leader" && (string)st["strength"] == "3"
                                  && link.Events(st).Count == 1;
            }, 10000));
            lock (got) Assert.Equal(new[] { "hanten", "sonomama", "link" }, got);
            Assert.Equal(0, link.PendingCount);
            Assert.Equal(0, link.QueuedSays);
            // The press is converted to room time when sent and back on receipt, so 1000 returns
            // within 0.25 s.
            Assert.InRange(link.Events(link.Last)[0].Value, 999.75, 1000.25);   // 部屋の時刻へ直して送り、戻す
        }
        finally { link.Leave(true); }
    }

    [Fact]
    public void LockedLicenseBlocksCreateParty()
    {
        var app = Env.App(false);
        try
        {
            // While locked, CreateParty only shows the lock text and does not start any work.
            app.CreateParty();
            Assert.Equal("ネットにつないでください", app.PartyMessage);
            Assert.False(app.PartyBusy);
            // The "off" argument gives a checked policy that does not allow parties, so the text
            // changes to not available right now.
            app.Lic.AssumeCheckedForTest("off");
            app.CreateParty();
            Assert.Equal("いまは使えません", app.PartyMessage);
            Assert.False(app.PartyBusy);
            Assert.False(app.Party.Active);
        }
        finally { app.Quit(); }
    }
}
