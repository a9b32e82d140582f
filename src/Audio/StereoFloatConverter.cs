using NAudio.Dmo;
using NAudio.Wave;

namespace PelveNor.App.Audio;

/// <summary>
/// A loopback capture delivers the endpoint's mix format, which may be mono or multichannel, 16-bit
/// or float, at any rate. The two outputs and the live packets both want interleaved stereo float.
/// </summary>
public static class StereoFloatConverter
{
    /// <summary>
    /// Writes the block to scratch, growing it as needed, and returns the number of floats written.
    /// Mono goes to both sides and beyond two channels only front left and right are kept. A rate
    /// change interpolates linearly within the block; at equal rates the samples are copied as
    /// they are.
    /// </summary>
    public static int ToStereoFloat(WaveFormat format, byte[] buffer, int bytesRecorded, int outputRate, ref float[] scratch)
    {
        int channels = Math.Max(1, format.Channels);
        int bytesPerSample = format.BitsPerSample / 8;
        bool isFloat = format.Encoding == WaveFormatEncoding.IeeeFloat
            || (format is WaveFormatExtensible extensible && extensible.SubFormat == AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT);
        if (!(isFloat && bytesPerSample == 4) && bytesPerSample != 2)
        {
            throw new NotSupportedException($"Capture format {format} is not supported.");
        }

        int inFrames = bytesRecorded / (bytesPerSample * channels);
        int outFrames = (int)((long)inFrames * outputRate / format.SampleRate);
        if (scratch.Length < outFrames * 2)
        {
            scratch = new float[outFrames * 2];
        }

        double step = (double)format.SampleRate / outputRate;
        for (int i = 0; i < outFrames; i++)
        {
            double position = i * step;
            int first = (int)position;
            int second = Math.Min(first + 1, inFrames - 1);
            float t = (float)(position - first);
            for (int side = 0; side < 2; side++)
            {
                int channel = Math.Min(side, channels - 1);
                float a = Sample(first, channel);
                scratch[i * 2 + side] = t == 0 ? a : a + (Sample(second, channel) - a) * t;
            }
        }
        return outFrames * 2;

        float Sample(int frame, int channel)
        {
            int at = (frame * channels + channel) * bytesPerSample;
            return isFloat ? BitConverter.ToSingle(buffer, at) : BitConverter.ToInt16(buffer, at) / 32768f;
        }
    }
}
