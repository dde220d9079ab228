/*
 * Turns a move-press timer into a countdown screen that is refreshed repeatedly. Each Render call
 * reads the clock, ends fights past FightMax, takes upcoming items from the timer, and lets
 * CheckCues fire cue beeps and speech. It then merges items less than 1 s apart into groups, fills
 * a View, and returns the milliseconds until the next call. Press, Reset and Replay change the
 * timer, mirror the action to an active PartyLink and persist it through FightStore. Changing tool
 * or strength rebuilds the timer and either carries the running fight over or loads a saved one.
 */
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>画面に出す中身。見た目は UI が勝手に決める</summary>
class View
{
    public string Label = "待機中";
    public string Sub = "";
    public string Count = "--";
    public string Hint = "";
    public string Kind = "";
    public double Bar;            // カウントダウンの残り比（0..1）
    public bool Appear, Soon, Urgent, Idle = true;
    public double[] Pic;          // 次のギミックの絵（波形）
    public QueueRow[] Queue = new QueueRow[0];   // これから撃つフロア

    /// <summary>画面を作り直す必要があるかを決めるための文字列</summary>
    public string Sig()
    {
        // Null queue slots become "-", so the number of filled rows changes the signature.
        var q = string.Join(",", Queue.Select(x => x == null ? "-" : x.Name + ":" + x.Sec + ":" + x.Soon + x.Urgent));
        // Bar enters at two decimals, so only a change visible at that precision forces a rebuild.
        return string.Join("|", Label, Sub, Count, Hint, Kind, Bar.ToString("0.00"), Appear, Soon, Urgent, Idle, Pic == null ? "" : string.Join(",", Pic), q);
    }
}

/// <summary>予定の欄に出す 1 つ</summary>
class QueueRow { public string Name, Sec; public bool Soon, Urgent; }

/// <summary>出現ギミック: ルベ・デルメゼ共通のコントローラー</summary>
class Controller
{
    // --- 音声の計画: 読み上げは即興にしない -----------------------------------
    public const double SpeakTail = 0.12;   // 末尾の無音を割り引く
    public const double SpeakAfter = 1.0;   // スキルのあと、発声までの最低の間
    /// <summary>
    /// SkipLateCues treats a cue as played once its item is more than this far past the cue point.
    /// </summary>
    public const double LateCueSkip = 0.25; // これより過ぎた合図は鳴ったことにする

    /// <summary>
    /// 読み上げをいつ始めるか
    /// -1 はまだ早い、-2 は間がない、それ以外は今から待つ秒
    /// </summary>
    public static double SpeakPlan(double left, double dur, double busyFor) => SpeakPlan(left, dur, busyFor, 1.0);
    /// <summary>
    /// Speech, minus its trailing silence, should end at least after seconds before the item. With
    /// dur 1.12 and after 1, need is 2.0. Left 3 exceeds 2.35, so -1. Left 2.2 waits 0.2. Left 1.8
    /// gives -0.2 and starts now. Left 1.7 gives -0.3, which is below -0.25, so -2.
    /// </summary>
    public static double SpeakPlan(double left, double dur, double busyFor, double after)
    {
        double need = Math.Max(0, dur - SpeakTail) + after;                 // 鳴りきりまでの残り
        if (left > need + 0.35) return -1;                                   // まだ早い
        double wait = left - need;                                           // 予定の直前から待つ分
        // busyFor is how long the current line still plays, and it is negative when nothing plays.
        // A line that outlasts the wait would overlap, so -2.
        if (wait < -0.25 || busyFor > Math.Max(0, wait) + 0.05) return -2; // 間がない
        return Math.Max(0, wait);
    }

    /// <summary>
    /// この打法の朗読がひとつでも読めるか
    /// </summary>
    bool Talking() => SpeakLen != null && OnSpeak != null && Tool.Speak.Count > 0 &&
                      Tool.Speak.Values.All(id => SpeakLen(id) > 0);

    /// <summary>朗読を 1 行だし、いつからいつまで鳴るかを記録する</summary>
    bool SpeakLine(string id, double delay, double now)
    {
        double dur = SpeakLen(id);             // 音の実測
        if (dur <= 0) return false;
        if (!OnSpeak(id, delay)) return false; // 声がエンジンに渡らなかった
        // SelfEcho matches against this window, and SpeakFloors reads speakUntil to avoid
        // overlapping lines.
        speakFrom = now + delay;
        speakUntil = now + delay + dur;
        speakId = id;
        return true;
    }

