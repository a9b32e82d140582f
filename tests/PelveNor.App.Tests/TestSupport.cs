using NAudio.Wave;
using PelveNor.App.Services;
using PelveNor.App.Sync;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelveNor.App.Tests;

/// <summary>
/// Each test gets a temp folder of its own, so its endpoints, Bluetooth registry and downloads are
/// its own. Tests run one at a time, because the Sync ports and TMPDIR are shared.
/// </summary>
public abstract class IsolatedTest : IDisposable
{
    private static readonly string _systemTemp = Path.GetTempPath();

    protected IsolatedTest()
    {
        Root = Directory.CreateDirectory(Path.Combine(_systemTemp, "pelvenor-test-" + Guid.NewGuid().ToString("N"))).FullName;
        Environment.SetEnvironmentVariable("TMPDIR", Root + "/");
    }

    protected string Root { get; }
    protected List<IDisposable> Owned { get; } = new();

    protected string Endpoint(string name) => Directory.CreateDirectory(Path.Combine(Root, "PelveNor.Endpoints", name)).FullName;

    protected SyncSessionManager NewManager(string settingsFolder)
    {
        var settings = new SettingsService(Path.Combine(Root, settingsFolder));
        var manager = new SyncSessionManager(settings, new DeviceManager());
        Owned.Add(manager);
        Owned.Add(settings);
        return manager;
    }

    /// <summary>Writes interleaved float samples as a WAV of the given format.</summary>
    protected static void WriteWav(string path, WaveFormat format, float[] samples)
    {
        using var writer = new WaveFileWriter(path, format);
        writer.WriteSamples(samples, 0, samples.Length);
    }

    protected static float[] Constant(int count, float value) => Enumerable.Repeat(value, count).ToArray();

    /// <summary>What the stand-in players wrote to an endpoint, one float array per file.</summary>
    protected static List<float[]> Played(string endpoint) => Directory.GetFiles(endpoint, "*.wav")
        .Where(f => Path.GetFileName(f) != "playing.wav")
        .Order()
        .Select(f =>
        {
            using var reader = new WaveFileReader(f);
            var bytes = new byte[reader.Length];
            reader.ReadExactly(bytes);
            var samples = new float[bytes.Length / 4];
            Buffer.BlockCopy(bytes, 0, samples, 0, samples.Length * 4);
            return samples;
        }).ToList();

    protected static bool SameBytes(string path, string expectedPath)
    {
        try
        {
            return File.ReadAllBytes(path).SequenceEqual(File.ReadAllBytes(expectedPath));
        }
        catch (IOException)
        {
            return false;
        }
    }

    protected static float Peak(float[] samples) => samples.Length == 0 ? 0 : samples.Max(MathF.Abs);

    protected static async Task WaitFor(Func<bool> condition, int timeoutMs = 8000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < until, "timed out");
            await Task.Delay(50);
        }
    }

    public void Dispose()
    {
        foreach (var owned in Enumerable.Reverse(Owned)) owned.Dispose();
        Environment.SetEnvironmentVariable("TMPDIR", _systemTemp);
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
