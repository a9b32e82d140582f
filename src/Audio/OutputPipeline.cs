/*
 * Plays one output device from a shared stream of interleaved stereo floats. Callers push audio
 * with EnqueueStereoFloat into a ring buffer, and the player thread pulls it through Read. Read
 * resamples to the device rate with drift correction, mixes in the sync test pulse, applies the
 * delay line, ramps the gain, soft-limits, meters, and maps stereo onto the device's channel
 * count. The constructor probes the device mix format and builds the DSP chain for it. It then
 * tries WASAPI event, WASAPI timer and WaveOut MME in that order until one initializes. Start must
 * follow construction; after Dispose, Read returns silence and Start and EnqueueStereoFloat do
 * nothing.
 */
using PelveNor.App.Services;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System;
using System.Runtime.InteropServices;

namespace PelveNor.App.Audio;

public sealed class OutputPipeline : ISampleProvider, IDisposable
{
    /// <summary>
    /// HRESULT values that FormatAudioException matches, both against Exception.HResult and as hex
    /// text inside the message.
    /// </summary>
    private const int AudclntEDeviceInvalidated = unchecked((int)0x88890004);
    private const int AudclntEUnsupportedFormat = unchecked((int)0x88890008);
    private const int AudclntEDeviceInUse = unchecked((int)0x8889000A);

    /// <summary>
    /// Holds source-rate stereo frames between EnqueueStereoFloat and the resampler; its capacity
    /// is fixed at construction.
    /// </summary>
    private readonly FloatRingBuffer _ringBuffer;
    private readonly SyncTestGenerator _syncGenerator;
    /// <summary>
    /// Selects which of the sync generator's two cursors this output advances.
    /// </summary>
    private readonly bool _isChannelA;
    /// <summary>
    /// Target fill in milliseconds, handed to each resampler that ConfigureDspForFormat builds.
    /// </summary>
    private readonly int _targetBufferMs;
    private IWavePlayer _wavePlayer;
    /// <summary>
    /// Set only when a WASAPI strategy wins, so that Dispose can release the device; it stays null
    /// under the MME fallback.
    /// </summary>
    private MMDevice _activeWasapiDevice;
    /// <summary>
    /// Both are replaced by ConfigureDspForFormat, so they always match the current
    /// OutputSampleRate.
    /// </summary>
    private DynamicDriftResampler _resampler;
    private DelayLine _delayLine;

    /// <summary>
    /// Volatile so that a write on one thread is seen by readers on another, such as the meter
    /// values that Read sets and the public properties return.
    /// </summary>
    private volatile bool _muted;
    private volatile float _peakLevel;
    private volatile float _rmsLevel;
    private volatile bool _disposed;

    public string DeviceId { get; }
    public string DeviceName { get; }
    public int OutputSampleRate { get; private set; }
    public int OutputChannels { get; private set; }
    public int SourceSampleRate { get; }
    public WaveFormat WaveFormat { get; private set; }

    public float PeakLevel => _peakLevel;
    public float RmsLevel => _rmsLevel;
    /// <summary>
    /// DriftPpm and DelayMs read whichever resampler and delay line the last ConfigureDspForFormat
    /// call built.
    /// </summary>
    public double DriftPpm => _resampler.CurrentDriftPpm;
    public int DelayMs => _delayLine.DelayMs;
    public string ActiveBackend { get; private set; } = "WASAPI-Event";