    /// <summary>いま聞こえた声が、こちらの朗読かどうか</summary>
    public bool SelfEcho(string key, double onset)
    {
        if (speakId == null) return false;
        string[] terms;
        string said;
        if (!Tool.Voice.TryGetValue(key, out terms)) return false;
        if (!ToolDef.SayText.TryGetValue(speakId, out said)) return false;
        // Only the latest line counts. Example: a line played from 100.0 to 101.2 matches onsets
        // from 99.7 to 102.7, provided its text is among the key's voice terms.
        return onset >= speakFrom - 0.3 && onset <= speakUntil + 1.5
               && terms.Contains(said);
    }

    /// <summary>
    /// 読み上げ: 鳴らす予定を作って、順に読む
    /// </summary>
    void SpeakFloors(List<Item> list, double now)
    {
        foreach (var f in list)
        {
            string sid = f.Key + ":" + f.Id;
            double left = f.At - now;
            if (!spoken.ContainsKey(sid) && left > -0.4)
            {
                string id;
                double wait = Tool.Speak.TryGetValue(f.Kind ?? "", out id)
                    ? SpeakPlan(left, SpeakLen(id), speakUntil - now, Tool.SpeakAfter) : -2;
                // A stored false lets CheckCues beep instead; it comes from no room, no speech
                // mapping or a failed line. -1 leaves the item undecided for a later call.
                if (wait == -2) spoken[sid] = false;     // 間がない
                else if (wait >= 0) spoken[sid] = SpeakLine(id, wait, now);
                // -1 は見送り（なお待つ）
            }

            // 終了予告: 最後のフロアを予定から抜く前に言う
            string done = sid + ":end";
            string endId;
            MoveDef mv;
            // The end line is said once, up to 3 s after the item whose K is the move's last index
            // (MaxCount - 1), and only if nothing later is listed. It is queued 0.3 s after any
            // line still playing.
            if (Tool.Speak.TryGetValue("end", out endId) && Strength.Moves.TryGetValue(f.Key, out mv)
                && mv.MaxCount > 0 && f.K == mv.MaxCount - 1 && left <= 0 && left > -3 && !fired.Contains(done)
                && !list.Any(x => x.At > f.At))
            {
                fired.Add(done);
                SpeakLine(endId, Math.Max(0, speakUntil - now) + 0.3, now);
            }
        }

        // Past 300 entries, 150 keys are dropped in enumeration order.
        if (spoken.Count > 300) foreach (var k in spoken.Keys.Take(150).ToList()) spoken.Remove(k);
    }

    public Func<string, double> SpeakLen;                    // 読み上げの長さ（秒）

    public ToolDef Tool { get; private set; }
    public StrengthDef Strength { get; private set; }
    public Action<int> OnCue;                                // 残り秒で呼ばれる
    /// <summary>
    /// A false return means the line was not accepted, so nothing is recorded.
    /// </summary>
    public Func<string, double, bool> OnSpeak;               // 記録した声を鳴らす
    double speakUntil;
    double speakFrom;
    string speakId;
    public PartyLink Party;                                  // 共有中のリンク。なければ null
    bool InParty { get { return Party != null && Party.Active; } } // 共有しているのはこれだけ
    public readonly Settings S;
    ITimer timer;
    /// <summary>
    /// Keys are "move:item:cue" and "move:item:end". The set is replaced on reset, strength change
    /// and expiry.
    /// </summary>
    HashSet<string> fired = new HashSet<string>();
    readonly Dictionary<int, double> lastCueAt = new Dictionary<int, double>(); // 合図ごとに最後に鳴らした時刻
    /// <summary>
    /// true when spoken, false when skipped or failed, absent while undecided.
    /// </summary>
    readonly Dictionary<string, bool> spoken = new Dictionary<string, bool>();  // 予定ごとに読み上げたか
    double messageUntil;
    string message = "";

