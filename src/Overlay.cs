using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// <summary>
/// いつも手前に出る枠なしの窓。ホーム（打法を選ぶ）と、打法のページ（カウントと押すボタン）を出す。
/// 大きさは 倍率（設定）× DPI。表示は RefreshView が、中身が変わったときだけ描き直す。
/// </summary>
class Overlay : Form
{
    private readonly AppMain app;
    private readonly float dpi;
    private float k;                              // DPI × 設定の倍率
    private Font fS, fB, fT, fL, fC;              // 小・ボタン・見出し・ギミック名・カウント
    private readonly Timer tick = new Timer();    // Render の delay ごとに RefreshView
    private readonly Timer flashT = new Timer { Interval = 250 };
    private Control lit;                          // 光らせているボタン
    private string pageSig, viewSig;             // 作り直し / 描き直しの目印
    private View view = new View();
    private Rectangle titleR, strR, boxR, hintR;
    private bool dragging;
    private Point downAt, winAt;
    private int downTick;

    private int S(float v) { return (int)Math.Round(v * k); }
    private Font Px(float px, bool bold = false, string family = "Yu Gothic UI")
    {
        return new Font(family, px * k, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
    }

    public Overlay(AppMain app)
    {
        this.app = app;
        AutoScaleMode = AutoScaleMode.None;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        DoubleBuffered = true;
        BackColor = Bg;
        Text = "ギミックタイマー";
        using (Graphics g = CreateGraphics()) dpi = g.DpiX / 96f;
        tick.Tick += delegate { RefreshView(); };
        flashT.Tick += delegate { flashT.Stop(); if (lit != null && !lit.IsDisposed) lit.BackColor = Face; };
        FormClosed += delegate { tick.Dispose(); flashT.Dispose(); };
        ApplySize();
    }

    // ゲームからフォーカスを奪わない（WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW）
    protected override CreateParams CreateParams
    {
        get { CreateParams cp = base.CreateParams; cp.ExStyle |= 0x08000080; return cp; }
    }
    protected override bool ShowWithoutActivation { get { return true; } }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        SetClickThrough(app.S.ClickThrough);
        ApplyCapture();
    }

    /// <summary>
    /// クリックをゲームへ通す。通すには LAYERED が要り、LAYERED の窓は不透明度 1 だと映らないので少しだけ下げる。
    /// 外すときの LAYERED は不透明度のために Form にまかせる
    /// </summary>
    public void SetClickThrough(bool on)
    {
        Opacity = on ? Math.Min(app.S.Opacity, 0.99) : app.S.Opacity;
        Native.SetExStyle(Handle, Native.WS_EX_TRANSPARENT | (on ? Native.WS_EX_LAYERED : 0), on);
    }

    public void ApplyCapture() { Native.SetDisplayAffinity(Handle, app.S.HideFromCapture); }

    /// <summary>倍率を読み直して、いまのページを作り直す（不透明度は SetClickThrough が決める）</summary>
    public void ApplySize()
    {
        k = dpi * (float)app.S.Scale;
        fS = Px(12f); fB = Px(13f, true); fT = Px(15f, true); fL = Px(17f, true); fC = Px(44f, true, "Segoe UI");
        pageSig = null;
        RefreshView();
        PlaceOnScreen();
    }

    /// <summary>保存した場所が見える画面の上ならそこ、なければ主画面の右下</summary>
    public void PlaceOnScreen()
    {
        Rectangle wa = Screen.PrimaryScreen.WorkingArea;
        Point p = new Point(wa.Right - Width - S(16f), wa.Bottom - Height - S(16f));
        if (app.S.X != int.MinValue && app.S.Y != int.MinValue)
            foreach (Screen sc in Screen.AllScreens)
                if (sc.WorkingArea.Contains(app.S.X, app.S.Y))
                    p = new Point(Math.Min(app.S.X, sc.WorkingArea.Right - Width), Math.Min(app.S.Y, sc.WorkingArea.Bottom - Height));
        Location = p;
    }