    public OutputPipeline(
        Func<MMDevice> deviceFactory,
        string deviceId,
        string deviceName,
        bool isBluetooth,
        int sourceSampleRate,
        int bufferMs,
        int initialVolumePercent,
        bool initialMuted,
        int initialDelayMs,
        SyncTestGenerator syncGenerator,
        bool isChannelA)
    {
        // The factory is only checked here; the probe and each player attempt call it again to get
        // a fresh device.
        _ = deviceFactory ?? throw new ArgumentNullException(nameof(deviceFactory));
        _syncGenerator = syncGenerator ?? throw new ArgumentNullException(nameof(syncGenerator));
        _isChannelA = isChannelA;

        DeviceId = deviceId;
        DeviceName = deviceName;
        SourceSampleRate = sourceSampleRate;

        // حافظه حلقوی زنده حداقل ۰.۵ ثانیه ظرفیت صوتی برای جلوگیری از تداخل دیجیتالی دارد
        int ringCapacityFrames = Math.Max(4096, sourceSampleRate / 2);
        _ringBuffer = new FloatRingBuffer(ringCapacityFrames);

        // Targets 1.5 times the requested buffer, with a 25 ms floor: 40 ms gives 60 ms, while 10
        // ms gives 15 ms, which is raised to 25 ms.
        _targetBufferMs = Math.Max((int)Math.Round(bufferMs * 1.5), 25);

        // Defaults used when the probe cannot read the mix format.
        int effectiveSampleRate = 48000;
        int effectiveChannels = 2;
        
        // Volume and mute are applied first so that the smoothed gain starts at the real target
        // and the first Read does not ramp from 1.0.
        SetVolumePercent(initialVolumePercent);
        SetMuted(initialMuted);
        _smoothedGain = _muted ? 0.0f : _targetGain;

        // The probe device exists only to read the shared mix format and is disposed before any
        // player opens its own device; a null result fails construction at once.
        using (var probe = deviceFactory())
        {
            if (probe is null)
            {
                throw new InvalidOperationException($"دستگاه «{deviceName}» در دسترس نیست.");
            }

            try
            {
                using var client = probe.AudioClient;
                var mixFormat = client.MixFormat;
                effectiveSampleRate = mixFormat.SampleRate;
                effectiveChannels = Math.Max(1, mixFormat.Channels);
            }
            catch
            {
                // استفاده از پیش‌فرض ۴۸کیلوهرتز اگر پروب موقت ناموفق بود
            }
        }

        // The format must be set before InitializePlayerWithFallback, because player Init reads
        // WaveFormat from this provider.
        ConfigureDspForFormat(effectiveSampleRate, effectiveChannels, initialDelayMs);
        InitializePlayerWithFallback(deviceFactory, deviceName, isBluetooth, bufferMs, initialDelayMs);
    }

    /// <summary>
    /// Builds a fresh resampler and delay line for the given device format, with the delay starting
    /// at delayMs.
    /// </summary>
    private void ConfigureDspForFormat(int sampleRate, int channels, int delayMs)
    {
        OutputSampleRate = sampleRate;
        OutputChannels = Math.Max(1, channels);
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(OutputSampleRate, OutputChannels);
        _resampler = new DynamicDriftResampler(_ringBuffer, SourceSampleRate, OutputSampleRate, _targetBufferMs);
        _delayLine = new DelayLine(OutputSampleRate, delayMs);
    }

