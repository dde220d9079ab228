/*
 * Records 16 kHz 16-bit mono audio through winmm and exposes it as a blocking, read-only Stream.
 * Open queues eight 1600-byte buffers with an event callback and starts the Pump thread, which
 * waits on that event, copies each finished buffer in ring order, runs it through Gain and hands
 * it to Feed. Feed appends chunks to a queue that Read shares under gate, drops the oldest chunks
 * beyond 200, and records byte-to-time marks that TimeAt uses to map a read position to its
 * capture time. Close stops the device, wakes any waiters and frees the unmanaged buffers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

/// <summary>
/// 既定（または名で選んだ）マイクから 16kHz・16ビット・モノラルで録る、読むだけの流れ。
/// </summary>
class MicStream : Stream
{
    const int WAVE_MAPPER = -1, CALLBACK_EVENT = 0x50000, WHDR_DONE = 1, MMSYSERR_NOERROR = 0,
        DRVM_MAPPER_PREFERRED_GET = 0x2015;
    public const int Rate = 16000;
    /// <summary>
    /// 1600 bytes is 800 samples, which is 50 ms at 32000 bytes per second.
    /// </summary>
    const int BufCount = 8, BufBytes = 1600;   // 50ms

    [StructLayout(LayoutKind.Sequential)] struct WaveFormatEx { public short wFormatTag, nChannels; public int nSamplesPerSec, nAvgBytesPerSec; public short nBlockAlign, wBitsPerSample, cbSize; }
    [StructLayout(LayoutKind.Sequential)] struct WaveHdr { public IntPtr lpData; public int dwBufferLength, dwBytesRecorded; public IntPtr dwUser; public int dwFlags, dwLoops; public IntPtr lpNext, reserved; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] struct WaveInCaps { public ushort wMid, wPid; public uint vDriverVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szPname; public uint dwFormats; public ushort wChannels, wReserved1; }

    [DllImport("winmm.dll")] static extern int waveInOpen(out IntPtr h, int dev, ref WaveFormatEx fmt, IntPtr cb, IntPtr inst, int flags);
    [DllImport("winmm.dll")] static extern int waveInPrepareHeader(IntPtr h, IntPtr hdr, int size);
    [DllImport("winmm.dll")] static extern int waveInUnprepareHeader(IntPtr h, IntPtr hdr, int size);
    [DllImport("winmm.dll")] static extern int waveInAddBuffer(IntPtr h, IntPtr hdr, int size);
    [DllImport("winmm.dll")] static extern int waveInStart(IntPtr h);
    [DllImport("winmm.dll")] static extern int waveInReset(IntPtr h);
    [DllImport("winmm.dll")] static extern int waveInClose(IntPtr h);
    [DllImport("winmm.dll")] static extern int waveInGetNumDevs();
    [DllImport("winmm.dll", EntryPoint = "waveInGetDevCapsW", CharSet = CharSet.Unicode)] static extern int waveInGetDevCaps(IntPtr dev, ref WaveInCaps caps, int size);
    /// <summary>
    /// waveInMessage with by-reference outputs, used to ask the wave mapper for its preferred
    /// device id.
    /// </summary>
    [DllImport("winmm.dll", EntryPoint = "waveInMessage")] static extern int waveInMessageRef(IntPtr h, int msg, ref int dw1, ref int dw2);

    public static List<string> DeviceNames()
    {
        var names = new List<string>();
        try
        {
            int n = waveInGetNumDevs();
            // Names are added in device index order, and a position in this list is passed to
            // waveInOpen as a device id.
            for (int i = 0; i < n; i++) { WaveInCaps c = new WaveInCaps(); if (waveInGetDevCaps((IntPtr)i, ref c, Marshal.SizeOf(typeof(WaveInCaps))) == MMSYSERR_NOERROR) names.Add(c.szPname ?? ""); }
        }
        catch { }
        return names;
    }

    /// <summary>いまの既定の入力機。WAVE_MAPPER が選ぶ機を名前に引く。</summary>
    public static string DefaultDeviceName()
    {
        try
        {
            int id = -1, d = 0;
            // Any failure, or an id outside the list, gives an empty name.
            if (waveInMessageRef((IntPtr)WAVE_MAPPER, DRVM_MAPPER_PREFERRED_GET, ref id, ref d) != MMSYSERR_NOERROR) return "";
            var names = DeviceNames();
            return id >= 0 && id < names.Count ? names[id] : "";
        }
        catch { return ""; }
    }

    /// <summary>名から機の番号を引く。無い名・空の名は -1（既定の機）。</summary>
    public static int DeviceIndex(string name, List<string> names)
    {
        // -1 is WAVE_MAPPER, which waveInOpen treats as the default device.
        if (string.IsNullOrEmpty(name) || names == null) return -1;
        int i = names.IndexOf(name);
        return i < 0 ? -1 : i;
    }

    public string DeviceName { get; private set; }
    public bool Missing { get; private set; }

    IntPtr wave;
    readonly IntPtr[] hdrs = new IntPtr[BufCount], datas = new IntPtr[BufCount];
    readonly int hdrSize = Marshal.SizeOf(typeof(WaveHdr));
    readonly AutoResetEvent ready = new AutoResetEvent(false);
    public readonly MicGain Gain = new MicGain();
    Thread pump;
    volatile bool closing;

    readonly Queue<byte[]> queue = new Queue<byte[]>();
    readonly object gate = new object();
    // 捕捉を流れた時刻（最近 20 秒）。
    readonly long[] markBytes = new long[400];
    readonly DateTime[] markTime = new DateTime[400];
    int markCount;
    byte[] head; int headPos;
    long total;   // 読み手に渡る総バイト数（打ち切った分は除く）

    public string Open(string name = null)   // 失敗したら文。null は成功
    {
        var fmt = new WaveFormatEx { wFormatTag = 1, nChannels = 1, nSamplesPerSec = Rate, nAvgBytesPerSec = Rate * 2, nBlockAlign = 2, wBitsPerSample = 16, cbSize = 0 };
        // The device list is read only when a name is given.
        int dev = DeviceIndex(name, string.IsNullOrEmpty(name) ? null : DeviceNames());   // 無ければ既定の機
        DeviceName = dev >= 0 ? name : "";
        // Missing marks a requested name that was not found; recording still opens, on the default
        // device.
        Missing = !string.IsNullOrEmpty(name) && dev < 0;
        // CALLBACK_EVENT makes winmm signal ready whenever a buffer completes.
        int r = waveInOpen(out wave, dev, ref fmt, ready.SafeWaitHandle.DangerousGetHandle(), IntPtr.Zero, CALLBACK_EVENT);
        if (r != MMSYSERR_NOERROR) { wave = IntPtr.Zero; return "マイクを開けません（" + r + "）"; }
        // Every buffer is prepared and queued before recording starts, so the device has all eight
        // to fill.
        for (int i = 0; i < BufCount; i++)
        {
            datas[i] = Marshal.AllocHGlobal(BufBytes); hdrs[i] = Marshal.AllocHGlobal(hdrSize);
            Marshal.StructureToPtr(new WaveHdr { lpData = datas[i], dwBufferLength = BufBytes }, hdrs[i], false);
            waveInPrepareHeader(wave, hdrs[i], hdrSize); waveInAddBuffer(wave, hdrs[i], hdrSize);
        }
        // The pump starts before waveInStart so completed buffers are collected from the very
        // first one.
        pump = new Thread(Pump) { IsBackground = true, Name = "mic" }; pump.Start();
        r = waveInStart(wave);
        // Close releases the device and the buffers allocated above.
        if (r != MMSYSERR_NOERROR) { Close(); return "マイクを開けません（" + r + "）"; }
        return null;
    }

    void Pump()
    {
        int i = 0;
        while (!closing)
        {
            // The 200 ms timeout lets the loop notice closing even when no event arrives; one
            // event can cover several completed buffers, hence the inner loop.
            ready.WaitOne(200);
            while (!closing)
            {
                // Buffers are checked in the order they were queued, stopping at the first one not
                // yet done.
                var h = (WaveHdr)Marshal.PtrToStructure(hdrs[i], typeof(WaveHdr));
                if ((h.dwFlags & WHDR_DONE) == 0) break;
                int n = h.dwBytesRecorded;
                if (n > 0)
                {
                    var b = new byte[n]; Marshal.Copy(datas[i], b, 0, n);
                    Gain.Process(b, 0, n);   // 音量を整えてから渡す
                    Feed(b);
                }
                // While closing, the buffer is not queued again, so Close can reset and unprepare
                // it.
                if (closing) break;
                // Clearing the done flag before requeueing keeps the next pass from reading this
                // buffer twice.
                h.dwFlags &= ~WHDR_DONE; h.dwBytesRecorded = 0;
                Marshal.StructureToPtr(h, hdrs[i], false);
                waveInAddBuffer(wave, hdrs[i], hdrSize);
                i = (i + 1) % BufCount;
            }
        }
    }

    public void Feed(byte[] b)   // 流れてきた音。Pump から呼ばれる
    {
        lock (gate)
        {
            queue.Enqueue(b); total += b.Length;
            // Each mark stores the cumulative byte count after this chunk and the time it arrived;
            // 400 marks of 50 ms cover about 20 seconds.
            markBytes[markCount % markBytes.Length] = total; markTime[markCount % markBytes.Length] = DateTime.UtcNow; markCount++;
            // 約 10 秒で打ち切る。捨てた分は読み手の位置に入らないので、total と印からも引く
            while (queue.Count > 200) { int d = queue.Dequeue().Length; total -= d; for (int k = 0; k < markBytes.Length; k++) markBytes[k] -= d; }
            // Wakes any Read waiting for data.
            Monitor.PulseAll(gate);
        }
    }

    public DateTime? TimeAt(TimeSpan position)
    {
        // Converts the position to bytes: 1.5 s becomes 48000 bytes.
        long b = (long)(position.TotalSeconds * Rate * 2);
        lock (gate)
        {
            int n = Math.Min(markCount, markBytes.Length);
            // Scans marks from newest to oldest, uses the first whose chunk could contain b, and
            // falls back to the oldest mark kept.
            for (int k = 1; k <= n; k++)
            {
                int j = (markCount - k) % markBytes.Length;
                // Example: a mark at 50000 bytes taken at time T, with b at 48000, gives T minus
                // 0.0625 s.
                if (markBytes[j] - BufBytes <= b || k == n)   // 0.05 秒ぶれを許す
                    return markTime[j].AddSeconds(-(markBytes[j] - b) / (double)(Rate * 2));
            }
        }
        // null only when no audio has been fed yet.
        return null;
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        int done = 0;
        lock (gate)
        {
            // Fills the whole request, waiting up to 500 ms at a time for more chunks; it returns
            // fewer bytes only after Close, and 0 once nothing is left.
            while (done < count)
            {
                while (!closing && head == null && queue.Count == 0) Monitor.Wait(gate, 500);
                if (head == null)
                {
                    if (queue.Count == 0) break;
                    head = queue.Dequeue(); headPos = 0;
                }
                int n = Math.Min(count - done, head.Length - headPos);
                Buffer.BlockCopy(head, headPos, buffer, offset + done, n);
                headPos += n; done += n;
                // head keeps a partly consumed chunk between calls, so no bytes are skipped or
                // repeated.
                if (headPos >= head.Length) head = null;
            }
        }
        return done;
    }

    public override void Close()
    {
        // The closing flag makes repeated Close calls return at once.
        if (closing) return;
        closing = true;
        // Readers and the pump are woken first, so Read can return and Pump can leave its loops
        // before the device is reset.
        lock (gate) Monitor.PulseAll(gate);
        ready.Set();
        if (pump != null) pump.Join(1000);
        if (wave != IntPtr.Zero)
        {
            // waveInReset returns all queued buffers, so they can be unprepared and freed.
            waveInReset(wave);
            for (int i = 0; i < BufCount; i++) if (hdrs[i] != IntPtr.Zero) waveInUnprepareHeader(wave, hdrs[i], hdrSize);
            waveInClose(wave); wave = IntPtr.Zero;
        }
        for (int i = 0; i < BufCount; i++)
        {
            if (hdrs[i] != IntPtr.Zero) { Marshal.FreeHGlobal(hdrs[i]); hdrs[i] = IntPtr.Zero; }
            if (datas[i] != IntPtr.Zero) { Marshal.FreeHGlobal(datas[i]); datas[i] = IntPtr.Zero; }
        }
        ready.Dispose();   // 機は閉じ、Pump も止まったので、もう誰も待たず鳴らさない
        base.Close();
    }

    public override bool CanRead { get { return true; } }
    public override bool CanSeek { get { return false; } }
    public override bool CanWrite { get { return false; } }
    /// <summary>
    /// Length and Position carry no information; the stream can only be read in sequence.
    /// </summary>
    public override long Length { get { return -1; } }
    public override long Position { get { return 0; } set { } }
    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) { return 0; }
    public override void SetLength(long value) { }
    public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
}
