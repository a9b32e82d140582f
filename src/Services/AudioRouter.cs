/*
 * Route checks the request, tears down any previous route, opens a loopback capture on the source
 * endpoint and builds both outputs at the capture's sample rate. Each captured block is then
 * converted to interleaved stereo float and the same span is enqueued into both outputs. Unroute
 * and Dispose release the capture and the outputs, leaving the router ready for another Route.
 */
using NAudio.Wave;
using PelveNor.App.Audio;
using PelveNor.App.Models;

namespace PelveNor.App.Services;

/// <summary>
/// Plays one loopback capture on outputs A and B at once. A route that RoutingValidator refuses
/// builds nothing and leaves the current route as it was; a route that fails while building
/// tears down what it had built.
/// </summary>
public sealed class AudioRouter : IDisposable
{
    private readonly DeviceManager _deviceManager;
    private readonly SyncTestGenerator _syncGenerator;
    private readonly PolicyConfigClient _policyConfig = new();
    private WasapiLoopbackCapture? _capture;
    /// <summary>
    /// Holds 4096 stereo frames to start with; ToStereoFloat replaces it with a larger array when a
    /// block needs more, and later blocks reuse that array.
    /// </summary>
    private float[] _captureScratch = new float[8192];

    public AudioRouter(DeviceManager deviceManager, SyncTestGenerator syncGenerator)
    {
        _deviceManager = deviceManager ?? throw new ArgumentNullException(nameof(deviceManager));
        _syncGenerator = syncGenerator ?? throw new ArgumentNullException(nameof(syncGenerator));
    }

    public OutputPipeline? OutputA { get; private set; }
    public OutputPipeline? OutputB { get; private set; }

    /// <summary>
    /// VirtualHub captures the virtual device, made the default so that programs play into it;
    /// LoopbackMirror captures the current default. Returns the error of making the virtual
    /// device the default, which does not stop the route.
    /// </summary>
    public string? Route(RoutingMode mode, string? outputAId, string? outputBId, int bufferMs)
    {
        var devices = _deviceManager.GetPlaybackDevices();
        var virtualDeviceId = devices.FirstOrDefault(d => d.Kind == DeviceKind.Virtual)?.Id;
        var validation = RoutingValidator.Validate(mode, outputAId, outputBId, virtualDeviceId, devices);
        if (!validation.IsValid)
        {
            throw new InvalidOperationException(validation.ErrorMessage);
        }

        // The old capture and outputs are disposed here; assigning the fields below without this
        // would leave them running.
        Unroute();

        string? policyError = null;
        if (mode == RoutingMode.VirtualHub)
        {
            _policyConfig.TrySetDefaultPlaybackDevice(virtualDeviceId!, out policyError);
        }

        // In LoopbackMirror mode the default-lookup error is dropped; a null id ends in the
        // exception below.
        var sourceId = mode == RoutingMode.VirtualHub ? virtualDeviceId : _deviceManager.GetDefaultPlaybackDeviceId(out _);
        var source = (sourceId == null ? null : _deviceManager.TryGetDeviceById(sourceId))
                     ?? throw new InvalidOperationException("دستگاه منبع صدا در دسترس نیست.");

        try
        {
            _capture = new WasapiLoopbackCapture(source);
            var sourceRate = _capture.WaveFormat.SampleRate;
            // Both outputs take the capture's rate, so the conversion in OnCaptureDataAvailable
            // changes only the channel count and sample format, never the rate.
            OutputA = CreateOutput(devices.First(d => string.Equals(d.Id, outputAId, StringComparison.OrdinalIgnoreCase)), sourceRate, bufferMs, isChannelA: true);
            OutputB = CreateOutput(devices.First(d => string.Equals(d.Id, outputBId, StringComparison.OrdinalIgnoreCase)), sourceRate, bufferMs, isChannelA: false);
            // The handler is attached before recording starts, and both outputs already exist, so
            // the first block reaches A and B alike.
            _capture.DataAvailable += OnCaptureDataAvailable;
            _capture.StartRecording();
            OutputA.Start();
            OutputB.Start();
        }
        catch
        {
            // Releases whatever part of the route was built before the failure, then rethrows to
            // the caller.
            Unroute();
            throw;
        }
        return policyError;
    }

    private OutputPipeline CreateOutput(AudioDeviceInfo device, int sourceRate, int bufferMs, bool isChannelA) =>
        new(() => _deviceManager.TryGetDeviceById(device.Id)!, device.Id, device.Name, device.Kind == DeviceKind.Bluetooth,
            sourceRate, bufferMs, initialVolumePercent: 100, initialMuted: false, initialDelayMs: 0, _syncGenerator, isChannelA);

    private void OnCaptureDataAvailable(object? sender, WaveInEventArgs e)
    {
        // A null capture means Unroute has run, so a late block is dropped.
        var format = _capture?.WaveFormat;
        if (format == null) return;

        var count = StereoFloatConverter.ToStereoFloat(format, e.Buffer, e.BytesRecorded, format.SampleRate, ref _captureScratch);
        OutputA?.EnqueueStereoFloat(_captureScratch.AsSpan(0, count));
        OutputB?.EnqueueStereoFloat(_captureScratch.AsSpan(0, count));
    }

    public void Unroute()
    {
        if (_capture != null)
        {
            // Detaching first stops blocks from reaching outputs that are about to be disposed.
            _capture.DataAvailable -= OnCaptureDataAvailable;
            _capture.StopRecording();
            _capture.Dispose();
            _capture = null;
        }

        OutputA?.Dispose();
        OutputA = null;
        OutputB?.Dispose();
        OutputB = null;
    }

    public void Dispose() => Unroute();
}