    /// <summary>
    /// Tries each WASAPI strategy in order with a fresh device and keeps the first that
    /// initializes. Only COMException and InvalidOperationException move on to the next strategy;
    /// other exceptions propagate. If all three fail, it looks up a WaveOut device by name and
    /// tries MME. Otherwise it throws with a message from FormatAudioException and the last error
    /// as the inner exception.
    /// </summary>
    private void InitializePlayerWithFallback(Func<MMDevice> deviceFactory, string deviceName, bool isBluetooth, int bufferMs, int initialDelayMs)
    {
        Exception lastError = null;

        // بلوتوث همزمان نیازمند ضریب تأخیر بالاتر و هم‌رسانی بیشتر ساعت‌هاست
        int eventLatencyMs = isBluetooth ? Math.Max(bufferMs, 60) : Math.Clamp(bufferMs, 10, 60);
        int timerLatencyMs = isBluetooth ? Math.Max(bufferMs, 80) : Math.Max(bufferMs, 40);

        var strategies = new (bool UseEventCallback, int LatencyMs, int PreInitDelayMs, string Name)[]
        {
            (true, eventLatencyMs, 0, "WASAPI-Event"),
            (false, timerLatencyMs, 120, "WASAPI-Timer"),
            (false, 120, 200, "WASAPI-Timer-120ms")
        };

        foreach (var strategy in strategies)
        {
            // The timer strategies first wait 120 or 200 ms, blocking the calling thread, before
            // reopening the device.
            if (strategy.PreInitDelayMs > 0)
            {
                System.Threading.Thread.Sleep(strategy.PreInitDelayMs);
            }

            MMDevice device = null;
            WasapiOut player = null;
            try
            {
                device = deviceFactory();
                if (device is null)
                {
                    throw new InvalidOperationException($"دستگاه «{deviceName}» قطع شده یا غیرفعال است.");
                }

                player = new WasapiOut(device, AudioClientShareMode.Shared, strategy.UseEventCallback, strategy.LatencyMs);
                player.Init(this);
                
                // Fields are assigned only after Init succeeds, so a failed attempt leaves no
                // half-built player in place.
                _activeWasapiDevice = device;
                _wavePlayer = player;
                ActiveBackend = strategy.Name;
                AppLogger.Info($"OutputPipeline({deviceName}) initialized using {strategy.Name} ({OutputSampleRate}Hz, {OutputChannels}ch, {strategy.LatencyMs}ms).");
                return;
            }
            catch (Exception ex) when (ex is COMException or InvalidOperationException)
            {
                lastError = ex;
                AppLogger.Error($"OutputPipeline({deviceName}) {strategy.Name} failed: {ex.Message}", null);
                
                // Cleanup errors are swallowed so that they cannot replace the recorded failure or
                // stop the next strategy.
                try { player?.Dispose(); } catch { }
                try { device?.Dispose(); } catch { }
            }
        }

        // Reached only after all three WASAPI strategies have failed.
        int? mmeWaveOutDevice = DeviceManager.TryFindWaveOutDeviceNumber(deviceName);
        if (mmeWaveOutDevice is not null)
        {
            WaveOutEvent wavePlayer = null;
            try
            {
                // The MME player is fed at a fixed 48000 Hz stereo, so the DSP chain is rebuilt
                // for that format before Init reads WaveFormat.
                ConfigureDspForFormat(48000, 2, initialDelayMs);
                wavePlayer = new WaveOutEvent
                {
                    DeviceNumber = mmeWaveOutDevice.Value,
                    DesiredLatency = 100,
                    NumberOfBuffers = 3
                };
                wavePlayer.Init(this);
                
                // No WASAPI device is held on this path, because each failed strategy already
                // disposed its own device.
                _activeWasapiDevice = null;
                _wavePlayer = wavePlayer;
                ActiveBackend = "WaveOut-MME";
                AppLogger.Info($"OutputPipeline({deviceName}) initialized using WaveOut-MME fallback (Device #{mmeWaveOutDevice.Value}, 48000Hz, 2ch).");
                return;
            }
            catch (Exception ex)
            {
                lastError = ex;
                AppLogger.Error($"OutputPipeline({deviceName}) WaveOut-MME fallback failed: {ex.Message}", null);
                try { wavePlayer?.Dispose(); } catch { }
            }
        }

        throw new InvalidOperationException(FormatAudioException(deviceName, lastError ?? new InvalidOperationException("راه‌اندازی خروجی صدا ناموفق بود.")), lastError);
    }

