/*
 * Keeps per-key lists of Use records, with Order tracking first registration so Entries and Dump
 * walk keys in that order. StartedAt finds the earliest start, and Num reads loosely typed
 * numbers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

// 一回の使用。T0とUは始めた時刻で始まる。End は終わった時刻(nullはまだ続いている)。
internal class Use { public double T0, U; public double? End; public Use(double t) { T0 = t; U = t; } }

// キーごとの使用の履歴。はじめて登録した順を保つ。
internal class Uses
{
    public readonly List<string> Order = new List<string>(); // はじめて登録した順
    public readonly Dictionary<string, List<Use>> Map = new Dictionary<string, List<Use>>();
    public List<Use> Get(string key) { List<Use> v; return Map.TryGetValue(key, out v) ? v : null; }
    /// <summary>
    /// Replacing an existing key keeps its first position. Change keys only through Set and Clear,
    /// because Entries indexes Map by every key in Order.
    /// </summary>
    public void Set(string key, List<Use> list) { if (!Map.ContainsKey(key)) Order.Add(key); Map[key] = list; }
    public void Clear() { Order.Clear(); Map.Clear(); }
    public IEnumerable<KeyValuePair<string, List<Use>>> Entries() { foreach (var key in Order) yield return new KeyValuePair<string, List<Use>>(key, Map[key]); }
    /// <summary>
    /// Null when no key holds any use.
    /// </summary>
    public double? StartedAt() { double? a = null; foreach (var v in Map.Values) foreach (var u in v) if (a == null || u.T0 < a.Value) a = u.T0; return a; }

    // 保存用に書き出す(登録した順、使用ごとに t0 / u / end)。
    public Dictionary<string, object> Dump()
    {
        var m = new Dictionary<string, object>();
        foreach (var kv in Entries())
            m[kv.Key] = kv.Value.Select(u => (object)new Dictionary<string, object> { { "t0", u.T0 }, { "u", u.U }, { "end", u.End } }).ToArray();
        return m;
    }
    // 数として読めなければnull。
    public static double? Num(object o)
    {
        if (o == null) return null;
        // Unparsable values throw and are caught; strings parse with invariant culture, so "1.5"
        // gives 1.5.
        try { double n = Convert.ToDouble(o, CultureInfo.InvariantCulture); return double.IsNaN(n) || double.IsInfinity(n) ? (double?)null : n; }
        catch { return null; }
    }
}
