using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Speech.AudioFormat;
using System.Speech.Recognition;

/// <summary>
/// Always-listening half. The fast lane is the default: a grammar
/// that can ONLY produce commands decides at the earliest SpeechHypothesized, while
/// full SpeechRecognized still speaks for the careful set.
/// </summary>
class Voice : IDisposable
{
    public static RecognizerInfo Japanese()
    {
        try
        {
            return SpeechRecognitionEngine.InstalledRecognizers()
                .FirstOrDefault(r => r.Culture.Name == "ja-JP");
        }
        catch { return null; }
    }

    public static bool Available { get { return Japanese() != null; } }

    public double Strict = 0.15;
    public int EngineReject = 10;
    public double MaxGain = 3.4;

    /// <summary>Live loudness tuning. Applies immediately to the open mic stream and to the running
    /// engine — no restart, so a raise is a raise at once.</summary>
    public void Tune(double strict, int engineReject, double maxGain)
    {
        Strict = strict;
        EngineReject = engineReject;
        MaxGain = maxGain;
        var m = mic;
        // Local copies are taken, so a Stop running at the same time cannot null the field between
        // the check and the use.
        if (m != null) m.Gain.MaxGain = maxGain;
        var e = engine;
        if (e != null)
            try { e.UpdateRecognizerSetting("CFGConfidenceRejectionThreshold", engineReject); }
            catch { }
    }

    public event Action<string, DateTime, string> Heard;   // tool key, when heard, phrase
    public event Action<string> Rejected;                   // near-miss: raw text the set refused
    public event Action<string, string, string, double> Logged;   // raw,keys,reason,conf — the corpus
    // Per-utterance tally so rejections can be mined into aliases later.
    // One candidate per speech event, keyed by the key it fired — so a close second
    // (the weak word inside a "begin <quest>") never steals a confident ka, and never
    // arrives after the first key has already sent.
    readonly Dictionary<string, int> uttSent = new Dictionary<string, int>();
    readonly List<string> uttFired = new List<string>();
    public bool Running { get; private set; }
    public string MicLabel { get; private set; }    // which microphone we actually listen through
    public bool MicMissing { get; private set; }    // the selected one was gone — we used Windows' default

    /// <summary>The gate, not the guess. A fast (say_*) command needs real evidence — the grammar
    /// path can hand one any phrase with the fast word in it.</summary>
    public const double FastMin = 0.5;

    bool Usable(RecognitionResult r)
    {
        if (r == null || r.Semantics == null) return false;
        // A fast phrase must clear both Strict and FastMin, so lowering Strict below 0.5 never
        // loosens the fast lane. With Strict 0.15, a fast result needs 0.5.
        if (r.Semantics.ContainsKey("fast")) return r.Confidence >= Math.Max(Strict, FastMin);
        // Anything that is neither fast nor carries a "move" key is unusable, whatever its
        // confidence.
        return r.Semantics.ContainsKey("move") && r.Confidence >= Strict;
    }

    SpeechRecognitionEngine engine;
    MicStream mic;

