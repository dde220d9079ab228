/*
 * Keeps a signed policy and a per-install ticket, decides from them which features may run, and
 * persists them together with timing state in a JSON file. The constructor loads that file,
 * restores the DPAPI-protected install id and key, and verifies the stored policy and ticket text
 * again with SignedJson.Verify. Refresh downloads a new policy and, when a key is stored, renews
 * the ticket through ActivateInner; Activate and Release change the key. Validity checks rely on
 * Now and Rollback, which combine the injected clock with LastServer and LastLocal, so server
 * timestamps and the last seen local time limit how far moving the local clock can help. Most
 * state changes end with Save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

/// <summary>
/// ライセンス。署名付きのルール表とチケットを確かめ、端末ごとに保存する。
/// </summary>
class LicenseManager
{
    /// <summary>
    /// Both values are one day in milliseconds; MaxOfflineMs caps how long a policy stays usable
    /// after its IssuedAt, whatever its ValidUntil says.
    /// </summary>
    public const double DayMs = 864e5;
    public const double MaxOfflineMs = 864e5;
    readonly string file;
    readonly Func<double> clock;
    readonly byte[] kx, ky;

    /// <summary>
    /// The accepted license key, empty when there is none; Save writes it only inside the protected
    /// secret, never as plain JSON.
    /// </summary>
    string key;
    /// <summary>
    /// Epoch milliseconds. LastServer is the newest server time seen and is only ever raised here;
    /// LastLocal is the latest accepted local clock reading, which Rollback compares against.
    /// </summary>
    public double FirstRun, LastServer, LastLocal, LastCheck;
    /// <summary>
    /// Raw signed payloads and signatures as received; Save writes them back so Load can verify
    /// them again instead of trusting parsed fields.
    /// </summary>
    string policyP, policyS, ticketP, ticketS;

    public PolicyInfo Policy;
    public TicketInfo Ticket;
    /// <summary>
    /// Replaceable transport hooks, so responses can be supplied without a network, for example in
    /// tests.
    /// </summary>
    public Func<string, int, string, byte[]> HttpGet = Online.Get;
    public PostFn HttpPost = Online.PostJson;
    public string ApiBase = "https://service.example/api/";
    public string InstallId = "";
    public string LastError = "";

    public delegate byte[] PostFn(string url, string json, int maxBytes, out int status);

    public LicenseManager(string file, Func<double> clock = null, byte[] x = null, byte[] y = null)
    {
        this.file = file;
        // The clock and the keys must be set before Load runs, because Load reads the time and
        // verifies stored documents with kx and ky.
        this.clock = clock ?? LocalNow;
        kx = x ?? LicenseKey.X;
        ky = y ?? LicenseKey.Y;
        Load();
    }

    public static double LocalNow() { return (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds; }
    /// <summary>
    /// Never earlier than the newest server time, so setting the local clock back cannot bring Now
    /// below what the server already reported.
    /// </summary>
    public double Now { get { return Math.Max(clock(), LastServer); } }
    /// <summary>
    /// True when the clock is more than an hour behind the last recorded local time: with LastLocal
    /// at 10:00, a clock at 08:59 counts as rollback and 09:01 does not.
    /// </summary>
    public bool Rollback { get { return clock() < LastLocal - 60 * 60 * 1000; } }
    public bool PolicyValid
    {
        // Example: IssuedAt T and ValidUntil T+14 days still expires at T+1 day, because
        // MaxOfflineMs is the smaller bound, so a fresh policy from Refresh is needed each day.
        get { return Policy != null && !Rollback && Now < Math.Min(Policy.ValidUntil, Policy.IssuedAt + MaxOfflineMs); }
    }
    public bool TicketValid
    {
        // A ticket also has to be issued for this exact install id.
        get { return Ticket != null && !Rollback && Now < Ticket.ValidUntil && Ticket.InstallId == InstallId; }
    }
    public bool HasKey { get { return !string.IsNullOrEmpty(key); } }
    /// <summary>
    /// Only an otherwise valid policy can stop the app; with an expired or missing policy this is
    /// false, and PolicyValid checks handle that case instead.
    /// </summary>
    public bool Stopped { get { return PolicyValid && Policy.Desktop == "off"; } }

    /// <summary>
    /// Order of checks: no valid policy or a stopped app denies everything; mode free allows
    /// everything; features in Policy.Free, or a "*" entry there, need no ticket; anything else
    /// needs a valid ticket listing the feature or "*".
    /// </summary>
    public bool Allowed(string feature)
    {
        if (!PolicyValid || Stopped) return false;
        if (Policy.Mode == "free") return true;
        if (Policy.Free.Contains("*") || Policy.Free.Contains(feature)) return true;
        return TicketValid && (Ticket.Features.Contains("*") || Ticket.Features.Contains(feature));
    }

    public bool VersionBlocked
    {
        // Passes the policy's MinVersion and the version string written here to Updater.IsNewer;
        // only a valid, not stopped policy can block.
        get { return PolicyValid && !Stopped && Updater.IsNewer(Policy.MinVersion, "1.14.1"); }
    }

    /// <summary>テスト用: サーバーを引かずに「最新が取れている」状態にしてパスの判定を行う。</summary>
    public void AssumeCheckedForTest(string desktop = "on")
    {
        var now = clock();
        // Builds an unsigned free policy with ValidUntil fourteen days ahead, which PolicyValid
        // still caps at one day; the empty raw text keeps a later Load from restoring it.
        Policy = new PolicyInfo { Mode = "free", Desktop = desktop, IssuedAt = now, ValidUntil = now + 14 * DayMs };
        policyP = "";
        policyS = "";
    }

    /// <summary>いまの時刻を最後に見た時刻として残す（時計の巻き戻しを見つけるため）。ネットには出ない。</summary>
    public void Touch()
    {
        var n = clock();
        // LastLocal only moves forward and not while a rollback is detected, so a clock set back
        // cannot lower the reference that detects it.
        if (n > LastLocal && !Rollback) { LastLocal = n; Save(); }
    }

    // ---- 保存 ----

    static string Str(Dictionary<string, object> d, string k)
    {
        // Missing keys, null values and a null dictionary all give an empty string.
        object v; return d != null && d.TryGetValue(k, out v) && v != null ? Convert.ToString(v) : "";
    }
    static double Num(Dictionary<string, object> d, string k)
    {
        // Missing, null or non-numeric values give 0, which callers treat as unset, as with
        // FirstRun.
        try { object v; return d != null && d.TryGetValue(k, out v) && v != null ? Convert.ToDouble(v) : 0; }
        catch { return 0; }
    }
    static HashSet<string> Set(Dictionary<string, object> d, string k)
    {
        object v; var s = new HashSet<string>();
        // JavaScriptSerializer returns JSON arrays as object[]; any other shape gives an empty
        // set, and null entries are skipped.
        if (d != null && d.TryGetValue(k, out v) && v is object[]) foreach (var x in (object[])v) if (x != null) s.Add(Convert.ToString(x));
        return s;
    }

    public PolicyInfo ParsePolicy(string p, string s)
    {
        // The signature is checked before the body is parsed; null from Verify rejects the
        // payload.
        var body = SignedJson.Verify(p, s, kx, ky);
        if (body == null) return null;
        var d = new JavaScriptSerializer().DeserializeObject(body) as Dictionary<string, object>;
        // Only format version 1 is accepted; a missing v reads as 0 and fails.
        if (d == null || Num(d, "v") != 1) return null;
        // Desktop becomes "off" only for that exact value; anything else, including absence, means
        // on.
        var r = new PolicyInfo { Mode = Str(d, "mode"), MinVersion = Str(d, "minVersion"), Message = Str(d, "message"),
            Desktop = Str(d, "desktop") == "off" ? "off" : "on", Free = Set(d, "free"),
            IssuedAt = Num(d, "issuedAt"), ValidUntil = Num(d, "validUntil") };
        // Unknown modes are treated as subscription, so an unexpected value never reads as free.
        if (r.Mode != "free" && r.Mode != "freemium" && r.Mode != "subscription") r.Mode = "subscription";
        // The validity window must be positive and at most 60 days: issuedAt 0 with validUntil at
        // 61 days is rejected, and so is validUntil equal to issuedAt.
        if (r.ValidUntil <= r.IssuedAt || r.ValidUntil - r.IssuedAt > 60L * DayMs) return null;
        return r;
    }

    public TicketInfo ParseTicket(string p, string s)
    {
        // Same checks as ParsePolicy; matching the ticket's install id is left to the callers.
        var body = SignedJson.Verify(p, s, kx, ky);
        if (body == null) return null;
        var d = new JavaScriptSerializer().DeserializeObject(body) as Dictionary<string, object>;
        if (d == null || Num(d, "v") != 1) return null;
        var r = new TicketInfo { Lic = Str(d, "lic"), Plan = Str(d, "plan"), InstallId = Str(d, "installId"),
            Features = Set(d, "features"), IssuedAt = Num(d, "issuedAt"), ValidUntil = Num(d, "validUntil") };
        if (r.ValidUntil <= r.IssuedAt || r.ValidUntil - r.IssuedAt > 60L * DayMs) return null;
        return r;
    }

    /// <summary>
    /// Extra entropy for ProtectedData; Protect and Unprotect must use the same bytes, so changing
    /// them makes stored secrets unreadable.
    /// </summary>
    static byte[] Entropy { get { return Encoding.UTF8.GetBytes("DQXApp.License.v1"); } }

    void Load()
    {
        Dictionary<string, object> d = null;
        // A missing or unreadable file leaves d null, so every field below falls back to 0 or an
        // empty string.
        try { if (File.Exists(file)) d = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(file, Encoding.UTF8)) as Dictionary<string, object>; }
        catch { }
        FirstRun = Num(d, "firstRun"); LastServer = Num(d, "lastServer"); LastLocal = Num(d, "lastLocal"); LastCheck = Num(d, "lastCheck");
        LastError = Str(d, "lastError");
        try
        {
            var sec = Str(d, "secret");
            if (sec != "")
            {
                var raw = ProtectedData.Unprotect(Convert.FromBase64String(sec), Entropy, DataProtectionScope.CurrentUser);
                // The secret holds the install id and the key separated by a newline, matching
                // what Save writes.
                var parts = Encoding.UTF8.GetString(raw).Split('\n');
                InstallId = parts[0]; key = parts.Length > 1 ? parts[1] : "";
            }
        }
        catch { InstallId = ""; key = ""; }   // 別の端末・ユーザーの保存物 → 作り直す
        // 端末IDはライセンスの利用端末とサーバーの席の記録を結ぶ鍵。壊れていたら新しくする
        if (InstallId.Length != 32) { InstallId = Guid.NewGuid().ToString("N"); key = ""; Ticket = null; }
        // FirstRun is set once, on the first load that finds no stored value.
        if (FirstRun <= 0) FirstRun = clock();

        policyP = Str(d, "policyP"); policyS = Str(d, "policyS"); ticketP = Str(d, "ticketP"); ticketS = Str(d, "ticketS");
        Policy = policyP != "" ? ParsePolicy(policyP, policyS) : null;
        Ticket = ticketP != "" ? ParseTicket(ticketP, ticketS) : null;
        // A stored ticket for a different install id is dropped here, including after a new id was
        // generated above.
        if (Ticket != null && Ticket.InstallId != InstallId) Ticket = null;
        // Stored server timestamps raise LastServer, so Now cannot fall behind documents already
        // accepted.
        if (Policy != null) LastServer = Math.Max(LastServer, Policy.IssuedAt);
        if (Ticket != null) LastServer = Math.Max(LastServer, Ticket.IssuedAt);
        // Saving right away persists a newly generated install id and FirstRun.
        Save();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // Only the install id and key go through DPAPI; the other fields are written as plain
            // JSON.
            var protectedBytes = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(InstallId + "\n" + (key ?? "")), Entropy, DataProtectionScope.CurrentUser));
            var o = new Dictionary<string, object>
            {
                { "firstRun", FirstRun }, { "lastServer", LastServer }, { "lastLocal", LastLocal }, { "lastCheck", LastCheck },
                { "lastError", LastError }, { "secret", protectedBytes },
                { "policyP", Policy != null ? policyP : "" }, { "policyS", Policy != null ? policyS : "" },
                { "ticketP", Ticket != null ? ticketP : "" }, { "ticketS", Ticket != null ? ticketS : "" }
            };
            // The new content goes to a temporary file first; if that write fails, the previous
            // file is still in place.
            var tmp = file + ".tmp";
            File.WriteAllText(tmp, new JavaScriptSerializer().Serialize(o), new UTF8Encoding(false));
            if (File.Exists(file)) File.Delete(file);
            File.Move(tmp, file);
        }
        catch
        {
            // 保存できないとき（権限・容量）も続行する
        }
    }

    /// <summary>
    /// Records a server timestamp and resets LastLocal to now, which also clears a detected
    /// rollback once the server has answered.
    /// </summary>
    void Seen(double serverTime) { LastServer = Math.Max(LastServer, serverTime); LastLocal = clock(); }

    // ---- 通信 ----

    static Dictionary<string, object> Obj(byte[] bytes)
    {
        // Any decode or parse error gives null, which Str then reads as empty fields.
        try { return new JavaScriptSerializer().DeserializeObject(Encoding.UTF8.GetString(bytes)) as Dictionary<string, object>; }
        catch { return null; }
    }

    public void Refresh()
    {
        // LastCheck is updated even when the request fails.
        LastCheck = clock();
        LastError = "";
        try
        {
            var d = Obj(HttpGet(ApiBase + "policy", 16 * 1024, "application/json"));
            var p = Str(d, "p"); var s = Str(d, "s");
            var r = ParsePolicy(p, s);
            // A policy issued more than five minutes before the newest server time seen is
            // refused: with LastServer at 12:00, one issued at 11:54 is rejected and one issued at
            // 11:56 is accepted.
            if (r == null) { LastError = "ルール表の署名が合いません"; }
            else if (r.IssuedAt + 5 * 60 * 1000 < LastServer) { LastError = "古いルール表が届きました"; } // 巻き戻しを拒む
            else { Policy = r; policyP = p; policyS = s; Seen(r.IssuedAt); }
        }
        catch { LastError = "確認できませんでした（ネットにつながっていないかもしれません）"; }

        // The stored key is sent again on each refresh so the ticket gets renewed; a failure there
        // replaces any policy error in LastError.
        if (HasKey) ActivateInner(key, false);
        Save();
    }

    public string Activate(string newKey)
    {
        // Keys are trimmed and upper-cased before the length check, so surrounding spaces do not
        // count.
        var k = (newKey ?? "").Trim().ToUpperInvariant();
        if (k.Length < 10 || k.Length > 40) return "ライセンスキーの形が正しくありません";
        // Returns null on success, otherwise the message that is also stored in LastError.
        var r = ActivateInner(k, true);
        Save();
        return r;
    }

    string ActivateInner(string k, bool isNew)
    {
        try
        {
            // Sends the key with this install id; the returned ticket must be issued for the same
            // id.
            var body = new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "key", k }, { "installId", InstallId }, { "app", "desktop" } });
            int status;
            var d = Obj(HttpPost(ApiBase + "license/activate", body, 16 * 1024, out status));
            if (status == 200)
            {
                var p = Str(d, "p"); var s = Str(d, "s");
                var t = ParseTicket(p, s);
                // A bad signature or a ticket for another install is rejected without changing the
                // stored key or ticket.
                if (t == null || t.InstallId != InstallId) { LastError = "ライセンスの署名が合いません"; return LastError; }
                // The key is stored only after the server has accepted it.
                Ticket = t; ticketP = p; ticketS = s; key = k; Seen(t.IssuedAt);
                return null;
            }
            var msg = Str(d, "message");
            // Without a server message, the HTTP status is shown instead.
            if (msg == "") msg = "ライセンスを確かめられませんでした（" + status + "）";
            if (status == 403 || status == 400)
            {
                // 登録済みのキーが拒まれたら忘れる。新しく入れたキーが拒まれたときは前のものを残す
                if (!isNew) { Ticket = null; key = ""; }
            }
            // For any other status, the key and ticket stay as they were and only the message is
            // recorded.
            LastError = msg;
            return msg;
        }
        catch
        {
            // Network failures never clear the key or ticket.
            LastError = "確認できませんでした（ネットにつながっていないかもしれません）";
            return LastError;
        }
    }

    /// <summary>このアプリからライセンスを解除する（席を空ける。キーは忘れるが買い直しではない）。</summary>
    public void Release()
    {
        // The release request is best effort: its status and any exception are ignored, and the
        // key and ticket are forgotten locally either way.
        if (HasKey)
        {
            try
            {
                int st;
                var body = new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "key", key }, { "installId", InstallId } });
                HttpPost(ApiBase + "license/release", body, 4096, out st);
            }
            catch { }
        }
        key = ""; Ticket = null;
        Save();
    }

    public string StatusText()
    {
        var sb = new StringBuilder();
        // Branches are tried in order, so a stop or a version block hides plan details, and
        // Rollback is reported only after every PolicyValid branch has failed.
        if (Stopped) sb.Append("いまは使えません（配布元が止めています）");
        else if (VersionBlocked) sb.Append("この版は使えません（" + Policy.MinVersion + " 以上が必要です。更新してください）");
        else if (TicketValid && PolicyValid) sb.Append("有料プラン（" + Ticket.Plan + "）: 有効　次の確認の期限 " + Day(Ticket.ValidUntil));
        else if (PolicyValid && Policy.Mode == "free") sb.Append("いまは全部無料で使えます");
        else if (PolicyValid && Policy.Mode == "freemium") sb.Append("無料の範囲で使えます（ほかは有料プラン）");
        else if (PolicyValid) sb.Append("ライセンスが必要です");
        else if (Rollback) sb.Append("パソコンの時計が戻っています。時計を直して、ネットにつないで確認してください");
        else if (Policy == null) sb.Append("使えるかどうかの確認待ちです（ネットにつないでください）");
        else sb.Append("確認の期限が切れています。ネットにつないで確認してください");
        // Extra lines follow the main status: a pending key, the policy message, the last error
        // and the time of the last check.
        if (HasKey && !TicketValid) sb.Append("\nライセンスキーは登録済み（確認待ち）");
        if (Policy != null && Policy.Message != "") sb.Append("\nお知らせ: " + Policy.Message);
        if (LastError != "") sb.Append("\n" + LastError);
        if (LastCheck > 0) sb.Append("\n最後の確認 " + Day(LastCheck, true));
        return sb.ToString();
    }

    static string Day(double ms, bool time = false)
    {
        // Converts epoch milliseconds to local time for display; time adds hours and minutes.
        var d = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(ms).ToLocalTime();
        return d.ToString(time ? "yyyy/MM/dd HH:mm" : "yyyy/MM/dd");
    }
}
