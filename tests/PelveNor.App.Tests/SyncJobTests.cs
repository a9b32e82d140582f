/*
 * Scenarios are judged by what the shared Speakers endpoint recorded, telling sources apart by
 * peak: near 0.3 for the sine track, 0.2 for the second track, 0.35 for the sync pulse and 0.25
 * for live capture. Helpers prepare the audio and wait until the handshake is visible on both
 * sides before a test acts. Where the wire format itself is checked, raw UDP and TCP sockets take
 * the peer's place.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using InTheHand.Net.Bluetooth;
using NAudio.Wave;
using PelveNor.App.Sync;

namespace PelveNor.App.Tests;

/// <summary>
/// Host and guest are two managers in this process, joined over 127.0.0.1 or the Bluetooth
/// stand-in, as two instances of the program would be; both play on the one stand-in endpoint.
/// </summary>
public class SyncJobTests : IsolatedTest
{
    private string Speakers => Endpoint("Speakers");

    private string WriteTrack()
    {
        var path = Path.Combine(Root, "song.wav");
        // Three seconds of 44.1 kHz 16-bit stereo sine at amplitude 0.3; i / 2 is integer
        // division, so both channels of a frame share a value.
        WriteWav(path, new WaveFormat(44100, 16, 2), Enumerable.Range(0, 44100 * 3 * 2).Select(i => 0.3f * MathF.Sin(i / 2 * 0.06f)).ToArray());
        return path;
    }

    /// <summary>
    /// One second of constant 0.25 at 48 kHz stereo on Speakers, which is the audio the live host
    /// captures.
    /// </summary>
    private void WritePlaying() =>
        WriteWav(Path.Combine(Speakers, "playing.wav"), WaveFormat.CreateIeeeFloatWaveFormat(48000, 2), Constant(96000, 0.25f));

    private async Task<(SyncSessionManager Host, SyncSessionManager Guest)> JoinedByIp(SyncContentMode mode)
    {
        var host = NewManager("host");
        var guest = NewManager("guest");
        host.StartHost(mode);
        await guest.JoinManualIpAsync("127.0.0.1");
        // Waits until the host lists the guest and the guest knows the host's platform, so both
        // sides have completed the handshake.
        await WaitFor(() => host.GetSnapshot().Guests.Count == 1 && guest.GetSnapshot().ConnectedHostPlatform != null);
        return (host, guest);
    }

    private async Task<(SyncSessionManager Host, SyncSessionManager Guest)> SharedTrack()
    {
        var track = WriteTrack();
        var (host, guest) = await JoinedByIp(SyncContentMode.Track);
        host.SetHostTrackFile(track);
        // The guest's copy is named after the host's current track id under Root/PelveNorSync;
        // identical bytes show the transfer finished, and a further 200 ms passes before the test
        // goes on.
        var download = Path.Combine(Root, "PelveNorSync", $"guest_{host.GetSnapshot().CurrentTrack!.Id}.wav");
        await WaitFor(() => SameBytes(download, track));
        await Task.Delay(200);
        return (host, guest);
    }

    [Fact]
    public async Task GuestDownloadsTheSharedTrackAndBothPlay()
    {
        var speakers = Speakers;
        var (host, guest) = await SharedTrack();

        host.HostPlayOrResume();
        await WaitFor(() => guest.GetSnapshot().IsPlaying);
        await Task.Delay(1500);
        host.StopSession();
        guest.StopSession();

        // Exactly two recordings reach the track's 0.3 peak, one from each player.
        Assert.Equal(2, Played(speakers).Count(p => Peak(p) > 0.29f));
    }

    [Fact]
    public async Task PauseAndSeekReachTheGuest()
    {
        var speakers = Speakers;
        var (host, guest) = await SharedTrack();
        host.HostPlayOrResume();
        // Pausing right after play must leave nothing recorded for 900 ms.
        host.HostPause();
        await Task.Delay(900);
        Assert.Empty(Played(speakers));

        host.HostPlayOrResume();
        await WaitFor(() => guest.GetSnapshot().IsPlaying);
        await Task.Delay(700);

        host.HostPause();
        await WaitFor(() => !guest.GetSnapshot().IsPlaying);
        // On pause the guest takes the host's exact position, not merely one close to it.
        Assert.InRange(guest.GetSnapshot().PositionMs, 100, 2000);
        Assert.Equal(host.GetSnapshot().PositionMs, guest.GetSnapshot().PositionMs);

        // A seek while paused reaches the guest as an exact position; a seek while playing must
        // leave the guest playing below 1000 ms.
        host.HostSeek(2500);
        await WaitFor(() => guest.GetSnapshot().PositionMs == 2500);
        host.HostPlayOrResume();
        host.HostSeek(400);
        await WaitFor(() => guest.GetSnapshot() is { IsPlaying: true, PositionMs: < 1000 });
    }

    /// <summary>
    /// The host picks a new track while both play, and plays it before the guest has it: the guest
    /// stops the old one with the host and plays the new one once it is there.
    /// </summary>
    [Fact]
    public async Task GuestPlaysANewTrackOnlyOnceItIsDownloaded()
    {
        var speakers = Speakers;
        var (host, guest) = await SharedTrack();
        var next = Path.Combine(Root, "next.wav");
        // Twenty seconds of constant 0.2, which is longer than the test runs.
        WriteWav(next, new WaveFormat(44100, 16, 2), Constant(44100 * 2 * 20, 0.2f));
        host.HostPlayOrResume();
        await Task.Delay(1000);

        host.SetHostTrackFile(next);
        host.HostPlayOrResume();
        await Task.Delay(2000);
        host.StopSession();
        guest.StopSession();

        var played = Played(speakers);
        // There are two recordings of the new track and two of the old one. The old ones differ in
        // length by at most 9600 samples (100 ms at 48 kHz stereo), so the guest stopped the old
        // track close to when the host did.
        Assert.Equal(2, played.Count(p => Math.Abs(Peak(p) - 0.2f) < 0.01f));
        var first = played.Where(p => Peak(p) > 0.29f).ToList();
        Assert.Equal(2, first.Count);
        Assert.InRange(first[0].Length - first[1].Length, -9600, 9600);
    }

    [Fact]
    public async Task RenameReachesTheHostsGuestList()
    {
        var (host, guest) = await JoinedByIp(SyncContentMode.Track);

        // The name is sent with spaces around it, and the host must list it trimmed.
        guest.SetDeviceName("  Kitchen  ");

        await WaitFor(() => host.GetSnapshot().Guests.Single().Name == "Kitchen");
    }

    /// <summary>The guest's volume and mute act on the live player as it plays.</summary>
    [Fact]
    public async Task LiveHostsCaptureReachesTheGuestsPlayerAtItsVolume()
    {
        var speakers = Speakers;
        WritePlaying();
        var (host, guest) = await JoinedByIp(SyncContentMode.LiveSystemAudio);

        await Task.Delay(800);
        guest.SetGuestVolume(50);
        await Task.Delay(500);
        guest.SetGuestMuted(true);
        await Task.Delay(400);
        guest.StopSession();
        host.StopSession();

        // The longest recording must hold over 9600 samples at full level 0.25, over 9600 at half
        // level 0.125 after the volume change, and silence at its end after muting.
        var played = Played(speakers).MaxBy(p => p.Length)!;
        Assert.True(played.Count(s => Math.Abs(s - 0.25f) < 0.001f) > 9600);
        Assert.True(played.Count(s => Math.Abs(s - 0.125f) < 0.001f) > 9600);
        Assert.All(played[^4800..], s => Assert.Equal(0f, s));
    }

    [Fact]
    public async Task LiveSenderSendsConsecutivePacketsToTheGuestsPort()
    {
        WritePlaying();
        NewManager("host").StartHost(SyncContentMode.LiveSystemAudio);
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(IPAddress.Loopback, SyncProtocol.ControlTcpPort);
        // A raw hello that announces the local UDP port is enough for the host to stream live
        // packets to that port.
        var hello = new SyncControlMessage { Type = "hello", DeviceId = "raw", UdpListenPort = ((IPEndPoint)udp.Client.LocalEndPoint!).Port };
        await tcp.GetStream().WriteAsync(SyncProtocol.SerializeLineBytes(hello));

        var seqs = new List<uint>();
        while (seqs.Count < 20)
        {
            var packet = (await udp.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5))).Buffer;
            Assert.Equal(SyncProtocol.LivePacketBytes, packet.Length);
            Assert.True(SyncProtocol.TryUnpackLivePacket(packet, out var seq, out _, out var rate, out var channels, out var pcm));
            Assert.Equal((48000, 2), (rate, channels));
            // Each packet is 48 kHz stereo 16-bit; the captured 0.25 arrives as 0.25 × 32768 =
            // 8192 in all 480 samples checked.
            Assert.All(Enumerable.Range(0, 480), i => Assert.Equal(8192, BinaryPrimitives.ReadInt16LittleEndian(pcm.AsSpan(i * 2))));
            seqs.Add(seq);
        }
        // Sequence numbers must run without gaps from the first packet received, which need not be
        // number 0.
        Assert.Equal(Enumerable.Range((int)seqs[0], 20).Select(i => (uint)i), seqs);
    }

    [Fact]
    public async Task SyncPulsePlaysOnHostAndGuest()
    {
        var speakers = Speakers;
        var (host, _) = await JoinedByIp(SyncContentMode.Track);

        host.TriggerSyncPulse();
        await Task.Delay(1200);

        // Two recordings peaking at the pulse's 0.35 show that both host and guest played it.
        Assert.Equal(2, Played(speakers).Count(p => Math.Abs(Peak(p) - 0.35f) < 0.01f));
    }

    [Fact]
    public async Task BeaconsListTheirPeerButNotSelfOrAnotherProtocol()
    {
        var manager = NewManager("radar");
        using var udp = new UdpClient();
        void Send(RadarBeaconMessage beacon)
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(beacon, SyncProtocol.JsonOptions);
            udp.Send(bytes, bytes.Length, new IPEndPoint(IPAddress.Loopback, SyncProtocol.DiscoveryUdpPort));
        }

        // The first and third beacons keep the default Proto. The first carries the manager's own
        // id and is ignored, and the second names another protocol and is ignored too.
        Send(new RadarBeaconMessage { DeviceId = manager.GetSnapshot().DeviceId, Name = "Self" });
        Send(new RadarBeaconMessage { Proto = "other-v1", DeviceId = "other", Name = "Other" });
        Send(new RadarBeaconMessage { DeviceId = "peer-1", Name = "Peer", Role = "host", Mode = "track" });
        await WaitFor(() => manager.GetSnapshot().RadarPeers.Count > 0);

        var peer = Assert.Single(manager.GetSnapshot().RadarPeers);
        Assert.Equal(("peer-1", "Peer", "127.0.0.1", "wifi", "host"), (peer.DeviceId, peer.Name, peer.Address, peer.Transport, peer.Role));
    }

    /// <summary>
    /// The last track takes longer to send than play's lead, so play_at comes before its last
    /// chunk: the guest starts it then, and never plays the first track for it. The track picked
    /// just before it is sent alongside and must not spoil it.
    /// </summary>
    [Fact]
    public async Task BluetoothGuestReceivesTheTrackAsChunksAndPlaysIt()
    {
        var speakers = Speakers;
        var track = WriteTrack();
        var host = NewManager("host");
        var guest = NewManager("guest");
        // The track is picked before the guest joins, so the guest receives it on joining.
        host.SetHostTrackFile(track);
        guest.SetTransport(SyncTransportMode.Bluetooth);
        string Received() => Path.Combine(Root, "PelveNorSync", $"guest_bt_{host.GetSnapshot().CurrentTrack!.Id}.wav");

        await guest.JoinPeerAsync(new RadarPeer { Transport = "bluetooth", Address = BluetoothRadio.Default.LocalAddress.ToString(), Name = "Host" });

        await WaitFor(() => SameBytes(Received(), track));
        Assert.Equal("bluetooth", host.GetSnapshot().Guests.Single().Transport);
        Assert.Equal("bluetooth", guest.GetSnapshot().ConnectedHostTransport);

        var next = Path.Combine(Root, "next.wav");
        WriteWav(next, new WaveFormat(44100, 16, 2), Constant(44100 * 2 * 6, 0.2f));
        // The first track is picked again just before next, so both transfers overlap, and the
        // guest's copy of next must still end up byte-identical.
        host.SetHostTrackFile(track);
        host.SetHostTrackFile(next);
        host.HostPlayOrResume();
        await WaitFor(() => SameBytes(Received(), next));
        // Waits until two recordings exist, then 300 ms more before stopping.
        await WaitFor(() => Directory.GetFiles(speakers, "*.wav").Length >= 2);
        await Task.Delay(300);
        host.StopSession();
        guest.StopSession();

        var peaks = Played(speakers).Select(Peak).ToList();
        // Host and guest each played the 0.2 track, and nothing reached the first track's 0.3, so
        // the guest never played the first track.
        Assert.Equal(2, peaks.Count(p => Math.Abs(p - 0.2f) < 0.01f));
        Assert.DoesNotContain(peaks, p => p > 0.29f);
    }

    [Fact]
    public async Task RefusesAnEmptyNameAnEmptyIpAPeerThatDoesNotHostAndPlayWithoutATrack()
    {
        var manager = NewManager("errors");
        var name = manager.GetSnapshot().DeviceName;

        // Each refusal throws InvalidOperationException. A whitespace name or IP counts as empty,
        // and a peer whose role is not host is refused with its name in the message.
        Assert.Throws<InvalidOperationException>(() => manager.SetDeviceName("   "));
        await Assert.ThrowsAsync<InvalidOperationException>(() => manager.JoinManualIpAsync(" "));
        var notHosting = await Assert.ThrowsAsync<InvalidOperationException>(
            () => manager.JoinPeerAsync(new RadarPeer { Name = "Idle phone", Role = "idle", Address = "127.0.0.1" }));
        Assert.Contains("Idle phone", notHosting.Message);
        Assert.Throws<InvalidOperationException>(() => manager.HostPlayOrResume());

        // None of the refusals changed the name or the role.
        Assert.Equal((name, SyncRole.Idle), (manager.GetSnapshot().DeviceName, manager.GetSnapshot().Role));
    }
}
