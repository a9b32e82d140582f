// Stand-in for NAudio's AudioFileReader, which lives in the Windows-only NAudio package and reads
// MP3 through Windows' codecs: WAV goes through NAudio.Core's WaveFileReader, MP3 through NLayer.
using NLayer;

namespace NAudio.Wave;

public sealed class AudioFileReader : ISampleProvider, IDisposable
{
    /// <summary>
    /// The player thread reads while another thread may move CurrentTime.
    /// </summary>
    private readonly object _lock = new();
    private readonly WaveFileReader? _wav;
    private readonly ISampleProvider? _wavSamples;
    private readonly MpegFile? _mp3;

    /// <summary>
    /// The extension picks the decoder, as in the real reader: only a .wav file is read as WAV.
    /// </summary>
    public AudioFileReader(string fileName)
    {
        if (Path.GetExtension(fileName).Equals(".wav", StringComparison.OrdinalIgnoreCase))
        {
            _wav = new WaveFileReader(fileName);
            _wavSamples = _wav.ToSampleProvider();
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(_wav.WaveFormat.SampleRate, _wav.WaveFormat.Channels);
            TotalTime = _wav.TotalTime;
        }
        else
        {
            _mp3 = new MpegFile(fileName);
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(_mp3.SampleRate, _mp3.Channels);
            TotalTime = _mp3.Duration;
        }
    }

    public WaveFormat WaveFormat { get; }
    public TimeSpan TotalTime { get; }

    public TimeSpan CurrentTime
    {
        get
        {
            lock (_lock) return _wav?.CurrentTime ?? _mp3!.Time;
        }
        set
        {
            lock (_lock)
            {
                if (_wav != null)
                {
                    var bytes = (long)(value.TotalSeconds * _wav.WaveFormat.AverageBytesPerSecond);
                    _wav.Position = bytes - bytes % _wav.WaveFormat.BlockAlign;
                }
                else
                {
                    _mp3!.Time = value;
                }
            }
        }
    }

    public int Read(float[] buffer, int offset, int count)
    {
        lock (_lock) return _wavSamples?.Read(buffer, offset, count) ?? _mp3!.ReadSamples(buffer, offset, count);
    }

    public void Dispose()
    {
        _wav?.Dispose();
        _mp3?.Dispose();
    }
}
