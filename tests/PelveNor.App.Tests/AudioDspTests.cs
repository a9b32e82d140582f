/*
 * Exercises the audio building blocks on synthetic buffers: the frame ring and the drift resampler
 * that drains it, the delay line, the test-pulse generator and the capture-to-stereo converter.
 */
using NAudio.Wave;
using PelveNor.App.Audio;

namespace PelveNor.App.Tests;

public class AudioDspTests
{
    /// <summary>
    /// Gives frames stereo frames, so frames × 2 samples, each valued i / 100000; a given index
    /// always has the same value, so a slice of Ramp(6) stands for any ramp written piecemeal, and
    /// a wrong offset or a dropped frame shows as a mismatch.
    /// </summary>
    private static float[] Ramp(int frames) => Enumerable.Range(0, frames * 2).Select(i => i / 100000f).ToArray();

    [Fact]
    public void RingDropsTheOldestFramesWhenFull()
    {
        // The capacity is 4 frames. Writing 3 frames (samples 0–5) and then 3 more (samples 6–11)
        // makes 6, so the two oldest frames drop and frames 2–5, which are samples 4–11, remain;
        // Read returns a frame count, 4, though dest has room for 5.
        var ring = new FloatRingBuffer(4);
        ring.Write(Ramp(3));
        ring.Write(Ramp(6).AsSpan(6));
        var dest = new float[10];

        Assert.Equal(4, ring.Read(dest));
        Assert.Equal(Ramp(6)[4..12], dest[..8]);
        Assert.Equal(0, ring.AvailableFrames);
    }

    [Fact]
    public void EqualRatesPassAudioThroughUnchangedThenSilence()
    {
        var ring = new FloatRingBuffer(48000);
        var input = Ramp(1200 + 480);
        ring.Write(input);
        // The input is 1680 frames (3360 samples); the first read takes 480 frames, which must
        // match exactly, with 0 ppm drift.
        var resampler = new DynamicDriftResampler(ring, 48000, 48000, targetBufferMs: 25);
        var first = new float[960];
        var rest = new float[3000];

        resampler.ReadResampled(first);
        // The second read asks for 3000 samples when only 2400 are left, so the continuation must
        // be exact and the end of the request must be zeros rather than stale data.
        resampler.ReadResampled(rest);

        Assert.Equal(input[..960], first);
        Assert.Equal(0, resampler.CurrentDriftPpm);
        Assert.Equal(input[960..2000], rest[..1040]);
        Assert.All(rest[^200..], s => Assert.Equal(0f, s));
    }

    /// <summary>A ring kept fuller than the target is read faster, an emptier one slower.</summary>
    [Theory]
    [InlineData(24, 1)]
    [InlineData(-24, -1)]
    public void DriftFollowsTheFill(int extraFramesPerRead, int expectedSign)
    {
        var ring = new FloatRingBuffer(48000);
        // 1202 frames is just above the 25 ms target at 48 kHz, which is 1200 frames.
        ring.Write(Ramp(1202));
        var resampler = new DynamicDriftResampler(ring, 48000, 48000, targetBufferMs: 25);
        var dest = new float[960];

        for (var i = 0; i < 40; i++)
        {
            // Each pass writes 480 ± 24 frames and reads 960 samples, i.e. 480 frames, so the fill
            // moves 24 frames a pass, about 960 frames over 40 passes, above or below the target.
            ring.Write(Ramp(480 + extraFramesPerRead));
            resampler.ReadResampled(dest);
        }

        Assert.Equal(expectedSign, Math.Sign(resampler.CurrentDriftPpm));
    }

