/*
 * Computes upcoming light and rainbow events from the latest press of each move, using a gap
 * sequence per move that can loop. Press keeps one use per key and also records the press time in
 * marks. Marks then decide both where a use stops (StoppedAt) and which label replaces the cycled
 * one (LabelOf). Upcoming steps each use through FloorAt until a stop, a count limit or the
 * look-ahead, and builds items with a label, a tag, a kind and a picture. Dump saves uses and
 * marks, and Restore reads them back.
 */
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// ルベオーグの光と虹の予定時刻は4時計に分けて考えます。
///  - スキルの時計（ご心頭・前置き。+kスキ以前のスキル）
///  - 光の増す時計（ひかり神こお注ぎ。ラウンド＋kスキ・小太鼓・継ぎ足し「ひかり」）
///  - 虹の時計（虹よ降りておいで。ラウンド＋kラ・「虹」）
///  - +拡大の時計（手持ちの丸。これだけ+拡大を加えて数える）
/// </summary>
class RubeTimer : ITimer
{
    readonly Dictionary<string, MoveDef> moves;
    readonly Uses uses = new Uses();
    /// <summary>
    /// Last press time per key. It is read for stops and label swaps, and only Reset clears it.
    /// </summary>
    readonly Dictionary<string, double> marks = new Dictionary<string, double>();  // スキル名→使った時刻

    public RubeTimer(StrengthDef s) { moves = s.Moves; }

    public void Reset() { uses.Clear(); marks.Clear(); }

    /// <summary>間隔を使い切ったら GapLoop から先を繰り返し、GapLoop が範囲外なら全体を繰り返します。</summary>
    public static double GapAt(MoveDef m, int i)
    {
        // For example, Gaps [10,20,30] with GapLoop 1 give 10, 20, 30 for i=0..2, then
        // Gaps[1+(3-1)%2]=20 for i=3, 30 for i=4 and 20 for i=5; with GapLoop -1, i=3 wraps to
        // Gaps[0]=10.
        int n = m.Gaps.Count;
        if (n == 0) return 0;
        if (i < n) return m.Gaps[i];
        int loop = m.GapLoop;
        if (loop < 0 || loop >= n) return m.Gaps[i % n];
        int repeat = n - loop;
        return m.Gaps[loop + (i - loop) % repeat];
    }

    /// <summary>起点u・k回済みから、きっかり k 回目の起こる時刻。</summary>
    public static double? FloorAt(MoveDef m, double u, int k)
    {
        // A MaxCount of zero or less means no limit on the number of rounds.
        if (m.MaxCount > 0 && k >= m.MaxCount) return null;
        if (k > 0 && m.Gaps.Count == 0) return null;   // 決まった回数しか起こらない絵は最後で止まる
        double t = u + m.FirstAt;                      // 最初に起こる時刻
        // Gaps are summed one at a time, so the cost grows with k. For example, u=100, FirstAt 5
        // and Gaps [10,20] give 105, 115 and 135 for k=0, 1 and 2.
        for (int j = 0; j < k; j++) t += GapAt(m, j);
        return t;
    }

    public bool Press(string key, double t)
    {
        if (!moves.ContainsKey(key)) return false;
        // Reset also clears marks, so earlier stops and label swaps no longer apply to the new
        // circle.
        if (key == "circle" && uses.Get("circle") != null) Reset();   // もう一度押したら、最初からやり直す
        // The list is replaced rather than appended to, so only the latest use of each key is
        // kept.
        uses.Set(key, new List<Use> { new Use(t) });
        marks[key] = t;
        return true;
    }

    /// <summary>止めるものが押されていれば、そこで終わっています。</summary>
    double StoppedAt(MoveDef m, Use u)
    {
        // Only marks at or after the use's start count, and the earliest of them wins; infinity
        // means the use is not stopped.
        double best = double.PositiveInfinity;
        foreach (var s in m.StopOn)
        {
            double tm;
            if (marks.TryGetValue(s, out tm) && tm >= u.T0 && tm < best) best = tm;
        }
        return best;
    }