    /// <summary>
    /// micName: the microphone to listen through — the browser's chosen device,
    /// named so we can find it again.
    /// </summary>
    // The voice loads only the words its tool and its current party need.
    // Division=all is one command with ten subjects — speaking it says nothing, and any party
    // line would ask for a member that ten worlds share.
    public string Start(ToolDef tool, bool withMic = true, string micName = null, bool callsOnly = false)
    {
        // Any previous engine and mic are released first, so only one recognizer and one device
        // are ever held.
        Stop();
        MicLabel = "";
        MicMissing = false;
        var ji = Japanese();
        if (ji == null) return "このPCには日本語の音声認識が入っていません";
        try
        {
            engine = new SpeechRecognitionEngine(ji);
            foreach (var g in MakeGrammars(tool, ji.Culture, callsOnly)) engine.LoadGrammar(g);
            // Trim dead air at the utterance tail (default silence ~0.7s).
            engine.EndSilenceTimeout = TimeSpan.FromSeconds(0.15);
            engine.EndSilenceTimeoutAmbiguous = TimeSpan.FromSeconds(0.3);
            // Engine-layer rejection: pure crowd noise must not even raise
            // Recognized. Set high enough to hold through normal room noise;
            // safety net is the strict above-threshold filter in the event.
            try { engine.UpdateRecognizerSetting("CFGConfidenceRejectionThreshold", EngineReject); }
            catch { }

            // Counts left from an earlier session must not suppress the first keys of this one.
            uttSent.Clear(); uttFired.Clear();
            // The jp-JP recognizer has no dictation grammar: a phrase the set does
            // not contain is swallowed whole (never fires) and its tail is heard as
            // its own thing ("ついかたいこうげき" → ka). The rejected event names
            // what was actually said, so the near-miss is known and reported.
            engine.SpeechHypothesized += OnHypothesized;
            engine.SpeechRecognized += OnRecognized;
            engine.SpeechRecognitionRejected += (_, e) => OnRejected(e.Result);

            // Windows' speech API opens its microphone from a standing start and takes a
            // long moment before it is recording. That moment used to be buried inside
            // the SetInputToAudioStream call, which left the browser button saying
            // "すこし待ってください" while we sat unable to hear anything. We start the
            // device in the foreground at once (MicStream.Open); from then on the
            // recognizer gets the stream through a seam that swallows the settling
            // silence, so it is handed one clean stream the second it opens — which is
            // what lets it keep up with the game afterwards.
            if (!withMic)
            {
                // the voice test — let the system mic serve us
                engine.SetInputToNull();
                return null;
            }
            mic = new MicStream();
            // the live loudness — read when the device opens, editable from /quest/ anytime
            mic.Gain.MaxGain = MaxGain;
            // No label, no mic: if the named device will not open we use Windows' default
            // rather than fail — but we REMEMBER it, and say so.
            if (mic.Open(micName) == null)
            {
                engine.SetInputToAudioStream(mic,
                    new SpeechAudioFormatInfo(MicStream.Rate, AudioBitsPerSample.Sixteen, AudioChannel.Mono));
                var defaultName = MicStream.DefaultDeviceName();
                // The label prefers the opened device's name, then the named system default, then
                // a bare default label.
                MicLabel = mic.DeviceName != "" ? mic.DeviceName
                    : (defaultName != "" ? "標準のマイク（" + defaultName + "）" : "標準のマイク");
                MicMissing = mic.Missing;   // they chose one and it is gone
            }
            else
            {
                // If the device failed to open, the stream is dropped, so Fire falls back to the
                // engine's own StartTime.
                mic.Close();
                mic = null;
                engine.SetInputToDefaultAudioDevice();
                MicLabel = "標準のマイク";
                // Falling back counts as missing only when a specific microphone was asked for.
                MicMissing = !string.IsNullOrEmpty(micName);
            }
            engine.RecognizeAsync(RecognizeMode.Multiple);
            Running = true;
            return null;
        }
        catch (InvalidOperationException)
        {
            Stop();
            return "マイクが見つかりません";
        }
        catch (Exception e)
        {
            Stop();   // do not leave a half-built engine holding the recognizer lock
            return "声の聞き取りを始められません（" + e.GetType().Name + "）";
        }
    }

    void OnHypothesized(object sender, SpeechHypothesizedEventArgs e)
    {
        var r = e.Result;
        // Hypotheses are judged at the fast bar, even for move keys, because only fast keys fire
        // from here.
        if (r == null || r.Semantics == null || r.Confidence < Math.Max(Strict, FastMin)) return;
        // Judge each contained command on its own evidence the moment it appears:
        // the move word lives inside a fast command — set-level confidence is
        // diluted by that overlapping bridge and the word is missed, so walks
        // never answered.
        foreach (var key in KeysOf(r))
        {
            // Move keys never fire from a hypothesis. They wait for the final result.
            if (!IsFastKey(key) || uttSent.ContainsKey(key)) continue;
            // The mark is a count of one, so Accept skips this key exactly once when the final
            // result repeats it, rather than sending it a second time.
            uttSent[key] = 1;   // final confidence must not add a second one
            Fire(key, r);
        }
    }

