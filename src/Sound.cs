/*
 * Makes short sine beeps as in-memory WAV data for cues, and plays voice clips taken from embedded
 * WAV resources after scaling their 16-bit samples to the volume. Say feeds a bounded queue
 * drained by one background thread, while SayIn starts its own delayed thread. Both try direct
 * winmm waveOut playback first and fall back to SoundPlayer.PlaySync. ParseWav locates the fmt and
 * data chunks for PlayPcm and SayLength, and SayLength caches durations per voice and id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Media;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

internal static class Sound
{
    /// <summary>
    /// Sequential layout matching the WAVEFORMATEX field order that waveOutOpen expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WaveFormatEx
    {
        public short wFormatTag, nChannels;
        public int nSamplesPerSec, nAvgBytesPerSec;
        public short nBlockAlign, wBitsPerSample, cbSize;
    }
    /// <summary>
    /// Matches WAVEHDR. PlayPcm copies it into unmanaged memory because the driver updates dwFlags
    /// there while playing.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WaveHdr
    {
        public IntPtr lpData;
        public int dwBufferLength, dwBytesRecorded;
        public IntPtr dwUser;
        public int dwFlags, dwLoops;
        public IntPtr lpNext, reserved;
    }
    [DllImport("winmm.dll")] private static extern int waveOutOpen(out IntPtr h, int dev, ref WaveFormatEx fmt, IntPtr cb, IntPtr inst, int flags);
    [DllImport("winmm.dll")] private static extern int waveOutPrepareHeader(IntPtr h, IntPtr hdr, int size);
    [DllImport("winmm.dll")] private static extern int waveOutWrite(IntPtr h, IntPtr hdr, int size);
    [DllImport("winmm.dll")] private static extern int waveOutUnprepareHeader(IntPtr h, IntPtr hdr, int size);
    [DllImport("winmm.dll")] private static extern int waveOutReset(IntPtr h);
    [DllImport("winmm.dll")] private static extern int waveOutClose(IntPtr h);

    // 声は一つずつ順に再生する。待ちが3つたまっていたら捨てる。
    private static readonly Queue<byte[]> sayQueue = new Queue<byte[]>();
    /// <summary>
    /// True while a SayLoop thread is alive; it is read and written only under the sayQueue lock.
    /// </summary>
    private static bool sayRunning;
    private static readonly Dictionary<string, double> lengths = new Dictionary<string, double>();

    public static byte[] Wave(double freq, double dur, double volume)
    {
        // Mono, 16-bit, 44.1 kHz with 30 ms of padding: dur 0.1 gives n = 5733 samples, 11466 data
        // bytes, RIFF size 36+11466, byte rate 88200 and block align 2.
        int n = (int)(44100 * (dur + 0.03)), i;
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + n * 2);
        w.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); w.Write(16);
        w.Write((short)1); w.Write((short)1); w.Write(44100); w.Write(88200);
        w.Write((short)2); w.Write((short)16);
        w.Write(Encoding.ASCII.GetBytes("data")); w.Write(n * 2);
        // The floor keeps the decay base 0.0001/amp finite and at most 1.
        double amp = Math.Max(0.0001, volume * 0.4);
        for (i = 0; i < n; i++)
        {
            double t = i / 44100.0;
            // A linear 5 ms attack up to amp, then exponential decay to 0.0001 by dur, then
            // silence. With amp 0.2, halfway through the decay env ≈ 0.2*sqrt(0.0005) ≈ 0.0045.
            double env = t < 0.005 ? amp * t / 0.005
                       : amp * Math.Pow(0.0001 / amp, Math.Min(1, (t - 0.005) / Math.Max(0.001, dur - 0.005)));
            if (t > dur) env = 0;
            w.Write((short)(Math.Sin(2 * Math.PI * freq * t) * env * 32767));
        }
        w.Flush();
        return ms.ToArray();
    }

    private static double madeFor = -1;
    private static void Make(double volume)
    {
        // Both players are rebuilt only when the volume moved by 0.001 or more, or on first use.
        // Load parses them up front.
        if (Math.Abs(madeFor - volume) < 0.001 && tick != null) return;
        madeFor = volume;
        tick = new SoundPlayer(new MemoryStream(Wave(880, 0.1, volume)));
        final = new SoundPlayer(new MemoryStream(Wave(1320, 0.45, volume)));
        tick.Load(); final.Load();
    }

    private static SoundPlayer tick, final;

    /// <summary>
    /// Looks up "voice-&lt;voice&gt;-&lt;id&gt;.wav" and falls back to the e1 clip; returns null
    /// when neither resource exists.
    /// </summary>
    private static Stream OpenVoice(string voice, string id)
    {
        var asm = Assembly.GetExecutingAssembly();
        var s = asm.GetManifestResourceStream("voice-" + voice + "-" + id + ".wav");
        if (s == null && voice != "e1") s = asm.GetManifestResourceStream("voice-e1-" + id + ".wav");
        return s;
    }

    // 聞かせる音(WAV)。
    public static byte[] SayWave(string voice, string id, double volume)
    {
        using (Stream s = OpenVoice(voice, id))
        {
            if (s == null) return null;
            byte[] raw = new byte[s.Length]; int k = 0, m;
            while (k < raw.Length && (m = s.Read(raw, k, raw.Length - k)) > 0) k += m;
            // The chunk walk starts past the 12-byte RIFF/WAVE header; each chunk is an 8-byte
            // header plus its size padded to even.
            int at = 12, data = -1, len = 0; string tag; int sz;
            while (at + 8 <= raw.Length)
            {
                tag = Encoding.ASCII.GetString(raw, at, 4); sz = BitConverter.ToInt32(raw, at + 4);
                if (tag == "data") { data = at + 8; len = Math.Min(sz, raw.Length - data); break; }
                at += 8 + sz + (sz & 1);
            }
            if (data < 0) return null;
            // 音量に合わせて持ち上げて返す。
            double gain = Math.Min(1.1, Math.Max(0.05, Math.Min(1.0, volume)) * 1.6);
            // Scales the data as little-endian 16-bit samples in place, clips them, and returns
            // the whole WAV including the header.
            for (int i = data; i + 1 < data + len; i += 2)
            {
                int v = (int)Math.Round(BitConverter.ToInt16(raw, i) * gain);
                v = Math.Max(-32768, Math.Min(32767, v));
                raw[i] = (byte)(v & 0xff); raw[i + 1] = (byte)((v >> 8) & 0xff);
            }
            return raw;
        }
    }

    public static void Say(string voice, string id, double volume)
    {
        try
        {
            if (voice == "off") return;
            byte[] raw = SayWave(voice, id, volume);
            if (raw == null) return;
            lock (sayQueue)
            {
                // With three clips already waiting, the new one is dropped.
                if (sayQueue.Count >= 3) return;
                sayQueue.Enqueue(raw);
                // Starts a consumer thread if none is running; otherwise it wakes the one waiting
                // in SayLoop.
                if (!sayRunning) { sayRunning = true; var t = new Thread(SayLoop); t.IsBackground = true; t.Name = "say"; t.Start(); }
                else Monitor.Pulse(sayQueue);
            }
        }
        catch { }
    }

    private static void SayLoop()
    {
        while (true)
        {
            byte[] raw;
            lock (sayQueue)
            {
                // Waits up to 2 s for work, then clears sayRunning inside the lock and exits, so
                // the next Say starts a fresh thread without missing a clip.
                if (sayQueue.Count == 0) Monitor.Wait(sayQueue, 2000);
                if (sayQueue.Count == 0) { sayRunning = false; break; }
                raw = sayQueue.Dequeue();
            }
            // Playback happens outside the lock, so Say can enqueue while a clip is playing.
            if (PlayPcm(raw)) continue; // 出力機器を直接叩く。だめならSoundPlayerで鳴らす
            try { using (var p = new SoundPlayer(new MemoryStream(raw))) p.PlaySync(); } catch { }
        }
    }

    // WAVのdataを取り出す。16bit以外は拒否する。
    public static bool ParseWav(byte[] raw, out int rate, out short channels, out short bits, out int dataAt, out int dataLen)
    {
        // Outputs are reset first so a false result still leaves defined values.
        rate = 0; channels = 0; bits = 0; dataAt = -1; dataLen = 0;
        if (raw == null || raw.Length < 44 || Encoding.ASCII.GetString(raw, 0, 4) != "RIFF") return false;
        int at = 12;
        while (at + 8 <= raw.Length)
        {
            string tag = Encoding.ASCII.GetString(raw, at, 4);
            int sz = BitConverter.ToInt32(raw, at + 4);
            if (tag == "fmt " && sz >= 16)
            {
                // Offsets are from the chunk start: an 8-byte header, then channels at +2, rate at
                // +4 and bits at +14.
                channels = BitConverter.ToInt16(raw, at + 10);
                rate = BitConverter.ToInt32(raw, at + 12);
                bits = BitConverter.ToInt16(raw, at + 22);
            }
            if (tag == "data") { dataAt = at + 8; dataLen = Math.Min(sz, raw.Length - dataAt); break; }
            at += 8 + sz + (sz & 1);
        }
        // Succeeds only when a fmt chunk precedes data, the samples are 16-bit and the data is
        // non-empty.
        return rate > 0 && channels > 0 && bits == 16 && dataAt > 0 && dataLen > 0;
    }

    // 出力機器に直接流す(winmm)。
    public static bool PlayPcm(byte[] wav)
    {
        int rate, data, dataLen; short ch, bits;
        if (!ParseWav(wav, out rate, out ch, out bits, out data, out dataLen)) return false;
        var f = new WaveFormatEx { wFormatTag = 1, nChannels = ch, nSamplesPerSec = rate,
            nAvgBytesPerSec = rate * ch * 2, nBlockAlign = (short)(ch * 2), wBitsPerSample = 16, cbSize = 0 };
        IntPtr h, buf = IntPtr.Zero, hh = IntPtr.Zero;
        // Device -1 is WAVE_MAPPER, and flags 0 means no callback, so completion is found by
        // polling.
        if (waveOutOpen(out h, -1, ref f, IntPtr.Zero, IntPtr.Zero, 0) != 0) return false;
        int hs = Marshal.SizeOf(typeof(WaveHdr));
        try
        {
            buf = Marshal.AllocHGlobal(dataLen);
            hh = Marshal.AllocHGlobal(hs);
            Marshal.Copy(wav, data, buf, dataLen);
            var hdr = new WaveHdr { lpData = buf, dwBufferLength = dataLen };
            Marshal.StructureToPtr(hdr, hh, false);
            // An early return still runs finally, which closes the device and frees both blocks.
            if (waveOutPrepareHeader(h, hh, hs) != 0) return false;
            waveOutWrite(h, hh, hs);
            // The clip length plus 1.5 s: 88200 bytes of mono 44.1 kHz is 1000 ms, so the wait is
            // 2500 ms. Comparing by subtraction survives TickCount wraparound.
            int deadline = Environment.TickCount + (int)(dataLen * 1000.0 / (rate * ch * 2)) + 1500;
            WaveHdr cur;
            while (true)
            {
                cur = (WaveHdr)Marshal.PtrToStructure(hh, typeof(WaveHdr));
                if ((cur.dwFlags & 1) != 0) break; // WHDR_DONE
                // Reset forces the buffer back before it is unprepared.
                if (Environment.TickCount - deadline > 0) { waveOutReset(h); break; }
                Thread.Sleep(10);
            }
            waveOutUnprepareHeader(h, hh, hs);
            return true;
        }
        catch { return false; }
        finally
        {
            try { waveOutClose(h); } catch { }
            // FreeHGlobal ignores IntPtr.Zero, so blocks that were never allocated are fine.
            Marshal.FreeHGlobal(hh); Marshal.FreeHGlobal(buf);
        }
    }

    // 聞かせる音の長さ(秒)。一度測ったら覚えておく。
    public static double SayLength(string voice, string id)
    {
        // Measures the clip at volume 1.0; a missing clip is cached as 0 seconds.
        if (voice == "off") return 0;
        string key = voice + "-" + id;
        lock (lengths)
        {
            double v;
            if (lengths.TryGetValue(key, out v)) return v;
            byte[] raw = SayWave(voice, id, 1.0);
            int rate, at, len; short ch, bits;
            // Data bytes over the byte rate: 66150 bytes at 22050 Hz mono is 1.5 s.
            double sec = raw != null && ParseWav(raw, out rate, out ch, out bits, out at, out len)
                ? (double)len / (rate * ch * 2) : 0;
            lengths[key] = sec;
            return sec;
        }
    }

    // delay秒たってから別の糸で鳴らす。
    public static bool SayIn(string voice, string id, double delay, double volume)
    {
        try
        {
            if (voice == "off") return false;
            byte[] wav = SayWave(voice, id, volume);
            if (wav == null) return false;
            // The target is fixed now, so time spent building the clip counts toward the delay; a
            // negative delay plays at once.
            int target = Environment.TickCount + (int)Math.Round(Math.Max(0, delay) * 1000);
            // Each call gets its own thread outside sayQueue, so these clips can overlap queued
            // ones and are not capped at three.
            var t = new Thread(() => {
                int left = target - Environment.TickCount; if (left > 0) Thread.Sleep(left);
                if (PlayPcm(wav)) return;
                try { using (var p = new SoundPlayer(new MemoryStream(wav))) p.PlaySync(); } catch { }
            });
            t.IsBackground = true; t.Name = "speak"; t.Start();
            return true;
        }
        catch { return false; }
    }

    public static void Cue(int th, double volume)
    {
        // A positive th plays the short tick, and anything else plays the longer final tone; Play
        // returns without waiting.
        try { Make(volume); (th > 0 ? tick : final).Play(); }
        catch { }
    }
}
