// Stand-in for Windows' players and loopback capture (NAudio.Wasapi's WasapiOut and
// WasapiLoopbackCapture, NAudio.WinMM's WaveOutEvent) on the endpoint folders of CoreAudio.cs.
// A player, once it plays, pulls its provider in real time and writes what it pulls to a WAV file
// in its endpoint's folder; a loopback capture delivers the endpoint's playing.wav, looped, or
// silence when there is none.
using System.Diagnostics;
using NAudio.CoreAudioApi;
using NAudio.Wave.SampleProviders;

namespace NAudio.Wave
{
    public abstract class EndpointPlayer : IWavePlayer
    {
        private static int _playerCount;
        private IWaveProvider? _source;
        private Thread? _thread;
        private volatile bool _stopping;

        public float Volume { get; set; } = 1f;
        public PlaybackState PlaybackState { get; private set; }
        public WaveFormat OutputWaveFormat => _source?.WaveFormat ?? WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);

        public event EventHandler<StoppedEventArgs>? PlaybackStopped
        {
            add { }
            remove { }
        }

        protected abstract string EndpointFolder { get; }
        protected abstract int LatencyMs { get; }

        public void Init(IWaveProvider waveProvider) => _source = waveProvider;

        /// <summary>
        /// The file is named by the Unix time in ms at which playing began, then the process and a
        /// per-process count, so no two players share one.
        /// </summary>
        public void Play()
        {
            if (_thread != null) return;
            var source = _source ?? throw new InvalidOperationException("Init must be called before Play.");
            var name = $"{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}-{Environment.ProcessId}-{Interlocked.Increment(ref _playerCount)}.wav";
            var writer = new WaveFileWriter(Path.Combine(EndpointFolder, name), source.WaveFormat);
            _stopping = false;
            PlaybackState = PlaybackState.Playing;
            _thread = new Thread(() => Pump(source, writer)) { IsBackground = true, Name = "EndpointPlayer" };
            _thread.Start();
        }

        /// <summary>
        /// Keeps the written audio one latency ahead of the wall clock, as a device buffer does,
        /// and ends at the provider's end of stream.
        /// </summary>
        private void Pump(IWaveProvider source, WaveFileWriter writer)
        {
            var format = source.WaveFormat;
            var buffer = new byte[format.ConvertLatencyToByteSize(20)];
            var clock = Stopwatch.StartNew();
            long written = 0;
            try
            {
                while (!_stopping)
                {
                    long due = (long)((clock.Elapsed.TotalMilliseconds + LatencyMs) * format.AverageBytesPerSecond / 1000);
                    due -= due % format.BlockAlign;
                    while (written < due && !_stopping)
                    {
                        int read = source.Read(buffer, 0, (int)Math.Min(buffer.Length, due - written));
                        if (read <= 0)
                        {
                            _stopping = true;
                            break;
                        }
                        writer.Write(buffer, 0, read);
                        written += read;
                    }
                    Thread.Sleep(5);
                }
            }
            catch
            {
                // As on Windows, a provider that throws stops playback, not the program.
            }
            finally
            {
                writer.Dispose();
                PlaybackState = PlaybackState.Stopped;
            }
        }

        /// <summary>
        /// Returns once the file is closed.
        /// </summary>
        public void Stop()
        {
            _stopping = true;
            _thread?.Join();
            _thread = null;
        }

        public void Pause() => throw new NotSupportedException("The program never pauses a player.");

        public void Dispose() => Stop();
    }

    public sealed class WasapiOut : EndpointPlayer
    {
        private readonly MMDevice _device;
        private readonly int _latency;

        public WasapiOut(MMDevice device, AudioClientShareMode shareMode, bool useEventSync, int latency)
        {
            _device = device;
            _latency = latency;
        }

        protected override string EndpointFolder => _device.Folder;
        protected override int LatencyMs => _latency;
    }

    /// <summary>
    /// DeviceNumber -1 is the wave mapper, which plays on the default endpoint.
    /// </summary>
    public sealed class WaveOutEvent : EndpointPlayer
    {
        public int DeviceNumber { get; set; } = -1;
        public int DesiredLatency { get; set; } = 300;
        public int NumberOfBuffers { get; set; } = 2;

        protected override string EndpointFolder =>
            Path.Combine(MMDeviceEnumerator.Root, MMDeviceEnumerator.EndpointNames()[Math.Max(0, DeviceNumber)]);
        protected override int LatencyMs => DesiredLatency;
    }

    public sealed class WasapiLoopbackCapture : IDisposable
    {
        private readonly MMDevice _device;
        private Thread? _thread;
        private volatile bool _stopping;

        public WasapiLoopbackCapture(MMDevice captureDevice) => _device = captureDevice;

        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);

        public event EventHandler<WaveInEventArgs>? DataAvailable;

        public void StartRecording()
        {
            if (_thread != null) return;
            _stopping = false;
            _thread = new Thread(Pump) { IsBackground = true, Name = "LoopbackCapture" };
            _thread.Start();
        }

        /// <summary>
        /// Like Windows' capture, this only asks the capture thread to end; Dispose waits for it,
        /// so no block is delivered after Dispose returns.
        /// </summary>
        public void StopRecording() => _stopping = true;

        public void Dispose()
        {
            StopRecording();
            _thread?.Join();
            _thread = null;
        }

        /// <summary>
        /// Delivers a block every 10 ms or so, sized by the wall clock. playing.wav is picked up
        /// when it appears, and converted to the mix format as Windows' mixer would.
        /// </summary>
        private void Pump()
        {
            var playingPath = Path.Combine(_device.Folder, "playing.wav");
            var clock = Stopwatch.StartNew();
            long deliveredFrames = 0;
            WaveFileReader? file = null;
            ISampleProvider? source = null;
            try
            {
                while (!_stopping)
                {
                    Thread.Sleep(10);
                    if (source == null && File.Exists(playingPath))
                    {
                        file = new WaveFileReader(playingPath);
                        source = file.ToSampleProvider();
                        if (source.WaveFormat.Channels == 1) source = new MonoToStereoSampleProvider(source);
                        if (source.WaveFormat.SampleRate != WaveFormat.SampleRate) source = new WdlResamplingSampleProvider(source, WaveFormat.SampleRate);
                    }

                    int frames = (int)Math.Min(WaveFormat.SampleRate / 10, (long)(clock.Elapsed.TotalSeconds * WaveFormat.SampleRate) - deliveredFrames);
                    if (frames <= 0) continue;
                    var samples = new float[frames * 2];
                    int filled = 0;
                    while (source != null && file != null && filled < samples.Length)
                    {
                        int read = source.Read(samples, filled, samples.Length - filled);
                        if (read > 0)
                        {
                            filled += read;
                        }
                        else if (file.Position == 0)
                        {
                            break;
                        }
                        else
                        {
                            file.Position = 0;
                        }
                    }

                    var bytes = new byte[samples.Length * 4];
                    Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
                    deliveredFrames += frames;
                    DataAvailable?.Invoke(this, new WaveInEventArgs(bytes, bytes.Length));
                }
            }
            catch
            {
                // As on Windows, a handler that throws stops the capture, not the program.
            }
            finally
            {
                file?.Dispose();
            }
        }
    }
}