    void OnRejected(RecognitionResult r)
    {
        // the file-recognition path (no microphone) rejects through here too
        if (r == null) { EndUtterance("", 0); return; }
        // the leftover half of a long command that the hypothesis path answered early
        if (Usable(r)) { Accept(r); return; }
        var h = Rejected;
        if (h != null && r.Text != "") h(r.Text + "（自信 " + Math.Round(r.Confidence * 100f) + "%）");
        EndUtterance(r.Text, r.Confidence);
    }

    void OnRecognized(object sender, SpeechRecognizedEventArgs e)
    {
        var r = e.Result;
        if (r == null) { EndUtterance("", 0); return; }
        if (!Usable(r)) {
            var h = Rejected;
            if (h != null && r.Text != "") h(r.Text + "（自信 " + Math.Round(r.Confidence * 100f) + "%）");
            EndUtterance(r.Text, r.Confidence); return;
        }
        Accept(r);
    }

    void Accept(RecognitionResult r)
    {
        // Every command inside the utterance, independently — including in the
        // final result, so overlap between keys never hides one.
        foreach (var key in KeysOf(r))
        {
            int k;
            // A key already sent from a hypothesis is consumed here: its count drops to zero and
            // the key is not fired again. Any further copy of that key in the same result fires
            // normally.
            if (uttSent.TryGetValue(key, out k) && k > 0) { uttSent[key] = k - 1; continue; }
            Fire(key, r);
        }
        EndUtterance(r.Text, r.Confidence);
    }

    // A command fires in the real world the moment we cross the threshold, before the
    // utterance ends — so the command belongs at the moment the player SPOKE it, not
    // left speech later. r.Audio.AudioPosition is
    // when we understood, so StartTime is when they spoke. Use it only when it is right:
    // it slips on a long utterance, so trust it only while it still sits in
    // [now-6s, now]; out of that range it is garbage, and we fall back to a beat
    // (0.8s) before now.
    void Fire(string key, RecognitionResult r)
    {
        uttFired.Add(key);
        var now = DateTime.UtcNow;
        // This is the fallback stamp, 0.8 seconds before now, used when the audio clock gives
        // nothing or gives a time outside the window.
        DateTime at = now.AddSeconds(-0.8);
        try
        {
            if (r.Audio != null)
            {
                // with the mic, the engine's audio clock is the mic stream's own clock —
                // map it onto the user's clock instead of trusting the engine's wall time
                var spoke = mic != null ? mic.TimeAt(r.Audio.AudioPosition)
                                        : (DateTime?)r.Audio.StartTime.ToUniversalTime();
                // future = timestamp skew; >6s past = a drifting mic clock, or an
                // utterance that simply ran long. Either way use the threshold.
                if (spoke.HasValue && spoke.Value <= now && (now - spoke.Value).TotalSeconds < 6) at = spoke.Value;
            }
        }
        catch { }
        var h = Heard;
        if (h != null) h(key, at, r.Text);
    }

    void EndUtterance(string text, double conf)
    {
        // Logging happens only for non-empty text. The key list is de-duplicated, so a key fired
        // twice is logged once.
        if (Logged != null && !string.IsNullOrEmpty(text))
            Logged(text, string.Join(",", uttFired.Distinct()), uttFired.Count > 0 ? "matched" : "rej", conf);
        // Clearing both collections here defines an utterance boundary. Every path through the
        // handlers ends by calling this.
        uttSent.Clear(); uttFired.Clear();
    }

