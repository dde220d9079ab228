/*
 * Connects settings, the press-timing Controller, license checks, voice recognition, global
 * hotkeys, the party link, the tray icon and the overlay window into one running app. Background
 * work (update checks, license calls, party creation, voice and party events) hands its results
 * back through Invoke, which queues them onto the overlay's UI thread, so the fields below are
 * read and written there. Every press source (overlay, hotkey, voice) ends in PressKey, which
 * consults LockText before calling Ctrl.Press. AtHome and AtCalls decide which hotkeys are
 * registered and whether voice listens. Party traffic is dictionaries keyed by "type", and
 * incoming room state is reconciled in OnPartyState.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

/// <summary>
/// アプリの中心。画面・設定・音声・トレイをつなぐ。
///
/// スレッドの約束:
///   ・押す判断（Controller）と設定を書くのは UI スレッドだけ
///   ・音声と更新の確認は裏で動く。結果は必ず Invoke して UI スレッドで扱う
/// </summary>
class AppMain : ApplicationContext {
    public readonly Settings S;
    public readonly Controller Ctrl;
    public readonly LicenseManager Lic;
    private readonly Voice voice = new Voice();
    private readonly Overlay overlay;
    private readonly Hotkeys hotkeys;
    /// <summary>
    /// Hotkey slots 1–4 whose registration failed on the last ApplyHotkeys pass; rebuilt from
    /// scratch each pass and read by KeyFailed, KeyLabel and StatusSig.
    /// </summary>
    private readonly HashSet<int> keyFailed = new HashSet<int>();
    public readonly HeardLog Heard;
    private readonly NotifyIcon tray;
    private SettingsForm settingsForm;
    private ToolStripMenuItem miShow, miThrough;
    /// <summary>パーティー状態。UI スレッドで触る（約束）</summary>
    public readonly PartyLink Party = new PartyLink();
    private PartyForm partyForm;
    public string PartyMessage = "";
    /// <summary>
    /// True from the moment a leave confirmation is queued until it finishes; stops a second prompt
    /// and makes PartyOpen report true meanwhile.
    /// </summary>
    private bool leaveAsking;
    /// <summary>
    /// Reset by JoinParty and set by the first room state after it, so OnPartyState can treat that
    /// first arrival specially for a leader.
    /// </summary>
    private bool partyArrived;
    /// <summary>仲間の声を鳴らした直後は、自分のマイクで拾ったその声を送り返さない</summary>
    private double echoUntil;
    /// <summary>送った声ごとの、届いた知らせを待つタイマー</summary>
    private readonly Dictionary<string, Timer> sayWait = new Dictionary<string, Timer>();

    /// <summary>聞いた声（状態表示用）。UI スレッドで触る</summary>
    public string LastHeard = "";
    public string CallsHeard = "";
    public string UpdateStatus = "";
    public string LicenseMessage = "";
    /// <summary>
    /// Single-flight guard shared by RefreshLicense, ActivateLicense and ReleaseLicense; while set,
    /// LockText shows "checking" instead of "connect to the net".
    /// </summary>
    private bool licChecking;

    public bool AtHome { get; private set; }
    public bool AtCalls { get; private set; }
    public Overlay OverlayForTest { get { return overlay; } }

    public AppMain(bool test = false) {
        // Loaded first because every later step, including the Controller and the callbacks below,
        // reads S.
        S = Settings.Load();
        Lic = new LicenseManager(Path.Combine(Settings.Dir, "license.json"), null, null, null);
        Ctrl = new Controller(S);
        // Starts on the home screen unless the Controller reports it is already active.
        AtHome = !Ctrl.Active;
        Ctrl.OnCue = th => { if (S.Sound) Sound.Cue(th, S.Volume); };
        // Returns 0 when sound is off or the call voice is "off", so the Controller plans no
        // spoken length in those cases.
        Ctrl.SpeakLen = id => S.Sound && S.CallVoice != "off" ? Sound.SayLength(S.CallVoice, id) : 0d;
        Ctrl.OnSpeak = (id, delay) => Sound.SayIn(S.CallVoice, id, delay, S.Volume);
        // Read once; later voice toggles and restarts test this copy.
        VoiceAvailable = Voice.Available;
        overlay = new Overlay(this);
        hotkeys = new Hotkeys();
        hotkeys.Pressed += OnHotkey;
        // Tunes recognition before any listening starts, so the first session already uses the
        // stored sensitivity.
        ApplyVoiceStrict();
        // Voice events are raised off the UI thread, so each one is marshalled through Invoke
        // before touching state.
        voice.Heard += (key, start, text) => Invoke(() => OnVoice(key, start, text));
        voice.Rejected += text => Invoke(() => {
            LastHeard = text;
            if (settingsForm != null && !settingsForm.IsDisposed) settingsForm.RefreshStatus();
        });
        Heard = new HeardLog(S);
        // Log entries are tagged "party" on the calls screen and with the current tool id
        // otherwise.
        voice.Logged += (raw, keys, reason, conf) => Invoke(() => Heard.Record(AtCalls ? "party" : Ctrl.Tool.Id, raw, keys, reason, conf, S.VoiceSens));
        Ctrl.Party = Party;
        Party.State += st => Invoke(() => OnPartyState(st));
        Party.StatusChanged += status => Invoke(RefreshParty);
        Party.ErrorCode += c => Invoke(() => OnPartyError(c));
        Party.Said += id => Invoke(() => OnPartySaid(id));
        Party.Delivered += (id, n) => Invoke(() => OnPartyDelivered(id, n));
        Party.Closed += (code, text) => Invoke(() => {
            // Clearing the saved code and token stops the constructor from rejoining this room on
            // the next start.
            S.PartyCode = ""; S.PartyToken = ""; S.Save();
            PartyMessage = text;
            // Only close code 4410 also gets a message shown through the Controller; other closes
            // only set PartyMessage.
            if (code == 4410) Ctrl.Say(text, 5);
            RefreshParty();
        });

        // The tray icon stays hidden in test mode.
        tray = new NotifyIcon { Text = "ギミックタイマー", Visible = !test };
        // Falls back to the generic application icon if the executable's icon cannot be read.
        try { tray.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
        catch { tray.Icon = SystemIcons.Application; }
        var menu = new ContextMenuStrip();
        miShow = new ToolStripMenuItem("ウィンドウを出す", null, delegate {
            if (overlay.Visible) { HideOverlay(); return; }
            ShowOverlay();
        });
        miThrough = new ToolStripMenuItem("表示だけ（クリックをゲームに通す）", null, delegate { SetClickThrough(!S.ClickThrough); });
        menu.Items.Add(miShow);
        menu.Items.Add(miThrough);
        menu.Items.Add(new ToolStripMenuItem("ホーム", null, delegate { ShowOverlay(); GoHome(); }));
        menu.Items.Add(new ToolStripMenuItem("パーティー…", null, delegate { ShowOverlay(); OpenParty(); }));
        menu.Items.Add(new ToolStripMenuItem("設定…", null, delegate { OpenSettings(); }));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(new ToolStripMenuItem("終了", null, delegate { Quit(); }));
        // Menu text and the check mark are refreshed each time the menu opens, so they track
        // changes made elsewhere.
        menu.Opening += delegate {
            miShow.Text = overlay.Visible ? "ウィンドウを隠す" : "ウィンドウを出す";
            miThrough.Checked = S.ClickThrough;
        };
        tray.ContextMenuStrip = menu;
        tray.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) ShowOverlay(); };
        // Clicking the balloon offers the update only when a version is still waiting; other
        // balloons do nothing on click.
        tray.BalloonTipClicked += delegate { if (pendingUpdate != null) OfferUpdate(); };

        ApplyHotkeys();
        // Applies the license to the restored strength before anything is shown.
        EnsureAllowedStrength();
        // Test mode stops here, before timers, voice, party rejoin and update checks;
        // CreateControl gives the hidden overlay a handle so Invoke's BeginInvoke can work.
        if (test) { overlay.CreateControl(); return; }
        overlay.Show();
        overlay.RefreshView();

        // ライセンスは起動してすぐに一度、あとは1分ごとに見直す
        var licFirst = new Timer { Interval = 300 };
        licFirst.Tick += delegate { licFirst.Stop(); licFirst.Dispose(); RefreshLicense(false); };
        licFirst.Start();
        // Counts minute ticks; at tick 30 the log check runs, at 60 both Touch and the log check,
        // and so on.
        int licTicks = 0;
        var minute = new Timer { Interval = 60000 };
        Heard.CheckAsync();
        // Writes buffered heard-log entries every 8 seconds.
        var flush = new Timer { Interval = 8000 };
        flush.Tick += delegate { Heard.Flush(); };
        flush.Start();
        minute.Tick += delegate {
            if (++licTicks % 60 == 0) Lic.Touch();
            if (licTicks % 30 == 0) Heard.CheckAsync();
            // Once the time since the last check exceeds LicenseRetryMs, a full refresh runs
            // (ending in ApplyLicense); otherwise the cached result is re-applied. With an invalid
            // policy the limit is 60000, so every minute tick retries.
            if (LicenseManager.LocalNow() - Lic.LastCheck > LicenseRetryMs) { RefreshLicense(false); return; }
            ApplyLicense();
        };
        minute.Start();

        // Listening starts at launch only when enabled, available and not on the home screen.
        if (S.Voice && VoiceAvailable && !AtHome) StartVoice();
        // Rejoins the saved room only when the saved code has the four-digit shape.
        if (IsPartyCode(S.PartyCode)) Party.Join(S.PartyCode, S.PartyToken);   // 再起動しても同じ部屋へ戻る
        if (Environment.GetCommandLineArgs().Length > 1 && Environment.GetCommandLineArgs()[1] == "--welcome")
            tray.ShowBalloonTip(5000, "ギミックタイマー", "デスクトップとスタートメニューに追加しました", ToolTipIcon.Info);
        // Update handling runs only for the installed copy: leftovers are cleaned, then a one-shot
        // check fires after 10 seconds if enabled and more than 72000 Clock units have passed
        // since the last successful check.
        if (Installer.RunningInstalled) {
            Updater.CleanUp();
            var first = new Timer { Interval = 10000 };
            first.Tick += delegate {
                first.Stop(); first.Dispose();
                if (S.UpdateCheck && Controller.Clock() - S.LastUpdateCheck > 72000) CheckForUpdate(false);
            };
            first.Start();
        }
    }

    // ---------- 更新 ----------

    private bool checking, updateOpen;
    /// <summary>見つけて、待っている版（入れ直すための情報）</summary>
    private UpdateInfo pendingUpdate;
    /// <summary>入れられる版を見つけているかどうか</summary>
    public bool UpdateReady { get { return pendingUpdate != null; } }

    /// <summary>
    /// A manual check also reports through a balloon; an automatic one stays quiet except for a new
    /// version. The network call runs on the thread pool and its result is handled back on the UI
    /// thread.
    /// </summary>
    public void CheckForUpdate(bool manual) {
        if (!Installer.RunningInstalled) {
            UpdateStatus = "インストールした版だけ、更新を確認できます";
            RefreshSettingsStatus();
            if (manual) Notify("インストールした版だけ、更新を確認できます。");
            return;
        }
        // A second request while one is running is dropped, not queued.
        if (checking) return;
        checking = true;
        UpdateStatus = "確認しています…";
        RefreshSettingsStatus();
        System.Threading.ThreadPool.QueueUserWorkItem(_ => {
            UpdateResult r = Updater.Check(Installer.Version, null, null, null);
            Invoke(() => {
                checking = false;
                // A failed check does not record its time, so the next start checks again.
                if (r.State != UpdateResult.Kind.Failed) { S.LastUpdateCheck = Controller.Clock(); S.Save(); }
                if (r.State == UpdateResult.Kind.Available) {
                    pendingUpdate = r.Info;
                    UpdateStatus = "新しい版 " + r.Info.Version + " があります";
                    if (manual) OfferUpdate();
                    else if (!Ctrl.Active && S.SeenUpdate != r.Info.Version) {
                        S.SeenUpdate = r.Info.Version; S.Save();
                        tray.ShowBalloonTip(6000, "ギミックタイマー", "新しい版 " + r.Info.Version + " があります（ウィンドウの「更新」）", ToolTipIcon.Info);
                    }
                } else if (r.State == UpdateResult.Kind.None) {
                    UpdateStatus = "最新です（" + Installer.Version + "）";
                    if (manual) Notify("いまの版が最新です（" + Installer.Version + "）。");
                } else {
                    UpdateStatus = r.Error;
                    if (manual) Notify("更新を確認できませんでした。" + r.Error);
                }
                RefreshSettingsStatus();
                overlay.RefreshView();
            });
        });
    }
    private void Notify(string text) {
        tray.ShowBalloonTip(4000, "ギミックタイマー", text, ToolTipIcon.Info);
    }
    private void RefreshSettingsStatus() {
        if (settingsForm != null && !settingsForm.IsDisposed) settingsForm.RefreshStatus();
    }
    /// <summary>入れる前の確認。開いている間は二つ目を出さない</summary>
    public void OfferUpdate() {
        // updateOpen blocks a second dialog while one is modal; the finally clears it even if the
        // dialog throws.
        UpdateInfo info = pendingUpdate;
        if (info == null || updateOpen) return;
        updateOpen = true;
        try {
            using (var prompt = new UpdatePrompt(info, Ctrl.Active)) {
                if (prompt.ShowDialog() == DialogResult.OK && prompt.StagedPath != null) {
                    // State and settings are saved before launching the new version; Quit runs
                    // only if the launch succeeded, otherwise the current copy keeps running.
                    Ctrl.Persist();
                    S.Save();
                    if (Updater.Launch(prompt.StagedPath)) Quit();
                    else MessageBox.Show("新しい版を開始できませんでした。いまの版はそのまま使えます。", "ギミックタイマー", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
            }
        } finally { updateOpen = false; }
    }

    /// <summary>UI スレッドで動かす（画面が閉じていたら何もしない）</summary>
    public void Invoke(Action a) {
        // After the overlay is disposed (for example after Quit) callbacks are silently dropped.
        // Off the UI thread the action is queued with BeginInvoke and this returns at once; on the
        // UI thread it runs immediately.
        if (overlay.IsDisposed) return;
        if (overlay.InvokeRequired) { overlay.BeginInvoke(a); return; }
        a();
    }

    // ---------- ライセンス ----------

    public bool Allowed(string toolId, string strengthId) { return Lic.Allowed(toolId + ":" + strengthId); }

    /// <summary>
    /// Null means pressing is allowed. A stopped license and a blocked version lock every strength;
    /// rollback and policy messages only appear when the current tool and strength pair is not
    /// allowed.
    /// </summary>
    public string LockText { get {
        if (Lic.Stopped) return "いまは使えません";
        if (Lic.VersionBlocked) return "この版は使えなくなりました";
        if (!Allowed(Ctrl.Tool.Id, Ctrl.Strength.Id)) {
            if (Lic.Rollback) return "パソコンの時計が戻っています";
            if (!Lic.PolicyValid) return !licChecking ? "ネットにつないでください" : "確認しています…";
            return "ライセンスが必要です";
        }
        return null;
    } }
    public string LockHint { get {
        if (Lic.Stopped) return Lic.Policy.Message != "" ? Lic.Policy.Message : "配布元が止めています";
        if (Lic.VersionBlocked) return "新しい版に更新してください（右下のアイコン → 更新を確認）";
        if (!Lic.PolicyValid && !Lic.Rollback) return "使えるかどうかを確認します（自動でやり直します）";
        return "設定 → ライセンス";
    } }

    /// <summary>いまの強さが使えなければ、使える中でいちばん後ろの強さへ下げる</summary>
    private void EnsureAllowedStrength() {
        // Pairs are checked as "toolId:strengthId" strings by Allowed.
        if (Allowed(Ctrl.Tool.Id, Ctrl.Strength.Id)) return;
        // FindLast takes the last allowed strength in list order; e.g. with strengths 1, 2, 3,
        // current 3 and only 1 and 2 allowed, it switches to 2. If none is allowed the strength is
        // left unchanged.
        StrengthDef st = Ctrl.Tool.Strengths.FindLast(x => Allowed(Ctrl.Tool.Id, x.Id));
        if (st != null) Ctrl.SetStrength(st.Id);
    }
    /// <summary>
    /// Milliseconds between license checks: 1 minute while the policy is invalid, 5 minutes when
    /// stopped or version-blocked, 1 hour otherwise.
    /// </summary>
    public double LicenseRetryMs { get { return !Lic.PolicyValid ? 60000 : Lic.Stopped || Lic.VersionBlocked ? 300000 : 3600000; } }

    private void ApplyLicense() {
        EnsureAllowedStrength();
        overlay.RefreshView();
        if (settingsForm != null && !settingsForm.IsDisposed) settingsForm.RefreshStatus();
        // A blocked version triggers an automatic update check unless an update is already
        // waiting; the checking flag in CheckForUpdate prevents repeats.
        if (Lic.VersionBlocked && Installer.RunningInstalled && pendingUpdate == null) CheckForUpdate(false);
    }
    /// <summary>
    /// The network refresh runs on the thread pool; a manual refresh reports the last error, or the
    /// first line of the status text when there is none.
    /// </summary>
    public void RefreshLicense(bool manual) {
        if (licChecking) return;
        licChecking = true;
        LicenseMessage = "確認しています…";
        if (settingsForm != null && !settingsForm.IsDisposed) settingsForm.RefreshStatus();
        System.Threading.ThreadPool.QueueUserWorkItem(_ => {
            Lic.Refresh();
            Invoke(() => {
                licChecking = false;
                LicenseMessage = "";
                ApplyLicense();
                if (manual) Notify(Lic.LastError != "" ? Lic.LastError : "確認しました。" + Lic.StatusText().Split('\n')[0]);
            });
        });
    }
    /// <summary>
    /// The policy is refreshed only after a successful activation; a non-null error string becomes
    /// the visible message.
    /// </summary>
    public void ActivateLicense(string key) {
        if (licChecking) return;
        licChecking = true;
        LicenseMessage = "登録しています…";
        if (settingsForm != null && !settingsForm.IsDisposed) settingsForm.RefreshStatus();
        System.Threading.ThreadPool.QueueUserWorkItem(_ => {
            string err = Lic.Activate(key);
            if (err == null) Lic.Refresh();
            Invoke(() => {
                licChecking = false;
                LicenseMessage = err == null ? "登録しました" : err;
                ApplyLicense();
            });
        });
    }
    public void ReleaseLicense() {
        if (licChecking) return;
        licChecking = true;
        System.Threading.ThreadPool.QueueUserWorkItem(_ => {
            Lic.Release();
            Invoke(() => {
                licChecking = false;
                LicenseMessage = "この PC の登録を外しました";
                ApplyLicense();
            });
        });
    }

    // ---------- 押す ----------

    /// <summary>押してよいか確かめてから押す</summary>
    private void PressKey(string key, double toShow, bool byVoice) {
        // Keys the current tool does not have are ignored without any message.
        if (!Ctrl.HasMove(key)) return;
        string locked = LockText;
        // When locked, the reason and its hint are shown and nothing is pressed.
        if (locked != null) { Ctrl.Say(locked + "（" + LockHint + "）", 4); overlay.RefreshView(); return; }
        // The overlay flashes only when the Controller accepted the press.
        if (Ctrl.Press(key, toShow, byVoice)) overlay.Flash(key);
    }
    public void PressFromOverlay(string key) { PressKey(key, Controller.Clock(), false); }
    public void PressFromOverlay(string key, double t) { PressKey(key, t, false); }
    public void ResetFromOverlay() {
        Ctrl.Reset(false);
        overlay.Flash("reset");
    }
    private void OnHotkey(int id) {
        // Slot 4 resets; slots 1–3 map by position onto the tool's move keys. For a tool with two
        // moves, slot 3 is ignored here and ApplyHotkeys never registers it.
        double now = Controller.Clock();
        if (id == 4) { ResetFromOverlay(); return; }
        string[] moves = Ctrl.Tool.MoveKeys;
        if (id >= 1 && id <= moves.Length) PressKey(moves[id - 1], now, false);
    }
    private void OnVoice(string key, DateTime start, string text) {
        LastHeard = text;
        // Voice reset passes true, while the overlay and hotkey reset passes false.
        if (key == "reset") { Ctrl.Reset(true); overlay.Flash("reset"); }
        else if (key.StartsWith("say_")) SpeakToParty(key.Substring(4), false);
        else if (Ctrl.SelfEcho(key, Controller.ToClock(start))) { Ctrl.Say("この端末で鳴った声なので押しません", 2); overlay.RefreshView(); }
        else PressKey(key, Controller.ToClock(start), true);
        if (settingsForm != null && !settingsForm.IsDisposed) settingsForm.RefreshStatus();
    }

    /// <summary>強さを変える。パーティーではリーダーだけが決め、仲間にも送る</summary>
    public void SetStrength(string id) {
        // Only a party member who is not the leader is refused, and only once a room state has
        // arrived.
        if (Party.Active && Party.Last != null && !Party.Leader) { Ctrl.Say("強さはリーダーが決めます", 2); overlay.RefreshView(); return; }
        if (!Allowed(Ctrl.Tool.Id, id) && !Lic.VersionBlocked) {
            StrengthDef st = Ctrl.Tool.Strength(id);
            Ctrl.Say("強さ" + st.Name + "は有料プランで使えます（設定 → ライセンス）", 4);
            overlay.RefreshView();
            return;
        }
        Ctrl.SetStrength(id);
        // In a party the new strength is also sent so members follow.
        if (Party.Active) Party.Send(new Dictionary<string, object> { { "type", "strength" }, { "strength", id } });
        Ctrl.Say("強さ" + Ctrl.Strength.Name, 2);
        overlay.RefreshView();
        if (settingsForm != null && !settingsForm.IsDisposed) settingsForm.RefreshStatus();
    }

    public void OpenTool(ToolDef t) { OpenTool(t, false); }
    /// <summary>画面を開く。パーティーではリーダーが開くとみんなを呼び、仲間はリーダーの画面に合わせる</summary>
    private void OpenTool(ToolDef t, bool fromParty) {
        if (!fromParty && Party.Active && Party.Last != null) {
            string roomTool = Party.RoomTool;
            ToolDef room = null;
            foreach (ToolDef c in ToolDef.All) if (c.Id == roomTool) room = c;
            if (Party.Leader) {
                if (roomTool != t.Id) {
                    // Settings are saved only when the tool really changes.
                    if (Ctrl.Tool != t) { Ctrl.SetTool(t, true); S.Save(); }
                    EnsureAllowedStrength();
                    var presses = Ctrl.LocalPresses();
                    Party.Send(new Dictionary<string, object> { { "type", "tool" }, { "tool", t.Id }, { "strength", Ctrl.Strength.Id } });
                    foreach (var p in presses)
                        Party.Send(new Dictionary<string, object> { { "type", "press" }, { "key", p.Key }, { "local", p.Value } });
                    Ctrl.Say("みんなを「" + t.HomeName + "」に呼びました", 3);
                }
            } else if (room != null && room != t) {
                Ctrl.Say("リーダーの画面に合わせています", 3);
                t = room;
            }
        }
        AtHome = false; AtCalls = false;
        if (Ctrl.Tool != t) { Ctrl.SetTool(t, true); S.Save(); }
        EnsureAllowedStrength();
        ApplyHotkeys();
        if (S.Voice && VoiceAvailable) StartVoice();
        overlay.ApplySize();
        overlay.RefreshView();
        if (settingsForm != null && !settingsForm.IsDisposed) settingsForm.RefreshStatus();
    }
    public void OpenCalls() {
        AtHome = false; AtCalls = true;
        // Only the leader moves the room to the calls screen, with strength "1", and only if the
        // room is not already there.
        if (Party.Active && Party.Last != null && Party.Leader && Party.RoomTool != "party")
            Party.Send(new Dictionary<string, object> { { "type", "tool" }, { "tool", "party" }, { "strength", "1" } });
        ApplyHotkeys();
        if (S.Voice && VoiceAvailable) StartVoice();
        overlay.ApplySize();
        overlay.RefreshView();
        if (settingsForm != null && !settingsForm.IsDisposed) settingsForm.RefreshStatus();
    }

    /// <summary>ホットキーの登録に失敗した番号</summary>
    public bool KeyFailed(int slot) { return keyFailed.Contains(slot); }

    /// <summary>登録できたキーだけを表示用のラベルにする（登録できなかったものは空）</summary>
    public string KeyLabel(int slot) {
        // Index 0 is a placeholder so slot numbers 1–4 index directly; e.g. "Ctrl+NumPad1" becomes
        // "^Num1".
        string s = new[] { "", S.Key1, S.Key2, S.Key3, S.KeyReset }[slot];
        // Empty, the "none" choice and failed slots all give an empty label.
        if (string.IsNullOrEmpty(s) || s == "なし" || keyFailed.Contains(slot)) return "";
        return s.Replace("Ctrl+", "^").Replace("NumPad", "Num");
    }
    // ---------- 音声 ----------

    public readonly bool VoiceAvailable;
    /// <summary>仲間から届いた声を状態欄に出しておく時刻</summary>
    public double CallsHeardUntil;
    private string voiceError = "";

    private void StartVoice() {
        // The voice session is built for the current tool and whether the calls screen is open, so
        // it is restarted on every screen change.
        string error = voice.Start(Ctrl.Tool, true, S.Mic, AtCalls);
        voiceError = error ?? "";
        if (error != null) {
            // On failure voice is switched off and saved, so it is not retried at the next start,
            // and the error stays shown for 6.
            S.Voice = false;
            S.Save();
            Ctrl.Say(error, 6);
            return;
        }
        Ctrl.Say("音声認識: オン", 2);
    }

    /// <summary>聞き取りを本気にする強さとマイクの感度を、いまの設定で反映する</summary>
    public void ApplyVoiceStrict() {
        // Higher sensitivity loosens both thresholds; e.g. VoiceSens 0.75 gives 0.15 and 10, and 1
        // gives 0 and 0.
        voice.Tune((1 - S.VoiceSens) * 0.6, (int)Math.Round((1 - S.VoiceSens) * 40),
                   MicGain.MaxGainFor(S.VoiceSens));
    }

    public void ToggleVoice() {
        if (!VoiceAvailable) return;
        S.Voice = !S.Voice;
        S.Save();
        // Turning voice on at home only saves the setting; listening begins when a tool or the
        // calls screen opens.
        if (S.Voice) { if (!AtHome) StartVoice(); }
        else { voice.Stop(); Ctrl.Say("音声認識: オフ", 2); }
        overlay.RefreshView();
        if (settingsForm != null && !settingsForm.IsDisposed) settingsForm.RefreshStatus();
    }
    /// <summary>マイクの名前（聞いているときだけ）</summary>
    public string VoiceMicLabel { get { return voice.Running ? voice.MicLabel + (voice.MicMissing ? "（選んだマイクが見つからないので標準のマイク）" : "") : ""; } }

    public void RestartVoice() { if (S.Voice && VoiceAvailable && !AtHome) StartVoice(); if (settingsForm != null && !settingsForm.IsDisposed) settingsForm.RefreshStatus(); }
    public bool VoiceRunning { get { return voice.Running; } }

    // ---------- ホットキー ----------

    public void SuspendHotkeys() { hotkeys.UnregisterAll(); }

    /// <summary>ガイドを開いているか</summary>
    public bool GuideOpen;
    public bool PartyBusy { get; private set; }
    public void ApplyHotkeys() {
        keyFailed.Clear();
        // Everything is unregistered first so repeated calls never double-register, and nothing is
        // registered at home or on the calls screen.
        hotkeys.UnregisterAll();
        if (AtHome || AtCalls) { overlay.RefreshView(); return; }
        string[] keys = { "", S.Key1, S.Key2, S.Key3, S.KeyReset };
        int mv = Ctrl.Tool.MoveKeys.Length;
        for (int slot = 1; slot <= 4; slot++) {
            // Move slots beyond the tool's move count are skipped; the reset slot 4 is always
            // tried.
            if (slot <= 3 && slot > mv) continue;       // 使わない足のキーは登録しない
            if (!hotkeys.Register(slot, keys[slot])) keyFailed.Add(slot);
        }
        overlay.RefreshView();
    }

    // ---------- パーティー ----------

    private static bool IsPartyCode(string c) {
        // Accepts exactly four characters that char.IsDigit accepts; anything else, including
        // null, is not a party code.
        return c != null && c.Length == 4 && char.IsDigit(c[0]) && char.IsDigit(c[1]) && char.IsDigit(c[2]) && char.IsDigit(c[3]);
    }
    public bool PartyOpen { get { return leaveAsking || partyForm != null && !partyForm.IsDisposed && partyForm.Visible; } }
    public void OpenParty() {
        PartyMessage = "";
        if (partyForm == null || partyForm.IsDisposed) {
            partyForm = new PartyForm(this);
            // Hotkeys are registered again when the party window closes.
            partyForm.FormClosed += delegate { partyForm = null; ApplyHotkeys(); };
            partyForm.Show();
        }
        partyForm.RefreshUi();
        partyForm.Activate();
    }
    private bool LicenseBlocks() {
        // Party actions need a valid policy that is neither stopped nor version-blocked; otherwise
        // the reason goes to PartyMessage.
        if (Lic.PolicyValid && !Lic.Stopped && !Lic.VersionBlocked) return false;
        PartyMessage = Lic.Stopped ? "いまは使えません" : Lic.VersionBlocked ? "この版は使えなくなりました" : "ネットにつないでください";
        RefreshParty();
        return true;
    }
    private void RefreshParty() {
        overlay.RefreshView();
        if (partyForm != null && !partyForm.IsDisposed) partyForm.RefreshUi();
    }
    /// <summary>部屋を作って入る。いまの画面と押した記録を持ち込む</summary>
    public void CreateParty() {
        // PartyBusy stops a second create while one is in flight.
        if (PartyBusy) return;
        if (LicenseBlocks()) return;
        PartyBusy = true;
        PartyMessage = "";
        RefreshParty();
        // From home or the calls screen (when calls are enabled) the room opens on the calls
        // screen with strength "1" and no presses; otherwise it takes the current tool, strength
        // and local presses, read here on the UI thread before the background call.
        bool calls = ToolDef.CallsOn && (AtHome || AtCalls);
        List<KeyValuePair<string, double>> carry = calls ? new List<KeyValuePair<string, double>>() : Ctrl.LocalPresses();
        string tool = calls ? "party" : Ctrl.Tool.Id;
        string strength = calls ? "1" : Ctrl.Strength.Id;
        System.Threading.Tasks.Task.Run(() => {
            string code, token;
            string err = Online.PartyCreate(tool, strength, out code, out token);
            Invoke(() => {
                PartyBusy = false;
                if (err != null) { PartyMessage = err; RefreshParty(); return; }
                JoinParty(code, token);
                // Carried presses are sent only after a successful create and join.
                foreach (var p in carry)
                    Party.Send(new Dictionary<string, object> { { "type", "press" }, { "key", p.Key }, { "local", p.Value } });
            });
        });
    }
    /// <summary>パーティーに参加する（失敗は出来事として知らせる）</summary>
    public void JoinParty(string code, string token) {
        if (LicenseBlocks()) return;
        // A malformed code shows the 4400 close text and changes no saved state.
        if (!IsPartyCode(code)) { PartyMessage = PartyLink.CloseText[4400]; RefreshParty(); return; }
        if (string.IsNullOrEmpty(token) && S.PartyCode == code) token = S.PartyToken; // 再接続は証を使い回す
        // The code and token are saved before joining so a restart goes back to the same room.
        S.PartyCode = code; S.PartyToken = token ?? ""; S.Save();     // 再起動しても同じ部屋へ戻る
        PartyMessage = ""; partyArrived = false;
        Party.Join(code, S.PartyToken);
        RefreshParty();
    }
    /// <summary>出るか確かめてから、リーダーは解散、仲間は退室する</summary>
    public void AskLeaveParty() {
        if (!Party.Active || leaveAsking) return;
        leaveAsking = true;
        // The modal confirmation is queued rather than shown inside the caller's event;
        // Party.Active is checked again because the room may have closed meanwhile.
        overlay.BeginInvoke(new Action(() => {
            try {
                if (Party.Active) {
                    bool leader = Party.Leader;
                    if (PartyForm.ConfirmLeave(leader)) {
                        if (leader) Disband(); else LeaveParty();
                    }
                }
            } finally {
                leaveAsking = false;
                RefreshParty();
            }
        }));
    }
    private void Disband() {
        // Disbanding needs an open connection; otherwise the app only leaves.
        if (Party.Status != "open") {
            LeaveParty();
            Ctrl.Say("解散できませんでした（つながっていないので、退室だけしました）", 4);
            return;
        }
        Party.Send(new Dictionary<string, object> { { "type", "disband" } });
        // If the room is still active 3000 ms after sending disband, this device leaves on its own
        // and says disbanding failed.
        var t = new Timer { Interval = 3000 };
        t.Tick += delegate {
            t.Stop(); t.Dispose();
            if (Party.Active) {
                LeaveParty();
                Ctrl.Say("解散できませんでした（退室だけしました）", 4);
                overlay.RefreshView();
            }
        };
        t.Start();
    }
    /// <summary>部屋を出る。片づけはネットを待たない</summary>
    public void LeaveParty() {
        Party.Leave(false);
        // Clearing the saved code and token stops a rejoin at the next start.
        S.PartyCode = ""; S.PartyToken = ""; S.Save();
        Ctrl.Say("退室しました", 2);
        RefreshParty();
    }
    public void SetPartyMode(bool leaderOnly) {
        Party.Send(new Dictionary<string, object> { { "type", "mode" }, { "mode", leaderOnly ? "leader" : "all" } });
    }
    /// <summary>部屋の状態が届いたら、画面・強さ・押した記録を合わせる</summary>
    private void OnPartyState(Dictionary<string, object> st) {
        string toolId = st.ContainsKey("tool") ? Convert.ToString(st["tool"]) : "";
        string strength = st.ContainsKey("strength") ? Convert.ToString(st["strength"]) : "";
        ToolDef tool = null;
        foreach (ToolDef c in ToolDef.All) if (c.Id == toolId) tool = c;
        // Captured before partyArrived is set so only the first state after a join counts as
        // first.
        bool first = !partyArrived;
        partyArrived = true;
        // An unknown tool id changes nothing except the display.
        if (tool == null) { RefreshParty(); return; }
        // On the first state a leader already on a different tool keeps it: OpenTool without
        // fromParty sends the leader's tool and presses to the room.
        if (first && Party.Leader && !AtHome && !AtCalls && Ctrl.Tool != tool) {
            OpenTool(Ctrl.Tool);
            RefreshParty();
            return;
        }
        // Otherwise this device follows the room's tool, and a member sitting at home is pulled
        // onto it too.
        if (Ctrl.Tool != tool || AtHome && !Party.Leader) {
            OpenTool(tool, true);
            Ctrl.Say("リーダーの画面に移りました", 3);
        }
        // The room's strength is taken only if the current tool has it and the license allows it
        // for the room's tool.
        if (Ctrl.Strength.Id != strength && Ctrl.Tool.Strengths.Exists(x => x.Id == strength) && Allowed(toolId, strength))
            Ctrl.SetStrength(strength);
        Ctrl.Replay(Party.Events(st));
        RefreshParty();
    }
    private void SpeakToParty(string id, bool byHand = false) {
        string text;
        if (!ToolDef.SayText.TryGetValue(id, out text)) return;
        // Voice-triggered calls inside the echo window are dropped; calls from the overlay button
        // always go through.
        if (!byHand && Controller.Clock() < echoUntil) return;
        if (!Party.Active) {
            Ctrl.Say(byHand ? text + "（試し聞き。部屋に入ると、仲間に届きます）" : "パーティーに入ると、仲間に届きます", 3);
            if (byHand && S.Sound && S.CallVoice != "off") Sound.Say(S.CallVoice, id, S.Volume);
        } else if (Party.Locked) {
            Ctrl.Say("リーダーの操作・音声だけ反映されます", 2);
        } else {
            string sent = Party.Send(new Dictionary<string, object> { { "type", "say" }, { "id", id } });
            Ctrl.Say((byHand ? "" : "声\u3000") + text + "（" + (sent == "sent" ? "送っています" : "つなぎ直してから送ります") + "）", 3);
            Timer old;
            // Any earlier wait for the same call id is cancelled so only the newest send reports.
            if (sayWait.TryGetValue(id, out old)) { old.Stop(); old.Dispose(); }
            // If no delivery notice arrives within 3500 ms the timer removes itself and reports
            // the call as undelivered.
            var t = new Timer { Interval = 3500 };
            t.Tick += delegate {
                t.Stop(); t.Dispose();
                sayWait.Remove(id);
                Ctrl.Say("声\u3000" + text + "（届けられませんでした。つながりを確かめてください）", 4);
                overlay.RefreshView();
            };
            sayWait[id] = t;
            t.Start();
        }
        overlay.RefreshView();
    }
    private void OnPartyDelivered(string id, int n) {
        string text;
        if (!ToolDef.SayText.TryGetValue(id, out text)) return;
        Timer t;
        // Cancels the pending failure timer for this id; n is the number of members reached, with
        // 0 meaning nobody else.
        if (sayWait.TryGetValue(id, out t)) { t.Stop(); t.Dispose(); sayWait.Remove(id); }
        Ctrl.Say("声\u3000" + text + " → " + (n > 0 ? n + "人に届けました" : "ほかに誰もいません"), 3);
        overlay.RefreshView();
    }
    private void OnPartySaid(string id) {
        if (!ToolDef.SayOn(id)) return;
        string text;
        if (!ToolDef.SayText.TryGetValue(id, out text)) return;
        Ctrl.Say(text, 3);
        CallsHeard = text;
        CallsHeardUntil = Controller.Clock() + 3;
        overlay.RefreshView();
        // Sets the echo window 1.6 Clock units ahead, just before playing the call, so the
        // microphone hearing the playback does not send it back.
        echoUntil = Controller.Clock() + 1.6;
        if (S.Sound && S.CallVoice != "off") Sound.Say(S.CallVoice, id, S.Volume);
    }
    private void OnPartyError(string code) {
        if (code == "leader-only") Ctrl.Say("リーダーの操作・音声だけ反映されます", 2);
        else if (code == "nothing") Ctrl.Say("声\u3000取り消すものがありません", 3);
        overlay.RefreshView();
    }

    /// <summary>表示を描き直すかどうかの目印</summary>
    public string StatusSig() {
        // Includes every value the overlay shows; the heard-call text drops out once
        // CallsHeardUntil passes, so the signature changes when that window ends.
        return string.Concat(new object[] { AtHome, "|", AtCalls, "|",
            Controller.Clock() < CallsHeardUntil ? CallsHeard : "", "|",
            Party.Active, Party.Status, Party.Members, "|", S.Voice, "|", voice.Running, "|",
            S.ClickThrough, "|", string.Join(",", keyFailed), "|",
            S.Key1, S.Key2, S.Key3, S.KeyReset, "|", UpdateReady, "|", LockText, "|",
            string.Join(",", Ctrl.Tool.Strengths.FindAll(st => Allowed(Ctrl.Tool.Id, st.Id)).ConvertAll(st => st.Id)) });
    }
    public void SetClickThrough(bool on) {
        S.ClickThrough = on; S.Save();
        overlay.SetClickThrough(on);
        Ctrl.Say(on ? "表示だけ: クリックはゲームに通ります" : "ウィンドウのボタンを押せます", 3);
        overlay.RefreshView();
    }

    public void ApplyLook() {
        overlay.ApplySize();
        overlay.ApplyCapture();
        overlay.SetClickThrough(S.ClickThrough);
    }

    /// <summary>
    /// Also re-places the window on screen and redraws, even if it was already visible.
    /// </summary>
    public void ShowOverlay() { if (!overlay.Visible) overlay.Show(); overlay.PlaceOnScreen(); overlay.RefreshView(); }
    public void HideOverlay() {
        overlay.Hide();
        tray.ShowBalloonTip(2500, "ギミックタイマー", "画面右下のアイコンで戻せます", ToolTipIcon.Info);
    }
    public void SpeakFromOverlay(string id) { overlay.Flash("say:" + id); SpeakToParty(id, true); }

    /// <summary>ホームへ戻す（聞くのもやめる）</summary>
    public void GoHome() {
        if (AtHome) return;
        AtHome = true; AtCalls = false;
        voice.Stop();
        ApplyHotkeys();
        overlay.ApplySize();                  // サイズを戻す
        overlay.RefreshView();
        if (settingsForm != null && !settingsForm.IsDisposed) settingsForm.RefreshStatus();
    }

    public IntPtr SettingsHandleForTest { get { return settingsForm == null ? IntPtr.Zero : settingsForm.Handle; } }
    public void CloseSettingsForTest() { if (settingsForm != null && !settingsForm.IsDisposed) settingsForm.Close(); }

    public bool SettingsOpen { get { return settingsForm != null && !settingsForm.IsDisposed && settingsForm.Visible; } }
    public void OpenSettings() {
        if (settingsForm == null || settingsForm.IsDisposed) {
            // ホームが見えているときは、その場所にページとして出す
            bool page = AtHome && overlay.Visible;
            var f = new SettingsForm(this, page);
            settingsForm = f;
            // ReferenceEquals keeps a newer settings form from being forgotten when an older one
            // finishes closing; hotkeys are registered again after close.
            f.FormClosed += delegate { ApplyHotkeys(); if (ReferenceEquals(settingsForm, f)) settingsForm = null; if (page) ShowOverlay(); };
            if (page) { f.PlaceOver(overlay.Location); overlay.Hide(); }
            f.Show();
        }
        settingsForm.Activate();
    }
    public void GoHomeFromSettings() {
        if (settingsForm != null && !settingsForm.IsDisposed) settingsForm.Close();
        ShowOverlay();
        GoHome();
    }
    /// <summary>使いかたのガイドを出す（同時に二つは開かない）</summary>
    public void OpenGuide() {
        if (GuideOpen) return;
        GuideOpen = true;
        // ShowDialog blocks until the guide closes; GuideOpen is cleared even if it throws.
        try { using (var g = new GuideForm(Ctrl.Tool)) g.ShowDialog(); }
        finally { GuideOpen = false; }
    }
    public bool SettingsIsPage { get { return settingsForm != null && !settingsForm.IsDisposed && settingsForm.IsPage; } }

    public void UninstallFromSettings() {
        // Any error starting the uninstaller is swallowed.
        try { Process.Start(new ProcessStartInfo(Installer.Exe, "--uninstall") { UseShellExecute = false }); }
        catch { }
    }
    public void Quit() {
        // Logs, Controller state and settings are saved before anything is torn down.
        Heard.Flush();
        Ctrl.Persist();
        S.Save();
        voice.Dispose();
        hotkeys.Dispose();
        tray.Visible = false;
        tray.Dispose();
        if (settingsForm != null && !settingsForm.IsDisposed) settingsForm.Close();
        if (partyForm != null && !partyForm.IsDisposed) partyForm.Close();
        // The party is left before the overlay closes; after that, Invoke drops any late
        // callbacks.
        Party.Leave(true);
        overlay.Close();
        // Ends the message loop that runs this application context.
        ExitThread();
    }
}
