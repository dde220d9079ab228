/*
 * Static lookup tables keyed by short character ids: display names, spoken-word variants, reading
 * strings, and the pages each id may appear on. On answers whether an id belongs on a page by
 * looking it up in Pages. Ids and DelmezeIds are split by page membership, and Live names the ids
 * that also have an entry in the shorter Fast word table.
 */
using System;
using System.Collections.Generic;

/// <summary>パーティーの対象キャラの表(表示名・音声の読み・出すページ)。</summary>
internal static class PartyData
{
    /// <summary>id がそのページで有効か(表に無い・空ならどこでも有効)。</summary>
    public static bool On(string page, string id)
    {
        // An id missing from Pages, or mapped to an empty array, counts as valid everywhere;
        // otherwise the page must be listed exactly. For example, On("rube", "p13") finds {
        // "scorpide", "party" } and returns false, while On("rube", "xyz") returns true because
        // "xyz" has no entry.
        string[] pages;
        return !Pages.TryGetValue(id, out pages) || pages.Length == 0 || Array.IndexOf(pages, page) >= 0;
    }
    /// <summary>対象キャラの略称。</summary>
    public static readonly string[] Ids = new string[] { "p02", "p08", "p09", "p10", "p12", "p13" };
    /// <summary>
    /// These are exactly the ids whose Pages entry is { "delmeze", "party" }. Together with Ids,
    /// they make up every id in AllIds with no overlap.
    /// </summary>
    public static readonly string[] DelmezeIds = new string[] { "judge", "bunsan", "p01", "p03", "p04", "p11", "hanten", "sonomama", "link" };
    /// <summary>
    /// This is the only id whose Pages entry contains "rube" but not "delmeze".
    /// </summary>
    public static readonly string[] RubeIds = new string[] { "p02" };
    /// <summary>
    /// Each id here has a matching "say_" + id key in Fast.
    /// </summary>
    public static readonly string[] Live = new string[] { "p02", "hanten", "sonomama", "link" };
    /// <summary>
    /// Keys use the "say_" prefix, as in Words, but each list is shorter. The p02 entry also holds
    /// "八門", which does not appear in Words.
    /// </summary>
    public static readonly Dictionary<string, string[]> Fast = new Dictionary<string, string[]>
    {
        { "say_p02", new string[] { "八門崩絶", "八門", "はちもん" } },
        { "say_hanten", new string[] { "反転", "はんてん" } },
        { "say_sonomama", new string[] { "そのまま" } },
        { "say_link", new string[] { "リンク確認", "リンク" } }
    };
    /// <summary>
    /// The 15 ids listed here are the same keys used by Text, Pages and Say; Words uses the same
    /// ids with a "say_" prefix.
    /// </summary>
    public static readonly string[] AllIds = new string[]
    {
        "judge", "bunsan", "p01", "p02", "p03", "p04",
        "p08", "p09", "p10", "p11", "p12", "p13", "hanten", "sonomama", "link"
    };
    /// <summary>
    /// Each value matches the name written in the trailing comment on the same id in Pages.
    /// </summary>
    public static readonly Dictionary<string, string> Text = new Dictionary<string, string>
    {
        { "judge", "ジャッジ" }, { "bunsan", "分散" }, { "p01", "ダブルジャッジ" }, { "p02", "八門崩絶" }, { "p03", "絶対零度" }, { "p04", "ファントムボール" },
        { "p08", "レボル" }, { "p09", "ガジェット" }, { "p10", "災禍" }, { "p11", "レプラコーン" }, { "p12", "アヌビス" }, { "p13", "ザオトーン" },
        { "hanten", "反転" }, { "sonomama", "そのまま" }, { "link", "リンク確認" }
    };
    /// <summary>
    /// Besides the correct spelling, each list holds misheard or alternate spellings, such as kana
    /// forms and similar-sounding words, keyed by "say_" + id.
    /// </summary>
    public static readonly Dictionary<string, string[]> Words = new Dictionary<string, string[]>
    {
        { "say_judge", new string[] { "ジャッジ", "ジャッジメント", "ジャッチ", "ジャッヂ" } },
        { "say_bunsan", new string[] { "分散", "ブンサン", "ぶんさん", "文さん", "分さん" } },
        { "say_p01", new string[] { "ダブルジャッジ" } },
        { "say_p02", new string[] { "八門崩絶", "はちもん", "ハチモン", "ハチ問", "はち問", "ハチ門", "ハチ文" } },
        { "say_p03", new string[] { "絶対零度", "レイド", "ぜったいれいど" } },
        { "say_p04", new string[] { "ファントムボール", "ボール", "ファントム" } },
        { "say_p08", new string[] { "レボル", "リボル", "ルボル", "レポル", "レブル", "レヴォル", "レボルト", "レボルスライサー", "ルスライサー", "ライサー" } },
        { "say_p09", new string[] { "ガジェット", "ガジェ" } },
        { "say_p10", new string[] { "災禍", "さいか" } },
        { "say_p11", new string[] { "レプラコーン", "れぷらこーん", "レプラ", "れぷら", "ネプラ", "ルプラ", "ラプラ", "レブラ", "リプラ", "ネプラコーン", "ルプラコーン", "プラコーン" } },
        { "say_p12", new string[] { "アヌビス", "アルビス", "アニビス", "アヌビズ", "アスビス" } },
        { "say_p13", new string[] { "ザオトーン" } },
        { "say_hanten", new string[] { "反転", "はんてん", "ハンテン" } },
        { "say_sonomama", new string[] { "そのまま", "ソノママ", "その儘", "そのママ" } },
        { "say_link", new string[] { "リンク確認", "リンク", "リンクカクニン", "輪郭確認" } }
    };
    /// <summary>各キャラを出すページ。</summary>
    public static readonly Dictionary<string, string[]> Pages = new Dictionary<string, string[]>
    {
        { "judge", new string[] { "delmeze", "party" } },        // ジャッジ
        { "bunsan", new string[] { "delmeze", "party" } },       // 分散
        { "p01", new string[] { "delmeze", "party" } },          // ダブルジャッジ
        { "p02", new string[] { "rube", "party" } },             // 八門崩絶
        { "p03", new string[] { "delmeze", "party" } },          // 絶対零度
        { "p04", new string[] { "delmeze", "party" } },          // ファントムボール
        { "p08", new string[] { "rube", "delmeze", "scorpide", "party" } },  // レボル
        { "p09", new string[] { "rube", "delmeze", "scorpide", "party" } },  // ガジェット
        { "p10", new string[] { "rube", "delmeze", "scorpide", "party" } },  // 災禍
        { "p11", new string[] { "delmeze", "party" } },          // レプラコーン
        { "p12", new string[] { "rube", "delmeze", "scorpide", "party" } },  // アヌビス
        { "p13", new string[] { "scorpide", "party" } },         // ザオトーン
        { "hanten", new string[] { "delmeze", "party" } },       // 反転
        { "sonomama", new string[] { "delmeze", "party" } },     // そのまま
        { "link", new string[] { "delmeze", "party" } }          // リンク確認
    };
    /// <summary>
    /// Unlike Words, keys carry no "say_" prefix. The values are a small set of readings per id,
    /// not spelling variants.
    /// </summary>
    public static readonly Dictionary<string, string[]> Say = new Dictionary<string, string[]>
    {
        { "judge", new string[] { "ジャッジ", "ジャッジメント" } },
        { "bunsan", new string[] { "ぶんさん" } },
        { "p01", new string[] { "ダブルジャッジ" } },
        { "p02", new string[] { "はちもん" } },
        { "p03", new string[] { "れいど", "ぜったいれいど" } },
        { "p04", new string[] { "ボール", "ファントム", "ファントムボール" } },
        { "p08", new string[] { "レボル", "レボルスライサー" } },
        { "p09", new string[] { "ガジェット", "ガジェ" } },
        { "p10", new string[] { "さいか" } },
        { "p11", new string[] { "レプラ", "レプラコーン" } },
        { "p12", new string[] { "アヌビス" } },
        { "p13", new string[] { "ザオトーン" } },
        { "hanten", new string[] { "はんてん" } },
        { "sonomama", new string[] { "そのまま" } },
        { "link", new string[] { "リンク", "リンク確認" } }
    };
    /// <summary>
    /// Both ids here also appear in Ids.
    /// </summary>
    public static readonly string[] Male = new string[] { "p08", "p09" };
}