    /// <summary>Test harness: run one recording through the real grammar
    /// and return the first accepted command and when its final result
    /// completed, measured on the recording's own timeline — null if nothing accepted.</summary>
    public static string TestRecognize(ToolDef tool, Stream input, double strict, int engineReject, out double startSec)
    {
        List<string> _;
        return TestRecognize(tool, input, strict, engineReject, out startSec, out _);
    }
    // all commands in the utterance, in order
    public static string TestRecognize(ToolDef tool, Stream input, double strict, int engineReject,
                                       out double startSec, out List<string> keys)
    {
        startSec = -1;
        keys = new List<string>();
        var ji = Japanese();
        if (ji == null) return null;
        using (var e = new SpeechRecognitionEngine(ji))
        {
            foreach (var g in MakeGrammars(tool, ji.Culture, false)) e.LoadGrammar(g);
            // same settling as the microphone path, so the recorded words decide identically
            e.EndSilenceTimeout = TimeSpan.FromSeconds(0.15);
            e.EndSilenceTimeoutAmbiguous = TimeSpan.FromSeconds(0.3);
            // the recognizer must hear what the actual microphone gives it — with the mic
            // the stream goes through the gain AND Hypothesized may arrive BEFORE
            // Recognized (the test's prediction order is taken from the latter)
            try { e.UpdateRecognizerSetting("CFGConfidenceRejectionThreshold", engineReject); }
            catch { }
            e.SetInputToAudioStream(input, new SpeechAudioFormatInfo(MicStream.Rate, AudioBitsPerSample.Sixteen, AudioChannel.Mono));
            // ManualResetEventSlim.Set prior to Wait is safe; no reset-after-set anywhere —
            // the explicit-null pattern avoided that race.
            string got = null;
            double at = -1;
            var seq = new List<string>();
            // The slim event holds no kernel handle, so nothing is left to release, even when a late
            // RecognizeCompleted sets it after this call has returned.
            var done = new System.Threading.ManualResetEventSlim(false);
            // judged per command like the live path: the before/after verdict
            // must measure what a player hears
            Action<RecognitionResult> take = r =>
            {
                // Only the first accepted result counts. Later results are ignored once got is
                // set.
                if (got != null || r == null || r.Semantics == null) return;
                var fast = r.Semantics.ContainsKey("fast");
                // Same gate as Usable, but with the harness's strict value instead of the
                // instance's.
                if (fast ? r.Confidence < Math.Max(strict, FastMin) : !r.Semantics.ContainsKey("move") || r.Confidence < strict) return;
                seq = KeysOf(r);
                // KeysOf always has at least one entry here, because the gate required a fast or
                // move key.
                got = seq[0];
                if (r.Audio != null)
                    at = r.Audio.AudioPosition.TotalSeconds;
                done.Set();
            };
            e.SpeechRecognized += (_, ev) => take(ev.Result);
            e.SpeechRecognitionRejected += (_, ev) => take(ev.Result);
            // Completion also releases the wait, so a recording with no accepted command returns
            // early instead of waiting the full 15 seconds.
            e.RecognizeCompleted += (_, __) => done.Set();
            e.RecognizeAsync(RecognizeMode.Multiple);
            // The wait is capped, so a stalled engine returns whatever was gathered rather than
            // hanging.
            done.Wait(TimeSpan.FromSeconds(15));
            try { e.RecognizeAsyncCancel(); } catch { }
            startSec = at;
            keys = seq;
            return got;
        }
    }
    // Every command inside the utterance, in order ("にゅうにんおねがいします" sends two).
    public static List<string> KeysOf(RecognitionResult r)
    {
        var list = new List<string>();
        // move before fast
        string[] order = { "move", "move2", "move3", "fast" };
        foreach (var k in order)
            if (r.Semantics.ContainsKey(k)) list.Add(Convert.ToString(r.Semantics[k].Value));
        return list;
    }

    // The fast lane: their own phrases, spoken bare (no wake
    // word for what is safe at any speed).
    static bool IsFastKey(string key)
    {
        // The four-character "say_" prefix is stripped to get the name checked by SayOn. The key
        // must also be listed in PartyData.Fast.
        return key.StartsWith("say_") && PartyData.Fast.ContainsKey(key) && ToolDef.SayOn(key.Substring(4));
    }