    public void RefreshView()
    {
        int delay;
        View v = app.Ctrl.Render(out delay);
        tick.Stop();
        tick.Interval = Math.Max(delay, 50);
        tick.Start();
        string page = app.StatusSig() + "|" + app.Ctrl.Tool.Id + "|" + app.Ctrl.Strength.Id;
        string vs = v.Sig();
        if (page == pageSig && vs == viewSig) return;
        view = v; viewSig = vs;
        if (page != pageSig) { pageSig = page; Build(); }
        Invalidate();
    }

    /// <summary>押した・リセット・声のボタンを少しのあいだ光らせる</summary>
    public void Flash(string key)
    {
        RefreshView();
        Control c = Controls[key];
        if (c == null) return;
        if (lit != null && !lit.IsDisposed) lit.BackColor = Face;
        lit = c;
        c.BackColor = Blue;
        flashT.Stop();
        flashT.Start();
    }

    private void Build()
    {
        // 押されたボタン自身を消すこともあるので、捨てるのはイベントが終わってから
        var old = new Control[Controls.Count];
        Controls.CopyTo(old, 0);
        Controls.Clear();
        if (IsHandleCreated) BeginInvoke((Action)delegate { foreach (Control c in old) c.Dispose(); });
        lit = null;
        int W = S(360f), pad = S(8f), gap = S(4f), inner = W - pad * 2, y = pad;
        if (app.AtHome)
        {
            Btn("隠す", null, fS, W - pad - S(52f), y, S(52f), S(30f), app.HideOverlay);
            titleR = new Rectangle(pad, y, inner - S(56f), S(30f));
            y += S(38f);
            foreach (ToolDef t in ToolDef.All)
            {
                Btn(t.HomeName, t.Id, fL, pad, y, inner, S(42f), () => app.OpenTool(t));
                y += S(46f);
            }
            int n = app.UpdateReady ? 3 : 2, bw = (inner - gap * (n - 1)) / n;
            PartyBtn(pad, y, bw, S(30f));
            Btn("設定", null, fS, pad + bw + gap, y, bw, S(30f), app.OpenSettings);
            if (app.UpdateReady) Btn("更新", null, fB, pad + (bw + gap) * 2, y, bw, S(30f), app.OfferUpdate).BackColor = GreenDark;
            y += S(34f);
        }
        else
        {
            ToolDef tool = app.Ctrl.Tool;
            Btn("ホーム", null, fS, pad, y, S(56f), S(30f), app.GoHome);
            Btn("設定", null, fS, W - pad - S(48f), y, S(48f), S(30f), app.OpenSettings);
            Button pb = PartyBtn(W - pad - S(52f) - S(80f), y, S(80f), S(30f));
            titleR = new Rectangle(pad + S(62f), y, pb.Left - pad - S(66f), S(30f));
            y += S(34f);
            strR = new Rectangle(pad, y, S(36f), S(30f));
            int x = pad + S(36f);
            foreach (StrengthDef st in tool.Strengths)
            {
                Button b = Btn(st.Name, null, fB, x, y, S(30f), S(30f), () => app.SetStrength(st.Id));
                if (st == app.Ctrl.Strength) b.BackColor = Blue;
                if (!app.Allowed(tool.Id, st.Id)) b.ForeColor = Dim;
                x += S(33f);
            }
            int rx = W - pad - S(56f);
            if (app.VoiceAvailable)
            {
                Button m = Btn("マイク", null, fS, rx, y, S(56f), S(30f), app.ToggleVoice);
                if (app.VoiceRunning) m.BackColor = GreenDark;
                if (!app.S.Voice) m.ForeColor = Dim;
                rx -= S(60f);
            }
            Btn("ガイド", null, fS, rx, y, S(56f), S(30f), app.OpenGuide);
            y += S(36f);
            boxR = new Rectangle(pad, y, inner, S(84f + tool.Queue * 19f));
            y = boxR.Bottom + S(2f);
            hintR = new Rectangle(pad, y, inner, S(22f));
            y += S(26f);
            // 技のボタン: 押した瞬間（マウスを下ろしたとき）の時刻で数える
            string[] keys = tool.MoveKeys;
            int rw = S(64f), mw = (inner - rw - gap * keys.Length) / keys.Length;
            for (int i = 0; i < keys.Length; i++)
            {
                string key = keys[i];
                Button b = Btn(KeyText(tool.ButtonNames[key], i + 1), key, fB, pad + i * (mw + gap), y, mw, S(50f), null);
                b.MouseDown += (s, e) => { if (e.Button == MouseButtons.Left) app.PressFromOverlay(key, Controller.Clock()); };
                if (app.KeyFailed(i + 1)) b.ForeColor = Orange;
            }
            Button r = Btn(KeyText("リセット", 4), "reset", fB, W - pad - rw, y, rw, S(50f), app.ResetFromOverlay);
            if (app.KeyFailed(4)) r.ForeColor = Orange;
            y += S(54f);
            if (tool.SayIds.Length > 0)
            {
                int n = tool.SayIds.Length, sw = (inner - gap * (n - 1)) / n;
                for (int i = 0; i < n; i++)
                {
                    string id = tool.SayIds[i];
                    Btn(ToolDef.SayText[id], "say:" + id, fS, pad + i * (sw + gap), y, sw, S(30f), () => app.SpeakFromOverlay(id));
                }
                y += S(34f);
            }
        }
        if (app.AtHome) { hintR = new Rectangle(pad, y, inner, S(22f)); y += S(22f); }
        ClientSize = new Size(W, y + pad - gap);
    }