    /// <summary>
    /// Turns device errors into user messages. It tests in this order: device in use, device
    /// invalidated, unsupported format. Each test matches either the HResult or the code appearing
    /// in the message text. Anything else yields a generic message containing the raw text, and ex
    /// must not be null.
    /// </summary>
    public static string FormatAudioException(string deviceName, Exception ex)
    {
        int hresult = ex.HResult;
        string rawMessage = ex.Message ?? string.Empty;

        if (hresult == AudclntEDeviceInUse || rawMessage.Contains("8889000A", StringComparison.OrdinalIgnoreCase))
        {
            return $"دستگاه «{deviceName}» در حال حاضر توسط برنامه یا درایور بلوتوث اشغال شده است (0x8889000A). در Sound Settings ویندوز تیک Exclusive Mode این دستگاه را بردارید؛ اگر هر دو خروجی بلوتوث هستند، کارت بلوتوث سیستم همزمان اجازه دو استریم A2DP باکیفیت را نمی‌دهد (برای دو بلوتوث همزمان به LE Audio یا یک دانگل بلوتوث دوم نیاز است).";
        }

        if (hresult == AudclntEDeviceInvalidated || rawMessage.Contains("88890004", StringComparison.OrdinalIgnoreCase))
        {
            return $"اتصال دستگاه «{deviceName}» قطع یا بازنشانی شد (0x88890004). لطفاً اتصال دستگاه را بررسی کنید.";
        }

        if (hresult == AudclntEUnsupportedFormat || rawMessage.Contains("88890008", StringComparison.OrdinalIgnoreCase))
        {
            return $"فرمت صوتی دستگاه «{deviceName}» پشتیبانی نشد (0x88890008). در تنظیمات ویندوز فرمت پیش‌فرض دستگاه را روی 16/24-bit 48000 Hz قرار دهید.";
        }

        return $"خطا در راه‌اندازی «{deviceName}»: {rawMessage}";
    }

    /// <summary>
    /// Begins playback, after which the player calls Read on its own thread.
    /// </summary>
    public void Start()
    {
        if (_disposed) return;
        _wavePlayer.Play();
    }

    /// <summary>
    /// Producer side: source-rate interleaved stereo goes straight into the ring buffer, and
    /// FloatRingBuffer decides what happens when the buffer is full.
    /// </summary>
    public void EnqueueStereoFloat(ReadOnlySpan<float> stereoInterleaved)
    {
        if (_disposed) return;
        _ringBuffer.Write(stereoInterleaved);
    }

    /// <summary>
    /// Written by SetVolumePercent and SetMuted. _smoothedGain is touched only by the constructor
    /// and Read, and it carries the gain ramp across calls.
    /// </summary>
    private volatile float _targetGain = 1.0f;
    private float _smoothedGain = 1.0f;

    public void SetVolumePercent(int volumePercent)
    {
        // The range is 0 to 120 percent, so gain can reach 1.2; SoftLimit then keeps boosted peaks
        // from exceeding 1.0.
        int clampedVol = Math.Clamp(volumePercent, 0, 120);
        _targetGain = clampedVol / 100f;
    }

    public void SetMuted(bool muted) => _muted = muted;
    /// <summary>
    /// Forwarded to the delay line that ConfigureDspForFormat built.
    /// </summary>
    public void SetDelayMs(int delayMs) => _delayLine.SetDelayMs(delayMs);

    /// <summary>
    /// Reused stereo work buffer, grown when a request needs more and never shrunk.
    /// </summary>
    private float[] _stereoScratch = new float[4096];

