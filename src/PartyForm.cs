/*
 * A fixed-size, DPI-scaled window with two stacked panels: outBox, to create a room or type a
 * 4-digit code, and inBox, to show the joined room's code, connection state, mode switch and leave
 * link. RefreshUi reads app.Party and shows one panel, resizing the window so the message line
 * sits below it. User actions go straight to AppMain (CreateParty, JoinParty, SetPartyMode,
 * AskLeaveParty). The updating flag keeps text and toggle changes made by code from being sent
 * back as user input. BuildConfirm and ConfirmLeave are static and build their own dialog with
 * matching styling.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>パーティー画面。未参加のときは部屋番号の発行(リーダー)と番号入力(メンバー)、
/// 参加中は部屋番号・つながり具合・モード切替・退室(解散)を出す。</summary>
internal class PartyForm : Form
{
    private readonly AppMain app;
    private readonly float k;                // DPI から作った倍率
    private readonly Panel inBox, outBox;    // 参加中(番号・状態) / 未参加(発行・入力)
    private readonly TextBox input;          // 番号入力欄(4桁で参加)
    private readonly Label num;              // 参加中の部屋番号
    private readonly Label dot, status, role, leaveLink, msg;
    private readonly SettingsForm.Toggle mode; // モード切替(リーダーだけ↔みんな。リーダーにだけ出す)
    private readonly Label modeLabel;          // 切替スイッチの左の説明
    private bool updating;                   // コードから Text を書く間は入力イベントに反応しない
    /// <summary>
    /// Converts a 96-dpi design size to pixels by multiplying by k and rounding. For example, with
    /// k = 1.8, S(24) = round(43.2) = 43.
    /// </summary>
    private int S(float v)
    {
        return (int)Math.Round(v * k);
    }
    /// <summary>
    /// Sizes are given in pixels and already multiplied by k, so the font scales the same way as
    /// the layout values from S.
    /// </summary>
    private Font Px(float px, bool bold = false, string family = "Yu Gothic UI")
    {
        return new Font(family, px * k, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
    }
    public PartyForm(AppMain app)
    {
        this.app = app;
        // k includes an extra 1.2 magnification. At 96 dpi k is 1.2, and at 144 dpi it is 1.8.
        using (Graphics g = CreateGraphics())
        {
            k = g.DpiX / 96f * 1.2f;
        }
        // Every size is already scaled by k, so automatic form scaling is turned off to avoid
        // scaling twice.
        AutoScaleMode = AutoScaleMode.None;
        Text = "パーティー";
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.White;
        Font = Px(16f);
        TopMost = true;
        KeyPreview = true;
        // If the icon can't be taken from the executable, the window keeps the default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        // At k = 1, inner = 380 − 2·24 = 332 pixels, the width shared by every control in both
        // panels.
        int boxW = S(380f);
        int pad = S(24f);
        int inner = boxW - pad * 2;

        // ---- 未参加: 発行(リーダー)と番号入力(メンバー) ----
        outBox = new Panel { Left = 0, Top = S(16f), Width = boxW, BackColor = Color.White };
        // gy is the running top position inside the panel. Each control is placed at gy, and gy
        // then moves past it plus a gap, so the final gy becomes the panel height.
        int gy = 0;
        outBox.Controls.Add(Side("リーダー", Px(17f, true), Ink, pad, gy, inner, S(30f)));
        gy += S(36f);
        // This sets the readonly make field declared at the end of the class. Its Enabled state is
        // refreshed from app.PartyBusy in RefreshUi.
        make = Btn("部屋番号を発行", true, inner, S(56f));
        make.Left = pad; make.Top = gy; make.Click += (s, e) => app.CreateParty();
        outBox.Controls.Add(make);
        gy += make.Height + S(20f);
        outBox.Controls.Add(new Panel { Left = pad, Top = gy, Width = inner, Height = 1, BackColor = Hair });
        gy += S(20f);
        outBox.Controls.Add(Side("メンバー", Px(17f, true), Ink, pad, gy, inner, S(30f)));
        gy += S(36f);
        outBox.Controls.Add(Side("部屋番号（4桁）", Px(15f), Sub, pad, gy, inner, S(26f)));
        gy += S(30f);
        input = new TextBox
        {
            Left = pad,
            Top = gy,
            Width = inner,
            MaxLength = 4,
            Font = Px(40f, true, "Segoe UI"),
            TextAlign = HorizontalAlignment.Center,
            BorderStyle = BorderStyle.FixedSingle,
            ShortcutsEnabled = true
        };
        // 数字だけ通す
        input.KeyPress += delegate(object s, KeyPressEventArgs e)
        {
            // Control characters are let through so that Backspace and shortcuts still work.
            // Pasted text does not pass through this filter, so OnInput checks the digits again.
            if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar)) e.Handled = true;
        };
        // Typing the fourth digit is enough to join, without pressing Enter.
        input.TextChanged += delegate { OnInput(); };
        // 入力中はホットキーを止める
        input.Enter += delegate { app.SuspendHotkeys(); };
        // Hotkeys are reapplied when focus leaves the field, so they stay off only while the code
        // is being typed.
        input.Leave += delegate { app.ApplyHotkeys(); };
        outBox.Controls.Add(input);
        gy += input.Height + S(8f);
        // The panel height is taken from the last gy. RefreshUi uses it to place msg and size the
        // window.
        outBox.Height = gy;

        // ---- 参加中: 番号・状態・モード ----
        inBox = new Panel { Left = 0, Top = S(16f), Width = boxW, BackColor = Color.White };
        gy = 0;
        inBox.Controls.Add(Center("部屋番号", Px(14f), Sub, pad, gy, inner, S(24f)));
        gy += S(24f);
        // This label stays empty until RefreshUi fills it with p.Code while a room is joined.
        num = Center("", Px(56f, true, "Segoe UI"), Ink, pad, gy, inner, S(78f));
        inBox.Controls.Add(num);
        gy += S(82f);
        // 状態(● メンバーn人 / つないでいます…)
        dot = new Label { Text = "●", Font = Px(14f), ForeColor = Sub, BackColor = Color.White, AutoSize = false, TextAlign = ContentAlignment.MiddleRight, Left = pad, Top = gy, Width = S(70f), Height = S(28f) };
        status = new Label { Text = "", Font = Px(16f), ForeColor = Ink, BackColor = Color.White, AutoSize = false, TextAlign = ContentAlignment.MiddleLeft, Left = pad + S(74f), Top = gy, Width = inner - S(74f), Height = S(28f) };
        inBox.Controls.Add(dot);
        inBox.Controls.Add(status);
        gy += S(32f);
        role = Center("", Px(14f), Sub, pad, gy, inner, S(24f));
        inBox.Controls.Add(role);
        gy += S(34f);
        // モード切替(リーダーだけ)
        modeLabel = new Label { Text = "リーダーの操作・音声だけ反映", Font = Px(17f), ForeColor = Ink, BackColor = Color.White, AutoSize = false, TextAlign = ContentAlignment.MiddleLeft, Left = pad, Top = gy, Width = inner - S(70f), Height = S(36f) };
        // The switch is aligned to the right edge of inner. modeLabel stops 70 scaled pixels short
        // of that edge, so the two don't overlap.
        mode = new SettingsForm.Toggle { Left = pad + inner - S(58f), Top = gy + S(3f), Width = S(58f), Height = S(30f) };
        // Only changes the user makes reach AppMain; while RefreshUi sets mode.On, updating is
        // true and the event is ignored.
        mode.Changed += delegate(bool v) { if (!updating) app.SetPartyMode(v); };
        inBox.Controls.Add(modeLabel);
        inBox.Controls.Add(mode);
        gy += S(50f);
        // 退室・解散リンク(リーダー=解散・メンバー=退室)
        leaveLink = new Label { Text = "退室", Font = new Font("Yu Gothic UI", 14f * k, FontStyle.Underline, GraphicsUnit.Pixel), ForeColor = Sub, BackColor = Color.White, AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, Cursor = Cursors.Hand, Width = S(80f), Height = S(34f) };
        // Centres the fixed 80-pixel link within the inner width.
        leaveLink.Left = pad + (inner - leaveLink.Width) / 2;
        leaveLink.Top = gy;
        // The form does not confirm here; AskLeaveParty decides what happens.
        leaveLink.Click += delegate { app.AskLeaveParty(); };
        inBox.Controls.Add(leaveLink);
        gy += leaveLink.Height + S(4f);
        inBox.Height = gy;
        // Top is left unset here; RefreshUi places msg under whichever panel is visible.
        msg = new Label { Text = "", Font = Px(14f), ForeColor = Alert, BackColor = Color.White, AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, Left = pad, Width = inner, Height = S(44f) };

        Controls.Add(outBox);
        Controls.Add(inBox);
        Controls.Add(msg);
        // This first size fits the taller of the two panels, and RefreshUi then shrinks the window
        // to the panel actually shown.
        ClientSize = new Size(boxW, S(16f) + Math.Max(outBox.Height, inBox.Height) + msg.Height + S(12f));
        // Running RefreshUi at the end sets panel visibility and labels from the current party
        // state before the window first appears.
        RefreshUi();
    }
    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Focus goes to the code field only when the join panel is the one shown.
        if (!app.Party.Active) input.Focus();
    }
    /// <summary>Esc で閉じる。</summary>
    protected override bool ProcessCmdKey(ref Message m, Keys keyData)
    {
        // Escape closes the window directly, whichever control has focus.
        if (keyData == Keys.Escape)
        {
            Close();
            return true;
        }
        return base.ProcessCmdKey(ref m, keyData);
    }
    /// <summary>4桁の数字がそろったら欄を空にして参加する。</summary>
    private void OnInput()
    {
        // Skips the TextChanged fired when code clears the field below.
        if (updating) return;
        string s = input.Text;
        // Only ASCII 0–9 passes IsDigits. Full-width digits that char.IsDigit let through, or
        // pasted letters, never start a join.
        if (s.Length == 4 && IsDigits(s))
        {
            // The field is cleared before joining, under the updating flag, so it is empty
            // whatever JoinParty does.
            updating = true;
            input.Text = "";
            updating = false;
            app.JoinParty(s, "");
        }
    }
    private static bool IsDigits(string s)
    {
        // An empty string returns true, but OnInput only calls this after checking that the length
        // is 4.
        foreach (char c in s) if (c < '0' || c > '9') return false;
        return true;
    }
    public void RefreshUi()
    {
        // RefreshUi may be called after the window is closed, and then it does nothing.
        if (IsDisposed) return;
        // While updating is true, setting mode.On and other text cannot trigger SetPartyMode or
        // OnInput.
        updating = true;
        PartyLink p = app.Party;
        bool active = p.Active;
        outBox.Visible = !active;
        inBox.Visible = active;
        num.Text = active ? p.Code : "";
        // The green dot and member count are shown only when Status is exactly "open".
        bool open = active && p.Status == "open";
        dot.ForeColor = open ? Green : Sub;
        // The member count is shown as at least 1, so Members = 0 while open reads "メンバー1人". Any
        // other status besides "reconnecting" shows the connecting text.
        status.Text = !active ? "" : (open ? "メンバー" + Math.Max(1, p.Members) + "人" : (p.Status == "reconnecting" ? "つなぎ直しています…" : "つないでいます…"));
        bool leader = p.Leader;
        // The role line stays blank until p.Last is set. A member sees which mode is in effect; a
        // leader just sees "リーダー".
        role.Text = (!active || p.Last == null) ? "" : (leader ? "リーダー" : (p.Mode == "leader" ? "メンバー（リーダーの操作・音声だけ反映）" : "メンバー（みんなの操作・音声を反映）"));
        // The mode switch and its label are shown only to a joined leader.
        modeLabel.Visible = mode.Visible = (active && leader);
        leaveLink.Text = leader ? "解散" : "退室";
        // On means "leader only". Any other Mode value turns the switch off.
        mode.On = (p.Mode == "leader");
        make.Enabled = !app.PartyBusy;
        msg.Text = app.PartyMessage;
        // msg is placed directly under the visible panel, and the window height adds the message
        // only when there is text to show.
        int boxH = active ? inBox.Height : outBox.Height;
        msg.Top = S(16f) + boxH;
        msg.Visible = (msg.Text != "");
        ClientSize = new Size(ClientSize.Width, S(16f) + boxH + (msg.Visible ? msg.Height : 0) + S(14f));
        updating = false;
    }
    /// <summary>退室・解散の確認(キャンセル / 退室|解散)。</summary>
    public static bool ConfirmLeave(bool disband)
    {
        Button ok, cancel;
        // The using block disposes the dialog after ShowDialog returns. True means the user
        // clicked the leave or disband button; Escape, Cancel and closing the window all return
        // false.
        using (Form dlg = BuildConfirm(disband, out ok, out cancel))
        {
            return dlg.ShowDialog() == DialogResult.OK;
        }
    }
    /// <summary>確認ウィンドウを組み立てる(表示はしない)。
    /// ok/cancel は渡された DialogResult でそのまま閉じるボタン。</summary>
    public static Form BuildConfirm(bool disband, out Button ok, out Button cancel)
    {
        string verb = disband ? "解散" : "退室";
        Form dlg = new Form();
        // The method is static, so it computes its own k from the new dialog's graphics, using the
        // same formula as the constructor.
        float k;
        using (Graphics g = dlg.CreateGraphics())
        {
            k = g.DpiX / 96f * 1.2f;
        }
        // These local versions of S and Px repeat the instance helpers, which a static method
        // can't call.
        Func<float, int> S = delegate(float v) { return (int)Math.Round(v * k); };
        Func<float, bool, Font> Px = delegate(float px, bool bold) { return new Font("Yu Gothic UI", px * k, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel); };
        dlg.AutoScaleMode = AutoScaleMode.None;
        dlg.Text = verb;
        dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
        dlg.MaximizeBox = false;
        dlg.MinimizeBox = false;
        dlg.ShowInTaskbar = false;
        dlg.StartPosition = FormStartPosition.CenterScreen;
        dlg.BackColor = Color.White;
        dlg.TopMost = true;
        try { dlg.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        int W = S(340f);
        int pad = S(24f);
        int inner = W - pad * 2;
        int gap = S(12f);
        // Two buttons share inner with a gap between them. At k = 1 that is inner 292 and bw =
        // (292 − 12) / 2 = 140.
        int bw = (inner - gap) / 2;
        dlg.Controls.Add(new Label { Text = "本当に" + verb + "しますか？", Font = Px(18f, true), ForeColor = Ink, BackColor = Color.White, AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, Left = pad, Top = S(26f), Width = inner, Height = S(34f) });
        // The extra line appears only when disbanding. It pushes the buttons down from 78 to 96
        // scaled pixels.
        if (disband) dlg.Controls.Add(new Label { Text = "全員が退室になります", Font = Px(14f, false), ForeColor = Sub, BackColor = Color.White, AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, Left = pad, Top = S(60f), Width = inner, Height = S(24f) });
        Func<string, bool, DialogResult, Button> mk = delegate(string text, bool primary, DialogResult result)
        {
            // Each button's DialogResult closes the dialog with that result, so no click handlers
            // are needed.
            Button b = new Button { Text = text, Font = Px(17f, true), FlatStyle = FlatStyle.Flat, Width = bw, Height = S(48f), Top = S(disband ? 96 : 78), Cursor = Cursors.Hand, UseVisualStyleBackColor = false, DialogResult = result };
            b.ForeColor = primary ? Color.White : Ink;
            b.BackColor = primary ? Dark : Bg;
            b.FlatAppearance.BorderColor = primary ? Dark : Hair;
            b.FlatAppearance.MouseOverBackColor = primary ? Color.FromArgb(72, 72, 74) : Edge;
            return b;
        };
        cancel = mk("キャンセル", false, DialogResult.Cancel);
        cancel.Left = pad;
        ok = mk(verb, true, DialogResult.OK);
        ok.Left = pad + bw + gap;
        dlg.Controls.Add(cancel);
        dlg.Controls.Add(ok);
        dlg.CancelButton = cancel;
        // Both Enter and Escape act as Cancel, so the leave or disband action happens only through
        // a click on ok.
        dlg.AcceptButton = cancel;
        // Height is the button top, plus the button height, plus a 26-pixel bottom margin.
        dlg.ClientSize = new Size(W, S(disband ? 96 : 78) + S(48f) + S(26f));
        Button focus = cancel;
        // Focus starts on Cancel once the dialog is shown.
        dlg.Shown += delegate { focus.Focus(); };
        return dlg;
    }
    /// <summary>
    /// Fixed-size, left-aligned label on white. Center is the same helper with centred text.
    /// </summary>
    private Label Side(string text, Font f, Color c, int x, int y, int w, int h)
    {
        return new Label { Text = text, Font = f, ForeColor = c, BackColor = Color.White, AutoSize = false, TextAlign = ContentAlignment.MiddleLeft, Left = x, Top = y, Width = w, Height = h };
    }
    private Label Center(string text, Font f, Color c, int x, int y, int w, int h)
    {
        return new Label { Text = text, Font = f, ForeColor = c, BackColor = Color.White, AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, Left = x, Top = y, Width = w, Height = h };
    }
    /// <summary>
    /// Primary buttons are white on Dark; others are Ink on Bg with a Hair border. BuildConfirm
    /// repeats this styling in its mk delegate.
    /// </summary>
    private Button Btn(string text, bool primary, int width, int height)
    {
        Button b = new Button { Text = text, Font = Px(17f, true), FlatStyle = FlatStyle.Flat, Width = width, Height = height, Cursor = Cursors.Hand, UseVisualStyleBackColor = false };
        b.ForeColor = primary ? Color.White : Ink;
        b.BackColor = primary ? Dark : Bg;
        b.FlatAppearance.BorderColor = primary ? Dark : Hair;
        b.FlatAppearance.MouseOverBackColor = primary ? Color.FromArgb(72, 72, 74) : Edge;
        return b;
    }
    // 白基調のカラー
    private static readonly Color Bg = Color.FromArgb(242, 242, 247);
    private static readonly Color Ink = Color.FromArgb(28, 28, 30);
    private static readonly Color Sub = Color.FromArgb(142, 142, 147);
    private static readonly Color Hair = Color.FromArgb(209, 209, 214);
    private static readonly Color Edge = Color.FromArgb(227, 227, 232);
    private static readonly Color Green = Color.FromArgb(52, 199, 89);
    /// <summary>
    /// Same value as Ink, used as the fill and border of primary buttons.
    /// </summary>
    private static readonly Color Dark = Color.FromArgb(28, 28, 30);
    private static readonly Color Alert = Color.FromArgb(215, 0, 21);
    private readonly Button make; // 部屋番号を発行するボタン
}
