// Stand-in for Windows' Core Audio endpoints (NAudio.Wasapi's MMDevice API and NAudio.WinMM's
// waveOut), which need COM and winmm.dll. Each endpoint is a subfolder of one folder under the
// temp folder, named by its id; the default is the first by name; each mixes at 48 kHz stereo
// IEEE float. Players and the loopback capture live in Players.cs.
using System.Runtime.InteropServices;
using NAudio.Wave;

namespace NAudio.CoreAudioApi
{
    public enum DataFlow
    {
        Render
    }

    public enum Role
    {
        Multimedia
    }

    public enum DeviceState
    {
        Active = 1
    }

    public enum AudioClientShareMode
    {
        Shared
    }

    /// <summary>
    /// Every endpoint folder is an active render endpoint, so the flow and state arguments select
    /// all of them.
    /// </summary>
    public sealed class MMDeviceEnumerator
    {
        internal static string Root => Path.Combine(Path.GetTempPath(), "PelveNor.Endpoints");

        /// <summary>
        /// Ordinal order makes "the first by name" the same on every call and in every process.
        /// </summary>
        internal static List<string> EndpointNames()
        {
            Directory.CreateDirectory(Root);
            var names = Directory.GetDirectories(Root).Select(d => Path.GetFileName(d)).Order(StringComparer.Ordinal).ToList();
            if (names.Count == 0)
            {
                Directory.CreateDirectory(Path.Combine(Root, "Speakers"));
                names.Add("Speakers");
            }
            return names;
        }

        public List<MMDevice> EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState dwStateMask) =>
            EndpointNames().Select(n => new MMDevice(n)).ToList();

        public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role) => new(EndpointNames()[0]);

        /// <summary>
        /// An unknown id fails as Windows does, with "element not found".
        /// </summary>
        public MMDevice GetDevice(string id) =>
            EndpointNames().Contains(id) ? new MMDevice(id) : throw new COMException("Element not found.", unchecked((int)0x80070490));
    }

    public sealed class MMDevice : IDisposable
    {
        internal MMDevice(string id) => ID = id;

        public string ID { get; }
        public string FriendlyName => ID;
        public AudioClient AudioClient => new();
        internal string Folder => Path.Combine(MMDeviceEnumerator.Root, ID);

        public void Dispose()
        {
        }
    }

    public sealed class AudioClient : IDisposable
    {
        public WaveFormat MixFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);

        public void Dispose()
        {
        }
    }
}

namespace NAudio.Wave
{
    using NAudio.CoreAudioApi;

    /// <summary>
    /// waveOut numbers the endpoints in the same order, and cuts product names to 31 characters.
    /// </summary>
    public static class WaveOut
    {
        public static int DeviceCount => MMDeviceEnumerator.EndpointNames().Count;

        public static WaveOutCapabilities GetCapabilities(int devNumber)
        {
            var name = MMDeviceEnumerator.EndpointNames()[devNumber];
            return new WaveOutCapabilities(name.Length > 31 ? name[..31] : name);
        }
    }

    public readonly record struct WaveOutCapabilities(string ProductName);
}
