// Stand-in for System.Speech under Mono: the real System.Speech exists only on Windows.
// It has only the members Voice.cs uses. What it does: EmulateRecognize matches the text against the
// loaded grammars (phrases, choices, semantic keys/values, repeats, wildcards; over characters with
// whitespace removed) and raises SpeechHypothesized then SpeechRecognized, or SpeechRecognitionRejected.
// What it does not do: listen. Live audio input is read and thrown away (the default device just waits);
// nothing is ever recognised from sound. RecognizeCompleted fires when the stream ends or on cancel.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace System.Speech.AudioFormat
{
    public enum AudioBitsPerSample { Sixteen = 16 }
    public enum AudioChannel { Mono = 1 }

    public class SpeechAudioFormatInfo
    {
        /// <summary>
        /// The sample rate, bit depth and channel count are all ignored here, whereas System.Speech
        /// keeps them and uses them to read the stream.
        /// </summary>
        public SpeechAudioFormatInfo(int samplesPerSecond, AudioBitsPerSample bitsPerSample, AudioChannel channel) { }
    }
}

namespace System.Speech.Recognition
{
    using System.Speech.AudioFormat;

    public enum RecognizeMode { Multiple = 1 }

    public class RecognizerInfo
    {
        internal RecognizerInfo(CultureInfo culture) { Culture = culture; }
        public CultureInfo Culture { get; }
    }

    // One way through a grammar so far: position in the text, phrase characters matched,
    // the value of the last phrase matched and the semantic keys recorded.
    sealed class MatchState
    {
        public int Pos, Said;
        public object Value;
        public Dictionary<string, SemanticValue> Keys;
        public MatchState(int pos, int said, object value, Dictionary<string, SemanticValue> keys)
        { Pos = pos; Said = said; Value = value; Keys = keys; }
    }

    public class GrammarBuilder
    {
        readonly List<Func<string, MatchState, IEnumerable<MatchState>>> parts = new List<Func<string, MatchState, IEnumerable<MatchState>>>();

        public GrammarBuilder() { }
        public GrammarBuilder(Choices alternateChoices) { parts.Add(alternateChoices.Match); }
        public GrammarBuilder(SemanticResultValue semanticValue) { parts.Add(semanticValue.Match); }

        public CultureInfo Culture { get; set; }

        public void Append(SemanticResultKey key) { parts.Add(key.Match); }
        public void Append(SemanticResultKey key, int minRepeat, int maxRepeat)
        { parts.Add((t, s) => Repeat(key, t, s, minRepeat, maxRepeat)); }
        public void AppendWildcard() { parts.Add(Wildcard); }

        internal IEnumerable<MatchState> Match(string t, MatchState s) { return Sequence(t, s, 0); }

        IEnumerable<MatchState> Sequence(string t, MatchState s, int i)
        {
            if (i == parts.Count) { yield return s; yield break; }
            foreach (var m in parts[i](t, s))
                foreach (var r in Sequence(t, m, i + 1)) yield return r;
        }

        static IEnumerable<MatchState> Repeat(SemanticResultKey key, string t, MatchState s, int min, int max)
        {
            if (max > 0)
                foreach (var m in key.Match(t, s))
                    if (m.Pos > s.Pos)
                        foreach (var r in Repeat(key, t, m, min - 1, max - 1)) yield return r;
            if (min <= 0) yield return s;
        }

        // One or more characters of anything.
        static IEnumerable<MatchState> Wildcard(string t, MatchState s)
        {
            for (int end = t.Length; end > s.Pos; end--) yield return new MatchState(end, s.Said, s.Value, s.Keys);
        }
    }

    public class Choices
    {
        readonly List<GrammarBuilder> alternatives = new List<GrammarBuilder>();
        public Choices() { }
        public void Add(GrammarBuilder alternative) { alternatives.Add(alternative); }
        internal IEnumerable<MatchState> Match(string t, MatchState s) { return alternatives.SelectMany(a => a.Match(t, s)); }
    }

    public class SemanticResultValue
    {
        readonly string phrase;
        readonly object value;
        public SemanticResultValue(string phrase, object value) { this.phrase = Speech.Squash(phrase); this.value = value; }

