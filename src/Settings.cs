/*
 * Holds user preferences, with defaults set in the field initializers, and reads them from
 * settings.json under Dir. Load checks each value's JSON type, clamps ranges and remaps older
 * keys, and falls back to the default for anything missing or malformed. Save writes every field
 * back, together with marker keys that Load checks. Str, Bool and Num do the per-key type checks.
 * FightStore keeps per-tool progress files in the same folder and returns them only when the
 * stored strength matches the one asked for.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

// 置き場は %LOCALAPPDATA%\DQXApp\(DirOverrideがあればそちら)。
internal class Settings
{
    public string Tool = "delmeze";
    public Dictionary<string, string> Strength = new Dictionary<string, string>();
    public double Offset = 1.0;
    public bool Sound = true;
    public double Volume = 0.5;
    public bool Voice = true;
    public string PartyCode = "";
    public string PartyToken = "";
    public string CallVoice = "e1";
    public string Mic = "";
    public double VoiceSens = 0.94;
    public string Key1 = "F6", Key2 = "F7", Key3 = "F8", KeyReset = "F9";
    /// <summary>
    /// int.MinValue marks an unset position; it stays that way unless the file holds numeric "x"
    /// and "y".
    /// </summary>
    public int X = int.MinValue, Y = int.MinValue;
    public double Scale = 1.3;
    public double Opacity = 0.95;
    public bool ClickThrough;
    public bool HideFromCapture;
    public bool SwipeBack = true;
    public bool UpdateCheck = true;
    public double LastUpdateCheck;
    public string SeenUpdate = "";
    public string HeardId = "";

    /// <summary>
    /// When non-null, this replaces the default folder for settings, the error log and FightStore
    /// files; Dir reads it on every access, so set it before the first Load or Save.
    /// </summary>
    public static string DirOverride;
    public static string Dir
    {
        get { return DirOverride ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DQXApp"); }
    }
    private static string FilePath { get { return Path.Combine(Dir, "settings.json"); } }

    // 百分率(0〜100)を声の感度(0.30〜1.00)へ。50%が0.90に当たる。
    public static double SensFromLevel(int level)
    {
        // Level is clamped to 0..100 and mapped by two straight lines: 0→0.30, 50→0.90, 100→1.00,
        // so 25 gives 0.60 and 75 gives 0.95, rounded to three decimals.
        double p = Math.Max(0, Math.Min(100, level));
        double v = p <= 50 ? 0.30 + 0.60 * p / 50 : 0.90 + 0.10 * (p - 50) / 50;
        return Math.Round(v * 1000) / 1000.0;
    }
    // その逆。
    public static int LevelFromSens(double sens)
    {
        double s = Math.Max(0.30, Math.Min(1.0, sens));
        // Inverts SensFromLevel piece by piece: 0.94 gives 50 + 0.04/0.10*50 = 70, and
        // SensFromLevel(70) gives 0.94 back.
        double p = s <= 0.90 ? (s - 0.30) / 0.60 * 50 : 50 + (s - 0.90) / 0.10 * 50;
        return (int)Math.Round(p);
    }

    // 覚えている強さがその道具に無ければ既定の強さを返す。
    public string StrengthOf(ToolDef t)
    {
        string s;
        // Falls back when the tool has no remembered entry or the remembered id is not among
        // t.Strengths.
        if (!Strength.TryGetValue(t.Id, out s) || !t.Strengths.Exists(x => x.Id == s)) return t.DefaultStrength;
        return s;
    }

    private static double Clamp(double v, double lo, double hi) { return Math.Max(lo, Math.Min(hi, v)); }
    private static double Tenth(double v) { return Math.Round(v * 10) / 10.0; }

    public static Settings Load()
    {
        var s = new Settings();
        // Any read or parse exception is swallowed, and the fields already assigned by then are
        // kept, so the result can be partly loaded.
        try
        {
            if (!File.Exists(FilePath)) return s;
            var o = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(FilePath, Encoding.UTF8))
                    as Dictionary<string, object>;
            if (o == null) return s;
            string tool = Str(o, "tool", s.Tool);
            // Only the three listed tool ids are accepted; anything else becomes "delmeze".
            s.Tool = tool == "rube" || tool == "scorpide" ? tool : "delmeze";
            object str;
            if (o.TryGetValue("strength", out str) && str is Dictionary<string, object>)
                foreach (var kv in (Dictionary<string, object>)str) s.Strength[kv.Key] = Convert.ToString(kv.Value);
            // Clamped to 0..3 and then rounded to tenths, e.g. 1.26 becomes 1.3.
            s.Offset = Tenth(Clamp(Num(o, "offset", s.Offset), 0, 3));
            s.Sound = Bool(o, "sound", s.Sound);
            s.Volume = Clamp(Num(o, "volume", s.Volume), 0.05, 1.0);
            s.Voice = Bool(o, "voice", s.Voice);
            s.VoiceSens = Clamp(Num(o, "voiceSens", s.VoiceSens), 0.30, 1.0);
            s.Mic = Str(o, "mic", s.Mic);
            // 前の版の記憶(callOnだけ)はe1かoffに読み替える。
            s.CallVoice = o.ContainsKey("callVoice") ? ToolDef.CallVoiceId(Str(o, "callVoice", s.CallVoice))
                         : (Bool(o, "callOn", true) ? "e1" : "off");
            s.PartyCode = Str(o, "partyCode", s.PartyCode);
            s.PartyToken = Str(o, "partyToken", s.PartyToken);
            string heardId = Str(o, "heardId", "");
            // Kept only if it is 8 to 32 lowercase letters or digits; otherwise it is empty.
            s.HeardId = Regex.IsMatch(heardId, "^[a-z0-9]{8,32}$") ? heardId : "";
            // The voiceSens2 and voiceSens3 markers, which Save always writes as true, gate a
            // one-time remap. These two lines run in order, so a file lacking both markers with
            // 0.8 becomes 0.90 and then 0.94.
            if (!Bool(o, "voiceSens2", false) && Math.Abs(s.VoiceSens - 0.8) < 1e-6) s.VoiceSens = 0.90; // 0.8は前の版の既定だった
            if (!Bool(o, "voiceSens3", false) && Math.Abs(s.VoiceSens - 0.9) < 1e-6) s.VoiceSens = 0.94; // 0.9は前の版の既定だった
            s.Key1 = Str(o, "key1", s.Key1);
            s.Key2 = Str(o, "key2", s.Key2);
            s.Key3 = Str(o, "key3", s.Key3);
            s.KeyReset = Str(o, "keyReset", s.KeyReset);
            s.X = (int)Num(o, "x", s.X);
            s.Y = (int)Num(o, "y", s.Y);
            // -1 means the file has no "scale". The "size" index is then clamped to 0..2,
            // truncated and mapped to 1.0, 1.3 or 1.6, so size 1.9 gives index 1 and 1.3.
            double scale = Num(o, "scale", -1);
            if (scale < 0) scale = new double[] { 1.0, 1.3, 1.6 }[(int)Clamp(Num(o, "size", 1), 0, 2)];
            s.Scale = Tenth(Clamp(scale, 0.8, 2.0));
            s.Opacity = Clamp(Num(o, "opacity", s.Opacity), 0.40, 1.0);
            s.ClickThrough = Bool(o, "clickThrough", s.ClickThrough);
            s.HideFromCapture = Bool(o, "hideFromCapture", s.HideFromCapture);
            s.SwipeBack = Bool(o, "swipeBack", s.SwipeBack);
            s.UpdateCheck = Bool(o, "updateCheck", s.UpdateCheck);
            s.LastUpdateCheck = Num(o, "lastUpdateCheck", s.LastUpdateCheck);
            s.SeenUpdate = Str(o, "seenUpdate", s.SeenUpdate);
        }
        catch { }
        return s;
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Dir);
            // Strength is stored as a nested object, and the two marker keys are always true.
            var o = new Dictionary<string, object>
            {
                {"tool", Tool}, {"strength", Strength}, {"offset", Offset},
                {"sound", Sound}, {"volume", Volume}, {"voice", Voice}, {"voiceSens", VoiceSens}, {"voiceSens2", true},
                {"voiceSens3", true}, {"mic", Mic}, {"callVoice", CallVoice}, {"callOn", CallVoice != "off"},
                {"partyCode", PartyCode}, {"partyToken", PartyToken}, {"heardId", HeardId},
                {"key1", Key1}, {"key2", Key2}, {"key3", Key3}, {"keyReset", KeyReset},
                {"x", X}, {"y", Y}, {"scale", Scale}, {"opacity", Opacity},
                {"clickThrough", ClickThrough}, {"hideFromCapture", HideFromCapture}, {"swipeBack", SwipeBack},
                {"updateCheck", UpdateCheck}, {"lastUpdateCheck", LastUpdateCheck}, {"seenUpdate", SeenUpdate}
            };
            // 一時ファイルに書いてから入れ替える。
            string tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, new JavaScriptSerializer().Serialize(o), new UTF8Encoding(false));
            // File.Move throws when the target exists, so the old file is deleted first.
            if (File.Exists(FilePath)) File.Delete(FilePath);
            File.Move(tmp, FilePath);
        }
        catch (Exception e) { try { File.AppendAllText(Path.Combine(Dir, "error.txt"), DateTime.Now.ToString("s") + " 設定の保存に失敗: " + e.GetType().Name + " " + e.Message + Environment.NewLine); } catch { } }
    }

    /// <summary>
    /// Str and Bool return the default unless the key exists with exactly that JSON type, so a
    /// number stored under a bool key is ignored.
    /// </summary>
    private static string Str(Dictionary<string, object> d, string k, string def) { object v; return d.TryGetValue(k, out v) && v is string ? (string)v : def; }
    private static bool Bool(Dictionary<string, object> d, string k, bool def) { object v; return d.TryGetValue(k, out v) && v is bool ? (bool)v : def; }
    private static double Num(Dictionary<string, object> d, string k, double def)
    {
        // Rejects null, strings and booleans, so "1" or true do not count as numbers; NaN or
        // infinity also yields the default.
        object v; if (!d.TryGetValue(k, out v) || v == null || v is string || v is bool) return def;
        try { double n = Convert.ToDouble(v, CultureInfo.InvariantCulture); return double.IsNaN(n) || double.IsInfinity(n) ? def : n; }
        catch { return def; }
    }
}

// 道具ごとの途中経過の置き場。強さが同じときだけ読み戻す。
internal static class FightStore
{
    /// <summary>
    /// One file per tool id, named "state-&lt;id&gt;.json".
    /// </summary>
    private static string FilePath(ToolDef t) { return Path.Combine(Settings.Dir, "state-" + t.Id + ".json"); }

    /// <summary>
    /// Overwrites the file directly. The saved value is stored alongside, but Load does not check
    /// it. Errors are ignored.
    /// </summary>
    public static void Save(ToolDef t, string strength, double saved, Dictionary<string, object> state)
    {
        try
        {
            Directory.CreateDirectory(Settings.Dir);
            var o = new Dictionary<string, object>
            {
                {"strength", strength}, {"saved", saved}, {"state", state}
            };
            File.WriteAllText(FilePath(t), new JavaScriptSerializer().Serialize(o), new UTF8Encoding(false));
        }
        catch { }
    }
    public static void Clear(ToolDef t)
    {
        try { if (File.Exists(FilePath(t))) File.Delete(FilePath(t)); } catch { }
    }
    public static Dictionary<string, object> Load(ToolDef t, string strength)
    {
        try
        {
            if (!File.Exists(FilePath(t))) return null;
            var o = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(FilePath(t), Encoding.UTF8))
                    as Dictionary<string, object>;
            // A missing "strength" or "state" key throws and ends up as null, just like a missing
            // file, unreadable JSON or a strength mismatch.
            if (o == null || Convert.ToString(o["strength"]) != strength) return null;
            return o["state"] as Dictionary<string, object>;
        }
        catch { return null; }
    }
}

// 品目。
internal class Item { public string Key, Id, Label, Kind, Tag = "", Sub = ""; public int K; public double At; public double[] Pic; public double Span; public double Start; public bool Quiet; }
