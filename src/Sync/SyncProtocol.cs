/*
 * Holds the shared definitions for sync: fixed ports, live-audio sizes and JSON settings, plus the
 * message classes exchanged over discovery and control. ComputeClockSync turns one ping/pong
 * exchange into an RTT and an offset. PackLivePacket and TryUnpackLivePacket write and read the
 * binary live packet, and SerializeLine frames a control message as one newline-terminated JSON
 * line. Every helper is static and keeps no state of its own.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelveNor.App.Sync
{
    /// <summary>
    /// LORRIVAN 동기 재생 프로토콜 사양 (윈도우 송출 측).
    ///
    /// Discovery : UDP 브로드캐스트, JSON 단일 datagram (포트 48620)
    /// Control   : TCP 한 줄(`\n`) 구분 JSON (포트 48621)
    /// TrackHttp : HTTP GET /track → 파일 스트리밍 (포트 48622)
    /// LiveUdp   : UDP 5ms 오디오 패킷 (포트 48623)
    ///   - 헤더 20바이트 + PCM Int16 stereo 960바이트 = 980바이트/패킷
    ///   - 헤더 구조: [KHSA][seq u32][serverTs i64][sampleRate u16][channels u16]
    ///
    /// Bluetooth RFCOMM (서비스 UUID 7D9E4A21-3C45-4C91-9B42-8872E5A9E412)
    ///
    /// 시간 동기화(clockOffset)는 NTP 4-timestamp 방식:
    ///   t1 = 게스트가 hostPing을 보낸 시각(게스트 시계)
    ///   t2 = 호스트가 ping을 받은 시각(호스트 시계)
    ///   t3 = 호스트가 pong을 보낸 시각(호스트 시계)
    ///   t4 = 게스트가 pong을 받은 시각(게스트 시계)
    ///   RTT         = (t4 - t1) - (t3 - t2)
    ///   clockOffset = ((t2 - t1) + (t3 - t4)) / 2     (호스트 시계 - 게스트 시계)
    /// serverTimestampMs(호스트 시계)에서 clockOffset을 빼면 게스트 시계로 환산된다.
    /// </summary>
    public static class SyncProtocol
    {
        /// <summary>
        /// The radar listener ignores any beacon whose Proto differs from this string.
        /// </summary>
        public const string ProtocolId = "lorrivan-sync-v1";
        public const int DiscoveryUdpPort = 48620;
        public const int ControlTcpPort = 48621;
        public const int TrackHttpPort = 48622;
        public const int LiveUdpPort = 48623;
        public const string BluetoothServiceName = "LORRIVAN DualSound Sync";
        public static readonly Guid BluetoothServiceUuid = new("7D9E4A21-3C45-4C91-9B42-8872E5A9E412");

        /// <summary>
        /// LiveFramesPerPacket is a literal and is not derived from the rate and frame length. If
        /// LiveSampleRate or LiveFrameMs changes, it must be updated by hand, and the derived byte
        /// sizes follow from it.
        /// </summary>
        public const int LiveSampleRate = 48000;
        public const int LiveChannels = 2;
        public const int LiveFrameMs = 5;
        public const int LiveFramesPerPacket = 240; // 5ms * 48kHz = 240 frames (stereo → 960 samples)
        public const int LiveHeaderBytes = 20;
        public const int LivePayloadBytes = LiveFramesPerPacket * LiveChannels * 2; // 960 bytes
        public const int LivePacketBytes = LiveHeaderBytes + LivePayloadBytes; // 980 bytes

        /// <summary>
        /// The range of the user sync offset. The maximum is also the default cap of
        /// PacketDelayLine.
        /// </summary>
        public const int SyncOffsetMinMs = -1000;
        public const int SyncOffsetMaxMs = 1000;

        /// <summary>
        /// camelCase maps PascalCase properties to wire names such as deviceId. Null properties are
        /// left out, so each control message carries only the fields its type uses.
        /// </summary>
        public static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        /// <summary>
        /// Wall-clock UTC milliseconds, used for beacon ages and clock-sync timestamps. It follows
        /// the system clock, so it jumps if the system clock is changed.
        /// </summary>
        public static long NowUnixMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        /// <summary>NTP 4-timestamp 공식으로 RTT와 clockOffset(ms)을 계산한다.</summary>
        public static (long rttMs, long clockOffsetMs) ComputeClockSync(long t1, long t2, long t3, long t4)
        {
            // Round-trip time minus the host's processing time, clamped at 0 so clock jitter never
            // gives a negative RTT. For example, t1=1000, t2=1510, t3=1512, t4=1030 gives 30 - 2 =
            // 28 ms.
            long rtt = Math.Max(0, (t4 - t1) - (t3 - t2));
            // With the same numbers, ((1510 - 1000) + (1512 - 1030)) / 2 = (510 + 482) / 2 = 496,
            // so the host clock is about 496 ms ahead. Long division truncates toward zero.
            long offset = ((t2 - t1) + (t3 - t4)) / 2;
            return (rtt, offset);
        }

        /// <summary>스테레오 float 샘플을 UDP 5ms 패킷(헤더 + PCM Int16)으로 만든다.</summary>
        public static byte[] PackLivePacket(uint seq, long serverTimestampMs, ReadOnlySpan<float> stereoFloatInterleaved, int sampleRate = LiveSampleRate, int channels = LiveChannels)
        {
            // The frame count comes from the input length, capped at one packet. For example, 480
            // floats give 240 frames, 100 floats give 50 frames, and a trailing odd float is
            // ignored.
            int frames = Math.Min(LiveFramesPerPacket, stereoFloatInterleaved.Length / LiveChannels);
            // The packet size follows the frame count: 240 frames give 20 + 960 = 980 bytes, and
            // 50 frames give 20 + 200 = 220 bytes.
            var packet = new byte[LiveHeaderBytes + frames * channels * 2];
            var span = packet.AsSpan();

            // Four ASCII magic bytes that TryUnpackLivePacket checks before reading anything else.
            packet[0] = (byte)'K';
            packet[1] = (byte)'H';
            packet[2] = (byte)'S';
            packet[3] = (byte)'A';
            // All header integers are little-endian at fixed offsets 4, 8, 16 and 18, which
            // together fill exactly 20 bytes.
            BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(4, 4), seq);
            BinaryPrimitives.WriteInt64LittleEndian(span.Slice(8, 8), serverTimestampMs);
            BinaryPrimitives.WriteUInt16LittleEndian(span.Slice(16, 2), (ushort)sampleRate);
            BinaryPrimitives.WriteUInt16LittleEndian(span.Slice(18, 2), (ushort)channels);

            int offset = LiveHeaderBytes;
            int samples = frames * LiveChannels;
            for (var i = 0; i < samples; i++)
            {
                // Samples are clamped before scaling so the cast to short cannot wrap. For
                // example, -1.2 becomes -32767, and 0.25 becomes 8192 (8191.75 rounded).
                float s = Math.Clamp(stereoFloatInterleaved[i], -1f, 1f);
                short v = (short)Math.Round(s * 32767f);
                BinaryPrimitives.WriteInt16LittleEndian(span.Slice(offset, 2), v);
                offset += 2;
            }
            return packet;
        }

        /// <summary>UDP 5ms 패킷을 파싱해서 헤더와 PCM Int16 페이로드를 반환한다.</summary>
        public static bool TryUnpackLivePacket(ReadOnlySpan<byte> packet, out uint seq, out long serverTimestampMs, out ushort sampleRate, out ushort channels, out byte[] pcm16Bytes)
        {
            seq = 0;
            serverTimestampMs = 0;
            sampleRate = 0;
            channels = 0;
            pcm16Bytes = Array.Empty<byte>();

            // Input that is too short or has the wrong magic fails with every out value still at
            // its zero or empty default.
            if (packet.Length < LiveHeaderBytes) return false;
            if (packet[0] != (byte)'K' || packet[1] != (byte)'H' || packet[2] != (byte)'S' || packet[3] != (byte)'A') return false;

            // Header fields are returned as sent. The sample rate and channel count are not
            // checked against the live constants here.
            seq = BinaryPrimitives.ReadUInt32LittleEndian(packet.Slice(4, 4));
            serverTimestampMs = BinaryPrimitives.ReadInt64LittleEndian(packet.Slice(8, 8));
            sampleRate = BinaryPrimitives.ReadUInt16LittleEndian(packet.Slice(16, 2));
            channels = BinaryPrimitives.ReadUInt16LittleEndian(packet.Slice(18, 2));

            int payloadLen = packet.Length - LiveHeaderBytes;
            // A header-only packet or an odd payload length fails. By this point the header out
            // values are already filled in.
            if (payloadLen <= 0 || payloadLen % 2 != 0) return false;
            // Copies the payload into a new array that does not depend on the input span's memory.
            pcm16Bytes = packet.Slice(LiveHeaderBytes).ToArray();
            return true;
        }

        /// <summary>JSON 한 줄 직렬화 (`\n` 구분).</summary>
        public static string SerializeLine<T>(T obj) => JsonSerializer.Serialize(obj, JsonOptions) + "\n";
        /// <summary>
        /// Byte form of SerializeLine, for writing straight to the control stream. Multi-byte
        /// characters make the byte count larger than the string length.
        /// </summary>
        public static byte[] SerializeLineBytes<T>(T obj) => Encoding.UTF8.GetBytes(SerializeLine(obj));
    }

    public sealed class RadarBeaconMessage
    {
        /// <summary>
        /// Defaults to this build's protocol id, so every beacon created here passes the receiver's
        /// Proto check.
        /// </summary>
        public string Proto { get; set; } = SyncProtocol.ProtocolId;
        public string DeviceId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Platform { get; set; } = "windows";
        public string Role { get; set; } = "idle"; // host | guest | idle
        public string Mode { get; set; } = "idle"; // track | live | idle
        /// <summary>
        /// Advertised ports default to the fixed protocol ports. The radar listener copies them
        /// into RadarPeer.
        /// </summary>
        public int TcpPort { get; set; } = SyncProtocol.ControlTcpPort;
        public int HttpPort { get; set; } = SyncProtocol.TrackHttpPort;
        public int UdpPort { get; set; } = SyncProtocol.LiveUdpPort;
        public string? TrackTitle { get; set; }
        public bool IsPlaying { get; set; }
    }

    /// <summary>
    /// One flat class serves every control message kind, and Type tells them apart. Only the
    /// properties a kind needs are set; the rest are null and so are omitted when serialized.
    /// </summary>
    public sealed class SyncControlMessage
    {
        public string Type { get; set; } = string.Empty;
        public string? DeviceId { get; set; }
        public string? Name { get; set; }
        public string? Platform { get; set; }
        /// <summary>게스트가 광고하는 transport. wifi | bluetooth | wifidirect 등.</summary>
        public string? Transport { get; set; }
        /// <summary>게스트가 UDP 라이브 패킷을 받을 수신 포트.</summary>
        public int? UdpListenPort { get; set; }
        public string? HostId { get; set; }
        public string? HostName { get; set; }
        public string? HostPlatform { get; set; }
        public int? HttpPort { get; set; }
        public string? Mode { get; set; }
        public SyncTrackInfo? Track { get; set; }
        public SyncStatePayload? State { get; set; }
        public int? Seq { get; set; }
        /// <summary>
        /// T1 to T3 of the ping/pong exchange described above. There is no T4 property, because t4
        /// is the guest's own receive time.
        /// </summary>
        public long? T1 { get; set; }
        public long? T2 { get; set; }
        public long? T3 { get; set; }
        public long? PositionMs { get; set; }
        public long? ServerTimeMs { get; set; }
        public int? SampleRate { get; set; }
        public int? Channels { get; set; }
        public int? FrameMs { get; set; }
        public string? TrackId { get; set; }
        public long? Offset { get; set; }
        public bool? Eof { get; set; }
        public string? Data { get; set; }
        public List<ConnectedGuestInfo>? List { get; set; }
    }

    public sealed class SyncTrackInfo
    {
        public string Id { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string Mime { get; set; } = "audio/mpeg";
        public long DurationMs { get; set; }
        public long SizeBytes { get; set; }
        public string HttpPath { get; set; } = "/track"; // hostBase + httpPath
    }

    public sealed class SyncStatePayload
    {
        public bool IsPlaying { get; set; }
        public long PositionMs { get; set; }
        public long ServerTimeMs { get; set; }
    }

    /// <summary>
    /// One entry of the radar map. A Wi-Fi entry is filled from a beacon, and a Bluetooth entry
    /// gets fixed values from a scan.
    /// </summary>
    public sealed class RadarPeer
    {
        public string DeviceId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Platform { get; set; } = "android";
        public string Role { get; set; } = "idle";
        public string Mode { get; set; } = "idle";
        public string Transport { get; set; } = "wifi"; // wifi | bluetooth
        public string Address { get; set; } = string.Empty; // IP for wifi, MAC for bluetooth
        public int TcpPort { get; set; } = SyncProtocol.ControlTcpPort;
        public int HttpPort { get; set; } = SyncProtocol.TrackHttpPort;
        public int UdpPort { get; set; } = SyncProtocol.LiveUdpPort;
        public string? TrackTitle { get; set; }
        public bool IsPlaying { get; set; }
        /// <summary>
        /// Set on each beacon or scan hit. GetActivePeers compares it with NowUnixMs to expire the
        /// peer.
        /// </summary>
        public long LastSeenUtcMs { get; set; }
    }

    public sealed class ConnectedGuestInfo
    {
        public string DeviceId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Platform { get; set; } = "android";
        public string Transport { get; set; } = "wifi";
        public int RttMs { get; set; }
    }

    /// <summary>동기화 엔진 → UI 스냅샷.</summary>
    public sealed class SyncSnapshot
    {
        /// <summary>
        /// Init-only properties cannot be reassigned after construction, but the lists inside a
        /// snapshot are still mutable.
        /// </summary>
        public SyncTransportMode Transport { get; init; }
        public SyncRole Role { get; init; }
        public SyncContentMode ContentMode { get; init; }
        public bool IsPlaying { get; init; }
        public long PositionMs { get; init; }
        public string DeviceId { get; init; } = string.Empty;
        public string DeviceName { get; init; } = string.Empty;
        public int SyncOffsetMs { get; init; }
        public int GuestVolumePercent { get; init; } = 100;
        public bool GuestMuted { get; init; }
        public List<string> LocalIps { get; init; } = new();
        public List<RadarPeer> RadarPeers { get; init; } = new();
        public List<ConnectedGuestInfo> Guests { get; init; } = new();

        // 게스트 → 호스트 자동 연결 상세 정보.
        public int RttMs { get; init; }
        /// <summary>
        /// The sign follows ComputeClockSync: host clock minus guest clock.
        /// </summary>
        public long ClockOffsetMs { get; init; }
        public bool BluetoothAvailable { get; init; }
        public SyncTrackInfo? CurrentTrack { get; init; }
        public string? ConnectedHostName { get; init; }
        public string? ConnectedHostPlatform { get; init; }
        public string? ConnectedHostTransport { get; init; }
    }
}