        internal IEnumerable<MatchState> Match(string t, MatchState s)
        {
            if (s.Pos + phrase.Length <= t.Length && string.CompareOrdinal(t, s.Pos, phrase, 0, phrase.Length) == 0)
                yield return new MatchState(s.Pos + phrase.Length, s.Said + phrase.Length, value, s.Keys);
        }
    }

    public class SemanticResultKey
    {
        readonly string key;
        readonly GrammarBuilder inner;
        public SemanticResultKey(string semanticResultKey, GrammarBuilder builder) { key = semanticResultKey; inner = builder; }

        // The inner match starts with no value and no keys; what it found is recorded under this key.
        internal IEnumerable<MatchState> Match(string t, MatchState s)
        {
            foreach (var r in inner.Match(t, new MatchState(s.Pos, s.Said, null, new Dictionary<string, SemanticValue>())))
            {
                var keys = new Dictionary<string, SemanticValue>(s.Keys);
                keys[key] = new SemanticValue(r.Value, r.Keys);
                yield return new MatchState(r.Pos, r.Said, s.Value, keys);
            }
        }
    }

    public class Grammar
    {
        internal readonly GrammarBuilder Builder;
        public Grammar(GrammarBuilder builder) { Builder = builder; }
        public string Name { get; set; }
    }

    public class SemanticValue
    {
        readonly Dictionary<string, SemanticValue> children;
        internal SemanticValue(object value, Dictionary<string, SemanticValue> children) { Value = value; this.children = children; }
        public object Value { get; }
        public bool ContainsKey(string key) { return children.ContainsKey(key); }
        public SemanticValue this[string key] { get { return children[key]; } }
    }

    public class RecognizedAudio
    {
        internal RecognizedAudio(DateTime startTime, TimeSpan audioPosition) { StartTime = startTime; AudioPosition = audioPosition; }
        public DateTime StartTime { get; }
        public TimeSpan AudioPosition { get; }
    }

    public class RecognitionResult
    {
        internal RecognitionResult(string text, float confidence, SemanticValue semantics, Grammar grammar, RecognizedAudio audio)
        { Text = text; Confidence = confidence; Semantics = semantics; Grammar = grammar; Audio = audio; }
        public string Text { get; }
        public float Confidence { get; }
        public SemanticValue Semantics { get; }
        public Grammar Grammar { get; }
        public RecognizedAudio Audio { get; }
    }

    public class RecognitionEventArgs : EventArgs
    {
        internal RecognitionEventArgs(RecognitionResult result) { Result = result; }
        public RecognitionResult Result { get; }
    }
    public class SpeechHypothesizedEventArgs : RecognitionEventArgs { internal SpeechHypothesizedEventArgs(RecognitionResult r) : base(r) { } }
    public class SpeechRecognizedEventArgs : RecognitionEventArgs { internal SpeechRecognizedEventArgs(RecognitionResult r) : base(r) { } }
    public class SpeechRecognitionRejectedEventArgs : RecognitionEventArgs { internal SpeechRecognitionRejectedEventArgs(RecognitionResult r) : base(r) { } }
    /// <summary>
    /// These arguments carry nothing, unlike System.Speech, whose completion arguments report the
    /// final result, any error and whether recognition was cancelled.
    /// </summary>
    public class RecognizeCompletedEventArgs : EventArgs { internal RecognizeCompletedEventArgs() { } }

    static class Speech
    {
        public static string Squash(string s) { return new string(s.Where(c => !char.IsWhiteSpace(c)).ToArray()); }
    }

    public class SpeechRecognitionEngine : IDisposable
    {
        readonly List<Grammar> grammars = new List<Grammar>();
        int rejectBelow;          // CFGConfidenceRejectionThreshold, in percent
        Stream input;
        ManualResetEvent cancel;

        /// <summary>
        /// The recognizer passed in is ignored, whereas System.Speech builds the engine for that
        /// recognizer and its culture.
        /// </summary>
        public SpeechRecognitionEngine(RecognizerInfo recognizerInfo) { }

