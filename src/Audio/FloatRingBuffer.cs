namespace PelveNor.App.Audio;

/// <summary>
/// Hands interleaved stereo frames from the capture thread to the player thread. When it is full,
/// the oldest frames give way, so a player that stalled resumes on the latest audio.
/// </summary>
public sealed class FloatRingBuffer
{
    private readonly object _lock = new();
    private readonly float[] _samples;
    private readonly int _capacityFrames;
    private int _readFrame;
    private int _countFrames;

    public FloatRingBuffer(int capacityFrames)
    {
        _capacityFrames = Math.Max(1, capacityFrames);
        _samples = new float[_capacityFrames * 2];
    }

    public int AvailableFrames
    {
        get
        {
            lock (_lock) return _countFrames;
        }
    }

    public void Write(ReadOnlySpan<float> stereoInterleaved)
    {
        int frames = stereoInterleaved.Length / 2;
        if (frames > _capacityFrames)
        {
            // Only the newest capacity's worth could survive anyway.
            stereoInterleaved = stereoInterleaved.Slice((frames - _capacityFrames) * 2);
            frames = _capacityFrames;
        }

        lock (_lock)
        {
            int overflow = _countFrames + frames - _capacityFrames;
            if (overflow > 0)
            {
                _readFrame = (_readFrame + overflow) % _capacityFrames;
                _countFrames -= overflow;
            }

            int writeFrame = (_readFrame + _countFrames) % _capacityFrames;
            int firstFrames = Math.Min(frames, _capacityFrames - writeFrame);
            stereoInterleaved.Slice(0, firstFrames * 2).CopyTo(_samples.AsSpan(writeFrame * 2));
            stereoInterleaved.Slice(firstFrames * 2, (frames - firstFrames) * 2).CopyTo(_samples);
            _countFrames += frames;
        }
    }

    /// <summary>
    /// Returns the number of frames read, which is less than asked when the ring runs dry.
    /// </summary>
    public int Read(Span<float> stereoDest)
    {
        lock (_lock)
        {
            int frames = Math.Min(stereoDest.Length / 2, _countFrames);
            int firstFrames = Math.Min(frames, _capacityFrames - _readFrame);
            _samples.AsSpan(_readFrame * 2, firstFrames * 2).CopyTo(stereoDest);
            _samples.AsSpan(0, (frames - firstFrames) * 2).CopyTo(stereoDest.Slice(firstFrames * 2));
            _readFrame = (_readFrame + frames) % _capacityFrames;
            _countFrames -= frames;
            return frames;
        }
    }
}
