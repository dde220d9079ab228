/*
 * Fills every ToolDef's Strengths from its JSON table, read either from a directory or from a
 * resource embedded in the assembly under the tool's DataFile name. Load parses the text with
 * JavaScriptSerializer into dictionaries and arrays. It builds one StrengthDef per entry under
 * "strengths", each holding a MoveDef per entry under its "moves". Missing fields fall back to
 * empty strings, zero, empty lists, -1 for gapLoop and 0 for maxCount. A missing "strengths" or
 * "moves" key, or a value of the wrong shape, throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;

/// <summary>
/// 抽出表（JSON）をここへ読む。エンジンも描画も触らない。
/// </summary>
static class Data
{
    /// <summary>
    /// A null dir reads embedded resources. Any read or parse error propagates and stops the
    /// remaining tools.
    /// </summary>
    public static void LoadAll(string dir = null)
    {
        foreach (var tool in ToolDef.All)
        {
            string json;
            if (dir != null)
                json = File.ReadAllText(Path.Combine(dir, tool.DataFile), Encoding.UTF8);
            else
                json = Embedded(tool.DataFile);
            Load(tool, json);
        }
    }

    static string Embedded(string name)
    {
        var asm = Assembly.GetExecutingAssembly();
        using (var s = asm.GetManifestResourceStream(name))
        {
            // A missing resource becomes an InvalidDataException naming it.
            if (s == null) throw new InvalidDataException("表が見つかりません: " + name);
            using (var r = new StreamReader(s, Encoding.UTF8)) return r.ReadToEnd();
        }
    }

    /// <summary>テストから直接渡せるよう分けてある。</summary>
    public static void Load(ToolDef tool, string json)
    {
        var ser = new JavaScriptSerializer();
        var root = (Dictionary<string, object>)ser.DeserializeObject(json);
        var strengths = (Dictionary<string, object>)root["strengths"];
        // Cleared first, so loading again replaces the list instead of appending.
        tool.Strengths.Clear();
        // Ordinal id order fixes the list order, which ToolDef.Strength relies on when it falls
        // back to the first entry.
        foreach (var kv in strengths.OrderBy(k => k.Key, StringComparer.Ordinal))
        {
            var sm = (Dictionary<string, object>)kv.Value;
            var s = new StrengthDef
            {
                Id = kv.Key,
                Name = Str(sm, "name"),
                Note = Str(sm, "note"),
            };
            foreach (var kv2 in (Dictionary<string, object>)sm["moves"])
            {
                var mm = (Dictionary<string, object>)kv2.Value;
                // Absent gapLoop becomes -1 and absent maxCount 0; present values are cast to int,
                // dropping fractions.
                var m = new MoveDef
                {
                    Key = kv2.Key,
                    Name = Str(mm, "name"),
                    Short = Str(mm, "short"),
                    FirstAt = Num(mm, "firstAt"),
                    After = Num(mm, "after"),
                    Every = Num(mm, "every"),
                    GapLoop = mm.ContainsKey("gapLoop") ? (int)Num(mm, "gapLoop") : -1,
                    MaxCount = mm.ContainsKey("maxCount") ? (int)Num(mm, "maxCount") : 0,
                    Effect = Num(mm, "effect"),
                    Rest = Num(mm, "rest"),
                };
                // Absent or non-array lists load empty.
                m.Gaps = Nums(mm, "gaps");
                m.Labels = Strs(mm, "labels");
                m.Tags = Strs(mm, "tags");
                m.Pics = Strs(mm, "pics");
                if (mm.TryGetValue("picRings", out var pr) && pr is Dictionary<string, object> prd)
                {
                    foreach (var p in prd)
                    {
                        // Each picRings value must be an array, or the cast throws.
                        var arr = (object[])p.Value;
                        var ds = new double[arr.Length];
                        for (int i = 0; i < arr.Length; i++) ds[i] = ToD(arr[i]);
                        m.PicRings[p.Key] = ds;
                    }
                }
                m.StopOn = Strs(mm, "stopOn");
                if (mm.TryGetValue("labelIf", out var li) && li is Dictionary<string, object> lid)
                {
                    // labelIf values are stored as strings.
                    foreach (var p in lid) m.LabelIf.Add(new KeyValuePair<string, string>(p.Key, Convert.ToString(p.Value)));
                }
                s.Moves[kv2.Key] = m;
            }
            tool.Strengths.Add(s);
        }
    }

    /// <summary>
    /// Invariant culture, so numbers given as strings parse with a dot whatever the system locale.
    /// </summary>
    static double ToD(object o) => Convert.ToDouble(o, System.Globalization.CultureInfo.InvariantCulture);

    static string Str(Dictionary<string, object> m, string k) =>
        m.TryGetValue(k, out var v) && v != null ? Convert.ToString(v) : "";

    /// <summary>
    /// Absent or null yields 0, the same as an explicit zero.
    /// </summary>
    static double Num(Dictionary<string, object> m, string k) =>
        m.TryGetValue(k, out var v) && v != null ? ToD(v) : 0;

    static List<double> Nums(Dictionary<string, object> m, string k)
    {
        var list = new List<double>();
        if (m.TryGetValue(k, out var v) && v is object[] a) foreach (var x in a) list.Add(ToD(x));
        return list;
    }

    static List<string> Strs(Dictionary<string, object> m, string k)
    {
        var list = new List<string>();
        if (m.TryGetValue(k, out var v) && v is object[] a) foreach (var x in a) list.Add(Convert.ToString(x));
        return list;
    }
}
