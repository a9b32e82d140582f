/*
 * Produces a short 1 kHz test pulse with a raised-cosine envelope, either as a standalone stereo
 * buffer or mixed into live output. Trigger bumps a shared version counter. Each output's MixInto
 * notices the change, restarts its cursor, and adds the pulse over successive calls until the
 * pulse ends.
 */
using System;
using System.Threading;

namespace PelveNor.App.Audio;

public sealed class SyncTestGenerator
{
    private const float PulseFrequencyHz = 1000.0f;
    private const float PulseAmplitude = 0.35f;
    private const int PulseDurationMs = 25;

    /// <summary>
    /// Zero means the generator was never triggered; each channel stores, beside its cursor, the
    /// version it last started from.
    /// </summary>
    private long _triggerVersion;
    private long _cursorVersionA;
    private int _sampleCursorA;
    private long _cursorVersionB;
    private int _sampleCursorB;

    public void Trigger() => Interlocked.Increment(ref _triggerVersion);

    public static float[] CreateStandalonePulseBuffer(int sampleRate)
    {
        // At 48000 Hz the pulse is 1200 frames, followed by sampleRate / 10 frames of silence, for
        // 6000 frames or 12000 floats in total.
        int totalSamples = Math.Max(1, (int)Math.Round(sampleRate * (PulseDurationMs / 1000.0)));
        var buffer = new float[(totalSamples + (sampleRate / 10)) * 2];
        for (int i = 0; i < totalSamples; i++)
        {
            float val = PulseSample(i, totalSamples, sampleRate);
            buffer[i * 2] = val;
            buffer[i * 2 + 1] = val;
        }
        return buffer;
    }

    /// <summary>
    /// Each output keeps its own cursor, so A and B each mix the whole pulse once per trigger, at
    /// their own rate, on their own player thread. A trigger during a pulse restarts it.
    /// </summary>
    public void MixInto(bool isChannelA, int sampleRate, Span<float> stereo)
    {
        long version = Interlocked.Read(ref _triggerVersion);
        if (version == 0) return;

        ref long cursorVersion = ref isChannelA ? ref _cursorVersionA : ref _cursorVersionB;
        ref int cursor = ref isChannelA ? ref _sampleCursorA : ref _sampleCursorB;
        if (cursorVersion != version)
        {
            cursorVersion = version;
            cursor = 0;
        }

        // The length follows the caller's rate, so devices at different rates all play 25 ms. A
        // span shorter than the pulse continues on the next call where it stopped.
        int totalSamples = Math.Max(1, (int)Math.Round(sampleRate * (PulseDurationMs / 1000.0)));
        for (int i = 0; i + 1 < stereo.Length && cursor < totalSamples; i += 2, cursor++)
        {
            float val = PulseSample(cursor, totalSamples, sampleRate);
            stereo[i] += val;
            stereo[i + 1] += val;
        }
    }

    private static float PulseSample(int i, int totalSamples, int sampleRate)
    {
        // A Hann window, zero at both ends and 1 in the middle, multiplies the sine; the Max
        // avoids dividing by zero for a one-sample pulse.
        float envelopeGain = 0.5f * (1.0f - MathF.Cos(2.0f * MathF.PI * i / Math.Max(1, totalSamples - 1)));
        float phase = MathF.Sin(2.0f * MathF.PI * PulseFrequencyHz * (i / (float)sampleRate));
        return PulseAmplitude * envelopeGain * phase;
    }
}
