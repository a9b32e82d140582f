/*
 * Finds other sync devices by broadcasting this device's JSON beacon over UDP and listening for
 * theirs, and optionally by Bluetooth inquiry. All results go into one concurrent map keyed
 * "wifi:<deviceId>" or "bt:<address>". Start opens the sockets and launches three background loops
 * that share that map and one cancellation token: listen, broadcast every 1.5 s, and Bluetooth
 * every 8 s. Dispose cancels the token and closes the sockets. Entries expire by age, 6.5 s for
 * Wi-Fi and 20 s for Bluetooth, and are pruned whenever GetActivePeers runs; PeersChanged is
 * raised on whichever thread changed the map, usually a pool thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;

namespace PelveNor.App.Sync
{
    public sealed class RadarDiscoveryService : IDisposable
    {
        private readonly string _selfDeviceId;
        private readonly Func<RadarBeaconMessage> _beaconProvider;
        /// <summary>
        /// Keys are case-insensitive, so a device id that differs only in letter case maps to the
        /// same entry. The map is shared by the listen loop, Bluetooth scans and GetActivePeers
        /// without any lock.
        /// </summary>
        private readonly ConcurrentDictionary<string, RadarPeer> _peers = new(StringComparer.OrdinalIgnoreCase);
        private UdpClient? _udpListener;
        private UdpClient? _udpSender;
        private CancellationTokenSource? _cts;
        private Task? _listenTask;
        private Task? _broadcastTask;
        private Task? _btScanTask;
        /// <summary>
        /// Volatile because the caller of SetBluetoothScanActive writes it while the Bluetooth loop
        /// reads it on a pool thread.
        /// </summary>
        private volatile bool _bluetoothScanActive;
        private bool _disposed;

        public event Action? PeersChanged;

        public bool IsBluetoothSupported { get; }

        public RadarDiscoveryService(string selfDeviceId, Func<RadarBeaconMessage> beaconProvider)
        {
            _selfDeviceId = selfDeviceId;
            _beaconProvider = beaconProvider;
            try
            {
                // Any exception while probing the radio counts as no Bluetooth. The scan loop and
                // ScanBluetoothOnceAsync check this flag before touching the radio.
                IsBluetoothSupported = BluetoothRadio.Default != null;
            }
            catch
            {
                IsBluetoothSupported = false;
            }
        }

        public void Start()
        {
            // A non-null token source means Start already ran. Start cannot run again after
            // Dispose, because _disposed stays true.
            if (_cts != null || _disposed) return;

            _cts = new CancellationTokenSource();
            var token = _cts.Token;

            try
            {
                _udpListener = new UdpClient();
                // ReuseAddress has to be set before Bind so that another socket on this machine
                // can share the discovery port.
                _udpListener.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                _udpListener.Client.Bind(new IPEndPoint(IPAddress.Any, SyncProtocol.DiscoveryUdpPort));
                _udpListener.EnableBroadcast = true;
            }
            catch (Exception ex)
            {
                // The failure is only logged. With _udpListener left null, the listen loop exits
                // at once, while broadcasting and Bluetooth scanning keep running.
                App.Services.AppLogger.Error("Radar UDP bind failed", ex);
            }

            try
            {
                _udpSender = new UdpClient { EnableBroadcast = true };
            }
            catch (Exception ex)
            {
                App.Services.AppLogger.Error("Radar UDP sender init failed", ex);
            }

            // All three loops watch the same token, so the single Cancel in Dispose stops them
            // together.
            _listenTask = Task.Run(() => ListenLoopAsync(token), token);
            _broadcastTask = Task.Run(() => BroadcastLoopAsync(token), token);
            _btScanTask = Task.Run(() => BluetoothScanLoopAsync(token), token);
        }

        public void SetBluetoothScanActive(bool active)
        {
            _bluetoothScanActive = active;
            if (active)
            {
                // A fire-and-forget scan, so turning scanning on shows nearby devices without
                // waiting up to 8 s for the loop. Errors are logged inside the scan.
                _ = ScanBluetoothOnceAsync();
            }
            else
            {
                // Turning scanning off removes Bluetooth entries at once instead of letting them
                // age out over 20 s. Removing entries while enumerating a ConcurrentDictionary is
                // allowed.
                var removed = false;
                foreach (var kv in _peers)
                {
                    if (string.Equals(kv.Value.Transport, "bluetooth", StringComparison.OrdinalIgnoreCase)
                        && _peers.TryRemove(kv.Key, out _))
                    {
                        removed = true;
                    }
                }
                if (removed) PeersChanged?.Invoke();
            }
        }

        public void TriggerImmediateRefresh()
        {
            // Runs on the caller's thread, so the interface enumeration and the sends in
            // SendBeaconOnce happen synchronously here.
            SendBeaconOnce();
            if (_bluetoothScanActive)
            {
                _ = ScanBluetoothOnceAsync();
            }
        }

        public List<RadarPeer> GetActivePeers()
        {
            var now = SyncProtocol.NowUnixMs();
            var list = new List<RadarPeer>();
            var anyRemoved = false;
            foreach (var kv in _peers)
            {
                // The TTL is about four missed 1.5 s beacons for Wi-Fi and two missed 8 s scans
                // for Bluetooth. For example, a Wi-Fi peer last seen at 10 000 ms is dropped once
                // now passes 16 500.
                var ttlMs = string.Equals(kv.Value.Transport, "bluetooth", StringComparison.OrdinalIgnoreCase) ? 20000L : 6500L;
                if (now - kv.Value.LastSeenUtcMs > ttlMs)
                {
                    // Removed only while it is still the stale entry, not one stored meanwhile.
                    if (_peers.TryRemove(kv)) anyRemoved = true;
                    continue;
                }
                list.Add(kv.Value);
            }
            // Raised after the enumeration finishes, so handlers see the already pruned map even
            // though the caller only asked for a list.
            if (anyRemoved) PeersChanged?.Invoke();
            // Hosts sort first, because true comes before false in descending order. Then peers
            // sort by name, ignoring case, in the current culture.
            return list.OrderByDescending(p => string.Equals(p.Role, "host", StringComparison.OrdinalIgnoreCase))
                .ThenBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Collects the IPv4 addresses of interfaces that are up and not loopback, which are this
        /// device's LAN-reachable addresses.
        /// </summary>
        public static List<string> GetLocalIpv4Addresses()
        {
            var result = new List<string>();
            try
            {
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    var ipProps = ni.GetIPProperties();
                    foreach (var addr in ipProps.UnicastAddresses)
                    {
                        if (addr.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        if (IPAddress.IsLoopback(addr.Address)) continue;
                        result.Add(addr.Address.ToString());
                    }
                }
            }
            catch
            {
            }
            // If interface enumeration fails, whatever was collected so far is returned, possibly
            // an empty list. Distinct drops an address reported by more than one interface.
            return result.Distinct().ToList();
        }

        private async Task ListenLoopAsync(CancellationToken token)
        {
            // If the bind in Start failed, the listener is null and this loop never runs, so no
            // Wi-Fi peers are ever received.
            while (!token.IsCancellationRequested && _udpListener != null)
            {
                try
                {
                    var result = await _udpListener.ReceiveAsync(token).ConfigureAwait(false);
                    var json = Encoding.UTF8.GetString(result.Buffer);
                    var msg = JsonSerializer.Deserialize<RadarBeaconMessage>(json, SyncProtocol.JsonOptions);
                    // Malformed JSON throws and is handled by the generic catch below. Well-formed
                    // JSON with another protocol id is skipped quietly.
                    if (msg == null || msg.Proto != SyncProtocol.ProtocolId) continue;
                    // This device receives its own broadcasts too, so its own id is filtered out
                    // here.
                    if (string.Equals(msg.DeviceId, _selfDeviceId, StringComparison.OrdinalIgnoreCase)) continue;

                    var key = "wifi:" + msg.DeviceId;
                    var peer = new RadarPeer
                    {
                        DeviceId = msg.DeviceId,
                        Name = string.IsNullOrWhiteSpace(msg.Name) ? result.RemoteEndPoint.Address.ToString() : msg.Name,
                        Platform = msg.Platform,
                        Role = msg.Role,
                        Mode = msg.Mode,
                        Transport = "wifi",
                        Address = result.RemoteEndPoint.Address.ToString(),
                        TcpPort = msg.TcpPort,
                        HttpPort = msg.HttpPort,
                        UdpPort = msg.UdpPort,
                        TrackTitle = msg.TrackTitle,
                        IsPlaying = msg.IsPlaying,
                        LastSeenUtcMs = SyncProtocol.NowUnixMs()
                    };
                    // Only fields the user sees are compared. A change in ports, Platform or the
                    // timestamp does not raise PeersChanged.
                    var changed = !_peers.TryGetValue(key, out var old)
                        || old.Name != peer.Name
                        || old.Role != peer.Role
                        || old.Mode != peer.Mode
                        || old.TrackTitle != peer.TrackTitle
                        || old.IsPlaying != peer.IsPlaying
                        || old.Address != peer.Address;
                    // The entry is stored on every beacon, changed or not, because this refreshes
                    // LastSeenUtcMs and keeps the peer from expiring.
                    _peers[key] = peer;
                    if (changed)
                    {
                        PeersChanged?.Invoke();
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch
                {
                    // A short pause after a bad datagram or socket error keeps a repeating failure
                    // from spinning the loop.
                    await Task.Delay(250, token).ConfigureAwait(false);
                }
            }
        }

        private async Task BroadcastLoopAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                SendBeaconOnce();
                try
                {
                    // Called only for its side effect of pruning expired peers, which also raises
                    // PeersChanged for them. The returned list is discarded.
                    GetActivePeers();
                    await Task.Delay(1500, token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        private void SendBeaconOnce()
        {
            if (_udpSender == null) return;
            try
            {
                // The beacon is rebuilt for every send, so the advertised role, mode and track
                // reflect the current state.
                var beacon = _beaconProvider();
                var payload = JsonSerializer.Serialize(beacon, SyncProtocol.JsonOptions);
                var bytes = Encoding.UTF8.GetBytes(payload);

                var targets = new HashSet<IPAddress> { IPAddress.Broadcast };
                try
                {
                    foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        if (ni.OperationalStatus != OperationalStatus.Up) continue;
                        if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                        var props = ni.GetIPProperties();
                        foreach (var addr in props.UnicastAddresses)
                        {
                            if (addr.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                            if (addr.IPv4Mask == null) continue;
                            var ipBytes = addr.Address.GetAddressBytes();
                            var maskBytes = addr.IPv4Mask.GetAddressBytes();
                            var broadcast = new byte[4];
                            for (var i = 0; i < 4; i++) broadcast[i] = (byte)(ipBytes[i] | ~maskBytes[i]);
                            targets.Add(new IPAddress(broadcast));
                        }
                    }
                }
                catch
                {
                }

                // Each target is tried on its own, so one unreachable interface does not stop
                // sends to the others.
                foreach (var ip in targets)
                {
                    try
                    {
                        _udpSender.Send(bytes, bytes.Length, new IPEndPoint(ip, SyncProtocol.DiscoveryUdpPort));
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        private async Task BluetoothScanLoopAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                // The loop keeps waking every 8 s even while scanning is off, so turning it on is
                // picked up within one period as well as by the immediate scan.
                if (_bluetoothScanActive && IsBluetoothSupported)
                {
                    await ScanBluetoothOnceAsync().ConfigureAwait(false);
                }
                try
                {
                    await Task.Delay(8000, token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        private async Task ScanBluetoothOnceAsync()
        {
            if (!IsBluetoothSupported) return;
            // Device inquiry blocks, so it runs on a pool thread instead of the calling thread.
            await Task.Run(() =>
            {
                try
                {
                    using var client = new BluetoothClient();
                    // Asks the library for at most 12 devices.
                    var devices = client.DiscoverDevices(12);
                    var now = SyncProtocol.NowUnixMs();
                    var anyNew = false;
                    foreach (var device in devices)
                    {
                        var addrStr = device.DeviceAddress.ToString();
                        var key = "bt:" + addrStr;
                        var peer = new RadarPeer
                        {
                            DeviceId = key,
                            Name = string.IsNullOrWhiteSpace(device.DeviceName) ? addrStr : device.DeviceName,
                            Platform = "android",
                            Role = "host",
                            Mode = "track",
                            Transport = "bluetooth",
                            Address = addrStr,
                            LastSeenUtcMs = now
                        };
                        // Only newly seen addresses raise PeersChanged. A known device that
                        // reports a new name is updated silently.
                        if (!_peers.ContainsKey(key)) anyNew = true;
                        _peers[key] = peer;
                    }
                    if (anyNew) PeersChanged?.Invoke();
                }
                catch (Exception ex)
                {
                    App.Services.AppLogger.Error("Bluetooth device scan failed", ex);
                }
            }).ConfigureAwait(false);
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // Cancelling first lets the loops leave their waits, and disposing the listener ends
            // any pending receive. The background tasks are not awaited.
            try { _cts?.Cancel(); } catch { }
            try { _udpListener?.Dispose(); } catch { }
            try { _udpSender?.Dispose(); } catch { }
            _cts?.Dispose();
        }
    }
}
