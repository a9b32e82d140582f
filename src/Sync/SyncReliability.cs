/*
 * Two small thread-safe helpers for guest playback. ClockSyncTracker keeps a sliding window of
 * clock samples and returns the offset of the sample with the lowest RTT. PacketDelayLine holds
 * back live packets by a whole number of 5 ms frames. Each class guards its queue with a private
 * lock, so separate threads can call it concurrently.
 */
using System;
using System.Collections.Generic;

namespace PelveNor.App.Sync
{
    /// <summary>
    /// hostPing/hostPong 4-timestamp 시계 동기화 트래커.
    /// 최근 N개 샘플 중 RTT가 가장 작은 sample을 채택한다 (NTP 클럭 필터).
    /// </summary>
    public sealed class ClockSyncTracker
    {
        private readonly object _lock = new();
        private readonly Queue<(long rttMs, long clockOffsetMs)> _window = new();
        private readonly int _windowSize;

        public ClockSyncTracker(int windowSize = 8)
        {
            // Zero or negative sizes become 1, so the window always holds at least one sample.
            _windowSize = Math.Max(1, windowSize);
        }

        /// <summary>새 샘플 추가 후 채택된 clockOffset(ms)을 반환한다 (호스트 시계 - 게스트 시계).</summary>
        public long AddSample(long rttMs, long clockOffsetMs)
        {
            lock (_lock)
            {
                // A negative RTT is stored as 0, and the oldest samples are dropped so that at
                // most windowSize remain.
                _window.Enqueue((Math.Max(0, rttMs), clockOffsetMs));
                while (_window.Count > _windowSize) _window.Dequeue();

                // RTT가 가장 작은 샘플의 offset을 채택 (NTP 클럭 필터)
                long best = long.MaxValue;
                // Starts at the new sample's offset, but the loop always overwrites it because the
                // window is never empty here.
                long chosen = clockOffsetMs;
                foreach (var (rtt, offset) in _window)
                {
                    // Using <= lets a later sample win a tie, so the newest of equal RTTs is
                    // chosen. For example, RTTs 12, 8, 8 pick the third sample's offset.
                    if (rtt <= best)
                    {
                        best = rtt;
                        chosen = offset;
                    }
                }
                return chosen;
            }
        }

        public void Reset()
        {
            // After clearing, the next AddSample returns that sample's own offset.
            lock (_lock) _window.Clear();
        }
    }

    /// <summary>동기 오프셋으로 구현한 가변 패킷 지연선 (1 패킷 = 5ms).</summary>
    public sealed class PacketDelayLine
    {
        private readonly object _lock = new();
        private readonly Queue<byte[]> _queue = new();
        private readonly int _frameMs;
        private readonly int _maxDelayMs;
        private volatile int _delayMs;

        public PacketDelayLine(int frameMs = SyncProtocol.LiveFrameMs, int maxDelayMs = SyncProtocol.SyncOffsetMaxMs)
        {
            _frameMs = Math.Max(1, frameMs);
            _maxDelayMs = Math.Max(0, maxDelayMs);
        }

        public int DelayMs
        {
            get => _delayMs;
            set
            {
                // Values outside 0 to the maximum are clamped. For example, with frameMs 5, a
                // delay of 23 ms gives 4 packets and the 3 ms remainder is lost.
                int clamped = Math.Clamp(value, 0, _maxDelayMs);
                lock (_lock)
                {
                    _delayMs = clamped;
                    // Shrinking the delay drops the oldest queued packets down to delayPackets +
                    // 1, which skips that audio instead of playing it late.
                    int delayPackets = clamped / _frameMs;
                    if (delayPackets == 0)
                    {
                        _queue.Clear();
                        return;
                    }
                    while (_queue.Count > delayPackets + 1) _queue.Dequeue();
                }
            }
        }

        /// <summary>packet을 큐에 넣고 재생해야 할 시간이 된 packet을 반환한다 (없으면 null).</summary>
        public byte[]? PushAndPop(byte[] packet)
        {
            lock (_lock)
            {
                // The delay is read under the same lock the setter uses, so a change never lands
                // halfway through a push.
                int delayPackets = _delayMs / _frameMs;
                if (delayPackets <= 0)
                {
                    if (_queue.Count > 0) _queue.Clear();
                    return packet;
                }
                _queue.Enqueue(packet);
                while (_queue.Count > delayPackets + 1) _queue.Dequeue();
                // With 4 delay packets, the first four pushes return null, meaning no audio yet.
                // Each later push returns the packet from four pushes earlier, a lag of 20 ms.
                return _queue.Count > delayPackets ? _queue.Dequeue() : null;
            }
        }

        public void Clear()
        {
            lock (_lock) _queue.Clear();
        }
    }
}
