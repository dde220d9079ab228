/*
 * Describes the three selectable timers as static ToolDef instances. Each holds display texts,
 * voice phrases, speech ids, cue seconds, the flags that pick its timer type, and the StrengthDef
 * and MoveDef lists that Data fills from JSON. Controller reaches everything through these
 * instances. ById picks a tool, Strength picks a strength with fallbacks, and CreateTimer builds a
 * ZaoTimer, BombTimer or RubeTimer from the Zao and Bomb flags. AppearText and NextText word the
 * main label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;

/// <summary>技ひとつの定義</summary>
class MoveDef
{
    public string Key, Name;          // Key はファイルの id（技の種類）、Name はゲーム中の技名
    public string Short;              // 狭い表示用の名前
    public double FirstAt, After, Every;
    /// <summary>
    /// 0 when absent. Controller's end line needs it positive and targets the item whose K is
    /// MaxCount - 1.
    /// </summary>
    public int MaxCount;
    public double Effect;
    public double Rest;
    public List<double> Gaps = new List<double>();
    public int GapLoop = -1;           // >=0 なら、間隔を Gaps[GapLoop] から繰り返す
    public List<string> Labels = new List<string>(), Tags = new List<string>(), Pics = new List<string>();
    public List<string> StopOn = new List<string>();
    /// <summary>
    /// Name ⇒ numbers, loaded from picRings.
    /// </summary>
    public Dictionary<string, double[]> PicRings = new Dictionary<string, double[]>();
    public List<KeyValuePair<string, string>> LabelIf = new List<KeyValuePair<string, string>>();
}


/// <summary>強さごとの技の並び</summary>
class StrengthDef
{
    public string Id, Name, Note;
    /// <summary>
    /// Keyed by move key; HasMove and the end-line check look moves up here.
    /// </summary>
    public Dictionary<string, MoveDef> Moves = new Dictionary<string, MoveDef>();
}


/// <summary>戦闘の打法（ルベ / デルメゼ）と、その強さの決まり</summary>
class ToolDef
{
    /// <summary>読み上げをすべて開くかどうか</summary>
    public static readonly bool CallsOn = false;

    /// <summary>既定の鳴動する残り秒</summary>
    public static readonly int[] DefaultCues = { 5, 4, 3, 2, 1, 0 };

    // 読み上げる対象の名前
    public string[] SayIds = new string[0];

    /// <summary>
    /// With CallsOn false, an id is spoken only if PartyData.Live contains it.
    /// </summary>
    public static bool SayOn(string id)
    {
        return CallsOn || Array.IndexOf(PartyData.Live, id) >= 0;
    }
    public static KeyValuePair<string[], string> G(string[] say, string does)   // 案内の 1 行
    {
        return new KeyValuePair<string[], string>(say, does);
    }
    /// <summary>
    /// Runs while the static tools are built. Static initializers run in textual order, so CallsOn
    /// is set before them only because it is declared above them.
    /// </summary>
    static string[] LiveOnly(string[] ids)      // 読み上げの対象に残す名前
    {
        return ids.Where(SayOn).ToArray();
    }
    public string[] MoveKeys;          // 出現予定の計算に使う技
    public string DataFile;            // 技の記録ファイル
    public string NoMore;              // 予定がないときの表示
    public string HomeName;            // ボタンに載せる名前
    public double KeepPast;            // 過ぎた予定を残す秒
    public double FightMax;            // 戦闘の上限（秒）
    /// <summary>
    /// Infinity lets Render peek at any future group. A finite value also enables the hint list
    /// when Queue is 0.
    /// </summary>
    public double ShowFrom = double.PositiveInfinity;  // 印を出す残り秒。ルベはいつ出すか決まらないので常に出す
    public int Queue;                  // 印のそばにこれから撃つフロアを何個予告するか（0=しない）
    /// <summary>
    /// Tools without their own list share the DefaultCues array, counting 5 down to 0; Delmeze uses
    /// 3 down to 0.
    /// </summary>
    public int[] CueList = DefaultCues;// 鳴動する残り秒
    public bool Bomb;                  // 起爆の行動を予定に入れる
    public bool Zao;                   // 線振りで印を出す（固定の待機はない）
    public bool NoAppear;              // 待機を抜けても印に替えない（照らす印で知らせる）
    public bool SpeakBeeps;            // 読み上げも鳴動音も使う（読む・鳴らす）
    /// <summary>
    /// Passed to SpeakPlan as the after gap; Scorpide sets 10.
    /// </summary>
    public double SpeakAfter = 1;      // スキルのあと、発声までの最低の間
    public List<KeyValuePair<string[], string>> Guide = new List<KeyValuePair<string[], string>>(); // 案内欄（読む呼び名 ⇒ 押す技）
    public Dictionary<string, string> Names = new Dictionary<string, string>();   // 技ID ⇒ 表示名
    public Dictionary<string, string> ButtonNames = new Dictionary<string, string>(); // 押すボタンの表示名
    /// <summary>
    /// SelfEcho checks whether the last spoken text is among these phrases.
    /// </summary>
    public Dictionary<string, string[]> Voice = new Dictionary<string, string[]>();// 技ID ⇒ 声の合図
    /// <summary>
    /// Besides gimmick kinds, the key "end" selects the line said after a move's last item. Talking
    /// needs at least one entry, so Delmeze, which has none, never speaks.
    /// </summary>
    public Dictionary<string, string> Speak = new Dictionary<string, string>();    // ギミックの種類 ⇒ 朗読の ID
    /// <summary>
    /// Filled by Data.Load in ordinal id order.
    /// </summary>
    public List<StrengthDef> Strengths = new List<StrengthDef>();

    // 声で言う操作 ⇒ 聞き取る言葉
    public static readonly Dictionary<string, string[]> CommandVoice = MakeCommandVoice();
    static Dictionary<string, string[]> MakeCommandVoice()
    {
        // PartyData.Words entries go in after reset and replace it if one shares its key.
        var m = new Dictionary<string, string[]> { { "reset", new[] { "リセット" } } };
        foreach (var w in PartyData.Words) m[w.Key] = w.Value;
        return m;
    }
    public static readonly Dictionary<string, string> SayText = PartyData.Text;
    /// <summary>
    /// Pairs of voice id and display name; CallVoiceId accepts only these ids.
    /// </summary>
    public static readonly string[][] CallVoices = { new[] { "e1", "女勇者" }, new[] { "off", "使わない" } };
    public const string DefaultCallVoice = "e1";

    /// <summary>知っている声の ID ならそのまま、なければ既定の声</summary>
    public static string CallVoiceId(string v)
    {
        foreach (var c in CallVoices)
            if (c[0] == v) return v;
        // Any other value, null included, maps to DefaultCallVoice.
        return DefaultCallVoice;
    }
    public string Title;
    public string Id;                  // 保存に使う id
    public string Short;               // 狭い表示用（手持ち一覧のボタン）
    public string DefaultStrength;     // 初めて使うときの強さ

    /// <summary>ルベの出現</summary>
    public static readonly ToolDef Rube = new ToolDef
    {
        Id = "rube", Title = "ルベタイマー", Short = "ルベ", HomeName = "ルベタイマー", DataFile = "floors.json",
        DefaultStrength = "3", KeepPast = 2.5, FightMax = 660,
        SayIds = LiveOnly(PartyData.RubeIds), NoMore = "待機中", Bomb = false,
        MoveKeys = new[] { "circle", "grand" },
        Names = { { "circle", "サークルカラミティ" }, { "grand", "グランドカラミティ" } },
        ButtonNames = { { "circle", "サークル" }, { "grand", "グランド" } },
        Speak = { { "light", "p07" }, { "rain", "p06" }, { "end", "p14" } },
        Guide =
        {
            G(new[] { "サークル", "サークルカラミティ" }, "サークルカラミティ"),
            G(new[] { "グランド", "グランドカラミティ" }, "グランドカラミティ"),
        },
        Voice =
        {
            { "circle", new[] { "サークルカラミティ", "サークル" } },
            { "grand", new[] { "グランドカラミティ", "グランド", "グラウンド" } },
        },
    };

    /// <summary>デルメゼの起爆</summary>
    public static readonly ToolDef Delmeze = new ToolDef
    {
        Id = "delmeze", Title = "デルメゼタイマー", Short = "デルメゼ", HomeName = "デルメゼタイマー", DataFile = "bombs.json",
        DefaultStrength = "4", KeepPast = 3, FightMax = 1260,
        ShowFrom = 10, Queue = 3, CueList = new[] { 3, 2, 1, 0 },   // 3 秒前から鳴らす
        SayIds = LiveOnly(PartyData.DelmezeIds), NoMore = "この先の起爆なし",
        Bomb = true, MoveKeys = new[] { "call", "scramble", "brilliant" },
        Guide =
        {
            G(new[] { "コール", "コールサファイア" }, "コールサファイア"),
            G(new[] { "スクランブル", "スクランブルサファイア" }, "スクランブルサファイア"),
            G(new[] { "ブリリアント", "ブリリアントサファイア" }, "ブリリアントサファイア"),
        },
        Names = { { "call", "コールサファイア" }, { "scramble", "スクランブルサファイア" }, { "brilliant", "ブリリアントサファイア" } },
        ButtonNames = { { "call", "コール" }, { "scramble", "スクランブル" }, { "brilliant", "ブリリアント" } },
        Voice =
        {
            { "call", new[] { "コールサファイア", "コール" } },
            { "scramble", new[] { "スクランブルサファイア", "スクランブル" } },
            { "brilliant", new[] { "ブリリアントサファイア", "ブリリアント" } },
        },
    };

    /// <summary>ザオトーンの出現</summary>
    public static readonly ToolDef Scorpide = new ToolDef
    {
        Id = "scorpide", Title = "ザオトーンタイマー", Short = "ザオトーン", HomeName = "ザオトーンタイマー", DataFile = "zaoton.json",
        DefaultStrength = "4", KeepPast = 1, FightMax = 100, NoMore = "待機中",
        Zao = true, NoAppear = true, SpeakAfter = 10, SpeakBeeps = true,
        MoveKeys = new[] { "zaoton" },
        Names = { { "zaoton", "ザオトーン" } },
        ButtonNames = { { "zaoton", "ザオトーン" } },
        Voice = { { "zaoton", new[] { "ザオトーン", "ザオトーンアビス", "アビス", "ザオトン" } } },
        Speak = { { "zao", "p13" } },
        Guide =
        {
            G(new[] { "ザオトーン", "ザオトーンアビス", "アビス" }, "ザオトーン"),
        },
    };

    /// <summary>選べる打法すべて</summary>
    public static readonly ToolDef[] All = { Rube, Delmeze, Scorpide };

    public static ToolDef ById(string id)
    {
        return All.FirstOrDefault(t => t.Id == id) ?? Delmeze;   // 知らない id ならデルメゼ
    }
    public StrengthDef Strength(string id)
    {
        // Falls back to DefaultStrength, then to the first strength; with none loaded, the index
        // throws.
        return Strengths.FirstOrDefault(s => s.Id == id) ?? Strengths.FirstOrDefault(s => s.Id == DefaultStrength) ?? Strengths[0];
    }
    /// <summary>強さと打法から戦闘タイマーを作る</summary>
    public ITimer CreateTimer(StrengthDef s)
    {
        // Zao takes priority over Bomb; with neither flag a RubeTimer is built.
        if (Zao) return new ZaoTimer(s);
        return Bomb ? (ITimer)new BombTimer(s) : new RubeTimer(s);
    }

    /// <summary>印の文言（ギミック名 + 出現）</summary>
    public string AppearText(Item f)
    {
        // Zao shows the raw label, Bomb a fixed word, and the others the tagged label with a
        // suffix.
        if (Zao) return f.Label;
        if (Bomb) return "起爆";
        return LabelText(f) + " 出現";
    }
    /// <summary>印の文言（ギミック名）</summary>
    public string NextText(Item f)
    {
        if (Zao) return f.Label;
        return Bomb ? "起爆まで" : LabelText(f);
    }
    public static string LabelText(Item f)
    {
        // Example: label A with tag B gives A（B）, while an empty or null tag leaves the label
        // alone.
        return string.IsNullOrEmpty(f.Tag) ? f.Label : f.Label + "（" + f.Tag + "）";
    }
}
