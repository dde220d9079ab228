/*
 * Holds the update public key and the manifest fields, and shows a dialog that asks whether to
 * install a newer version. The update button disables both buttons and runs Updater.Download on a
 * thread-pool thread. The result comes back to the UI thread through BeginInvoke. On success the
 * staged file path goes into StagedPath and the dialog closes with DialogResult.OK. On failure the
 * error is shown in red and the buttons come back as a retry. While a download runs, the dialog
 * cannot be closed.
 */
using System;
using System.Windows.Forms;

/// <summary>
/// The RSA public key parts are stored as bytes decoded from Base64. Updater.Check uses them when
/// no key is passed in.
/// </summary>
static class UpdateKey
{
    public const string Fingerprint = "07184F54E205868E";
    public static readonly byte[] Modulus = System.Convert.FromBase64String(
        "tDMn/IFKkNnEKodvOxkvl7ZV/yOg2WClqV1xYS2RfWzH198oLqHmHGkUBUlWQ7AiGbOTQ725w6CGX2daIyK8mESVHZqDZx+AKJaNXmaHCVR/rSr6nLePbspiLqlnLeC8lrIdtwMe+J0fyj06ZYfP1oLkBQNrwlgFF153RJ6q7nntP9Y0KxTWFGTFskXYmbPRUPjAUfpfGqjtlfOMqFMbDNVXGFk1kM8/NdSASUspMw6AC46wG44MaJic+Y3ksYw4U1THh2kz5LseCzlunBDQkDAWwVuxWIdiZglvKg54zQIFwJJ8D89ysMq05nKQmTFl4Y/H2O3tyjp/to375j+WSAvwJ9WNu8vOTmmD643MNHEav4fFYq0MSpI7o0eZdosIoejNVl231K6SoxChNb0qQMt7zEQUBvLPrDu1iTym+/GiVjeGKuhoe0ogBYOBByMjpA0BroHcv9AXomKE/FEXpq3nD705WInuzLVhYprpxHywgL9lwPTvN+BPpOEQYSZX");
    public static readonly byte[] Exponent = System.Convert.FromBase64String(
        "AQAB");
}

/// <summary>
/// Fields read from the update manifest by Updater.ParseAndVerify; Version, Sha256 and Size are the
/// values joined by Updater.SignedText.
/// </summary>
class UpdateInfo
{
    public string Version;
    public string Sha256;
    public string Sig;      // UpdateKey.Modulus / Exponent の鍵に対応する署名
    public string Notes;
    public long Size;
}

class UpdatePrompt : Form
{
    readonly UpdateInfo info;
    /// <summary>
    /// Only changes the wording, adding a note that the counting state carries over.
    /// </summary>
    readonly bool fighting;
    readonly Label status;
    readonly Button go;
    readonly Button later;
    /// <summary>
    /// Set only after a successful download, just before the dialog closes with OK, so the caller
    /// reads it afterward.
    /// </summary>
    public string StagedPath;
    /// <summary>
    /// True while a download runs. It blocks the later button, Escape through CancelButton, and any
    /// close.
    /// </summary>
    bool busy;

    public UpdatePrompt(UpdateInfo info, bool fighting)
    {
        this.info = info;
        this.fighting = fighting;
        Text = "更新";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new System.Drawing.Font("Yu Gothic UI", 10f);
        BackColor = System.Drawing.Color.White;
        TopMost = true;   // 用事の途中でも、目につくところに出しておきます
        // A failed icon lookup is ignored so the dialog still opens.
        try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch {}

        var box = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(18),
                                         ColumnCount = 1, AutoSize = true };
        box.Controls.Add(new Label {
            Text = "新しい版 " + info.Version + " があります（いまは " + Installer.Version + "）",
            AutoSize = true, Font = new System.Drawing.Font("Yu Gothic UI", 12f, System.Drawing.FontStyle.Bold),
            Margin = new Padding(0, 0, 0, 8) });
        // Notes, when present, are shown above the fixed explanation, separated by a blank line.
        string notes = string.IsNullOrEmpty(info.Notes) ? "" : info.Notes + "\n\n";
        box.Controls.Add(new Label {
            Text = notes + "更新すると、ウィンドウがいったん閉じて、新しい版で開きます" +
                   (fighting ? "（数えている状態は引き継がれます）" : ""),
            AutoSize = true, MaximumSize = new System.Drawing.Size(460, 0),
            ForeColor = System.Drawing.Color.FromArgb(74, 74, 79),
            Margin = new Padding(0, 0, 0, 10) });
        // Starts empty; Go writes progress into it in grey and errors in red.
        status = new Label { Text = "", AutoSize = true,
                             ForeColor = System.Drawing.Color.FromArgb(200, 40, 30),
                             MaximumSize = new System.Drawing.Size(460, 0),
                             Margin = new Padding(0, 0, 0, 8) };
        box.Controls.Add(status);

        // With right-to-left flow, the first-added button, update, sits at the right edge.
        var row = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft,
                                        AutoSize = true, Dock = DockStyle.Fill };
        go = new Button { Text = "更新する", AutoSize = true, Padding = new Padding(12, 4, 12, 4) };
        later = new Button { Text = "あとで", AutoSize = true, Padding = new Padding(8, 4, 8, 4) };
        go.Click += delegate { Go(); };
        later.Click += delegate { if (!busy) Close(); };
        row.Controls.Add(go);
        row.Controls.Add(later);
        box.Controls.Add(row);
        Controls.Add(box);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        // Enter runs the update and Escape acts as later.
        AcceptButton = go;
        CancelButton = later;
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (busy) e.Cancel = true;   // 受け取っている最中は閉じません
        base.OnFormClosing(e);
    }

    void Go()
    {
        // Stops a second start, for example when Enter is pressed again before the buttons are
        // disabled.
        if (busy) return;
        busy = true;
        go.Enabled = false;
        later.Enabled = false;
        status.ForeColor = System.Drawing.Color.FromArgb(74, 74, 79);
        status.Text = "ダウンロードして確かめています…";
        // The download runs off the UI thread so the window keeps responding; only the BeginInvoke
        // callback touches controls.
        System.Threading.ThreadPool.QueueUserWorkItem(delegate {
            string err;
            // Download returns null and sets err on any failure.
            string path = Updater.Download(info, out err, null);
            try {
                BeginInvoke((Action)(() => {
                    // busy is cleared before Close, because OnFormClosing would otherwise cancel
                    // the close.
                    busy = false;
                    if (path == null)
                    {
                        status.ForeColor = System.Drawing.Color.FromArgb(200, 40, 30);
                        status.Text = "更新しませんでした: " + err + "\nいまの版はそのまま使えます。";
                        go.Enabled = true;
                        later.Enabled = true;
                        go.Text = "もう一度";
                        return;
                    }
                    StagedPath = path;
                    DialogResult = DialogResult.OK;
                    Close();
                }));
            }
            catch { }
        });
    }
}