        public static IList<RecognizerInfo> InstalledRecognizers()
        {
            // A single fixed ja-JP recognizer is always returned, whereas System.Speech lists the
            // recognizers actually installed on the machine.
            return new List<RecognizerInfo> { new RecognizerInfo(new CultureInfo("ja-JP")) };
        }

        /// <summary>
        /// Both silence timeouts are only stored here, because nothing listens to audio; in
        /// System.Speech they control when a phrase is taken as finished.
        /// </summary>
        public TimeSpan EndSilenceTimeout { get; set; }
        public TimeSpan EndSilenceTimeoutAmbiguous { get; set; }

        public event EventHandler<SpeechHypothesizedEventArgs> SpeechHypothesized;
        public event EventHandler<SpeechRecognizedEventArgs> SpeechRecognized;
        public event EventHandler<SpeechRecognitionRejectedEventArgs> SpeechRecognitionRejected;
        public event EventHandler<RecognizeCompletedEventArgs> RecognizeCompleted;

        public void LoadGrammar(Grammar grammar) { grammars.Add(grammar); }

        public void UpdateRecognizerSetting(string settingName, int updatedValue)
        {
            // Only the rejection threshold is honoured here; every other setting name is silently
            // ignored, although System.Speech supports other settings.
            if (settingName == "CFGConfidenceRejectionThreshold") rejectBelow = updatedValue;
        }

        public void SetInputToNull() { input = null; }
        public void SetInputToAudioStream(Stream audioSource, SpeechAudioFormatInfo audioFormat) { input = audioSource; }
        public void SetInputToDefaultAudioDevice() { input = null; }   // no device here: the reader just waits

        // Reads and discards the input until it ends or is cancelled; recognises nothing.
        public void RecognizeAsync(RecognizeMode mode)
        {
            var stop = cancel = new ManualResetEvent(false);
            var stream = input;
            new Thread(() =>
            {
                if (stream == null) stop.WaitOne();
                else
                {
                    var buf = new byte[4096];
                    try { while (!stop.WaitOne(0) && stream.Read(buf, 0, buf.Length) > 0) { } }
                    catch { }   // a closed stream ends the reading
                }
                RecognizeCompleted?.Invoke(this, new RecognizeCompletedEventArgs());
            }) { IsBackground = true }.Start();
        }

        public void RecognizeAsyncCancel() { cancel?.Set(); }

        public RecognitionResult EmulateRecognize(string inputText)
        {
            var t = Speech.Squash(inputText);
            foreach (var g in grammars)
            {
                var start = new MatchState(0, 0, null, new Dictionary<string, SemanticValue>());
                var best = g.Builder.Match(t, start).Where(m => m.Pos == t.Length && t.Length > 0)
                    .OrderByDescending(m => m.Said).FirstOrDefault();
                if (best == null) continue;
                // Confidence is computed here from the share of characters matched by phrases
                // instead of being measured from audio: matching 4 of 4 characters gives 0.95, and
                // matching 2 of 4 with a wildcard covering the rest gives 0.725.
                var r = new RecognitionResult(inputText, 0.5f + 0.45f * best.Said / t.Length,
                    new SemanticValue(null, best.Keys), g, new RecognizedAudio(DateTime.Now, TimeSpan.Zero));
                SpeechHypothesized?.Invoke(this, new SpeechHypothesizedEventArgs(r));
                if (r.Confidence * 100 < rejectBelow)
                {
                    SpeechRecognitionRejected?.Invoke(this, new SpeechRecognitionRejectedEventArgs(r));
                    return null;
                }
                SpeechRecognized?.Invoke(this, new SpeechRecognizedEventArgs(r));
                return r;
            }
            var none = new RecognitionResult(inputText, 0f, new SemanticValue(null, new Dictionary<string, SemanticValue>()), null, null);
            SpeechRecognitionRejected?.Invoke(this, new SpeechRecognitionRejectedEventArgs(none));
            return null;
        }

        /// <summary>
        /// Disposing here only cancels the reading thread, whereas System.Speech's Dispose also
        /// releases the engine's resources.
        /// </summary>
        public void Dispose() { RecognizeAsyncCancel(); }
    }
}