    private Button PartyBtn(int x, int y, int w, int h)
    {
        PartyLink p = app.Party;
        bool open = p.Status == "open";
        Button b = Btn(p.Active ? "●" + p.Code + (open ? " " + Math.Max(1, p.Members) + "人" : "") : "パーティー", null, fS, x, y, w, h, app.OpenParty);
        if (p.Active) b.ForeColor = open ? Green : Orange;
        return b;
    }

    /// <summary>ボタンの名前と割り当てたキー（登録できなかったらそう書く）</summary>
    private string KeyText(string name, int slot)
    {
        string lab = app.KeyFailed(slot) ? "キー失敗" : app.KeyLabel(slot);
        return lab == "" ? name : name + "\n" + lab;
    }

    private Button Btn(string text, string name, Font f, int x, int y, int w, int h, Action click)
    {
        Button b = new Button { Text = text, Name = name ?? "", Font = f, FlatStyle = FlatStyle.Flat, Left = x, Top = y, Width = w, Height = h,
                                BackColor = Face, ForeColor = Ink, UseVisualStyleBackColor = false, TabStop = false, Cursor = Cursors.Hand };
        b.FlatAppearance.BorderColor = Edge;
        if (click != null) b.Click += delegate { click(); };
        Controls.Add(b);
        return b;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        T(g, app.AtHome ? "ギミックタイマー" : app.Ctrl.Tool.Title, fT, Ink, titleR);
        if (!app.AtHome)
        {
            T(g, "強さ", fS, Sub, strR);
            DrawBox(g, view, boxR);
        }
        T(g, view.Hint, fS, HintInk, hintR);
    }

    private void DrawBox(Graphics g, View v, Rectangle r)
    {
        using (var b = new SolidBrush(v.Appear ? AppearBg : Box)) g.FillRectangle(b, r);
        int p = S(10f);
        string lockText = app.LockText;
        if (lockText != null)
        {
            T(g, lockText, fL, Orange, new Rectangle(r.X + p, r.Y + p, r.Width - p * 2, S(28f)));
            T(g, app.LockHint, fS, Sub, new Rectangle(r.X + p, r.Y + p + S(30f), r.Width - p * 2, S(36f)), TextFormatFlags.WordBreak);
            return;
        }
        Color c = v.Appear ? Yellow : v.Urgent ? Red : v.Soon ? Orange : v.Idle ? Sub : Green;
        int x = r.X + p, cw = S(84f);
        if (v.Pic != null) { DrawPic(g, v.Pic, new Rectangle(x, r.Y + p, S(46f), S(46f)), c); x += S(56f); }
        T(g, v.Label, fL, Ink, new Rectangle(x, r.Y + p, r.Right - p - cw - x, S(28f)));
        T(g, v.Sub, fS, Sub, new Rectangle(x, r.Y + p + S(28f), r.Right - p - cw - x, S(20f)));
        T(g, v.Count, fC, c, new Rectangle(r.Right - p - cw, r.Y + S(2f), cw, S(58f)), TextFormatFlags.Right);
        Rectangle bar = new Rectangle(r.X + p, r.Y + S(62f), r.Width - p * 2, S(8f));
        using (var b = new SolidBrush(Track)) g.FillRectangle(b, bar);
        using (var b = new SolidBrush(c)) g.FillRectangle(b, bar.X, bar.Y, (int)(bar.Width * v.Bar), bar.Height);
        // 予告の欄（空いた行は空けておく）
        int y = bar.Bottom + S(6f);
        foreach (QueueRow q in v.Queue)
        {
            if (q != null)
            {
                Color qc = q.Urgent ? Red : q.Soon ? Orange : Ink;
                T(g, q.Name, fS, qc, new Rectangle(r.X + p, y, r.Width - p * 2 - S(60f), S(19f)));
                T(g, q.Sec + "秒", fS, qc, new Rectangle(r.Right - p - S(60f), y, S(60f), S(19f)), TextFormatFlags.Right);
            }
            y += S(19f);
        }
    }

