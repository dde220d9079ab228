/*
 * Checks for, downloads, stages and installs a newer build of the program. Check fetches a small
 * JSON manifest. ParseAndVerify bounds its size, validates the fields, checks an RSA signature
 * over version, hash and size, and keeps the manifest only when its version is newer. Download and
 * Stage fetch the executable, compare its length and SHA-256 with the manifest, check the MZ
 * header and the file version, and write it into the update folder. Launch starts that copy with
 * the current process id. FinishUpdate, running in the new copy, waits for the old process,
 * retries Installer.Install and starts the installed program, and CleanUp removes the leftovers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// 自分で更新する。
/// ・入口は BaseUrl の latest.json だけ
/// ・落とすのも BaseUrl の下だけ・上限は固定
/// ・入れる前に SHA-256 と RSA 署名の両方を確かめる
/// ・本物の exe に上書きはしない。別名で置いて、起動時に差し替える
internal static class Updater
{
    /// 通信でおかしな大きさが来ても読まない・落とさない
    public const int MaxManifestBytes = 16 * 1024;
    /// <summary>
    /// Both limits are passed to Online.Get as the most bytes it may read; ParseAndVerify also uses
    /// them to reject manifests or declared sizes out of range.
    /// </summary>
    public const int MaxExeBytes      = 5 * 1024 * 1024;          // 余裕を大きく取る
    public const string BaseUrl       = "https://tool-updates.example/update/";

    /// <summary>署名に使う文字列。<b>両端で必ず同じ</b>順番でないと検証に失敗する</summary>
    public static string SignedText(string version, string sha256, long size)
    {
        // Joins the parts with pipes after a fixed prefix, for example version 1.2.3, hash ABC…
        // and size 4096 give prefix|1.2.3|abc…|4096; the hash is lowercased so its case in the
        // manifest never changes the signed bytes.
        return "DQXApp|" + version + "|" + sha256.ToLowerInvariant() + "|" + size;
    }

    // ===== 検証（失敗したら入れない。無音で止める） =====

    /// <summary>manifest の署名を確かめる</summary>
    /// <b>modulus</b> は普段は固定（UpdateKey.Modulus）
    public static bool VerifySignature(UpdateInfo info, byte[] modulus, byte[] exponent)
    {
        try
        {
            if (info == null || string.IsNullOrEmpty(info.Sig) || string.IsNullOrEmpty(info.Sha256)
                || string.IsNullOrEmpty(info.Version)) return false;
            if (modulus == null || modulus.Length < 256) return false;       // 2048bit 未満は捨てる

            // Sig is Base64. Malformed input throws, and the catch below turns that into false.
            byte[] sig  = Convert.FromBase64String(info.Sig);
            byte[] data = Encoding.UTF8.GetBytes(SignedText(info.Version, info.Sha256, info.Size));

            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(new RSAParameters { Modulus = modulus, Exponent = exponent });
                using (var sha = new SHA256CryptoServiceProvider())
                    return rsa.VerifyData(data, sha, sig);
            }
        }
        catch { return false; }  // 形が変なら全部捨てる
    }

    /// <summary>版は 1.3.2.9 のような並び。数字だけ（攻撃で変な文字を入れられても通さない）</summary>
    public static bool TryParseVersion(string text, out Version v)
    {
        v = null;
        // Only digits and dots up to 20 characters pass here. Version.TryParse still rejects a
        // lone number such as 7 and empty parts such as 1..2.
        if (string.IsNullOrEmpty(text) || text.Length > 20) return false;
        foreach (char c in text) if (!char.IsDigit(c) && c != '.') return false;
        return Version.TryParse(text, out v);
    }

    public static bool IsNewer(string candidate, string current)
    {
        Version a, b;
        // Both strings must parse. Version compares numbers, not text, so 1.10 counts as newer
        // than 1.9.
        return TryParseVersion(candidate, out a) && TryParseVersion(current, out b) && a > b;
    }

    /// <summary>manifest を検査して UpdateInfo を返す（不正なら null。失敗理由も返す）。
    /// <b>サーバーに触らずここを直接叩ける</b></summary>
    public static UpdateInfo ParseAndVerify(byte[] manifestBytes, string currentVersion,
                                            byte[] modulus, byte[] exponent, out string error)
    {
        error = "";
        // An empty, missing or oversized manifest fails before any parsing.
        if (manifestBytes == null || manifestBytes.Length == 0 || manifestBytes.Length > MaxManifestBytes)
        { error = "更新の情報の大きさがおかしい"; return null; }

        UpdateInfo info;
        try
        {
            var ser = new JavaScriptSerializer();
            // The top level must be a JSON object; an array or a plain value gives null here.
            var d = ser.DeserializeObject(Encoding.UTF8.GetString(manifestBytes)) as Dictionary<string, object>;
            if (d == null) { error = "更新の情報が読めない"; return null; }

            // Str returns empty for a missing field, so ToLowerInvariant never sees null, and an
            // empty hash fails the length check below.
            info = new UpdateInfo
            {
                Version = Str(d, "version"),
                Sha256  = Str(d, "sha256").ToLowerInvariant(),
                Sig     = Str(d, "sig"),
                Notes   = Str(d, "notes"),
                Size    = Num(d, "size"),
            };
        }
        catch { error = "更新の情報が読めない"; return null; }

        // Size must be from 1 to MaxExeBytes; Num returns 0 for a missing or non-numeric size, so
        // such a size fails here.
        if (info.Size <= 0 || info.Size > MaxExeBytes) { error = "更新の大きさがおかしい"; return null; }
        // 64 is the length of a SHA-256 value written as hex.
        if (info.Sha256.Length != 64) { error = "更新の指紋がおかしい"; return null; }
        foreach (char c in info.Sha256) if (!Uri.IsHexDigit(c)) { error = "更新の指紋がおかしい"; return null; }
        // Notes longer than 300 characters are cut; notes are not part of SignedText, so this does
        // not change the signature check.
        if (info.Notes != null && info.Notes.Length > 300) info.Notes = info.Notes.Substring(0, 300);

        // 署名。ここが一番大事
        if (!VerifySignature(info, modulus, exponent)) { error = "署名が合わない（本物ではありません）"; return null; }

        // An older or equal version returns null with an empty error, which Check reports as None
        // rather than Failed.
        if (!IsNewer(info.Version, currentVersion)) { error = ""; return null; }
        return info;
    }

    static string Str(Dictionary<string, object> d, string k)
    { object o; return d.TryGetValue(k, out o) && o != null ? Convert.ToString(o) : ""; }
    /// <summary>
    /// A value that is missing, null or cannot be converted to a 64-bit integer becomes 0.
    /// </summary>
    static long Num(Dictionary<string, object> d, string k)
    { object o; if (!d.TryGetValue(k, out o) || o == null) return 0; try { return Convert.ToInt64(o); } catch { return 0; } }

    public static string HashOf(byte[] bytes)
    {
        using (var sha = SHA256.Create())
        {
            // Writes lowercase hex, matching the lowercased manifest hash that Stage compares
            // against.
            byte[] h = sha.ComputeHash(bytes);
            var sb = new StringBuilder();
            foreach (byte b in h) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }

    // ===== 通信（チェックは無音で）=====

    // 通信の土台は Online に任せる
    static byte[] Get(string url, int maxBytes, string accept) { return Online.Get(url, maxBytes, accept); }

    /// <summary>更新があるか。<b>今より新しい版が署名つきで来て初めて Available を返す</b></summary>
    public static UpdateResult Check(string currentVersion, string baseUrl = null,
                                     byte[] modulus = null, byte[] exponent = null)
    {
        // 確かめられたものしか Info に入れない
        var r = new UpdateResult { State = UpdateResult.Kind.None };
        try
        {
            // Network errors thrown by Online.Get reach the catch below and become Failed, with
            // the exception type name.
            byte[] manifest = Get((baseUrl ?? BaseUrl) + "latest.json", MaxManifestBytes, "application/json");
            string why;
            UpdateInfo info = ParseAndVerify(manifest, currentVersion, modulus ?? UpdateKey.Modulus, exponent ?? UpdateKey.Exponent, out why);
            if (info != null) { r.State = UpdateResult.Kind.Available; r.Info = info; }
            else if (why != "") { r.State = UpdateResult.Kind.Failed; r.Error = why; }
        }
        catch (Exception ex)
        {
            r.State = UpdateResult.Kind.Failed;
            r.Error = "確認できませんでした（" + ex.GetType().Name + "）";
        }
        return r;
    }

    /// <summary>落とす先。settings と同じ場所</summary>
    public static string UpdateDir { get { return Path.Combine(Settings.Dir, "update"); } }

    /// <summary>落として検査し、置き先のパスを返す（失敗は null）</summary>
    public static string Download(UpdateInfo info, out string error, string baseUrl = null)
    {
        error = "";
        try
        {
            byte[] bytes = Get((baseUrl ?? BaseUrl) + "DQXApp.exe", MaxExeBytes, "application/octet-stream");
            return Stage(info, bytes, out error);
        }
        catch (Exception ex) { error = "ダウンロードできませんでした（" + ex.GetType().Name + "）"; return null; }
    }

    /// <summary>受け取ったバイト列が manifest どおりかを確かめて、置き先のパスを返す。
    /// <b>ダウンロード部分を抜いた Download 本体</b></summary>
    public static string Stage(UpdateInfo info, byte[] bytes, out string error)
    {
        error = "";
        // 大きさと指紋の両方が合って初めて動かす
        if (bytes.Length != info.Size) { error = "大きさが合いません"; return null; }
        if (HashOf(bytes) != info.Sha256) { error = "指紋が合いません（本物ではありません）"; return null; }
        // MZ is the header that Windows executables begin with.
        if (bytes.Length < 2 || bytes[0] != (byte)'M' || bytes[1] != (byte)'Z')
        { error = "実行ファイルではありません"; return null; }

        Directory.CreateDirectory(UpdateDir);
        // When info came through ParseAndVerify, Version holds only digits and dots, so it adds no
        // path separators to the file name.
        string staged = Path.Combine(UpdateDir, "DQXApp-" + info.Version + ".exe");
        File.WriteAllBytes(staged, bytes);

        // manifest に書いた版と、置いたファイルの版が違ったら入れない
        string fv = "";
        // Reading the version resource can fail; fv then stays empty and the check below rejects
        // the file.
        try { fv = FileVersionInfo.GetVersionInfo(staged).FileVersion ?? ""; } catch { }
        Version gotv, wantv;
        if (!TryParseVersion(fv, out gotv) || !TryParseVersion(info.Version, out wantv)
            || gotv.Major != wantv.Major || gotv.Minor != wantv.Minor || gotv.Build != wantv.Build)
        {
            try { File.Delete(staged); } catch { }
            error = "ファイルの版が合いません";
            return null;
        }
        return staged;
    }

    /// <summary>置いたものを起動する</summary>
    public static bool Launch(string stagedExe)
    {
        try
        {
            // The new copy receives --finish-update and this process's id, so it can wait for this
            // process to exit.
            var psi = new ProcessStartInfo(stagedExe, "--finish-update " + Process.GetCurrentProcess().Id);
            psi.UseShellExecute = false;
            psi.WorkingDirectory = Path.GetDirectoryName(stagedExe);
            Process.Start(psi);
            return true;
        }
        catch { return false; }
    }

    /// <summary>新しい exe の側で動く。古い本体が居なくなってから DQXApp.exe に差し替える</summary>
    public static string FinishUpdate(int oldPid, out bool installed, bool launch = true)
    {
        installed = false;
        // 元の本体が終わるまで待つ
        try
        {
            // Waits up to 20 seconds. GetProcessById throws ArgumentException when the process has
            // already exited.
            using (var old = Process.GetProcessById(oldPid)) old.WaitForExit(20000);
        }
        catch (ArgumentException) { /* もう居ない */ }
        catch { }

        // ウイルス対策などが一瞬つかんでいても少し待って何度か試す
        string err = null;
        // Tries up to 10 times, sleeping 500 ms after each failure, about 5 seconds in all, and
        // returns the last error if every try fails.
        for (int i = 0; i < 10; i++)
        {
            err = Installer.Install();
            if (err == null) break;
            System.Threading.Thread.Sleep(500);
        }
        if (err != null) return err;

        installed = true;
        // installed is already true here, so a failed start of the new program still reports the
        // install as done.
        if (launch)
        {
            try
            {
                var psi = new ProcessStartInfo(Installer.Exe);
                psi.UseShellExecute = false;
                psi.WorkingDirectory = Installer.Dir;
                Process.Start(psi);
            }
            catch { }
        }
        return null;
    }

    /// <summary>下準備フォルダと予備を片付ける</summary>
    public static void CleanUp()
    {
        try
        {
            if (!Directory.Exists(UpdateDir)) return;
            // Deletes every file in the update folder, including staged copies, and then the .bak
            // beside the installed executable; each failed deletion is ignored.
            foreach (var f in Directory.GetFiles(UpdateDir))
                try { File.Delete(f); } catch { }
            try { if (File.Exists(Installer.Exe + ".bak")) File.Delete(Installer.Exe + ".bak"); } catch { }
        }
        catch { }
    }
}
