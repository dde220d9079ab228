/*
 * Keeps timed uses for each move key and turns them into a time-sorted list of upcoming bomb
 * explosions. Press records a use for a known key. For moves with an interval it first ends that
 * key's earlier uses. It then ends the uses of any move whose StopOn lists the pressed key.
 * Upcoming walks each use's appearances until the use's end or the look-ahead limit. Dump and
 * Restore carry the uses across a restart, and Restore can replay stop keys from a "marks" map.
 */
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// ベロニカボスの爆弾予定時刻の計算。順番と間は2回目以降はワザごとに決まるので、
/// 押したキーと押した時刻だけで求め、内部の状態は残すだけにします。
/// </summary>
class BombTimer : ITimer
{
    /// <summary>
    /// Move definitions keyed by press key; Press, Upcoming and Restore ignore keys that are not
    /// found here.
    /// </summary>
    readonly Dictionary<string, MoveDef> moves;
    readonly Uses uses = new Uses();

    public BombTimer(StrengthDef s) { moves = s.Moves; }

    public void Reset() { uses.Clear(); }

    /// <summary>
    /// Sets the end only when t is at or after the use's start and before any end already set, so
    /// an end can only move earlier, and a time before the use began leaves it untouched.
    /// </summary>
    static void EndUse(Use u, double t)
    {
        if (t >= u.T0 && (u.End == null || t < u.End)) u.End = t;
    }

    /// <summary>このキーを止めるワザがあれば、そこで終わらせます。</summary>
    void ApplyStops(string key, double t)
    {
        // Checks every move, not only the pressed one, so one key can end the uses of several
        // moves at once.
        foreach (var kv in moves)
        {
            if (!kv.Value.StopOn.Contains(key)) continue;
            var us = uses.Get(kv.Key);
            if (us != null) foreach (var u in us) EndUse(u, t);
        }
    }

    public bool Press(string key, double t)
    {
        MoveDef m;
        if (!moves.TryGetValue(key, out m)) return false;
        // A key pressed for the first time has no list yet, so a new one is started.
        var list = uses.Get(key) ?? new List<Use>();
        // 間隔で繰り返すワザを使い直したら、前の分はそこで終わらせます。
        if (m.Every > 0) foreach (var u in list) EndUse(u, t);
        // After the add, the oldest uses are dropped so that at most 12 remain per key.
        list.Add(new Use(t));
        while (list.Count > 12) list.RemoveAt(0);
        uses.Set(key, list);
        ApplyStops(key, t);
        return true;
    }

    /// <summary>
    /// The k-th appearance is U + FirstAt + k × Every; for example U=100, FirstAt=20 and Every=45
    /// give 120, 165 and 210 for k=0, 1 and 2.
    /// </summary>
    static double? AppearAt(MoveDef m, Use u, int k)
    {
        // 2回目以降は間隔が決まっていないと分からないので出しません。
        if (k > 0 && m.Every <= 0) return null;
        return u.U + m.FirstAt + k * m.Every;
    }

    public List<Item> Upcoming(double now, int count, double keepPast)
    {
        var all = new List<Item>();
        double to = now + 300;   // 約5分より先までは見ません
        foreach (var kv in uses.Entries())
        {
            MoveDef m;
            if (!moves.TryGetValue(kv.Key, out m)) continue;
            foreach (var u in kv.Value)
            {
                double stop = u.End ?? double.PositiveInfinity;   // 止められた時刻
                // The loop ends at the first appearance that is unknown, past the use's end or
                // past the look-ahead; the 100000 cap bounds it otherwise.
                for (int k = 0; k < 100000; k++)
                {
                    double? tn = AppearAt(m, u, k);
                    // The stop is compared with the appearance time, not the explosion time, so a
                    // bomb that appeared before the stop is still listed even if it explodes after
                    // it.
                    if (tn == null || tn.Value > stop || tn.Value > to) break;
                    double t = tn.Value + m.After;                 // 消える時刻（爆発）
                    // Old explosions are skipped but the loop goes on, because later appearances
                    // of the same use may still be in range.
                    if (t < now - keepPast) continue;
                    // The id joins the use's start time, written in round-trip form, with k, so
                    // the same bomb gets the same id on every call and after a restore.
                    all.Add(new Item { Key = kv.Key, K = k,
                        Id = u.T0.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + ":" + k,
                        At = t, Label = "サファイアボム", Sub = m.Short, Kind = "bomb" });
                }
            }
        }
        // Explosions from all keys and uses are merged, then sorted by time, and only the first
        // count are returned.
        return all.OrderBy(f => f.At).Take(count).ToList();
    }

    public bool Active() { return uses.Map.Count > 0; }

    public double? StartedAt() { return uses.StartedAt(); }

    public Dictionary<string, object> Dump() { return new Dictionary<string, object> { { "uses", uses.Dump() } }; }

    /// <summary>
    /// Starts from empty. Entries for unknown keys, values that are not arrays, and items without a
    /// numeric t0 are skipped, and an end is copied when present.
    /// </summary>
    public void Restore(Dictionary<string, object> s)
    {
        Reset();
        if (s == null) return;
        object raw;
        if (s.TryGetValue("uses", out raw) && raw is Dictionary<string, object>)
            foreach (var kv in (Dictionary<string, object>)raw)
                if (moves.ContainsKey(kv.Key) && kv.Value is object[])
                {
                    var l = new List<Use>();
                    foreach (var x in (object[])kv.Value)
                    {
                        var d = x as Dictionary<string, object>;
                        if (d == null || !d.ContainsKey("t0")) continue;
                        double? t0 = Uses.Num(d["t0"]);
                        if (t0 == null) continue;
                        var u = new Use(t0.Value);
                        object e;
                        if (d.TryGetValue("end", out e)) u.End = Uses.Num(e);
                        l.Add(u);
                    }
                    uses.Set(kv.Key, l);
                }
        // 止められた予定が画面の再起動で戻らないよう、止めるキーは押された時点に終わらせ直します。
        object raw2;
        if (s.TryGetValue("marks", out raw2) && raw2 is Dictionary<string, object>)
            foreach (var kv in (Dictionary<string, object>)raw2)
            {
                double? t = Uses.Num(kv.Value);
                // Each mark ends, at the mark's time, the uses of moves whose StopOn lists that
                // key.
                if (moves.ContainsKey(kv.Key) && t != null) ApplyStops(kv.Key, t.Value);
            }
    }

    /// <summary>状態を JSON の文字列にします。</summary>
    public static string Serialize(Dictionary<string, object> d)
    {
        return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(d);
    }
}
