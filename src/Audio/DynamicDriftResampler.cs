namespace PelveNor.App.Audio;

/// <summary>
/// Reads the ring at the output rate by linear interpolation. The capture and output clocks drift
/// apart, so the step is nudged to keep the ring's fill near the target: a fuller ring is read
/// faster. After the ring runs dry it stays silent until the target fill is back, so one late
/// block does not make every following buffer crackle. Only the player thread calls it.
/// </summary>
public sealed class DynamicDriftResampler
{
    private const double MaxDriftPpm = 1000;
    private const double PpmPerMsOfError = 50;
    /// <summary>
    /// Capture blocks arrive in bursts, so the fill wobbles by a block; only a lasting error is
    /// corrected.
    /// </summary>
    private const double DeadBandMs = 2;
    private const double FillSmoothing = 0.05;

    private readonly FloatRingBuffer _ring;
    private readonly int _sourceRate;
    private readonly int _targetBufferMs;
    private readonly double _nominalStep;
    private readonly float[] _frame = new float[2];
    private float _currentL, _currentR, _nextL, _nextR;
    private double _fraction;
    private double _smoothedFillMs;
    private bool _buffering = true;

    public DynamicDriftResampler(FloatRingBuffer ring, int sourceRate, int outputRate, int targetBufferMs)
    {
        _ring = ring ?? throw new ArgumentNullException(nameof(ring));
        _sourceRate = Math.Max(1, sourceRate);
        _targetBufferMs = Math.Max(0, targetBufferMs);
        _nominalStep = (double)_sourceRate / Math.Max(1, outputRate);
        _smoothedFillMs = _targetBufferMs;
    }

    /// <summary>Positive when the ring is fuller than the target and is read faster.</summary>
    public double CurrentDriftPpm { get; private set; }

    public void ReadResampled(Span<float> stereoDest)
    {
        double fillMs = _ring.AvailableFrames * 1000.0 / _sourceRate;
        if (_buffering)
        {
            if (fillMs < _targetBufferMs || !PullNext() || !PullNext())
            {
                stereoDest.Clear();
                return;
            }
            _fraction = 0;
            _buffering = false;
        }

        _smoothedFillMs += (fillMs - _smoothedFillMs) * FillSmoothing;
        double errorMs = _smoothedFillMs - _targetBufferMs;
        CurrentDriftPpm = Math.Abs(errorMs) <= DeadBandMs ? 0 : Math.Clamp(errorMs * PpmPerMsOfError, -MaxDriftPpm, MaxDriftPpm);
        double step = _nominalStep * (1 + CurrentDriftPpm / 1_000_000);

        for (int i = 0; i + 1 < stereoDest.Length; i += 2)
        {
            float t = (float)_fraction;
            stereoDest[i] = _currentL + (_nextL - _currentL) * t;
            stereoDest[i + 1] = _currentR + (_nextR - _currentR) * t;

            _fraction += step;
            while (_fraction >= 1)
            {
                _fraction -= 1;
                if (!PullNext())
                {
                    _buffering = true;
                    stereoDest.Slice(i + 2).Clear();
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Shifts the interpolation pair on by one source frame.
    /// </summary>
    private bool PullNext()
    {
        if (_ring.Read(_frame) == 0) return false;
        _currentL = _nextL;
        _currentR = _nextR;
        _nextL = _frame[0];
        _nextR = _frame[1];
        return true;
    }
}
