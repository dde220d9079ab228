/*
 * Applies an adaptive gain in place to 16-bit little-endian samples and softly limits anything
 * above 0.9 of full scale. Process measures each sample before the gain, and every 320 samples
 * Update adjusts the gain from a slowly rising noise floor and a slowly decaying peak.
 */
using System;

/// <summary>
/// マイクの音量を自動で上げる。雑音の大きさと山の高さから上げ幅を決め、ゆっくり近づける。
/// </summary>
class MicGain
{
    const double PeakTarget = 0.7;
    const int Frame = 320;
    public double MaxGain = 3.0;
    public double NoiseTarget = 0.0012;
    double noise = 0.001, peak = 0.1, gain = 1;
    double sum; double framePeak; int fill;
    public double Gain { get { return gain; } }

    /// <summary>
    /// マイクの感度から上げ幅の上限を出す。
    /// </summary>
    public static double MaxGainFor(double sens)
    {
        // Sensitivity 0.5 or below gives 1, and 1.0 or above gives 4; 0.75 gives 2.5.
        return 1.0 + Math.Max(0, Math.Min(1, (sens - 0.5) / 0.5)) * 3.0;
    }

    /// <summary>16ビット little-endian をゲインに通して同じ場所へ書き戻す。</summary>
    public void Process(byte[] data, int offset, int count)
    {
        // end is one less than the last index, so an odd trailing byte is left untouched.
        for (int i = offset, end = offset + count - 1; i < end; i += 2)
        {
            double v = (short)(data[i] | (data[i + 1] << 8)) / 32768.0;
            sum += v * v;
            double a = Math.Abs(v); if (a > framePeak) framePeak = a;
            double y = v * gain;

            double ay = Math.Abs(y);                        // 上がりすぎた山を柔らかく抑える
            if (ay > 0.9) ay = 0.9 + 0.1 * Math.Tanh((ay - 0.9) / 0.1);
            int sample = (int)Math.Round(Math.Sign(y) * ay * 32767);
            data[i] = (byte)(sample & 0xff); data[i + 1] = (byte)((sample >> 8) & 0xff);

            if (++fill == Frame) Update();
        }
    }

    void Update()
    {
        double n = Math.Sqrt(sum / Frame);
        if (n < noise) noise = Math.Max(0.00001, n); else noise *= 1.002;
        if (framePeak > peak) peak = framePeak; else peak = Math.Max(0.01, peak * 0.999);
        // Example: noise 0.0006 gives 2 and peak 0.5 gives 1.4, so the target is 1.4; gain then
        // moves 5% of the remaining distance toward it per frame.
        double target = Math.Max(1, Math.Min(MaxGain, Math.Min(NoiseTarget / noise, PeakTarget / peak)));
        gain += (target - gain) * 0.05;
        sum = 0; framePeak = 0; fill = 0;
    }
}