    /// <summary>今の刻み（秒）</summary>
    public static double Clock() { return (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds; }

    /// <summary>utc を刻みに直す</summary>
    public static double ToClock(DateTime utc) { return (utc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds; }

    /// <summary>
    /// SetTool leads to SetStrength and then LoadState, so a saved fight is resumed before the
    /// notice check.
    /// </summary>
    public Controller(Settings s)
    {
        S = s;
        SetTool(ToolDef.ById(s.Tool), false);
        // 途中の戦闘を引き継いだら知らせる
        if (timer.Active()) Say("続きから数えています", 5);
    }

    public bool Active { get { return timer.Active(); } }

    public void Say(string text, double sec = 4) { message = text; messageUntil = Clock() + sec; }

    // --- 自動保存: 戦闘が終わるか操作者が変わるまで、記録に残す ---
    void SaveState()
    {
        if (timer.Active()) FightStore.Save(Tool, Strength.Id, Clock(), timer.Dump());
        else FightStore.Clear(Tool);
    }
    void LoadState()
    {
        var d = FightStore.Load(Tool, Strength.Id);
        if (d == null) return;
        timer.Restore(d);
        if (Expired(Clock()))
        {
            timer.Reset();
            FightStore.Clear(Tool);
        }
    }
    /// <summary>
    /// 戦闘が打法の上限（FightMax）を超えたかどうか
    /// </summary>
    bool Expired(double now)
    {
        double? since = timer.StartedAt();
        // A timer with no start time never expires. With FightMax 660, a start 700 s ago is
        // expired.
        return since != null && now - since.Value > Tool.FightMax;
    }

    public void SetTool(ToolDef t, bool save = true)
    {
        // Saving before Tool changes files the fight under the tool being left. Nulling timer
        // keeps SetStrength from carrying that fight into the new tool.
        if (timer != null && save) SaveState();                  // 離れる打法の戦闘を記録へ
        Tool = t; S.Tool = t.Id; timer = null;
        SetStrength(S.StrengthOf(t));
    }

    public void SetStrength(string id)
    {
        // 戦闘の最中に強さだけ入れ替えても、流れている時刻はそのまま引き継ぐ
        var keep = timer != null && timer.Active() ? timer.Dump() : null;
        // Tool.Strength may fall back to another strength, and the resolved Id is what settings
        // store.
        Strength = Tool.Strength(id);
        S.Strength[Tool.Id] = Strength.Id; S.Save();
        // fired is renewed here, but spoken and lastCueAt are not.
        timer = Tool.CreateTimer(Strength);
        fired = new HashSet<string>();
        if (keep != null)
        {
            timer.Restore(keep);
            SaveState();                                          // 選び直した強さで記録を直す
        }
        else LoadState();                                        // 起動時は途中の戦闘を引き継ぐ
    }

    /// <summary>いま選んでいる打法に、この技があるか</summary>
    public bool HasMove(string key) { return Strength.Moves.ContainsKey(key); }

    /// <summary>
    /// 技を押したことを記録する。記録できたら true
    /// </summary>
    public bool Press(string key, double t, bool voice = false)
    {
        if (Party != null && Party.Locked) { Say("リーダーの操作・音声だけ反映されます", 2); return false; }
        // Voice times are already fight time, while manual ones subtract S.Offset. Example: 100.0
        // with Offset 0.4 gives 99.6.
        double fight = PartyLink.Round3(voice ? t : t - S.Offset);      // 手動はオフセットを引いて戦闘の時刻にする
        if (!timer.Press(key, fight)) return false;
        if (InParty) Party.Send(new Dictionary<string, object> { { "type", "press" }, { "key", key }, { "local", fight } });
        // Without this, cues whose points passed before this press would all fire on the next
        // Render.
        SkipLateCues(Clock());   // 途中から始めた分の予告をまとめて鳴らさない
        string name; Tool.Names.TryGetValue(key, out name);
        Say((voice ? "声　" : "") + name);
        SaveState();
        return true;
    }

    public void Reset(bool voice = false)
    {
        if (Party != null && Party.Locked) { Say("リーダーの操作・音声だけ反映されます", 2); return; }
        if (InParty) Party.Send(new Dictionary<string, object> { { "type", "reset" } });
        // Clearing lastCueAt keeps the previous fight from suppressing the first cue; spoken is
        // kept.
        timer.Reset(); fired = new HashSet<string>(); lastCueAt.Clear();
        FightStore.Clear(Tool);
        Say((voice ? "声　" : "") + "リセット", 3);
    }

    /// <summary>記録に残す（戦闘の最中なら、その場所から）</summary>
    public void Persist() { SaveState(); }

    /// <summary>
    /// 押した記録を流し直して、戦闘を作り直す
    /// </summary>
    public void Replay(List<KeyValuePair<string, double>> events)
    {
        // Unlike Press, it neither checks the party lock nor sends to the party, and the result of
        // each press is ignored.
        timer.Reset();
        foreach (var e in events) timer.Press(e.Key, e.Value);
        SkipLateCues(Clock());
        if (timer.Active()) SaveState(); else FightStore.Clear(Tool);
    }

    /// <summary>いまの戦闘で押した記録（技・時刻）を時刻順に</summary>
    public List<KeyValuePair<string, double>> LocalPresses()
    {
        // Reads the timer's dump, where "uses" maps a move key to entries holding "t0". An idle
        // timer, any other shape, or entries without t0 yield nothing, and the results are sorted
        // by time across all moves.
        var r = new List<KeyValuePair<string, double>>();
        if (!timer.Active()) return r;
        object u;
        var d = timer.Dump();
        if (!d.TryGetValue("uses", out u) || !(u is Dictionary<string, object>)) return r;
        foreach (var e in (Dictionary<string, object>)u)
        {
            if (!(e.Value is object[])) continue;
            foreach (var one in (object[])e.Value)
            {
                var dd = one as Dictionary<string, object>;
                double? t0 = dd != null && dd.ContainsKey("t0") ? Uses.Num(dd["t0"]) : (double?)null;
                if (t0 != null) r.Add(new KeyValuePair<string, double>(e.Key, t0.Value));
            }
        }
        r.Sort((a, b) => a.Value.CompareTo(b.Value));
        return r;
    }

    /// <summary>
    /// 1 秒以内のギミックをひとつにまとめる
    /// </summary>
    static List<Group> GroupsOf(List<Item> list)
    {
        var groups = new List<Group>();
        foreach (var f in list)
        {
            var last = groups.Count > 0 ? groups[groups.Count - 1] : null;
            // Each item is compared with the group's first item, not the previous one. Items at 0,
            // 0.9 and 1.5 give groups {0, 0.9} and {1.5}.
            if (last == null || Math.Abs(f.At - last.At) >= 1)
            {
                var g = new Group { F = f, At = f.At };
                g.Subs.Add(f.Sub ?? "");
                groups.Add(g);
            }
            else if (!string.IsNullOrEmpty(f.Sub) && !last.Subs.Contains(f.Sub)) last.Subs.Add(f.Sub);
        }
        return groups;
    }

    /// <summary>もう過ぎた合図を鳴ったことにする</summary>
    void SkipLateCues(double now)
    {
        // Example: an item 3.5 s away marks cues 5 and 4 (3.5 < 4.75 and 3.5 < 3.75) but not cue
        // 3.
        foreach (Item f in timer.Upcoming(now, 24, Tool.KeepPast))
            foreach (int c in Tool.CueList)
                if ((f.At - now) < c - LateCueSkip) fired.Add(f.Key + ":" + f.Id + ":" + c);
    }

    void CheckCues(List<Item> list, double now)
    {
        // 読み上げがあれば先に読む
        bool talking = Talking();
        // Speech runs first, so spoken already holds this call's decisions when the silent check
        // reads it.
        if (talking) SpeakFloors(list, now);

        Item nextF = list.FirstOrDefault(f => f.At > now);
        foreach (var f in list)
        {
            double left = f.At - now;
            // Only items from 10.05 s ahead to 0.4 s past are considered, and quiet items never
            // cue.
            if (f.Quiet || left > 10.05 || left < -0.4) continue;

            // 鳴動するのは次のギミック（1 秒以内）だけ。0 秒の合図はどれにも鳴らす
            foreach (int c in Tool.CueList)
            {
                // Positive cues go only to items within 1 s of the first future item; cue 0 goes
                // to every item.
                if (c > 0 && nextF != null && Math.Abs(f.At - nextF.At) >= 1) continue;
                string key = f.Key + ":" + f.Id + ":" + c;
                if (!fired.Contains(key))
                {
                    string sid = f.Key + ":" + f.Id;
                    bool done;     // 読み上げで済んだか
                    bool silent = talking && !Tool.SpeakBeeps
                                  && (!spoken.TryGetValue(sid, out done) || done);
                    // Talking without SpeakBeeps mutes beeps unless speech for the item was
                    // decided against. Undecided items stay muted, and their reached positive cue
                    // points are consumed.
                    if (silent)
                    {
                        if (c > 0 && left <= c) fired.Add(key);     // 残りの合図は鳴ったことにする
                        continue;
                    }
                    // A cue sounds in the 0.6 s after its point. For cue 3, left 2.95 sounds,
                    // while left 2.3 is only marked fired.
                    if (left <= c && left > c - 0.6)
                    {
                        fired.Add(key);
                        // 秒が同じなら 1 回だけ鳴らす（通知音が重なって聞こえなくなるのを防ぐ）
                        double prev;
                        if (lastCueAt.TryGetValue(c, out prev) && now - prev < 0.5) continue;
                        lastCueAt[c] = now;
                        if (OnCue != null) OnCue(c);
                    }
                    else if (left <= c - 0.6) fired.Add(key); // 鳴動の間に秒が飛んだら当てない
                }
            }
        }
        // Past 800 keys, 300 are kept in enumeration order.
        if (fired.Count > 800) fired = new HashSet<string>(fired.Skip(fired.Count - 300));
    }

    /// <summary>表示を作る。戻り値の delay は次の更新までの実時間（近づくほど細かく）</summary>
    public View Render(out int delay)
    {
        double now = Clock();
        if (Expired(now)) { timer.Reset(); fired = new HashSet<string>(); FightStore.Clear(Tool); }

        // Items up to KeepPast seconds old stay in the list, and those are what cur shows.
        var list = timer.Upcoming(now, 24, Tool.KeepPast);            // 出現予定（先頭は終わった分）
        CheckCues(list, now);

        // --- ひとつひとつを縦に並べない。同時刻（1 秒以内）はひとつにまとめる ---
        var groups = GroupsOf(list);

        double showFrom = Tool.ShowFrom;
        Group cur = Tool.NoAppear ? null : groups.FirstOrDefault(g => g.At <= now);
        // An infinite ShowFrom lets any future group be peeked; a finite one limits peeking to
        // that many seconds ahead.
        Group peek = groups.FirstOrDefault(g => g.At > now && (g.At - now) <= showFrom);
        Group shown = cur ?? peek;

        var v = new View();
        delay = 1000;

        if (shown == null)
        {
            v.Label = timer.Active() && groups.Count(g => g.At > now) == 0 ? Tool.NoMore : "待機中";
            v.Idle = true;
            if (timer.Active())
            {
                // 戦闘中はカウントをなめらかに見せる
                Group nx = groups.FirstOrDefault(g => g.At > now);
                // 100 ms when the next group is within ShowFrom + 1 s, else 250 ms.
                delay = nx != null && (nx.At - now) < showFrom + 1 ? 100 : 250;
            }
        }
        else if (cur != null)
        {
            // 出現した
            v.Idle = false; v.Kind = cur.F.Kind; v.Label = Tool.AppearText(cur.F);
            v.Sub = cur.SubText; v.Count = "0"; v.Appear = true; v.Pic = cur.F.Pic;
            delay = 100;
        }
        else
        {
            double left = peek.At - now;
            v.Idle = false; v.Kind = peek.F.Kind; v.Label = Tool.NextText(peek.F);
            v.Sub = peek.SubText; v.Count = Math.Ceiling(left).ToString();
            double span = peek.F.Span > 0 ? peek.F.Span : 10;   // 減らし方の幅（なければ 10 秒）
            // Example: 4 s left with span 10 gives 0.4 and Count "4", while 2.3 s left gives Count
            // "3".
            v.Bar = Math.Max(0, Math.Min(1, left / span));
            v.Soon = left <= span; v.Urgent = left <= 3;
            v.Pic = peek.F.Pic;
            delay = left <= 10.5 ? 100 : 250;
        }

        // --- これから撃つフロアの予告欄（名前・秒読み・何色か） ---
        if (Tool.Queue > 0)
        {
            var upcoming = groups.Where(g => g.At > now && g != shown).Take(Tool.Queue).ToList();
            // Fewer groups than Tool.Queue leave trailing null slots, and the group already shown
            // is not repeated.
            v.Queue = new QueueRow[Tool.Queue];
            for (int i = 0; i < upcoming.Count; i++)
            {
                double left = upcoming[i].At - now;
                string sub = upcoming[i].SubText;
                v.Queue[i] = new QueueRow
                {
                    Name = sub == "" ? "サファイアボム" : sub,
                    Sec = Math.Ceiling(left).ToString(),
                    Soon = left <= 10, Urgent = left <= 3
                };
            }
        }

        // --- 伝言があればそれを、なければこのあとの予定を出す ---
        if (now < messageUntil) { v.Hint = message; delay = Math.Min(delay, 250); }
        else if (!double.IsInfinity(showFrom) && Tool.Queue == 0)
        {
            // Remaining groups are listed by rounded-up seconds only when there is no queue and
            // ShowFrom is finite.
            var more = groups.Where(g => g.At > now && g != shown && (g.At - now) <= showFrom).ToList();
            if (more.Count > 0) v.Hint = "このあと " + string.Join("　", more.Select(g => Math.Ceiling(g.At - now) + "秒"));
        }
        return v;
    }


}

/// <summary>次のギミックとして見せる出現予定（近い 1 秒以内はひとつにまとめる）</summary>
class Group
{
    /// <summary>
    /// First item of the group, which stands for the group's kind, labels and picture.
    /// </summary>
    public Item F;
    public double At;
    public List<string> Subs = new List<string>();
    /// <summary>名前に足す説明。まとめられた予定は中黒でつなぐ</summary>
    public string SubText { get { return string.Join("・", Subs.Where(s => !string.IsNullOrEmpty(s))); } }
}
