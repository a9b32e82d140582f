// Stand-in for the Bluetooth radio of InTheHand.Net.Bluetooth, which needs BlueZ and kernel
// Bluetooth sockets. Each process has one radio with an address of its own; RFCOMM travels as TCP
// on 127.0.0.1; a started listener registers its address, service UUID, port and name in a folder
// under the temp folder until it stops, and discovery lists the other radios registered there.
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using InTheHand.Net.Bluetooth;

namespace InTheHand.Net
{
    public sealed class BluetoothAddress
    {
        public BluetoothAddress(ulong value) => Value = value;

        internal ulong Value { get; }

        /// <summary>
        /// Takes twelve hex digits, with or without colons.
        /// </summary>
        public static bool TryParse(string? bluetoothString, [NotNullWhen(true)] out BluetoothAddress? result)
        {
            var hex = (bluetoothString ?? string.Empty).Replace(":", string.Empty);
            result = hex.Length == 12 && ulong.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value)
                ? new BluetoothAddress(value)
                : null;
            return result != null;
        }

        public override string ToString() =>
            string.Join(":", Enumerable.Range(0, 6).Select(i => ((Value >> (40 - 8 * i)) & 0xFF).ToString("X2")));
    }
}

namespace InTheHand.Net.Bluetooth
{
    public sealed class BluetoothRadio
    {
        public static BluetoothRadio Default { get; } = new();

        /// <summary>
        /// A locally administered address made from the process id, so it differs per process.
        /// </summary>
        public BluetoothAddress LocalAddress { get; } = new(0x0200_0000_0000UL | (uint)Environment.ProcessId);

        /// <summary>
        /// A process that ended without stopping its listener left its registration behind; its
        /// radio went with it.
        /// </summary>
        internal static bool IsOn(BluetoothAddress address)
        {
            try
            {
                using var owner = Process.GetProcessById((int)(address.Value & 0xFFFF_FFFF));
                return !owner.HasExited;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        internal static string RegistryFolder => Path.Combine(Path.GetTempPath(), "PelveNor.Bluetooth");

        internal static string RegistryFile(BluetoothAddress address, Guid service) =>
            Path.Combine(RegistryFolder, $"{address.ToString().Replace(":", string.Empty)}_{service:N}");
    }
}

namespace InTheHand.Net.Sockets
{
    public sealed class BluetoothDeviceInfo
    {
        internal BluetoothDeviceInfo(BluetoothAddress deviceAddress, string deviceName)
        {
            DeviceAddress = deviceAddress;
            DeviceName = deviceName;
        }

        public BluetoothAddress DeviceAddress { get; }
        public string DeviceName { get; }
    }

    public sealed class BluetoothClient : IDisposable
    {
        private TcpClient? _tcp;

        public BluetoothClient()
        {
        }

        internal BluetoothClient(TcpClient tcp) => _tcp = tcp;

        public IReadOnlyCollection<BluetoothDeviceInfo> DiscoverDevices(int maxDevices)
        {
            Directory.CreateDirectory(BluetoothRadio.RegistryFolder);
            var self = BluetoothRadio.Default.LocalAddress.ToString();
            var found = new List<BluetoothDeviceInfo>();
            foreach (var file in Directory.GetFiles(BluetoothRadio.RegistryFolder))
            {
                if (!BluetoothAddress.TryParse(Path.GetFileName(file).Split('_')[0], out var address)) continue;
                if (address.ToString() == self || found.Any(d => d.DeviceAddress.ToString() == address.ToString())) continue;
                if (!BluetoothRadio.IsOn(address)) continue;
                var lines = File.ReadAllLines(file);
                found.Add(new BluetoothDeviceInfo(address, lines.Length > 1 ? lines[1] : string.Empty));
            }
            return found.Take(maxDevices).ToList();
        }

        public void Connect(BluetoothAddress address, Guid service)
        {
            var file = BluetoothRadio.RegistryFile(address, service);
            if (!File.Exists(file)) throw new SocketException((int)SocketError.HostNotFound);
            _tcp = new TcpClient();
            _tcp.Connect(IPAddress.Loopback, int.Parse(File.ReadAllLines(file)[0], CultureInfo.InvariantCulture));
        }

        public NetworkStream GetStream() => (_tcp ?? throw new InvalidOperationException("Not connected.")).GetStream();

        public void Dispose() => _tcp?.Dispose();
    }

    public sealed class BluetoothListener
    {
        private readonly Guid _service;
        private readonly TcpListener _tcp = new(IPAddress.Loopback, 0);

        public BluetoothListener(Guid service) => _service = service;

        private string RegistryFile => BluetoothRadio.RegistryFile(BluetoothRadio.Default.LocalAddress, _service);

        public void Start()
        {
            _tcp.Start();
            Directory.CreateDirectory(BluetoothRadio.RegistryFolder);
            File.WriteAllLines(RegistryFile, new[] { ((IPEndPoint)_tcp.LocalEndpoint).Port.ToString(CultureInfo.InvariantCulture), Environment.MachineName });
        }

        public void Stop()
        {
            File.Delete(RegistryFile);
            _tcp.Stop();
        }

        public BluetoothClient AcceptBluetoothClient() => new(_tcp.AcceptTcpClient());
    }
}