    [Fact]
    public void DelayLineDelaysByTheRightNumberOfFrames()
    {
        // 10 ms at 1000 Hz is 10 frames, i.e. 20 interleaved samples, so the pair at 0 and 1 must
        // reappear at 20 and 21 and nowhere else in the block.
        var line = new DelayLine(sampleRate: 1000, delayMs: 10);
        var block = new float[40];
        block[0] = 1f;
        block[1] = -1f;

        line.Process(block);

        Assert.Equal((1f, -1f), (block[20], block[21]));
        Assert.Equal(2, block.Count(s => s != 0));
        // A zero delay passes the next block through untouched, and an over-long request is
        // clamped to MaxDelayMs.
        line.SetDelayMs(0);
        var next = new[] { 0.5f, 0.25f };
        line.Process(next);
        Assert.Equal(new[] { 0.5f, 0.25f }, next);
        line.SetDelayMs(5000);
        Assert.Equal(DelayLine.MaxDelayMs, line.DelayMs);
    }

    [Fact]
    public void EachTriggerMixesOnePulseIntoEachOutputAtItsOwnRate()
    {
        var generator = new SyncTestGenerator();
        var a = new float[48000];
        var b = new float[44100];
        // Without a Trigger, mixing adds nothing.
        generator.MixInto(true, 48000, a);
        Assert.All(a, s => Assert.Equal(0f, s));

        generator.Trigger();
        // A is mixed in 960-sample chunks and B in two whole calls. Each must still hold exactly
        // one copy of the standalone pulse at its own rate, within the first 2400 and 2204
        // samples, followed by zeros. So chunking neither repeats nor cuts the pulse, and one
        // output's progress does not use up the other's.
        for (var offset = 0; offset < a.Length; offset += 960) generator.MixInto(true, 48000, a.AsSpan(offset, 960));
        generator.MixInto(false, 44100, b);
        generator.MixInto(false, 44100, b);

        var pulseA = SyncTestGenerator.CreateStandalonePulseBuffer(48000);
        var pulseB = SyncTestGenerator.CreateStandalonePulseBuffer(44100);
        Assert.Equal(pulseA[..2400], a[..2400]);
        Assert.All(a[2400..], s => Assert.Equal(0f, s));
        Assert.Equal(pulseB[..2204], b[..2204]);
        Assert.All(b[2204..], s => Assert.Equal(0f, s));

        // A new Trigger restarts the pulse from its first sample.
        generator.Trigger();
        var again = new float[48000];
        generator.MixInto(true, 48000, again);
        Assert.Equal(pulseA[..2400], again[..2400]);
    }

    [Fact]
    public void CaptureBlocksFoldToStereoFloat()
    {
        // Two mono 16-bit samples must become two stereo frames, with each value on both channels.
        var mono16 = new byte[] { 0x00, 0x40, 0x00, 0xC0 };
        // Two six-channel float frames (48 bytes); only the first two channels survive, so the 0.9
        // in the third channel is dropped.
        var sixChannels = new float[12];
        sixChannels[0] = 0.1f;
        sixChannels[1] = 0.2f;
        sixChannels[2] = 0.9f;
        var sixBytes = new byte[48];
        Buffer.BlockCopy(sixChannels, 0, sixBytes, 0, 48);
        // scratch starts too small and is passed by ref, so the converter has to grow it; the
        // return value is the count of valid samples.
        var scratch = new float[1];

        var monoCount = StereoFloatConverter.ToStereoFloat(new WaveFormat(48000, 16, 1), mono16, 4, 48000, ref scratch);
        Assert.Equal(new[] { 0.5f, 0.5f, -0.5f, -0.5f }, scratch[..monoCount]);

        var sixCount = StereoFloatConverter.ToStereoFloat(WaveFormat.CreateIeeeFloatWaveFormat(48000, 6), sixBytes, 48, 48000, ref scratch);
        Assert.Equal(new[] { 0.1f, 0.2f, 0f, 0f }, scratch[..sixCount]);

        // 441 stereo float frames at 44.1 kHz resampled to 48 kHz give 441 × 48000 / 44100 = 480
        // frames, which is 960 samples.
        var rateBytes = new byte[441 * 8];
        Assert.Equal(960, StereoFloatConverter.ToStereoFloat(WaveFormat.CreateIeeeFloatWaveFormat(44100, 2), rateBytes, rateBytes.Length, 48000, ref scratch));
    }
}
