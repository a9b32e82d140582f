/*
 * Tests for the sync wire protocol: packing and validating live audio packets, the four-timestamp
 * clock maths, single-line JSON control messages, the windowed clock tracker, and the packet delay
 * line.
 */
using System.Buffers.Binary;
using PelveNor.App.Sync;

namespace PelveNor.App.Tests;

public class SyncProtocolTests
{
    [Fact]
    public void LivePacketRoundTripsAndSaturates()
    {
        var samples = new float[600];
        // Samples are scaled by 32767 and clamped, so 1.5 saturates to 32767, -1 gives -32767
        // rather than -32768, and 0.25 rounds 8191.75 up to 8192.
        samples[0] = 1.5f;
        samples[1] = -1f;
        samples[2] = 0.25f;

        var packet = SyncProtocol.PackLivePacket(7, 123456789, samples);

        Assert.Equal(SyncProtocol.LivePacketBytes, packet.Length);
        Assert.True(SyncProtocol.TryUnpackLivePacket(packet, out var seq, out var ts, out var rate, out var channels, out var pcm));
        Assert.Equal((7u, 123456789L, (ushort)48000, (ushort)2), (seq, ts, rate, channels));
        Assert.Equal(SyncProtocol.LivePayloadBytes, pcm.Length);
        // Offsets 0, 2 and 4 are byte positions of the first three little-endian 16-bit samples.
        Assert.Equal(new short[] { 32767, -32767, 8192 }, new[] { 0, 2, 4 }.Select(i => BinaryPrimitives.ReadInt16LittleEndian(pcm.AsSpan(i))));
    }

    [Fact]
    public void UnpackRefusesShortForeignAndOddPackets()
    {
        // Each packet breaks one check: no payload, a wrong first byte, an odd payload length, or
        // ten bytes that are shorter than a header.
        var headerOnly = SyncProtocol.PackLivePacket(1, 0, ReadOnlySpan<float>.Empty);
        var foreign = SyncProtocol.PackLivePacket(1, 0, new float[4]);
        foreign[0] = (byte)'X';
        var odd = SyncProtocol.PackLivePacket(1, 0, new float[4]).Append((byte)0).ToArray();

        Assert.False(SyncProtocol.TryUnpackLivePacket(headerOnly, out _, out _, out _, out _, out _));
        Assert.False(SyncProtocol.TryUnpackLivePacket(foreign, out _, out _, out _, out _, out _));
        Assert.False(SyncProtocol.TryUnpackLivePacket(odd, out _, out _, out _, out _, out _));
        Assert.False(SyncProtocol.TryUnpackLivePacket(new byte[10], out _, out _, out _, out _, out _));
    }

    [Theory]
    [InlineData(1000, 1520, 1530, 1060, 50, 495)]
    [InlineData(1000, 1000, 1100, 1050, 0, 25)]
    public void ClockSyncFollowsTheFourTimestamps(long t1, long t2, long t3, long t4, long rtt, long offset)
    {
        Assert.Equal((rtt, offset), SyncProtocol.ComputeClockSync(t1, t2, t3, t4));
    }

    [Fact]
    public void ControlLinesAreOneCamelCaseLineWithoutNulls()
    {
        var line = SyncProtocol.SerializeLine(new SyncControlMessage { Type = "rename", Name = "a\nb" });

        // The newline inside the name is escaped and the null properties are left out.
        Assert.Equal("{\"type\":\"rename\",\"name\":\"a\\nb\"}\n", line);
    }

    [Fact]
    public void ClockTrackerAdoptsTheNewestLowestRttInItsWindow()
    {
        var tracker = new ClockSyncTracker(windowSize: 3);

        Assert.Equal(10, tracker.AddSample(12, 10));
        Assert.Equal(20, tracker.AddSample(8, 20));
        Assert.Equal(30, tracker.AddSample(8, 30));
        // With a window of 3, RTTs 8, 8 and 50 tie at 8, and the newer offset, 30, wins.
        Assert.Equal(30, tracker.AddSample(50, 40));
        Assert.Equal(30, tracker.AddSample(60, 50));
        // Both 8 ms samples have left the window, so RTT 50 with offset 40 is now the lowest.
        Assert.Equal(40, tracker.AddSample(70, 60));
        tracker.Reset();
        Assert.Equal(99, tracker.AddSample(100, 99));
    }

    [Fact]
    public void PacketDelayLineDelaysWholePacketsAndTrimsWhenLowered()
    {
        var line = new PacketDelayLine(frameMs: 5, maxDelayMs: 1000) { DelayMs = 12 };
        var packets = Enumerable.Range(0, 5).Select(i => new[] { (byte)i }).ToArray();

        // At 5 ms frames, 12 ms holds back two packets, so packet 0 appears on the third push.
        var out0 = line.PushAndPop(packets[0]);
        var out1 = line.PushAndPop(packets[1]);
        var out2 = line.PushAndPop(packets[2]);
        line.DelayMs = 5;
        // Lowering the delay drops the older queued packets: packet 1 is discarded and packet 2
        // comes out.
        var out3 = line.PushAndPop(packets[3]);
        line.DelayMs = 0;
        var out4 = line.PushAndPop(packets[4]);

        Assert.Null(out0);
        Assert.Null(out1);
        Assert.Same(packets[0], out2);
        Assert.Same(packets[2], out3);
        Assert.Same(packets[4], out4);
        Assert.Equal(1000, new PacketDelayLine { DelayMs = 5000 }.DelayMs);
    }
}
