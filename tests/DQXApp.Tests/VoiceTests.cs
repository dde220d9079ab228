/*
 * Feeds recognized text to the app's Voice through Emulate and checks what the app does with it.
 * Move words press the timer at the moment they are spoken and reset clears it. Unknown or
 * low-confidence text is only shown with its score, a quick phrase fires once per utterance, and
 * several move words in one phrase come out in spoken order. The Voice is read from AppMain's
 * private field by reflection.
 */
using System.Collections.Generic;
using System.Reflection;
using Xunit;

public class VoiceTests
{
    /// <summary>AppMain が聞き取りに使う Voice（発話はその Emulate から認識器へ渡す）。</summary>
    static Voice VoiceOf(AppMain app)
    {
        return (Voice)typeof(AppMain).GetField("voice", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(app);
    }
    /// <summary>
    /// The out value is not needed; only the hint text is compared.
    /// </summary>
    static string Hint(AppMain app) { int d; return app.Ctrl.Render(out d).Hint; }

    [Fact]
    public void SpokenMovePressesResetClearsUnknownIsRejected()
    {
        var app = Env.App();
        try
        {
            app.OpenTool(ToolDef.Delmeze);
            Assert.True(app.VoiceRunning);
            var v = VoiceOf(app);
            double t = Controller.Clock();
            // Emulate hands the text to the recognizer as if spoken, so the press takes the same
            // path as a real utterance.
            v.Emulate("コール");
            Assert.True(app.Ctrl.Active);
            Assert.Equal("コール", app.LastHeard);
            // The hint shows 声 and the move's label, joined by U+3000.
            Assert.Equal("声\u3000コールサファイア", Hint(app));
            var p = Assert.Single(app.Ctrl.LocalPresses());
            Assert.Equal("call", p.Key);
            Assert.InRange(p.Value, t - 0.5, t + 0.5);      // 声は話した時刻のまま（手動のずれ 1 秒を引かない）

            v.Emulate("リセット");
            Assert.False(app.Ctrl.Active);
            Assert.Equal("声\u3000リセット", Hint(app));

            // An unknown word presses nothing; LastHeard shows it with a confidence of 0%.
            v.Emulate("ただいま");
            Assert.Equal("ただいま（自信 0%）", app.LastHeard);
            Assert.False(app.Ctrl.Active);
        }
        finally { app.Quit(); }
    }

    [Fact]
    public void FastPhraseGateFiresOnceAndKeysKeepOrder()
    {
        var app = Env.App();
        try
        {
            app.OpenTool(ToolDef.Delmeze);
            var v = VoiceOf(app);
            var heard = new List<string>();
            v.Heard += (k, at, text) => heard.Add(k);
            const string chatter = "あいうえおかきくけ反転";     // 反転 は 11 字のうち 2 字 → 自信 58%

            app.S.VoiceSens = 0; app.ApplyVoiceStrict();        // Strict 0.6
            v.Emulate(chatter);
            Assert.Empty(heard);
            Assert.Equal(chatter + "（自信 58%）", app.LastHeard);

            app.S.VoiceSens = 0.94; app.ApplyVoiceStrict();     // Strict 0.036、速い言葉は FastMin 0.5
            v.Emulate(chatter);
            Assert.Equal(new[] { "say_hanten" }, heard);         // 仮の結果で 1 回、確定では重ねない
            Assert.Equal(chatter, app.LastHeard);
            Assert.Equal("パーティーに入ると、仲間に届きます", Hint(app));

            heard.Clear();
            v.Emulate("コールスクランブルブリリアント");
            // Three move words in one phrase press in the order spoken.
            Assert.Equal(new[] { "call", "scramble", "brilliant" }, heard);
        }
        finally { app.Quit(); }
    }

    [Fact]
    public void GrammarLeavesOutFastPhrasesTheToolUses()
    {
        // A tool that uses 反転 itself as a call word.
        var tool = new ToolDef { Id = "delmeze", Voice = { { "call", new[] { "反転" } } } };
        var v = new Voice();
        try
        {
            Assert.Null(v.Start(tool, false));
            Assert.Null(v.Emulate("えっと反転"));                       // 道具の言葉は速い言葉にしない
            Assert.Equal("say_hanten", v.Emulate("えっとはんてん"));     // ほかの読みは残る
        }
        finally { v.Dispose(); }
    }
}
