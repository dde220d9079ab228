/*
 * Tests for the license gate, using fake HTTP functions in place of the network and a file in a
 * fresh folder for saved state. They cover the locked start and the server's refusals, network
 * failures and a bad policy signature, the key-shape check before any request, and keeping or
 * forgetting a stored key. They also cover detecting a clock turned back by more than an hour and
 * the end of a checked policy after MaxOfflineMs. The license gate opens only through
 * AssumeCheckedForTest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

// ライセンスの門。鍵も署名も作らない。通すのはコード自身の AssumeCheckedForTest だけ。
public class LicenseTests
{
    /// <summary>
    /// The text the app shows when a request could not reach the server at all.
    /// </summary>
    const string NoNet = "確認できませんでした（ネットにつながっていないかもしれません）";

    /// <summary>
    /// A fake PostFn that records each URL and JSON body when seen is given, sets the status and
    /// returns the body as UTF-8 bytes.
    /// </summary>
    static LicenseManager.PostFn Answer(int code, string body, List<string> seen = null)
    {
        return (string url, string json, int max, out int status) => {
            seen?.Add(url + " " + json);
            status = code;
            return Encoding.UTF8.GetBytes(body);
        };
    }

    /// <summary>
    /// A fake PostFn that records the URL and then fails as a network error would.
    /// </summary>
    static LicenseManager.PostFn Throws(List<string> seen = null)
    {
        return (string url, string json, int max, out int status) => {
            seen?.Add(url);
            throw new System.Net.WebException("down");
        };
    }

    /// <summary>前回の保存物（license.json）。key は見本の文字列で、本物のキーではない。</summary>
    static string SavedState(double lastLocal, string key = null)
    {
        string dir = Env.NewDir(), file = Path.Combine(dir, "license.json");
        var o = new Dictionary<string, object> { { "lastLocal", lastLocal } };
        if (key != null)
        {
            // The protected payload is a random GUID, a newline and the key, sealed with
            // ProtectedData under the current user and a fixed entropy; test 448 shows
            // LicenseManager reads this back as a stored key.
            var raw = Encoding.UTF8.GetBytes(Guid.NewGuid().ToString("N") + "\n" + key);
            o["secret"] = Convert.ToBase64String(ProtectedData.Protect(raw, Encoding.UTF8.GetBytes("DQXApp.License.v1"), DataProtectionScope.CurrentUser));
        }
        File.WriteAllText(file, new JavaScriptSerializer().Serialize(o));
        return file;
    }

    [Fact]
    public void FreshAppIsLockedAndAPressRecordsNothing()
    {
        var app = Env.App(false);
        try
        {
            Assert.Equal("ネットにつないでください", app.LockText);
            // A press while locked must neither start the countdown nor record a press.
            app.PressFromOverlay(app.Ctrl.Strength.Moves.Keys.First());
            Assert.False(app.Ctrl.Active);
            Assert.Empty(app.Ctrl.LocalPresses());
        }
        finally { app.Quit(); }
    }

    [Fact]
    public void RefusedActivationShowsTheServersMessageAndKeepsNoKey()
    {
        var app = Env.App(false);
        try
        {
            foreach (var code in new[] { 400, 403 })
            {
                var seen = new List<string>();
                app.Lic.HttpPost = Answer(code, "{\"message\":\"このキーは使えません" + code + "\"}", seen);
                // The key is sent trimmed and in upper case, as the next assertions show.
                app.ActivateLicense("  abcd-efgh-ijkl ");
                // ActivateLicense answers through the message pump, so the test waits for the
                // server's message text, 400 and 403 alike.
                Assert.True(Env.Pump(() => app.LicenseMessage == "このキーは使えません" + code, 10000), app.LicenseMessage);
                Assert.Contains("license/activate", seen.Single());
                Assert.Contains("\"key\":\"ABCD-EFGH-IJKL\"", seen[0]);
                Assert.Contains("\"installId\":\"" + app.Lic.InstallId + "\"", seen[0]);
                Assert.False(app.Lic.HasKey);
                Assert.Equal("ネットにつないでください", app.LockText);
            }
            // 本文のない答えは状態の番号つきの文
            app.Lic.HttpPost = Answer(500, "");
            Assert.Equal("ライセンスを確かめられませんでした（500）", app.Lic.Activate("ABCDEFGHIJKL"));
            Assert.False(app.Lic.HasKey);
        }
        finally { app.Quit(); }
    }

    [Fact]
    public void NetworkFailureOrBadSignatureLeavesTheGateShut()
    {
        var app = Env.App(false);
        try
        {
            app.Lic.HttpGet = (u, m, a) => { throw new System.Net.WebException("down"); };
            app.Lic.HttpPost = Throws();
            // RefreshLicense works in the background. Until it answers, LockText shows the
            // checking text, and then it falls back to asking for a network connection.
            app.RefreshLicense(false);
            Assert.Equal("確認しています…", app.LockText);
            Assert.True(Env.Pump(() => app.LockText == "ネットにつないでください", 10000));
            Assert.Equal(NoNet, app.Lic.LastError);
            Assert.Null(app.Lic.Policy);
            Assert.Equal(NoNet, app.Lic.Activate("ABCDEFGHIJKL"));
            Assert.False(app.Lic.HasKey);
            // 署名の合わないルール表は使わない
            app.Lic.HttpGet = (u, m, a) => Encoding.UTF8.GetBytes("{\"p\":\"eyJ2IjoxfQ\",\"s\":\"" + new string('A', 86) + "\"}");
            app.Lic.Refresh();
            Assert.Equal("ルール表の署名が合いません", app.Lic.LastError);
            Assert.False(app.Lic.PolicyValid);
        }
        finally { app.Quit(); }
    }

    [Fact]
    public void ActivateChecksTheKeyShapeBeforeAsking()
    {
        var seen = new List<string>();
        var lic = new LicenseManager(Path.Combine(Env.NewDir(), "license.json")) { HttpPost = Answer(403, "{}", seen) };
        // Rejected before any request: null, empty, 9 characters, 9 characters after trimming, and
        // 41 characters.
        foreach (var bad in new[] { null, "", "ABCDEFGHI", "  abcdefghi  ", new string('A', 41) })
            Assert.Equal("ライセンスキーの形が正しくありません", lic.Activate(bad));
        Assert.Empty(seen);
        // Ten characters after trimming and 40 characters pass the shape check, so both reach the
        // fake server.
        lic.Activate(" abcdefghij ");
        lic.Activate(new string('a', 40));
        Assert.Equal(2, seen.Count);
    }

    [Fact]
    public void ReleaseForgetsTheStoredKey()
    {
        string file = SavedState(0, "SAMPLE-NOT-A-KEY");
        var seen = new List<string>();
        var lic = new LicenseManager(file) { HttpPost = Throws(seen) };
        Assert.True(lic.HasKey);
        // A stored key alone unlocks nothing until a policy has been checked.
        Assert.False(lic.Allowed("delmeze:1"));
        // 新しいキーが拒まれても、登録済みのキーは残る。通信の失敗・500 でも残る
        lic.HttpPost = Answer(403, "{}");
        // A refused new key, a failed GET and a 500 on refresh must all keep the key already
        // stored.
        lic.Activate("OTHERKEY-1234");
        lic.HttpGet = (u, m, a) => { throw new System.Net.WebException("down"); };
        lic.HttpPost = Answer(500, "{}");
        lic.Refresh();
        Assert.True(lic.HasKey);
        // 外すとき、届かなくても忘れる。保存にも残らない
        lic.HttpPost = Throws(seen);
        // Release posts to license/release and forgets the key even though the post throws.
        lic.Release();
        Assert.EndsWith("license/release", seen.Single());
        Assert.False(lic.HasKey);
        // A fresh manager reading the same file also sees no key, so the release was saved.
        Assert.False(new LicenseManager(file).HasKey);
        // 登録済みのキーが確認で拒まれたら忘れる
        lic = new LicenseManager(SavedState(0, "SAMPLE-NOT-A-KEY")) { HttpGet = lic.HttpGet, HttpPost = Answer(403, "{\"message\":\"止めました\"}") };
        lic.Refresh();
        Assert.False(lic.HasKey);
        Assert.Equal("止めました", lic.LastError);
    }

    [Fact]
    public void ClockTurnedBackMoreThanAnHourIsRollback()
    {
        double t = LicenseManager.LocalNow();
        var lic = new LicenseManager(Path.Combine(Env.NewDir(), "license.json"), () => t);
        lic.Touch();
        // 59 minutes back is still within the one-hour allowance; another 2 minutes makes 61 and
        // counts as rollback.
        t -= 59 * 60 * 1000;
        Assert.False(lic.Rollback);
        t -= 2 * 60 * 1000;
        Assert.True(lic.Rollback);
        lic.AssumeCheckedForTest();
        Assert.False(lic.PolicyValid);
        Assert.False(lic.Allowed("delmeze:1"));
        Assert.StartsWith("パソコンの時計が戻っています", lic.StatusText());
        // Touch on a clock that went back does not move the saved mark back, so rollback stays
        // detected.
        lic.Touch();   // 戻った時計では印を動かさない
        Assert.True(lic.Rollback);

        // アプリ: 前回の保存が2時間先の時刻 → 時計が戻っている表示
        SavedState(LicenseManager.LocalNow() + 2 * 3600e3);
        var app = new AppMain(true);
        try
        {
            app.Heard.NoSendForTest = true;
            app.Lic.AssumeCheckedForTest();
            Assert.Equal("パソコンの時計が戻っています", app.LockText);
            Assert.Equal("設定 → ライセンス", app.LockHint);
        }
        finally { app.Quit(); }
    }

    [Fact]
    public void CheckedPolicyLastsAtMostMaxOffline()
    {
        double t0 = LicenseManager.LocalNow(), t = t0;
        var lic = new LicenseManager(Path.Combine(Env.NewDir(), "license.json"), () => t);
        lic.AssumeCheckedForTest();   // validUntil は14日先
        // At t0 + MaxOfflineMs - 1 the policy still holds; at exactly t0 + MaxOfflineMs it has
        // ended, so the limit is exclusive.
        t = t0 + LicenseManager.MaxOfflineMs - 1;
        Assert.True(lic.PolicyValid);
        Assert.True(lic.Allowed("delmeze:1"));
        t = t0 + LicenseManager.MaxOfflineMs;
        Assert.False(lic.PolicyValid);
        Assert.False(lic.Allowed("delmeze:1"));
        Assert.StartsWith("確認の期限が切れています", lic.StatusText());
    }
}
