/*
 * Turns recognized speech into small event records and sends them in batches, but only after
 * CheckAsync has set `on`. Until that check finishes, Record drops everything. Record caps events
 * per local day, creates a persisted random device id on first use, trims and clamps every field,
 * and queues the event under a lock. Reaching five queued events triggers Flush, which takes the
 * whole queue and posts it as JSON from a thread-pool thread.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;

/// <summary>
/// 聞こえた言葉を、許してもらった端末から送る。
/// 設定で切ってあるときはここで何もしない。
/// 5件ずつまとめて送り、1日に300件まで。送れないときは捨て、送れないことで遊びを止めない。
/// </summary>
class HeardLog
{
    public const int Batch = 5;
    public const int DayMax = 300;

    readonly Settings s;
    readonly object gate = new object();
    readonly List<Dictionary<string, object>> queue = new List<Dictionary<string, object>>();
    /// <summary>
    /// This is written by a thread-pool worker and read by Record, which is why it is volatile.
    /// </summary>
    volatile bool on;
    /// <summary>
    /// Starting day at -1 makes the first Record reset the counter.
    /// </summary>
    int day = -1, dayCount;
    public bool NoSendForTest;

    public HeardLog(Settings settings) { s = settings; }

    public bool On { get { return on; } }

    /// <summary>送ってよいかを見に行く。</summary>
    public void CheckAsync()
    {
        ThreadPool.QueueUserWorkItem(_ => on = Online.HeardMine());
    }

    static string NewId()
    {
        var b = new byte[12];
        using (var r = RandomNumberGenerator.Create()) r.GetBytes(b);
        const string c = "abcdefghijklmnopqrstuvwxyz0123456789";
        var ch = new char[b.Length];
        // Each of the 12 random bytes picks one of 36 characters by modulo.
        for (int i = 0; i < b.Length; i++) ch[i] = c[b[i] % c.Length];
        return new string(ch);
    }

    static string Cut(string v, int max)
    {
        v = v ?? "";
        // Null becomes an empty string, and longer text is cut to max characters.
        return v.Length <= max ? v : v.Substring(0, max);
    }

    /// <summary>ひとつ聞こえた。page は聞いた場所。</summary>
    public void Record(string page, string raw, string keys, string reason, double conf, double sens)
    {
        // While off, or when nothing was heard, events are neither counted nor queued.
        if (!on || string.IsNullOrEmpty(raw)) return;
        int doy = DateTime.Now.DayOfYear;
        // Counting is per local day of year. When that day changes, dayCount starts again at zero.
        if (doy != day) { day = doy; dayCount = 0; }
        // Once 300 events are counted, the rest of the day's events are dropped, not deferred.
        if (dayCount >= DayMax) return;
        dayCount++;
        if (string.IsNullOrEmpty(s.HeardId)) { s.HeardId = NewId(); s.Save(); }
        // near is the first comma-separated key. Null keys give an empty string.
        var near = (keys ?? "").Split(',')[0];
        var ev = new Dictionary<string, object>
        {
            { "ts", Math.Round((DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds) },
            { "did", s.HeardId },
            { "engine", "win" },
            { "plat", "windows" },
            { "page", Cut(page, 16) },
            { "raw", Cut(raw.Trim(), 120) },
            { "alts", "" },
            { "conf", Math.Round(Math.Max(0, Math.Min(1, conf)) * 100) / 100 },
            { "keys", Cut(keys, 60) },
            { "near", Cut(near, 24) },
            { "reason", Cut(reason, 16) },
            { "follow", "" },
            { "sens", Math.Round(Math.Max(0, Math.Min(1, sens)) * 1000) / 1000 },
        };
        // The batch decision is made inside the lock, but sending happens after the lock is
        // released.
        bool flush;
        lock (gate)
        {
            queue.Add(ev);
            flush = queue.Count >= Batch;
        }
        if (flush) Flush();
    }

    public int Pending { get { lock (gate) return queue.Count; } }
    public int DayCount { get { return dayCount; } }

    public void Flush()
    {
        List<Dictionary<string, object>> take;
        lock (gate)
        {
            if (queue.Count == 0) return;
            // The queue is copied and cleared together, so events recorded during a send start a
            // new batch.
            take = new List<Dictionary<string, object>>(queue);
            queue.Clear();
        }
        // In test mode the taken events are discarded, not put back.
        if (NoSendForTest) return;
        string json = new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "events", take } });
        // The post runs on the thread pool, and its outcome is not checked here.
        ThreadPool.QueueUserWorkItem(_ => Online.HeardPost(json));
    }

    /// <summary>テスト用。on をサーバーに聞かずに決める。</summary>
    public void ForceOnForTest(bool v) { on = v; }

    /// <summary>テスト用。送らず、溜まっているものを返す。</summary>
    public List<Dictionary<string, object>> PeekForTest()
    {
        lock (gate) return new List<Dictionary<string, object>>(queue);
    }
}
