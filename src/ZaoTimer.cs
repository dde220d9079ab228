/*
 * Keeps only the latest press of any known move and turns it into two items. The first item ends
 * when the effect wears off. The second is a quiet rest item that ends after the rest period.
 * Press clears all earlier uses before storing the new one, so at most one use exists across all
 * keys, and Restore keeps only the newest saved t0.
 */
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// スコルパイド殿の「一定時間を経て解除される行動」の計算。
/// 何手目で何回目かは問わず「最後に押した時刻 + 効果時間」を1本の予定にします。
/// 解除されるまで・解除後の休みの2本を出します。
/// </summary>
class ZaoTimer : ITimer
{
    readonly Dictionary<string, MoveDef> moves;
    readonly Uses uses = new Uses();

    public ZaoTimer(StrengthDef s) { moves = s.Moves; }

    public void Reset() { uses.Clear(); }

    public bool Press(string key, double t)
    {
        if (!moves.ContainsKey(key)) return false;
        uses.Clear();   // 次のを使ったら、いまの解除は終わる
        uses.Set(key, new List<Use> { new Use(t) });
        return true;
    }

    public List<Item> Upcoming(double now, int count, double keepPast)
    {
        var all = new List<Item>();
        foreach (var kv in uses.Entries())
        {
            MoveDef m;
            if (!moves.TryGetValue(kv.Key, out m)) continue;
            foreach (var u in kv.Value)
            {
                // For example, a press at 100 with Effect 30 and Rest 10 gives the effect item at
                // 130, spanning 100 to 130, and the rest item at 140, spanning 130 to 140.
                double off  = u.T0 + m.Effect;          // 解除される時刻
                var    id   = u.T0.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
                var rows = new[] {
                    new Item { Key = kv.Key, K = 0, Id = id + ":0", At = off,
                        Start = u.T0, Span = m.Effect, Label = m.Name, Sub = "解除まで",
                        Kind = "zao" },
                    new Item { Key = kv.Key, K = 1, Id = id + ":1", At = off + m.Rest,
                        Start = off, Span = m.Rest, Label = "休み", Sub = "スコルパイドが動き出すまで",
                        Kind = "rest", Quiet = true   // 知らせない・光らない
                    },
                };
                // Each item is filtered by its own end time, so the rest item can stay after the
                // effect item has left the keepPast window.
                foreach (var f in rows) if (f.At >= now - keepPast) all.Add(f);
            }
        }
        return all.OrderBy(f => f.At).Take(count).ToList();
    }

    public bool Active() { return uses.Map.Count > 0; }

    public double? StartedAt() { return uses.StartedAt(); }

    public Dictionary<string, object> Dump() { return new Dictionary<string, object> { { "uses", uses.Dump() } }; }

    public void Restore(Dictionary<string, object> s)
    {
        Reset();
        if (s == null) return;
        object raw;
        string best = null; double bt = 0;
        if (s.TryGetValue("uses", out raw) && raw is Dictionary<string, object>)
            foreach (var kv in (Dictionary<string, object>)raw)
                if (moves.ContainsKey(kv.Key) && kv.Value is object[])
                    foreach (var u in (object[])kv.Value)
                    {
                        var d = u as Dictionary<string, object>;
                        double? t = (d != null && d.ContainsKey("t0")) ? Uses.Num(d["t0"]) : null;
                        // Items without t0 are skipped, and because of >= a tie goes to the entry
                        // enumerated later.
                        if (t.HasValue && (best == null || t.Value >= bt)) { best = kv.Key; bt = t.Value; }
                    }
        // Only the start time is restored; no end value is read.
        if (best != null) uses.Set(best, new List<Use> { new Use(bt) });
    }
}