    /// <summary>The grammar of EXACTLY this tool and its current
    /// party. Division=all means one command with ten subjects — it answers to no spoken phrase
    /// and is reachable by click only. This is the whole reason a 100+-line party needs no 5,000
    /// line list thrown away.</summary>
    public static Grammar MakeGrammar(ToolDef tool, CultureInfo culture, bool callsOnly = false)
    {
        var choices = new Choices();
        var phrases = new HashSet<string>();
        // When callsOnly is true, tool phrases are left out and the party id becomes "party".
        if (!callsOnly) foreach (var kv in tool.Voice)
            foreach (var p in kv.Value)
            {
                choices.Add(new GrammarBuilder(new SemanticResultValue(p, kv.Key)));
                phrases.Add(p);
            }
        // Utterance Confirmation / bleed gating: when the active world is
        // split by division=, only that party's command phrases join the grammar — Twilight
        // Time talk is swallowed nowhere near another world's ears.
        // A private quest ("w48") speaks with the player's own words, not the Division's.
        var party = callsOnly ? "party" : tool.Id;
        // the spoken lines online friends ask for
        foreach (var kv in ToolDef.CommandVoice)
            if (kv.Key.StartsWith("say_")
                && (!ToolDef.SayOn(kv.Key.Substring(4)) || !PartyData.On(party, kv.Key.Substring(4)))) continue;
            else foreach (var p in kv.Value)
                if (!phrases.Contains(p)) choices.Add(new GrammarBuilder(new SemanticResultValue(p, kv.Key)));
        var body = new GrammarBuilder { Culture = culture };
        // The grammar matches one required command followed by up to two optional ones, so a
        // single utterance yields one to three keys.
        body.Append(new SemanticResultKey("move", new GrammarBuilder(choices)));
        body.Append(new SemanticResultKey("move2", new GrammarBuilder(choices)), 0, 1);
        body.Append(new SemanticResultKey("move3", new GrammarBuilder(choices)), 0, 1);
        return new Grammar(body) { Name = tool.Id };
    }

    static Choices FastChoices(ToolDef tool, bool callsOnly)
    {
        var party = callsOnly ? "party" : tool.Id;
        var block = new HashSet<string>();
        if (!callsOnly) foreach (var kv in tool.Voice)
            foreach (var p in kv.Value) block.Add(p);
        var choices = new Choices();
        var n = 0;
        foreach (var kv in PartyData.Fast)
        {
            var what = kv.Key.Substring(4);
            if (!ToolDef.SayOn(what) || !PartyData.On(party, what)) continue;
            foreach (var p in kv.Value)
            {
                // Fast phrases the tool itself already uses are left out, so one phrase never
                // means two things.
                if (block.Contains(p)) continue;   // this world uses it its own way
                choices.Add(new GrammarBuilder(new SemanticResultValue(p, kv.Key)));
                n++;
            }
        }
        // Null means there is no fast phrase for this tool and party. MakeGrammars then adds no
        // fast grammars.
        return n > 0 ? choices : null;
    }

    // Move command with surrounding singing: fast words embedded in move talk must still
    // fire — set-level confidence is diluted (2026-07 defect: "よいやみ もつとつてやむも"
    // yami answered only at 0.8s of lingering). Bounded wildcards keep the evidence
    // distinct; each word also works alone when the move command is swallowed whole.
    public static List<Grammar> MakeGrammars(ToolDef tool, CultureInfo culture, bool callsOnly = false)
    {
        var list = new List<Grammar> { MakeGrammar(tool, culture, callsOnly) };
        var fast = FastChoices(tool, callsOnly);
        // With nothing in the fast set, only the command grammar is loaded.
        if (fast == null) return list;
        var mid = new GrammarBuilder { Culture = culture };
        // Three placements (middle, head, tail) let a fast word match inside, before or after
        // other speech.
        mid.AppendWildcard();
        mid.Append(new SemanticResultKey("fast", new GrammarBuilder(fast)));
        mid.AppendWildcard();
        var head = new GrammarBuilder { Culture = culture };
        head.Append(new SemanticResultKey("fast", new GrammarBuilder(fast)));
        head.AppendWildcard();
        var tail = new GrammarBuilder { Culture = culture };
        tail.AppendWildcard();
        tail.Append(new SemanticResultKey("fast", new GrammarBuilder(fast)));
        list.Add(new Grammar(mid) { Name = "fast-mid" });
        list.Add(new Grammar(head) { Name = "fast-head" });
        list.Add(new Grammar(tail) { Name = "fast-tail" });
        return list;
    }


