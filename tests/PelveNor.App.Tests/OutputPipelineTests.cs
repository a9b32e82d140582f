/*
 * Drives OutputPipeline with no running player: it pulls samples through Read to check gain, mute
 * and limiting, and calls the static helpers for channel mapping and for turning COM errors into
 * messages.
 */
using System.Runtime.InteropServices;
using PelveNor.App.Audio;
using PelveNor.App.Services;

namespace PelveNor.App.Tests;

public class OutputPipelineTests : IsolatedTest
{
    /// <summary>Read straight from the pipeline, as its player would, on the stand-in endpoint.</summary>
    [Theory]
    [InlineData(50, false, 0.4f, 0.2f)]
    [InlineData(150, false, 0.5f, 0.6f)]
    [InlineData(120, false, 0.9f, 0.99711f)]
    [InlineData(100, true, 0.4f, 0f)]
    public void GainMuteAndLimiterShapeTheOutput(int volume, bool muted, float input, float expected)
    {
        var devices = new DeviceManager();
        var id = devices.GetDefaultPlaybackDeviceId(out _)!;
        var pipeline = new OutputPipeline(() => devices.TryGetDeviceById(id)!, id, id, false, 48000, 40, volume, muted, 0, new SyncTestGenerator(), true);
        Owned.Add(pipeline);
        // Constant input of 48000 samples is half a second of 48 kHz stereo; reading 19200 samples
        // (200 ms) stays inside it, so the last sample shows the steady output.
        pipeline.EnqueueStereoFloat(Constant(48000, input));
        var buffer = new float[19200];

        Assert.Equal(19200, pipeline.Read(buffer, 0, buffer.Length));

        Assert.Equal((48000, 2, "WASAPI-Event"), (pipeline.OutputSampleRate, pipeline.OutputChannels, pipeline.ActiveBackend));
        // Linear gain gives 0.4 × 50% = 0.2. But 0.5 × 150% would be 0.75 and 0.9 × 120% would be
        // 1.08, so the expected 0.6 and 0.99711 show the limiter pulling loud output down; mute
        // gives 0.
        Assert.Equal(expected, buffer[^1], 4);
        Assert.Equal(expected, pipeline.PeakLevel, 4);
    }

    [Fact]
    public void StereoMapsToMonoStereoAndMoreChannels()
    {
        var stereo = new[] { 0.2f, 0.4f, -0.6f, 0.2f };
        var mono = new float[2];
        var two = new float[4];
        // The four-channel target is prefilled with 9s, so the test proves the extra channels are
        // written as zeros rather than left alone.
        var four = Constant(8, 9f);

        // Mono is the average of each pair: (0.2 + 0.4) / 2 = 0.3 and (−0.6 + 0.2) / 2 = −0.2,
        // compared with a tolerance because float sums round.
        OutputPipeline.MapStereoToChannels(stereo, mono, 1);
        OutputPipeline.MapStereoToChannels(stereo, two, 2);
        OutputPipeline.MapStereoToChannels(stereo, four, 4);

        Assert.Equal(new[] { 0.3f, -0.2f }, mono, new FloatTolerance());
        Assert.Equal(stereo, two);
        Assert.Equal(new[] { 0.2f, 0.4f, 0f, 0f, -0.6f, 0.2f, 0f, 0f }, four);
    }

    [Theory]
    [InlineData(unchecked((int)0x8889000A), "", "(0x8889000A)")]
    [InlineData(-1, "failed with 0x88890004", "(0x88890004)")]
    [InlineData(unchecked((int)0x88890008), "", "(0x88890008)")]
    [InlineData(-1, "boom", "«Out»: boom")]
    public void AudioErrorsAreExplainedByTheirCode(int hresult, string message, string expected)
    {
        // The HRESULT in hex is expected from the exception's code, or from the message text when
        // the code is −1; with neither, the message follows the pipeline name in guillemets.
        Assert.Contains(expected, OutputPipeline.FormatAudioException("Out", new COMException(message, hresult)));
    }

    private sealed class FloatTolerance : IEqualityComparer<float>
    {
        /// <summary>
        /// The tolerance is 1e-6; GetHashCode is constant, so every pair of values is left to
        /// Equals.
        /// </summary>
        public bool Equals(float x, float y) => Math.Abs(x - y) < 1e-6;
        public int GetHashCode(float obj) => 0;
    }
}
