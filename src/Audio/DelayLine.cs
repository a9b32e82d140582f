namespace PelveNor.App.Audio;

/// <summary>
/// Holds an output back to line it up with a slower one. SetDelayMs comes from another thread
/// than Process, so the delay is read once per buffer and a change applies at its boundary.
/// </summary>
public sealed class DelayLine
{
    public const int MaxDelayMs = 1000;

    private readonly int _sampleRate;
    private readonly float[] _history;
    private readonly int _historyFrames;
    private int _writeFrame;
    private volatile int _delayMs;

    public DelayLine(int sampleRate, int delayMs)
    {
        _sampleRate = Math.Max(1, sampleRate);
        _historyFrames = (int)((long)_sampleRate * MaxDelayMs / 1000) + 1;
        _history = new float[_historyFrames * 2];
        SetDelayMs(delayMs);
    }

    public int DelayMs => _delayMs;

    public void SetDelayMs(int delayMs) => _delayMs = Math.Clamp(delayMs, 0, MaxDelayMs);

    public void Process(Span<float> stereo)
    {
        int delayFrames = (int)((long)_delayMs * _sampleRate / 1000);
        for (int i = 0; i + 1 < stereo.Length; i += 2)
        {
            int write = _writeFrame * 2;
            _history[write] = stereo[i];
            _history[write + 1] = stereo[i + 1];

            int read = (_writeFrame - delayFrames + _historyFrames) % _historyFrames * 2;
            stereo[i] = _history[read];
            stereo[i + 1] = _history[read + 1];
            _writeFrame = (_writeFrame + 1) % _historyFrames;
        }
    }
}