    /// <summary>Scripted rendition: inject the same words the microphone would
    /// have given the engine, through the full pipeline.</summary>
    // 実際の道具と聞き取り列を通す試験口。
    public List<string> TestPipeline(ToolDef tool, Stream input, List<string> logged)
    {
        // This stops the live engine, so the harness and the live path never share the utterance
        // counts.
        Stop();
        var order = new List<string>();
        var ji = Japanese();
        if (ji == null) return order;
        Action<string, DateTime, string> onHeard = (k, at, raw) => order.Add(k);
        Action<string, string, string, double> onLogged = (raw, keys, reason, conf) =>
        {
            if (logged != null) logged.Add(reason + "|" + keys + "|" + raw);
        };
        // The handlers are attached only for this run and are always removed in finally, even if
        // recognition throws.
        Heard += onHeard;
        Logged += onLogged;
        try
        {
            using (var e = new SpeechRecognitionEngine(ji))
            {
                foreach (var g in MakeGrammars(tool, ji.Culture, false)) e.LoadGrammar(g);
                e.EndSilenceTimeout = TimeSpan.FromSeconds(0.15);
                e.EndSilenceTimeoutAmbiguous = TimeSpan.FromSeconds(0.3);
                try { e.UpdateRecognizerSetting("CFGConfidenceRejectionThreshold", EngineReject); }
                catch { }
                // The test engine feeds the same instance handlers as the live engine, so the
                // counts are cleared for a fresh run.
                uttSent.Clear(); uttFired.Clear();
                e.SpeechHypothesized += OnHypothesized;
                e.SpeechRecognized += OnRecognized;
                e.SpeechRecognitionRejected += (_, ev) => OnRejected(ev.Result);
                // the played phrases end in their own silence — move on the moment the engine is done
                var done = new System.Threading.ManualResetEventSlim(false);   // no kernel handle to release
                e.RecognizeCompleted += (_, __) => done.Set();
                e.SetInputToAudioStream(input,
                    new SpeechAudioFormatInfo(MicStream.Rate, AudioBitsPerSample.Sixteen, AudioChannel.Mono));
                e.RecognizeAsync(RecognizeMode.Multiple);
                done.Wait(TimeSpan.FromSeconds(20));
            }
        }
        finally { Heard -= onHeard; Logged -= onLogged; }
        return order;
    }
    public static string RecognizeAudio(ToolDef tool, byte[] pcm, double strict, int engineReject)
    {
        double _;
        return TestRecognize(tool, new MemoryStream(pcm), strict, engineReject, out _);
    }

    /// <summary>
    /// Test-only synthetic utterance (same CFG as real microphone audio: the
    /// gain and the settling seam are the detectors' problem, not the CFG's).
    /// </summary>
    public string Emulate(string text)
    {
        if (engine == null) return null;
        var r = engine.EmulateRecognize(text);
        if (r == null || r.Semantics == null) return null;
        // one utterance can carry more than one command — the first decides the world
        var k = KeysOf(r);
        // Only the first key is returned, even when the utterance carries more than one command.
        return k.Count > 0 ? k[0] : null;
    }

    public void Stop()
    {
        // The fields are cleared before teardown, so a second Stop, or Tune running alongside,
        // sees nothing left to touch.
        Running = false;
        var e = engine; engine = null;
        var m = mic; mic = null;
        // Ask the recognition to cancel first, then release the microphone, then the engine.
        if (e != null)
            try { e.RecognizeAsyncCancel(); }
            catch { }
        if (m != null) try { m.Close(); } catch { }
        if (e != null)
            try { e.Dispose(); }
            catch { }
    }

    // Explicit Stop at quit is the contract that actually bounds exit. No finalizer: it blocked exit.
    public void Dispose() { Stop(); }
}
