/*
 * Builds a fixed-size dialog that lists the voice phrases the given tool currently accepts. Rows
 * collects entries from the tool's own guide, then a single reset entry, then any shared phrases
 * that are enabled for this tool and share no word with the tool's move words. The constructor
 * scales every size by one DPI-based factor and shows each row's effect and its bracketed phrase
 * in a two-column list above a close button.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

/// <summary>
/// いま言える言葉を、言うとおきるの対で見る。
/// 決まったことを言うだけの言葉はツールが分けて持っている。
/// </summary>
class GuideForm : Form
{
    /// <summary>「言うとおきる」。それ以外の字はここからは足さない。</summary>
    static string Quote(IEnumerable<string> words)
    {
        return string.Join("\u3000", words.Select(w => "「" + w + "」"));
    }

    public static List<Row> Rows(ToolDef tool)
    {
        var rows = new List<Row>();
        // Each Guide key is a collection of spoken words and its value is the effect text.
        foreach (var kv in tool.Guide)
            rows.Add(new Row { Section = "技", Say = Quote(kv.Key), Does = kv.Value });
        rows.Add(new Row { Section = "リセット", Say = Quote(new[] { "リセット" }), Does = "リセット" });

        // タイマーに触れないことば。技の言い方と同じ字にしない
        var moveWords = new HashSet<string>();
        // Every word from every Voice entry goes into one set, so the collision check below is a
        // single lookup per word.
        foreach (var kv in tool.Voice) foreach (var w in kv.Value) moveWords.Add(w);

        foreach (var id in PartyData.AllIds)
        {
            // A phrase is listed only when SayOn allows it and PartyData.On enables it for this
            // tool's id.
            if (!ToolDef.SayOn(id) || !PartyData.On(tool.Id, id)) continue;
            // 技の言い方と同じことばはここでは出さない
            string[] dup;
            // An id with no "say_" entry in Words is kept. An id whose entry shares any word with
            // a move word is dropped.
            if (PartyData.Words.TryGetValue("say_" + id, out dup) && dup.Any(moveWords.Contains)) continue;
            rows.Add(new Row { Section = "言葉", Say = Quote(PartyData.Say[id]), Does = PartyData.Text[id] });
        }
        return rows;
    }

    public GuideForm(ToolDef tool)
    {
        float k;
        // At 144 DPI the factor k is 144/96*1.1 = 1.65. AutoScaleMode is None, so these k-scaled
        // sizes are not scaled again.
        using (var g = CreateGraphics()) k = g.DpiX / 96f * 1.1f;
        AutoScaleMode = AutoScaleMode.None;
        Text = "音声入力一覧";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        TopMost = true;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.White;
        Font = new Font("Yu Gothic UI", 11 * k, FontStyle.Regular, GraphicsUnit.Pixel);

        var rows = Rows(tool);
        // The height is min(560, 104 + 24 per row) times k. Ten rows give 344, and the 560 cap is
        // reached at 19 rows.
        ClientSize = new Size((int)(600 * k), (int)(Math.Min(560, 40 + 24 * rows.Count + 24 + 40) * k));

        var lv = new ListView
        {
            View = System.Windows.Forms.View.Details,
            FullRowSelect = true,
            HeaderStyle = ColumnHeaderStyle.Nonclickable,
            MultiSelect = false,
            BorderStyle = BorderStyle.None,
            Dock = DockStyle.Fill,
            ShowGroups = false,
            BackColor = Color.White,
        };
        lv.Columns.Add("", (int)(270 * k));
        lv.Columns.Add("言う", (int)(300 * k));
        foreach (var r in rows)
        {
            // The effect goes in the first, unlabeled column and the phrase goes in the "言う"
            // column.
            var it = new ListViewItem(r.Does);
            it.SubItems.Add(r.Say);
            lv.Items.Add(it);
        }

        var close = new Button
        {
            Text = "閉じる",
            Dock = DockStyle.Bottom,
            Height = (int)(40 * k),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(241, 240, 237),
        };
        close.FlatAppearance.BorderSize = 0;
        close.Click += (s, e) => Close();
        // Escape triggers the close button.
        CancelButton = close;

        // The Fill list is added before the Bottom button because docking lays out the last-added
        // control first. This lets the button take the bottom strip and the list fill the rest.
        Controls.Add(lv);
        Controls.Add(close);
    }

    public class Row
    {
        public string Section;
        public string Say;
        public string Does;
    }
}