    /// <summary>次のギミックの絵: 値を半径にした輪</summary>
    private void DrawPic(Graphics g, double[] pic, Rectangle r, Color c)
    {
        var pts = new PointF[pic.Length];
        float cx = r.X + r.Width / 2f, cy = r.Y + r.Height / 2f, R = r.Width / 2f;
        for (int i = 0; i < pic.Length; i++)
        {
            double a = 2 * Math.PI * i / pic.Length - Math.PI / 2, rr = R * (0.3 + 0.7 * pic[i]);
            pts[i] = new PointF(cx + (float)(rr * Math.Cos(a)), cy + (float)(rr * Math.Sin(a)));
        }
        using (var pen = new Pen(Track)) g.DrawEllipse(pen, r);
        using (var b = new SolidBrush(Color.FromArgb(110, c))) g.FillClosedCurve(b, pts);
        using (var pen = new Pen(c, Math.Max(1f, k))) g.DrawClosedCurve(pen, pts);
    }

    private static void T(Graphics g, string s, Font f, Color c, Rectangle r, TextFormatFlags a = TextFormatFlags.Left)
    {
        TextRenderer.DrawText(g, s, f, r, c, a | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
    }

    // ---- 背景をつかんで動かす。ページでは右へすばやく払うとホーム ----
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left) return;
        dragging = true;
        downAt = PointToScreen(e.Location);
        winAt = Location;
        downTick = Environment.TickCount;
    }
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (!dragging) return;
        Point p = PointToScreen(e.Location);
        Location = new Point(winAt.X + p.X - downAt.X, winAt.Y + p.Y - downAt.Y);
    }
    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (!dragging) return;
        dragging = false;
        Point p = PointToScreen(e.Location);
        int dx = p.X - downAt.X, dy = p.Y - downAt.Y;
        if (app.S.SwipeBack && !app.AtHome && dx > S(60f) && Math.Abs(dy) < dx / 2 && Environment.TickCount - downTick < 400)
        {
            Location = winAt;
            app.GoHome();
            return;
        }
        if (dx == 0 && dy == 0) return;
        app.S.X = Left; app.S.Y = Top; app.S.Save();
    }

    // 暗い地に白字
    private static readonly Color Bg = Color.FromArgb(28, 28, 30);
    private static readonly Color Box = Color.FromArgb(44, 44, 48);
    private static readonly Color AppearBg = Color.FromArgb(72, 62, 16);
    private static readonly Color Face = Color.FromArgb(58, 58, 62);
    private static readonly Color Edge = Color.FromArgb(78, 78, 84);
    private static readonly Color Track = Color.FromArgb(70, 70, 76);
    private static readonly Color Ink = Color.FromArgb(242, 242, 247);
    private static readonly Color HintInk = Color.FromArgb(210, 210, 215);
    private static readonly Color Sub = Color.FromArgb(152, 152, 158);
    private static readonly Color Dim = Color.FromArgb(96, 96, 102);
    private static readonly Color Blue = Color.FromArgb(10, 132, 255);
    private static readonly Color Green = Color.FromArgb(48, 209, 88);
    private static readonly Color GreenDark = Color.FromArgb(30, 120, 60);
    private static readonly Color Orange = Color.FromArgb(255, 159, 10);
    private static readonly Color Red = Color.FromArgb(255, 69, 58);
    private static readonly Color Yellow = Color.FromArgb(255, 214, 10);
}
