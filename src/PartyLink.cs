/*
 * Keeps a WebSocket link to a party room and reconnects with growing waits until Leave is called
 * or the server closes with a code listed in CloseText. Join raises a generation counter and
 * starts Run on a background task. Run connects, sends pings and passes each complete text message
 * to Handle. Pong replies fill a sample list, and BestOffset picks the clock offset from it. When
 * the first offset appears, the status becomes "open", any held state is replayed and Flush sends
 * what was queued. The gate lock guards the socket, offset, queues and samples, which caller
 * threads and the receive loop share.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

/// <summary>
/// パーティーの通信。
///
/// 目標は「ボタンが押された瞬間に、みんなで同時に鳴ること」。だから：
///   - 押下をサーバー時刻へ直して送り、届いた出来事は自分の時計へ戻す
///   - 時計は測ったうち最も往復の短い 1 回を取る（NTP の作法）
/// </summary>
internal class PartyLink {

    public string Code { get; private set; }
    public string Token { get; private set; }

    public event Action<Dictionary<string, object>> State;
    public event Action<string> StatusChanged;
    public event Action<string> ErrorCode;
    public event Action<string> Said;                    // サーバから "say" が来た（id）
    public event Action<string, int> Delivered;          // サーバから "said" が来た（id, 部屋人数）
    public event Action<int, string> Closed;

    /// <summary>送れない間、発話を取っておく秒数。</summary>
    public const double SayKeepSec = 2.5;

    public bool Active { get; private set; }
    public string Status { get; private set; }
    public Dictionary<string, object> Last { get; private set; }

    private readonly object gate = new object();
    private readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Each sample is the echoed local send time, the local receive time and the server time. Only
    /// the newest 8 are kept.
    /// </summary>
    private readonly List<double[]> samples = new List<double[]>();   // [t0, t3, server]
    /// <summary>
    /// Non-say messages wait here until both a socket and an offset exist.
    /// </summary>
    private readonly List<Dictionary<string, object>> pending = new List<Dictionary<string, object>>();
    /// <summary>
    /// Each entry is a say id with the local time it was queued.
    /// </summary>
    private readonly List<KeyValuePair<string, double>> says = new List<KeyValuePair<string, double>>();
    private ClientWebSocket ws;
    private CancellationTokenSource cts;
    private double? offset;       // server = local + offset
    /// <summary>
    /// Every Join and Leave increments this. A Run loop whose gen no longer matches stops, so an
    /// older connection cannot install its socket after a rejoin.
    /// </summary>
    private int generation;

    public PartyLink() { Status = "off"; Code = ""; Token = ""; }

    /// <summary>
    /// Rounds to milliseconds: 1.23456 * 1000 = 1234.56, which rounds to 1235, giving 1.235.
    /// </summary>
    public static double Round3(double t) { return Math.Round(t * 1000) / 1000; }

    /// <summary>往復の短い 1 回から offset を取る。</summary>
    public static double? BestOffset(List<double[]> list) {
        // The round trip is receive time minus send time, and samples with a negative or NaN trip
        // are skipped. The offset is the server time minus the midpoint of the trip. For t0=10.0,
        // t3=10.2 and server=15.3, the midpoint is 10.1 and the offset is 5.2. The function
        // returns null when no sample qualifies. On ties the earlier sample wins.
        double rtt = double.MaxValue;
        double? best = null;
        foreach (double[] a in list) {
            double r = a[1] - a[0];
            if (r < 0 || double.IsNaN(r) || double.IsNaN(a[2])) continue;
            if (r < rtt) {
                rtt = r;
                best = a[2] - (a[0] + a[1]) / 2.0;
            }
        }
        return best;
    }

    /// <summary>
    /// Without an offset, times pass through unchanged apart from rounding. With offset 5.2, server
    /// time 20.0 becomes local 14.8.
    /// </summary>
    public double ToLocal(double t) { return Round3(t - (offset ?? 0)); }
    private double ToServer(double t) { return Round3(t + (offset ?? 0)); }

    // ---- room (from Last = the latest "state") -------------------------

    public bool Leader { get { var s = Last; return s != null && s.ContainsKey("leader") && s["leader"] is bool && (bool)s["leader"]; } }
    public string RoomTool { get { var s = Last; return s != null && s.ContainsKey("tool") ? Convert.ToString(s["tool"]) : ""; } }
    public string Mode { get { var s = Last; return s != null && s.ContainsKey("mode") ? Convert.ToString(s["mode"]) : "all"; } }
    /// <summary>
    /// A missing key or a value that cannot be converted gives 0.
    /// </summary>
    public int Members { get { var s = Last; try { return s != null && s.ContainsKey("members") ? Convert.ToInt32(s["members"]) : 0; } catch { return 0; } } }
    /// <summary>
    /// True only while joined, after a state has arrived, in "leader" mode, and when this client is
    /// not the leader.
    /// </summary>
    public bool Locked { get { return Active && Last != null && Mode == "leader" && !Leader; } }

    // ---- life -----------------------------------------------------------

    private void SetStatus(string s) { Status = s; if (StatusChanged != null) StatusChanged(s); }

    public void Join(string code, string token) {
        // Cancels any previous loop without raising an "off" status in between.
        Leave(true);
        Code = code; Token = token ?? "";
        Active = true; Last = null;
        int gen;
        lock (gate) { gen = ++generation; cts = new CancellationTokenSource(); }
        var ct = cts.Token;
        Task.Run(() => Run(gen, ct));
    }

    /// <summary>
    /// Bumping generation and cancelling the token makes any running loop exit. The socket is
    /// aborted outside the lock.
    /// </summary>
    public void Leave(bool silent = false) {
        Active = false;
        ClientWebSocket w;
        lock (gate) {
            generation++;
            if (cts != null) { try { cts.Cancel(); } catch { } }
            w = ws; ws = null; offset = null;
            // Queued messages and says from the old session are discarded.
            pending.Clear(); says.Clear();
        }
        Last = null;
        if (w != null) { try { w.Abort(); w.Dispose(); } catch { } }
        if (!silent) SetStatus("off");
    }

    // ---- send ------------------------------------------------------------

    /// <summary>
    /// "say" は "sent"（すぐ送った）/ "queued"（つながったら送る）。それ以外と、入っていないときは null。
    /// mode / strength は新しいのだけ残す。
    /// </summary>
    public string Send(Dictionary<string, object> m) {
        // While not joined nothing is queued and the result is null.
        if (!Active) return null;
        string type = Convert.ToString(m["type"]);
        if (type == "say") {
            string id = Convert.ToString(m["id"]);
            bool live;
            lock (gate) {
                // A say goes out at once only when both the socket and the offset exist.
                live = ws != null && offset != null;
                if (!live) {
                    double now = Controller.Clock();
                    // Example: with says queued at 0.0 and 1.0, queueing at 3.0 drops the first
                    // (3.0 old) and keeps the second (2.0 old).
                    says.RemoveAll(x => now - x.Value > SayKeepSec);   // 古い呼出は捨てる
                    says.Add(new KeyValuePair<string, double>(id, now));
                    while (says.Count > 3) says.RemoveAt(0);            // 新しい 3 つだけ
                }
            }
            if (!live) return "queued";
            SendRaw("{\"type\":\"say\",\"id\":\"" + id + "\"}");
            return "sent";
        }
        lock (gate) {
            // Only the newest mode or strength message survives, so an older value is never sent
            // after a newer one.
            if (type == "mode" || type == "strength") pending.RemoveAll(x => Convert.ToString(x["type"]) == type);
            pending.Add(m);
        }
        // If the link is not ready, Flush returns and the message stays in pending.
        Flush();
        return null;
    }

    /// <summary>まだ送っていない発話の数。</summary>
    public int QueuedSays { get { lock (gate) return says.Count; } }

    /// <summary>
    /// Takes a snapshot under the lock and sends outside it. Says go before other messages, and a
    /// say older than SayKeepSec at flush time is dropped.
    /// </summary>
    private void Flush() {
        List<Dictionary<string, object>> drained;
        var say = new List<string>();
        lock (gate) {
            // Handle calls Flush again once the first offset is set.
            if (ws == null || offset == null) return;            // 時計ができてから送る
            drained = new List<Dictionary<string, object>>(pending);
            pending.Clear();
            double now = Controller.Clock();
            foreach (var s in says) if (now - s.Value <= SayKeepSec) say.Add(s.Key);
            says.Clear();
        }
        foreach (string id in say) SendRaw("{\"type\":\"say\",\"id\":\"" + id + "\"}");
        foreach (var m in drained) {
            var outgoing = new Dictionary<string, object>(m);
            // A press carries its local time in "local". That time is replaced by server time in
            // "t" before sending.
            if (Convert.ToString(outgoing["type"]) == "press") {
                outgoing["t"] = ToServer(Convert.ToDouble(outgoing["local"]));
                outgoing.Remove("local");
            }
            SendRaw(new JavaScriptSerializer().Serialize(outgoing));
        }
    }

    /// <summary>
    /// Fire-and-forget. The socket is captured once, and sendLock lets only one SendAsync run at a
    /// time. Errors are ignored, and nothing is sent unless the socket is open.
    /// </summary>
    private async void SendRaw(string text) {
        var sock = ws;
        if (sock == null) return;
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        await sendLock.WaitAsync();
        try {
            if (sock.State == WebSocketState.Open)
                await sock.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
        } catch {
        } finally { sendLock.Release(); }
    }

    /// <summary>
    /// The invariant round-trip format keeps a '.' decimal point. The server echoes the value back
    /// as "c" in its pong.
    /// </summary>
    private void Ping() { SendRaw("{\"type\":\"ping\",\"c\":" + Controller.Clock().ToString("R", CultureInfo.InvariantCulture) + "}"); }

    // ---- receive ---------------------------------------------------------

    /// <summary>閉じたコードごとの見せる文章。これらのときは入り直さない。</summary>
    public static readonly Dictionary<int, string> CloseText = new Dictionary<int, string> {
        {4404, "部屋番号がちがうか、部屋がありません"}, {4403, "この部屋は満員です（8人まで）"},
        {4429, "部屋番号を何度もまちがえたので、10分ほど待ってください"},
        {4400, "部屋番号は4桁の数字です"}, {4503, "パーティーは今使えません"}, {4410, "リーダーが解散しました"},
    };

    /// <summary>
    /// tries counts consecutive reconnects. Handle resets it to 0 once a fresh connection gets its
    /// first offset.
    /// </summary>
    private async Task Run(int gen, CancellationToken ct) {
        int tries = 0;
        while (!ct.IsCancellationRequested && gen == generation) {
            var sock = new ClientWebSocket();
            SetStatus(tries == 0 ? "connecting" : "reconnecting");
            try {
                sock.Options.SetRequestHeader("Origin", Online.BaseUrl.TrimEnd('/'));
                sock.Options.KeepAliveInterval = TimeSpan.FromSeconds(25);
                await sock.ConnectAsync(new Uri(Online.PartyRoomUrl(Code, Token)), ct);
                lock (gate) {
                    // If Leave or another Join happened during ConnectAsync, the new socket is
                    // aborted and the loop ends.
                    if (gen != generation) { sock.Abort(); break; }
                    // Offset and samples are reset, so the clock is measured again on each
                    // connection.
                    ws = sock; offset = null; samples.Clear();
                }

                // 最初に 5 回、あとは 1 分ごとに 3 回測る
                _ = Task.Run(async () => {
                    try {
                        // Five pings 120 ms apart, then three pings 150 ms apart every minute.
                        // Cancellation throws out of Task.Delay and ends the loop.
                        for (int i = 0; i < 5; i++) { Ping(); await Task.Delay(120, ct); }
                        while (!ct.IsCancellationRequested && sock.State == WebSocketState.Open) {
                            await Task.Delay(60000, ct);
                            for (int i = 0; i < 3; i++) { Ping(); await Task.Delay(150, ct); }
                        }
                    } catch {
                    }
                });

                // The 8 KiB buffer collects fragments into ms. A message over 256 KiB throws, and
                // the catch below leads to a reconnect.
                var buf = new byte[1 << 13];
                while (sock.State == WebSocketState.Open && !ct.IsCancellationRequested) {
                    using (var ms = new MemoryStream()) {
                        WebSocketReceiveResult r;
                        do {
                            r = await sock.ReceiveAsync(new ArraySegment<byte>(buf), ct);
                            if (r.MessageType == WebSocketMessageType.Close) break;
                            ms.Write(buf, 0, r.Count);
                            if (ms.Length > 1 << 18) throw new IOException("too large");
                        } while (!r.EndOfMessage);
                        if (r.MessageType == WebSocketMessageType.Close) {
                            // A missing close status becomes 0. That code and any other code not
                            // in CloseText lead to a reconnect.
                            int code = sock.CloseStatus.HasValue ? (int)sock.CloseStatus.Value : 0;
                            if (CloseText.ContainsKey(code) && gen == generation) {
                                Active = false;
                                lock (gate) { ws = null; pending.Clear(); }
                                SetStatus("closed");
                                if (Closed != null) Closed(code, CloseText[code]);
                                return;                      // 再接続しない
                            }
                            break;                           // それ以外は入り直す
                        }
                        Handle(Encoding.UTF8.GetString(ms.ToArray()), ref tries);
                    }
                }
            } catch {
            } finally {
                // Clears ws only if it still holds this socket, so a newer connection is left
                // untouched.
                lock (gate) { if (ws == sock) { ws = null; offset = null; } }
                try { sock.Dispose(); } catch { }
            }
            if (ct.IsCancellationRequested || gen != generation || !Active) break;
            tries++;
            SetStatus("reconnecting");
            // tries 1 waits 1000 ms, 2 waits 2000, 3 waits 4000 and 4 waits 8000. From 5 on, 16000
            // is capped to 10000.
            int wait = Math.Min(10000, 500 << Math.Min(tries, 5));
            try { await Task.Delay(wait, ct); } catch { break; }
        }
    }

    /// <summary>
    /// Text that is not JSON, not an object or has no "type" is ignored, and so are unknown types.
    /// </summary>
    private void Handle(string text, ref int retry) {
        object o;
        try { o = new JavaScriptSerializer().DeserializeObject(text); } catch { return; }
        var m = o as Dictionary<string, object>;
        if (m == null || !m.ContainsKey("type")) return;
        string type = Convert.ToString(m["type"]);
        if (type == "pong") {
            double c, s;
            // "c" is the echoed local send time and "s" is the server time.
            try { c = Convert.ToDouble(m["c"]); s = Convert.ToDouble(m["s"]); } catch { return; }
            bool first;
            lock (gate) {
                samples.Add(new[] { c, Controller.Clock(), s });
                if (samples.Count > 8) samples.RemoveAt(0);
                first = offset == null;
                // A batch with no valid sample keeps the previous offset. first is true only on
                // the change from null to a value.
                offset = BestOffset(samples) ?? offset;
                first = first && offset != null;
            }
            // Replays the state that was held back while there was no clock, then sends the queue.
            if (first) { retry = 0; SetStatus("open"); if (Last != null) { var f = State; if (f != null) f(Last); } Flush(); }
        } else if (type == "state") {
            // The state is always stored but only shown once an offset exists. StatusChanged is
            // raised on every state.
            Last = m;
            var f = State;
            if (offset != null && f != null) f(m);           // 時計ができる前は盤に出さない
            var sf = StatusChanged; if (sf != null) sf(Status);
        } else if (type == "say") {
            var f = Said; if (f != null && m.ContainsKey("id")) f(Convert.ToString(m["id"]));
        } else if (type == "said") {
            // A missing or unconvertible "n" gives 0.
            var f = Delivered; int n = 0; try { n = Convert.ToInt32(m["n"]); } catch { }
            if (f != null && m.ContainsKey("id")) f(Convert.ToString(m["id"]), n);
        } else if (type == "error") {
            var f = ErrorCode; if (f != null && m.ContainsKey("code")) f(Convert.ToString(m["code"]));
        }
    }

    /// <summary>試験用：状態だけ立てる（ソケットは開かない）。</summary>
    public void SetForTest(bool active, Dictionary<string, object> last, string code = "") {
        // Sets the status directly without raising StatusChanged.
        Active = active; Last = last; Code = code ?? ""; Status = active ? "open" : "off";
    }

    /// <summary>試験用：今送られずに残っているもの。</summary>
    public int PendingCount { get { lock (gate) return pending.Count; } }

    /// <summary>状態の events を（key, 自分の時計での時刻）で返す。</summary>
    public List<KeyValuePair<string, double>> Events(Dictionary<string, object> state) {
        // Returns an empty list when the state is null or "events" is missing or not an array.
        // Entries without "key" or "t", or with an unconvertible "t", are skipped.
        var list = new List<KeyValuePair<string, double>>();
        object o;
        if (state == null || !state.TryGetValue("events", out o)) return list;
        foreach (var ev in (o as object[]) ?? new object[0]) {
            var e = ev as Dictionary<string, object>;
            if (e != null && e.ContainsKey("key") && e.ContainsKey("t")) {
                try { list.Add(new KeyValuePair<string, double>(Convert.ToString(e["key"]), ToLocal(Convert.ToDouble(e["t"])))); } catch { }
            }
        }
        return list;
    }
}