    /// <summary>この回に出す文字とふり仮名。名前は巡って付け足し、ふりのキーが押されていたら差し替えます。</summary>
    void LabelOf(MoveDef m, Use u, int k, out string label, out string tag)
    {
        // Labels cycle by round. For example, [A,B,C] gives A for k=0, B for k=1 and A again for
        // k=3. The first LabelIf key pressed at or after the use began, in enumeration order,
        // overrides the label.
        var names = m.Labels.Count > 0 ? m.Labels : new List<string> { m.Name };
        label = names[k % names.Count];
        double tm;
        foreach (var kv in m.LabelIf)
            if (marks.TryGetValue(kv.Key, out tm) && tm >= u.T0) { label = kv.Value; break; }
        tag = m.Tags.Count > 0 ? m.Tags[k % m.Tags.Count] : "";
    }

    /// <summary>流れの図。ラウンドごとに変わる絵は、名前・ふり仮名と同じ順に巡って付け足します。</summary>
    static double[] PicOf(MoveDef m, int k)
    {
        // Returns null when no pictures or rings are defined, or when the chosen picture name has
        // no ring.
        if (m.Pics.Count == 0 || m.PicRings.Count == 0) return null;
        double[] r;
        return m.PicRings.TryGetValue(m.Pics[k % m.Pics.Count], out r) ? r : null;
    }

    /// <summary>直近の予定を count 件出します。約10分より先まで並びます。</summary>
    public List<Item> Upcoming(double now, int count, double keepPast)
    {
        var all = new List<Item>();
        double to = now + 600;
        foreach (var kv in uses.Entries())
        {
            MoveDef m;
            if (!moves.TryGetValue(kv.Key, out m)) continue;
            foreach (var u in kv.Value)
            {
                double stop = StoppedAt(m, u);
                // Rounds before the keepPast window still advance k, so labels, tags and pictures
                // stay matched to the round number.
                for (int k = 0; k < 10000; k++)
                {
                    double? tn = FloorAt(m, u.U, k);
                    if (tn == null) break;
                    double t = tn.Value;
                    if (t > stop) break;
                    if (t >= now - keepPast)
                    {
                        string label, tag;
                        LabelOf(m, u, k, out label, out tag);
                        // A label containing the rainbow character gives kind "rain"; every other
                        // label gives "light".
                        all.Add(new Item { Key = kv.Key, K = k,
                            Id = u.T0.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + ":" + k,
                            At = t, Label = label, Tag = tag, Kind = label.Contains("虹") ? "rain" : "light", Pic = PicOf(m, k) });
                        // The first event past the look-ahead is still added before the loop
                        // breaks, so each use adds at most one item beyond now+600.
                        if (t > to) break;
                    }
                    if (t > to) break;
                }
            }
        }
        return all.OrderBy(f => f.At).Take(count).ToList();
    }

    public bool Active() { return uses.Map.Count > 0; }

    public double? StartedAt() { return uses.StartedAt(); }

    public Dictionary<string, object> Dump()
    {
        return new Dictionary<string, object> {
            { "uses", uses.Dump() },
            { "marks", marks.ToDictionary(k => k.Key, k => (object)k.Value) }
        };
    }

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
                        // Items may be objects with t0 or bare numbers. No end is read here,
                        // because stops come from marks instead.
                        double? t = (d != null && d.ContainsKey("t0")) ? Uses.Num(d["t0"]) : Uses.Num(x);
                        if (t != null) l.Add(new Use(t.Value));
                    }
                    uses.Set(kv.Key, l);
                }
        if (s.TryGetValue("marks", out raw) && raw is Dictionary<string, object>)
            foreach (var kv in (Dictionary<string, object>)raw)
            {
                double? t = Uses.Num(kv.Value);
                // Marks for unknown keys or with non-numeric values are dropped.
                if (moves.ContainsKey(kv.Key) && t != null) marks[kv.Key] = t.Value;
            }
    }
}