    /// <summary>
    /// Fills the player's request by cutting it to whole output frames, running the DSP chain in
    /// stereo at the output rate, and spreading the result over OutputChannels. Example with 2
    /// channels and count 1023: 511 frames, so 1022 samples are written and returned.
    /// </summary>
    public int Read(float[] buffer, int offset, int count)
    {
        if (_disposed)
        {
            // A span clear, because the player's buffer is NAudio's byte buffer viewed as
            // float[], of which Array.Clear would clear only a quarter.
            buffer.AsSpan(offset, count).Clear();
            return count;
        }

        int requestedFrames = count / OutputChannels;
        int finalCountSamples = requestedFrames * OutputChannels;
        // A request smaller than one frame returns 0 and leaves the buffer untouched.
        if (requestedFrames <= 0) return 0;

        // The chain always works in stereo, whatever the device's channel count.
        int workSamples = requestedFrames * 2;
        if (_stereoScratch.Length < workSamples)
        {
            _stereoScratch = new float[workSamples];
        }
        var stereoDest = _stereoScratch.AsSpan(0, workSamples);

        // Order matters: the pulse is added after resampling and before the delay, so it is
        // delayed and gain-scaled exactly like the program audio on this output.
        _resampler.ReadResampled(stereoDest);

        _syncGenerator.MixInto(_isChannelA, OutputSampleRate, stereoDest);

        _delayLine.Process(stereoDest);

        // Mute ramps to zero through the same smoothing instead of cutting off at once.
        float targetGain = _muted ? 0.0f : _targetGain;
        float currentGain = _smoothedGain;
        float peak = 0.0f;
        double sumSquares = 0.0;
        
        for (int i = 0; i < stereoDest.Length; i += 2)
        {
            // Each frame moves the gain 1.5% of the remaining distance, with the same step on both
            // channels. From 0 to 1 the gain reaches about 0.9 after 150 frames, and it snaps to
            // the target once within 0.00001.
            currentGain = currentGain + ((targetGain - currentGain) * 0.015f);
            if (Math.Abs(targetGain - currentGain) < 0.00001f)
            {
                currentGain = targetGain;
            }

            float outL = SoftLimit(stereoDest[i] * currentGain);
            float outR = SoftLimit(stereoDest[i + 1] * currentGain);

            stereoDest[i] = outL;
            stereoDest[i + 1] = outR;

            float absL = MathF.Abs(outL);
            float absR = MathF.Abs(outR);
            if (absL > peak) peak = absL;
            if (absR > peak) peak = absR;

            // Squares are summed over both channels, so the RMS below is taken over all stereo
            // samples rather than per frame.
            sumSquares += outL * outL + outR * outR;
        }
        _smoothedGain = currentGain;

        // The meters measure the limited signal, are clamped to the range 0 to 1, and are
        // published once per Read.
        _peakLevel = Math.Clamp(peak, 0.0f, 1.0f);
        _rmsLevel = Math.Clamp((float)Math.Sqrt(sumSquares / Math.Max(1, stereoDest.Length)), 0.0f, 1.0f);

        // Only finalCountSamples are written, so any part of count beyond whole frames is left as
        // it was.
        MapStereoToChannels(stereoDest, buffer.AsSpan(offset, finalCountSamples), OutputChannels);

        return finalCountSamples;
    }

    /// <summary>
    /// Spreads interleaved stereo onto outputChannels. One channel gets the average of left and
    /// right, two channels copy straight through, and more than two put left and right in the first
    /// two channels with the rest silent. Example: L 0.4 and R 0.2 on a mono device give 0.3. dest
    /// must hold the frame count times the channel count.
    /// </summary>
    public static void MapStereoToChannels(ReadOnlySpan<float> stereoInterleaved, Span<float> dest, int outputChannels)
    {
        int frameCount = stereoInterleaved.Length / 2;
        if (outputChannels <= 1)
        {
            for (int i = 0; i < frameCount; i++)
            {
                dest[i] = 0.5f * (stereoInterleaved[i * 2] + stereoInterleaved[i * 2 + 1]);
            }
            return;
        }

        if (outputChannels == 2)
        {
            stereoInterleaved.CopyTo(dest);
            return;
        }

        dest.Clear();
        for (int i = 0; i < frameCount; i++)
        {
            int destBase = i * outputChannels;
            dest[destBase] = stereoInterleaved[i * 2];
            dest[destBase + 1] = stereoInterleaved[i * 2 + 1];
        }
    }

    /// <summary>
    /// Leaves samples up to 0.92 in magnitude unchanged and compresses the excess with tanh, so the
    /// output never exceeds 1.0 and the curve joins the straight part with slope 1. Example: an
    /// input of 1.0 gives an excess of 0.08, tanh(1) of 0.762, and a result of about 0.981.
    /// </summary>
    private static float SoftLimit(float x)
    {
        float ax = MathF.Abs(x);
        const float threshold = 0.92f;
        if (ax <= threshold) return x;
        
        float sign = MathF.Sign(x);
        float excess = ax - threshold;
        return sign * (threshold + (1.0f - threshold) * MathF.Tanh(excess / (1.0f - threshold)));
    }

    /// <summary>
    /// The flag is set first so that Read returns silence and Start and EnqueueStereoFloat stop.
    /// Each release step is guarded so that one failure does not skip the rest.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        
        try { _wavePlayer?.Stop(); } catch { }
        try { _wavePlayer?.Dispose(); } catch { }
        try { _activeWasapiDevice?.Dispose(); } catch { }
    }
}
