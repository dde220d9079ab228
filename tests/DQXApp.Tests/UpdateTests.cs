using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

// 更新。自前の RSA 試験鍵（Check/ParseAndVerify は鍵を引数に取る）と file:// の置き場で。
public class UpdateTests
{
    /// <summary>
    /// A fresh 2048-bit key per run; only its public modulus and exponent are handed to Updater.
    /// </summary>
    static readonly RSACryptoServiceProvider Key = new RSACryptoServiceProvider(2048);
    static readonly byte[] Mod = Key.ExportParameters(false).Modulus, Exp = Key.ExportParameters(false).Exponent;
    static readonly byte[] Exe = File.ReadAllBytes(typeof(AppMain).Assembly.Location);   // FileVersion 1.14.1

    /// <summary>
    /// Signs the UTF-8 bytes of SignedText(version, sha, size) with SHA-256 after the overrides are
    /// applied, so a wrong size or hash still carries a matching signature and only the later check
    /// can refuse it.
    /// </summary>
    static byte[] Manifest(string version, byte[] payload, long? size = null, RSACryptoServiceProvider key = null, string sha = null)
    {
        sha = sha ?? Updater.HashOf(payload);
        long n = size ?? payload.Length;
        var sig = (key ?? Key).SignData(Encoding.UTF8.GetBytes(Updater.SignedText(version, sha, n)), SHA256.Create());
        return Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new Dictionary<string, object> {
            { "version", version }, { "sha256", sha }, { "size", n }, { "sig", Convert.ToBase64String(sig) }, { "notes", "n" } }));
    }

    /// <summary>latest.json（と DQXApp.exe）を置いたフォルダの file:// URL</summary>
    static string Folder(byte[] manifest, byte[] exe = null)
    {
        // A new folder per call, so manifests from different tests never meet.
        string d = Path.Combine(Path.GetTempPath(), "dqx-srv-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        if (manifest != null) File.WriteAllBytes(Path.Combine(d, "latest.json"), manifest);
        if (exe != null) File.WriteAllBytes(Path.Combine(d, "DQXApp.exe"), exe);
        // The URL ends in a slash, marking the folder itself.
        return new Uri(d + "/").AbsoluteUri;
    }

    static UpdateInfo Info(byte[] manifest)
    {
        string err;
        // The running version given is 1.0.0, so any newer manifest version passes that check.
        var info = Updater.ParseAndVerify(manifest, "1.0.0", Mod, Exp, out err);
        Assert.True(info != null, err);
        return info;
    }

    [Fact]
    public void UpdateIsFoundStagedInstalledAndCleanedUp()
    {
        string dir = Env.NewDir(), home = Path.Combine(dir, "home");
        string url = Folder(Manifest("1.14.1", Exe), Exe);
        var r = Updater.Check("1.0.0", url, Mod, Exp);
        Assert.Equal(UpdateResult.Kind.Available, r.State);
        Assert.Equal("1.14.1", r.Info.Version);

        string err, staged = Updater.Download(r.Info, out err, url);
        // Staged in the update folder under the directory Env.NewDir made, named by version.
        Assert.Equal(Path.Combine(dir, "update", "DQXApp-1.14.1.exe"), staged);
        Assert.Equal(Exe, File.ReadAllBytes(staged));

        // 入れ替えは別プロセスで（置き場は home の下）。古い本体はもう居ない
        var gone = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("true") { UseShellExecute = false });
        gone.WaitForExit();
        try
        {
            // The staged copy, run with --finish-update and that id, installs itself under home
            // and exits with 0.
            Assert.Equal(0, Child.Mono(home, staged, "--finish-update " + gone.Id));
            string installed = Path.Combine(home, "share", "Programs", "DQXApp", "DQXApp.exe");
            Assert.Equal(Exe, File.ReadAllBytes(installed));
            Assert.Contains(Child.KillUnder(home), c => c.Contains(installed));   // 入れた本体が立ち上がった

            File.WriteAllText(installed + ".bak", "old");
            string was = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            // For CleanUp, XDG_DATA_HOME is pointed at home/share and then restored, so the
            // process-wide value does not carry into other tests.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "share"));
            try { Updater.CleanUp(); }
            finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", was); }
            Assert.False(File.Exists(staged));
            Assert.False(File.Exists(installed + ".bak"));
        }
        finally { Child.KillUnder(home, 0); try { Directory.Delete(home, true); } catch { } }
    }

    [Fact]
    public void VersionsAreDigitsAndDotsComparedByNumber()
    {
        // Parts compare as numbers, so 10 is above 1 and 1.15 is above 1.14.9; equal versions are
        // not newer.
        Assert.True(Updater.IsNewer("1.14.10", "1.14.1"));
        Assert.True(Updater.IsNewer("1.15", "1.14.9"));
        Assert.False(Updater.IsNewer("1.14.1", "1.14.10"));
        Assert.False(Updater.IsNewer("1.14.1", "1.14.1"));
        // Letters, prefixes, suffixes, spaces, empty parts, the empty string, null and the long
        // last part all fail to parse, and a version that fails is never newer.
        foreach (var bad in new[] { "2.0a", "v2.0", "2.0-beta", " 2.0", "2..0", "", null, "2.0.0.000000000000001" })
        {
            Version v;
            Assert.False(Updater.TryParseVersion(bad, out v), bad);
            Assert.False(Updater.IsNewer(bad, "1.0"), bad);
        }
    }

    [Fact]
    public void ManifestIsRefusedUnlessSignedSaneAndNewer()
    {
        string err;
        // One bit flipped in the modulus makes a different key, so a good signature no longer
        // matches.
        var wrong = (byte[])Mod.Clone(); wrong[10] ^= 1;
        Assert.Null(Updater.ParseAndVerify(Manifest("1.15.0", Exe), "1.0.0", wrong, Exp, out err));
        Assert.Equal("署名が合わない（本物ではありません）", err);
        // 署名のあとで版を書き換えたもの
        var edited = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(Manifest("1.15.0", Exe)).Replace("1.15.0", "9.9.9"));
        // The signed text still holds 1.15.0, so the edited 9.9.9 no longer matches the signature.
        Assert.Null(Updater.ParseAndVerify(edited, "1.0.0", Mod, Exp, out err));
        Assert.Equal("署名が合わない（本物ではありません）", err);
        // 2048 ビット未満の鍵は、正しく署名されていても捨てる
        using (var small = new RSACryptoServiceProvider(1024))
            Assert.Null(Updater.ParseAndVerify(Manifest("1.15.0", Exe, null, small), "1.0.0", small.ExportParameters(false).Modulus, Exp, out err));
        Assert.Equal("署名が合わない（本物ではありません）", err);

        // The signature is valid for these sizes; MaxExeBytes + 1 and 0 are both refused by the
        // size check.
        Assert.Null(Updater.ParseAndVerify(Manifest("1.15.0", Exe, Updater.MaxExeBytes + 1), "1.0.0", Mod, Exp, out err));
        Assert.Equal("更新の大きさがおかしい", err);
        Assert.Null(Updater.ParseAndVerify(Manifest("1.15.0", Exe, 0), "1.0.0", Mod, Exp, out err));
        Assert.Equal("更新の大きさがおかしい", err);
        // Sixty-four g characters are not hexadecimal, so the hash field is refused.
        Assert.Null(Updater.ParseAndVerify(Manifest("1.15.0", Exe, null, null, new string('g', 64)), "1.0.0", Mod, Exp, out err));
        Assert.Equal("更新の指紋がおかしい", err);
        Assert.Null(Updater.ParseAndVerify(Encoding.UTF8.GetBytes("[1,2]"), "1.0.0", Mod, Exp, out err));
        Assert.Equal("更新の情報が読めない", err);
        // Refused on length alone.
        Assert.Null(Updater.ParseAndVerify(new byte[Updater.MaxManifestBytes + 1], "1.0.0", Mod, Exp, out err));
        Assert.Equal("更新の情報の大きさがおかしい", err);

        // 新しくなければ「なし」で、誤りではない
        var r = Updater.Check("1.14.1", Folder(Manifest("1.14.1", Exe)), Mod, Exp);
        Assert.Equal(UpdateResult.Kind.None, r.State);
        Assert.Equal("", r.Error);
        // 大きすぎる manifest は読まない。無いものは失敗
        r = Updater.Check("1.0.0", Folder(new byte[Updater.MaxManifestBytes + 1]), Mod, Exp);
        Assert.Equal(UpdateResult.Kind.Failed, r.State);
        Assert.StartsWith("確認できませんでした（", r.Error);
        // A folder with no latest.json also fails.
        Assert.Equal(UpdateResult.Kind.Failed, Updater.Check("1.0.0", Folder(null), Mod, Exp).State);
    }

    [Fact]
    public void StageChecksSizeHashHeaderAndFileVersion()
    {
        string err, dir = Env.NewDir();
        var info = Info(Manifest("1.14.1", Exe));
        // Each refusal sets err and returns null; the first is a payload one byte longer than the
        // manifest's size.
        Assert.Null(Updater.Stage(info, new byte[Exe.Length + 1], out err));
        Assert.Equal("大きさが合いません", err);
        // Same length with the last byte changed: the size passes and the hash does not.
        var changed = (byte[])Exe.Clone(); changed[changed.Length - 1] ^= 1;
        Assert.Null(Updater.Stage(info, changed, out err));
        Assert.Equal("指紋が合いません（本物ではありません）", err);
        // 署名も指紋も合っていても、MZ で始まらなければ置かない
        var notExe = (byte[])Exe.Clone(); notExe[0] = (byte)'P';
        Assert.Null(Updater.Stage(Info(Manifest("1.14.1", notExe)), notExe, out err));
        Assert.Equal("実行ファイルではありません", err);
        // None of these refusals created the update folder.
        Assert.False(Directory.Exists(Path.Combine(dir, "update")));
        // manifest の版とファイルの版が違えば、置いたものを消す
        Assert.Null(Updater.Stage(Info(Manifest("1.15.0", Exe)), Exe, out err));
        Assert.Equal("ファイルの版が合いません", err);
        Assert.Empty(Directory.GetFiles(Path.Combine(dir, "update")));
    }
}
