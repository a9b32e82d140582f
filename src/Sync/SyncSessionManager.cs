/*
 * Runs group playback across devices over Wi-Fi or Bluetooth, with this device idle, hosting or
 * joined as a guest. A host opens a TCP control listener, a small HTTP file server and, if
 * possible, a Bluetooth listener. It then either gives guests a chosen audio file (by HTTP
 * download, or as base64 chunks on the Bluetooth stream) or captures system audio and sends it to
 * them as UDP packets. Play, pause and seek go out as JSON lines that name a start time on the
 * host clock a few hundred milliseconds ahead. A guest connects, sends hello, estimates round trip
 * and clock offset from repeated ping/pong, and turns each host time into a local moment before
 * starting its own player. Most session fields are shared between UI calls and background loops
 * under _lock; each host start or join first tears down the previous session through StopSession,
 * and changes are reported as SyncStateChanged snapshots and ToastRaised messages.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using InTheHand.Net;
using InTheHand.Net.Sockets;
using PelveNor.App.Audio;
using PelveNor.App.Models;
using PelveNor.App.Services;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace PelveNor.App.Sync;

/// <summary>
/// Orchestrates Sync — multi-device Wi-Fi / Bluetooth group playback.
/// One device hosts and schedules time-aligned playback; guests estimate the host clock
/// offset through a ping/pong exchange.
/// </summary>
public sealed partial class SyncSessionManager : IDisposable
{
    private readonly SettingsService _settingsService;
    private readonly DeviceManager _deviceManager;
    private readonly RadarDiscoveryService _radar;

    /// <summary>
    /// Guards role, content mode, play anchors, track fields and most connection objects. Monitor
    /// locks are reentrant, so a method already holding it can call StartHost or StopSession, which
    /// take it again; SetHostTrackFile relies on this.
    /// </summary>
    private readonly object _lock = new();
    private AppSettings _settings;

    /// <summary>
    /// Set to Host only at the end of StartHost, to Guest once a join has connected, and back to
    /// Idle first thing in StopSession. Pending scheduled starts and the guest control loop's
    /// finally block check it to learn whether the session still runs.
    /// </summary>
    private SyncRole _role = SyncRole.Idle;
    private SyncContentMode _contentMode = SyncContentMode.Track;
    private SyncTransportMode _transport = SyncTransportMode.Wifi;

    /// <summary>
    /// Cancelled by StopSession to end every background loop of the current session: accept loops,
    /// control readers, the UDP receiver and the ping loop.
    /// </summary>
    private CancellationTokenSource? _sessionCts;

    // ── Host state ────────────────────────────────────────────────────────────
    private TcpListener? _controlTcpListener;
    private TcpListener? _httpTrackListener;
    private BluetoothListener? _btListener;
    /// <summary>
    /// One unbound UDP socket that sends each live packet to every Wi-Fi guest. The capture
    /// callback copies it into a local before use.
    /// </summary>
    private UdpClient? _hostUdpSender;
    /// <summary>
    /// Full path of the file the host plays and serves for any HTTP request; while it is null the
    /// HTTP server answers 404.
    /// </summary>
    private string? _hostTrackPath;
    private SyncTrackInfo? _currentTrack;
    /// <summary>
    /// With the two anchors below this defines the position: while playing it is _anchorPositionMs
    /// plus the host time elapsed since _anchorServerTimeMs, while paused it is _anchorPositionMs
    /// alone. Guests keep the same three fields, set from host messages.
    /// </summary>
    private bool _isPlaying;
    private long _anchorPositionMs;
    private long _anchorServerTimeMs;
    private AudioFileReader? _hostTrackReader;
    private IWavePlayer? _hostPlayer;
    private WasapiLoopbackCapture? _liveCapture;
    private WaveFormat? _liveCaptureFormat;
    /// <summary>
    /// Connected guests keyed by a random per-connection key, not by device id. A connection enters
    /// on hello and leaves when its read loop ends, so broadcasts reach only guests that have said
    /// hello.
    /// </summary>
    private readonly ConcurrentDictionary<string, HostGuestConnection> _guests = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Sequence number stamped on each live packet; restarted at 0 whenever capture starts.
    /// </summary>
    private uint _liveSeq;
    /// <summary>
    /// Conversion scratch for the live sender; passed by ref to the converter so it can be replaced
    /// by a larger array.
    /// </summary>
    private float[] _liveNormScratch = new float[8192];
    /// <summary>
    /// Converted live samples left over after the last whole packet, waiting for the next capture
    /// block.
    /// </summary>
    private readonly List<float> _liveAccum = new(2048);
    /// <summary>
    /// Holds back the live packets the host sends by DelayMs, which follows the non-negative part
    /// of the sync offset setting.
    /// </summary>
    private readonly PacketDelayLine _hostLiveDelayLine = new(SyncProtocol.LiveFrameMs, SyncProtocol.SyncOffsetMaxMs);

    // ── Guest state ───────────────────────────────────────────────────────────
    private readonly PacketDelayLine _guestLiveDelayLine = new(SyncProtocol.LiveFrameMs, SyncProtocol.SyncOffsetMaxMs);
    private TcpClient? _guestTcpClient;
    private BluetoothClient? _guestBtClient;
    /// <summary>
    /// Writer on the host connection, TCP or Bluetooth, used for hello, ping and rename. AutoFlush
    /// sends each JSON line at once.
    /// </summary>
    private StreamWriter? _guestWriter;
    private UdpClient? _guestUdpReceiver;
    private string? _connectedHostName;
    private string? _connectedHostPlatform;
    private string? _connectedHostTransport;
    private int _guestVolumePercent = 100;
    private bool _guestMuted;
    private int _guestRttMs;
    /// <summary>
    /// Smoothed estimate of host clock minus this clock: local now plus this gives host time, and a
    /// host time minus this gives the local moment. It is 0 on a host.
    /// </summary>
    private long _clockOffsetMs;
    /// <summary>
    /// Smooths the offset samples from each pong; reset whenever a session starts or stops.
    /// </summary>
    private readonly ClockSyncTracker _clockSyncTracker = new(8);
    /// <summary>
    /// Set only after a track file has been written completely, by HTTP or by the Bluetooth Eof
    /// chunk. While it is null, ScheduleGuestTrackPlay returns without playing.
    /// </summary>
    private string? _guestDownloadedTrackPath;
    /// <summary>
    /// Send time of each ping by sequence number; an entry is removed when its pong arrives.
    /// </summary>
    private readonly ConcurrentDictionary<int, long> _pendingPings = new();
    /// <summary>
    /// Open file of the Bluetooth track being received, paired with the id in _btTrackReceivingId;
    /// a chunk carrying another id starts a new file.
    /// </summary>
    private FileStream? _btTrackWriteStream;
    private string? _btTrackReceivingId;
    private AudioFileReader? _guestTrackReader;
    private IWavePlayer? _guestPlayer;
    private BufferedWaveProvider? _guestLiveBuffer;
    private VolumeSampleProviderWrapper? _guestVolumeWrapper;
    /// <summary>
    /// Cancels the one pending scheduled start, host or guest. Each new schedule cancels the
    /// previous one, so only the latest request can take over the player.
    /// </summary>
    private CancellationTokenSource? _scheduledPlayCts;

    /// <summary>
    /// Incremented atomically, because the burst loop and the post-download pings both send pings
    /// from different tasks and each needs its own sequence number.
    /// </summary>
    private int _pingSeq;
    private bool _disposed;

    public event Action<SyncSnapshot>? SyncStateChanged;
    public event Action<ToastMessage>? ToastRaised;

    /// <summary>
    /// Loads settings, fills in a missing device id, a missing name or an unreadable transport, and
    /// saves once if anything changed. It then starts the radar, which asks BuildSelfBeacon for the
    /// beacon it advertises.
    /// </summary>
    public SyncSessionManager(SettingsService settingsService, DeviceManager deviceManager)
    {
        _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
        _deviceManager = deviceManager ?? throw new ArgumentNullException(nameof(deviceManager));
        _settings = _settingsService.LoadSettings();
        var needsSave = false;

        if (string.IsNullOrWhiteSpace(_settings.DeviceId))
        {
            // Thirty-two hex digits without dashes. It is set before the name because the alias
            // generator derives a default name from the id.
            _settings.DeviceId = Guid.NewGuid().ToString("N");
            needsSave = true;
        }

        if (string.IsNullOrWhiteSpace(_settings.DeviceName))
        {
            _settings.DeviceName = DeviceAliasGenerator.Generate(_settings.DeviceId);
            needsSave = true;
        }

        // Parsing ignores case, so the stored values wifi and bluetooth map onto the enum; a null
        // or unknown value falls back to Wi-Fi and is written back.
        if (!Enum.TryParse(_settings.SyncTransport, ignoreCase: true, out _transport))
        {
            _transport = SyncTransportMode.Wifi;
            _settings.SyncTransport = "wifi";
            needsSave = true;
        }

        if (needsSave)
        {
            _settingsService.SaveSettings(_settings);
        }

        // بافر هدر زنده را از همان تنظیم همگام‌سازی می‌خواند (صفر تا ۱۰۰۰ میلی‌ثانیه)
        _hostLiveDelayLine.DelayMs = Math.Max(0, _settings.SyncOffsetMs);
        _guestLiveDelayLine.DelayMs = Math.Max(0, _settings.SyncOffsetMs);

        // The radar calls BuildSelfBeacon each time it builds a beacon, so the advertised role,
        // mode and track reflect state at that moment. Peer list changes are forwarded to the UI
        // as fresh snapshots.
        _radar = new RadarDiscoveryService(_settings.DeviceId, BuildSelfBeacon);
        _radar.PeersChanged += () => SyncStateChanged?.Invoke(GetSnapshot());
        _radar.Start();
        // Bluetooth scanning runs only while the Bluetooth transport is selected; SetTransport
        // switches it later.
        _radar.SetBluetoothScanActive(_transport == SyncTransportMode.Bluetooth);
    }

    /// <summary>
    /// Copies all UI-visible state under _lock, so role, anchors and track agree with each other.
    /// PositionMs is computed from the anchors at the moment of the call, not stored.
    /// </summary>
    public SyncSnapshot GetSnapshot()
    {
        lock (_lock)
        {
            var pos = ComputeCurrentPositionMsLocked();
            return new SyncSnapshot
            {
                DeviceId = _settings.DeviceId,
                DeviceName = _settings.DeviceName,
                Transport = _transport,
                Role = _role,
                ContentMode = _contentMode,
                IsPlaying = _isPlaying,
                PositionMs = pos,
                SyncOffsetMs = _settings.SyncOffsetMs,
                GuestVolumePercent = _guestVolumePercent,
                GuestMuted = _guestMuted,
                RttMs = _guestRttMs,
                ClockOffsetMs = _clockOffsetMs,
                BluetoothAvailable = _radar.IsBluetoothSupported,
                LocalIps = RadarDiscoveryService.GetLocalIpv4Addresses(),
                CurrentTrack = _currentTrack,
                ConnectedHostName = _connectedHostName,
                ConnectedHostPlatform = _connectedHostPlatform,
                ConnectedHostTransport = _connectedHostTransport,
                RadarPeers = _radar.GetActivePeers(),
                Guests = _guests.Values.Select(g => new ConnectedGuestInfo
                {
                    DeviceId = g.DeviceId,
                    Name = g.Name,
                    Platform = g.Platform,
                    Transport = g.Transport,
                    RttMs = g.RttMs
                }).ToList()
            };
        }
    }

    /// <summary>فراخوانی برای اسکن سریع — مثلاً دکمهٔ «تازه‌سازی رادار» در نمای جزئیات Sync.</summary>
    public void RefreshRadar()
    {
        // Asks the radar for an immediate scan and publishes the current state without waiting for
        // the result; later peer changes arrive through PeersChanged.
        _radar.TriggerImmediateRefresh();
        SyncStateChanged?.Invoke(GetSnapshot());
    }

    /// <summary>تغییر نام نمایشی دستگاه و اطلاع‌رسانی لحظه‌ای به میزبان/مهمان‌های متصل.</summary>
    public void SetDeviceName(string? newName)
    {
        // Null becomes empty and fails the blank check with an exception. A name longer than 36
        // characters keeps its first 36, so a 40-character name loses its last 4.
        var trimmed = (newName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            throw new InvalidOperationException("نام دستگاه نمی‌تواند خالی باشد.");
        }

        if (trimmed.Length > 36)
        {
            trimmed = trimmed[..36];
        }

        // Saving and notifying happen under the lock, so the role read matches the path used: a
        // guest tells its host, a host tells every guest, an idle device tells nobody. The radar
        // refresh below spreads the new name in the beacon.
        lock (_lock)
        {
            _settings.DeviceName = trimmed;
            _settingsService.SaveSettings(_settings);

            var renameMsg = new SyncControlMessage { Type = "rename", DeviceId = _settings.DeviceId, Name = trimmed };
            if (_role == SyncRole.Guest)
            {
                SendGuestMessageSafe(renameMsg);
            }
            else if (_role == SyncRole.Host)
            {
                BroadcastToGuests(renameMsg);
            }
        }

        _radar.TriggerImmediateRefresh();
        SyncStateChanged?.Invoke(GetSnapshot());
    }

    /// <summary>تغییر پروتکل انتقال (وای‌فای یا بلوتوث) برای جلسهٔ بعدی.</summary>
    public void SetTransport(SyncTransportMode transport)
    {
        // The value drives the snapshot and whether Bluetooth scanning runs. Joining picks its
        // transport from the chosen peer, not from this field, and a running session is not
        // changed.
        lock (_lock)
        {
            _transport = transport;
            _settings.SyncTransport = transport == SyncTransportMode.Bluetooth ? "bluetooth" : "wifi";
            _settingsService.SaveSettings(_settings);
        }

        _radar.SetBluetoothScanActive(transport == SyncTransportMode.Bluetooth);
        SyncStateChanged?.Invoke(GetSnapshot());
    }

    public void StartHost(SyncContentMode contentMode)
    {
        // Tears down any previous host or guest session without a toast, so its listeners are
        // closed before the same ports are bound again below.
        StopSession(silent: true);

        lock (_lock)
        {
            _contentMode = contentMode;
            _isPlaying = false;
            _anchorPositionMs = 0;
            // The delay line is emptied so no live packet from an earlier capture is sent into the
            // new session.
            _hostLiveDelayLine.Clear();
            // بافر هدر را با گام تنظیم همگام‌سازی می‌سازد (صفر تا ۱۰۰۰ میلی‌ثانیه)
            _hostLiveDelayLine.DelayMs = Math.Max(0, _settings.SyncOffsetMs);

            // A fresh token for this session; every loop started below watches it and ends when
            // StopSession cancels it.
            _sessionCts = new CancellationTokenSource();
            var token = _sessionCts.Token;

            _controlTcpListener = new TcpListener(IPAddress.Any, SyncProtocol.ControlTcpPort);
            // SO_REUSEADDR: اگر جلسه قبلی تازه بسته شده است و پورت آزاد نشده، شروع مجدد همچنان بدون خطا کار می‌کند
            _controlTcpListener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            // Start binds the control port on all interfaces and throws if it cannot be bound,
            // leaving the role unchanged.
            _controlTcpListener.Start();

            // Second listener on its own port, serving the current track file to Wi-Fi guests over
            // HTTP.
            _httpTrackListener = new TcpListener(IPAddress.Any, SyncProtocol.TrackHttpPort);
            _httpTrackListener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _httpTrackListener.Start();

            // Not bound to a port; the system picks the source port on the first send.
            _hostUdpSender = new UdpClient();

            // Loops are not awaited: they run until the session token is cancelled or StopSession
            // sets their listener to null.
            _ = Task.Run(() => AcceptTcpGuestsLoopAsync(token), token);
            _ = Task.Run(() => ServeHttpTrackLoopAsync(token), token);

            // Bluetooth hosting is optional. If the listener fails to start, the error is logged
            // and the Wi-Fi host keeps running.
            if (_radar.IsBluetoothSupported)
            {
                try
                {
                    _btListener = new BluetoothListener(SyncProtocol.BluetoothServiceUuid);
                    _btListener.Start();
                    _ = Task.Run(() => AcceptBluetoothGuestsLoopAsync(token), token);
                }
                catch (Exception ex)
                {
                    AppLogger.Error("BluetoothListener start failed", ex);
                }
            }

            if (contentMode == SyncContentMode.LiveSystemAudio)
            {
                // Capture starts inside the lock. If the default playback device cannot be found
                // it throws before the role becomes Host.
                StartLiveSystemCaptureLocked();
            }

            // Role is set last, so snapshots and the radar report Host only once the listeners are
            // running.
            _role = SyncRole.Host;
        }

        // Events and the toast are raised after the lock is released.
        _radar.TriggerImmediateRefresh();
        SyncStateChanged?.Invoke(GetSnapshot());
        RaiseToast(
            "success",
            "حالت میزبانی فعال شد",
            contentMode == SyncContentMode.LiveSystemAudio
                ? "صدای سیستم ویندوز به صورت زنده برای دستگاه‌های متصل پخش می‌شود."
                : "فایل آهنگ خود را انتخاب کنید تا همزمان روی همه دستگاه‌ها پخش شود.");
    }

    public void SetHostTrackFile(string filePath)
    {
        // Blank paths and missing files are rejected before any state changes.
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            throw new InvalidOperationException("فایل صوتی یافت نشد.");
        }

        // Stops local playback of the previous file before the new one replaces it.
        StopHostTrackPlaybackOnly();

        long durationMs = 0;
        long sizeBytes = new FileInfo(filePath).Length;

        // The file is opened here only to read its length in time. A format the reader cannot
        // decode throws at this point, before any session state changes.
        using (var reader = new AudioFileReader(filePath))
        {
            durationMs = (long)reader.TotalTime.TotalMilliseconds;
        }

        var extension = Path.GetExtension(filePath).ToLowerInvariant();
        // Maps the extension to the MIME type sent in HTTP headers; guests map it back to a file
        // extension. Anything unlisted, .mp3 included, goes out as audio/mpeg.
        var mime = extension switch
        {
            ".wav" => "audio/wav",
            ".flac" => "audio/flac",
            ".m4a" or ".aac" => "audio/mp4",
            ".ogg" => "audio/ogg",
            _ => "audio/mpeg"
        };

        // The id is the first 12 hex digits of a new GUID. Guests use it to name their local copy
        // and to ignore downloads and chunks of a track that has been replaced.
        var trackInfo = new SyncTrackInfo
        {
            Id = Guid.NewGuid().ToString("N")[..12],
            Title = Path.GetFileNameWithoutExtension(filePath),
            DurationMs = durationMs,
            SizeBytes = sizeBytes,
            Mime = mime,
            HttpPath = "/track"
        };

        List<HostGuestConnection> btGuests;
        lock (_lock)
        {
            // Choosing a file while idle or as a guest first starts a track host. StartHost's own
            // StopSession ends any guest session, and the reentrant lock lets it run from here.
            if (_role != SyncRole.Host)
            {
                StartHost(SyncContentMode.Track);
            }

            _contentMode = SyncContentMode.Track;
            // Choosing a file ends live capture, so a host in live mode switches to track mode.
            StopLiveCaptureLocked();

            _hostTrackPath = filePath;
            _currentTrack = trackInfo;
            // A new track starts paused at 0; guests reset the same way when they receive
            // track_meta.
            _isPlaying = false;
            _anchorPositionMs = 0;

            // Wi-Fi guests start an HTTP download when this arrives; Bluetooth guests receive the
            // file as chunks from the tasks below.
            BroadcastToGuests(new SyncControlMessage
            {
                Type = "track_meta",
                Track = trackInfo
            });

            // The Bluetooth guest list is copied under the lock, so the long streaming runs
            // outside it.
            btGuests = _guests.Values.Where(g => g.Transport == "bluetooth").ToList();
        }

        // Also stream raw audio track chunks over Bluetooth for all connected BT guests
        foreach (var guest in btGuests)
        {
            // One task per guest; sends on a connection are serialized by its own write lock, so
            // chunks don't interleave with control messages.
            _ = Task.Run(() => StreamTrackChunksToBluetoothGuestAsync(guest, trackInfo.Id, filePath));
        }

        _radar.TriggerImmediateRefresh();
        SyncStateChanged?.Invoke(GetSnapshot());
        RaiseToast("success", "آهنگ آماده پخش همزمان است", trackInfo.Title);
    }

    public void HostPlayOrResume()
    {
        lock (_lock)
        {
            // Playing needs a hosted track; a live host or a host without a file gets an
            // exception.
            if (_role != SyncRole.Host || _contentMode != SyncContentMode.Track || string.IsNullOrEmpty(_hostTrackPath))
            {
                throw new InvalidOperationException("ابتدا یک فایل آهنگ انتخاب کنید.");
            }

            // The start is placed 550 ms ahead on the host clock, so the message can reach guests
            // before it. With host now = 1,000,000, host and guests all aim at 1,000,550.
            var startAtMs = SyncProtocol.NowUnixMs() + 550;
            // Resumes from the pause anchor, which is 0 after a new track and the frozen position
            // after HostPause.
            var startPosMs = _anchorPositionMs;
            _anchorServerTimeMs = startAtMs;
            _isPlaying = true;

            BroadcastToGuests(new SyncControlMessage
            {
                Type = "play_at",
                PositionMs = startPosMs,
                ServerTimeMs = startAtMs
            });

            // The host plays from the same schedule as its guests, adjusted only by the sync
            // offset.
            ScheduleHostTrackPlay(startPosMs, startAtMs);
        }

        _radar.TriggerImmediateRefresh();
        SyncStateChanged?.Invoke(GetSnapshot());
    }

    public void HostPause()
    {
        lock (_lock)
        {
            // Pausing while not playing or while not hosting does nothing.
            if (_role != SyncRole.Host || !_isPlaying)
            {
                return;
            }

            // Freezes the position at this moment: anchor 10,000 ms started at host time T and
            // paused at T + 3,000 gives 13,000. Guests receive it and store it as their anchor.
            var posNow = ComputeCurrentPositionMsLocked();
            _anchorPositionMs = posNow;
            _isPlaying = false;
            StopHostTrackPlaybackOnly();

            BroadcastToGuests(new SyncControlMessage
            {
                Type = "pause",
                PositionMs = posNow
            });
        }

        _radar.TriggerImmediateRefresh();
        SyncStateChanged?.Invoke(GetSnapshot());
    }

    public void HostSeek(long positionMs)
    {
        lock (_lock)
        {
            if (_role != SyncRole.Host || _contentMode != SyncContentMode.Track || _currentTrack == null)
            {
                return;
            }

            // Negative seeks become 0 and seeks past the end become the duration; a duration of 0
            // makes every seek 0.
            var clamped = Math.Clamp(positionMs, 0, Math.Max(0, _currentTrack.DurationMs));
            _anchorPositionMs = clamped;

            if (_isPlaying)
            {
                // While playing, host and guests restart together from the new position 450 ms
                // ahead. The old player keeps running until the new one takes over.
                var startAtMs = SyncProtocol.NowUnixMs() + 450;
                _anchorServerTimeMs = startAtMs;
                BroadcastToGuests(new SyncControlMessage
                {
                    Type = "seek_at",
                    PositionMs = clamped,
                    ServerTimeMs = startAtMs
                });
                ScheduleHostTrackPlay(clamped, startAtMs);
            }
            else
            {
                // While paused only the anchor moves; a pause message with the new position keeps
                // guests showing the same place.
                BroadcastToGuests(new SyncControlMessage
                {
                    Type = "pause",
                    PositionMs = clamped
                });
            }
        }

        SyncStateChanged?.Invoke(GetSnapshot());
    }

    public void TriggerSyncPulse()
    {
        // The beep time is taken before the lock, 450 ms ahead on the host clock.
        var beepAtMs = SyncProtocol.NowUnixMs() + 450;
        lock (_lock)
        {
            if (_role == SyncRole.Host)
            {
                BroadcastToGuests(new SyncControlMessage
                {
                    Type = "sync_pulse",
                    ServerTimeMs = beepAtMs
                });
                // The host's clock is the reference, so its clock offset is 0; the sync offset is
                // still added as it is on guests.
                ScheduleLocalSyncBeep(beepAtMs, clockOffsetMs: 0, syncOffsetMs: _settings.SyncOffsetMs);
            }
        }

        // The toast is raised for any role, while the pulse is sent and played only by a host.
        RaiseToast("info", "پالس همگام‌سازی ارسال شد", "در تمام دستگاه‌ها یک بوق کوتاه همزمان پخش می‌شود.");
    }

    public async Task JoinPeerAsync(RadarPeer peer)
    {
        if (peer == null) throw new ArgumentNullException(nameof(peer));

        // Bluetooth peers are joined without checking their advertised role; Wi-Fi peers must
        // advertise host or the join is refused.
        if (string.Equals(peer.Transport, "bluetooth", StringComparison.OrdinalIgnoreCase))
        {
            await JoinBluetoothAsync(peer.Address, peer.Name).ConfigureAwait(false);
        }
        else
        {
            if (!string.Equals(peer.Role, "host", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    $"«{peer.Name}» هنوز حالت میزبانی را فعال نکرده است — ابتدا روی آن دستگاه میزبانی را شروع کنید.");
            }

            // A peer that advertises no TCP port is reached on the default control port.
            var port = peer.TcpPort > 0 ? peer.TcpPort : SyncProtocol.ControlTcpPort;
            await JoinTcpAsync(peer.Address, port).ConfigureAwait(false);
        }
    }

    public Task JoinManualIpAsync(string ipAddress)
    {
        var ipStr = (ipAddress ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(ipStr))
        {
            throw new InvalidOperationException("آدرس IP میزبان را وارد کنید.");
        }

        // Manual joins always use the default control port; the trimmed text is passed to the
        // connect call as it stands.
        return JoinTcpAsync(ipStr, SyncProtocol.ControlTcpPort);
    }

    private async Task JoinTcpAsync(string ip, int port)
    {
        // Ends any current session first. If the connect below then fails, the device stays idle.
        StopSession(silent: true);

        var client = new TcpClient();
        // On failure the client is disposed and the exception reaches the caller; no guest state
        // has been set yet.
        try { await client.ConnectAsync(ip, port).ConfigureAwait(false); }
        catch { client.Dispose(); throw; }

        lock (_lock)
        {
            // Offset history and delayed live packets from an earlier session are cleared before
            // the role becomes Guest.
            _clockSyncTracker.Reset();
            _guestLiveDelayLine.Clear();
            _guestLiveDelayLine.DelayMs = Math.Max(0, _settings.SyncOffsetMs);
            _role = SyncRole.Guest;
        }
        _sessionCts = new CancellationTokenSource();
        var token = _sessionCts.Token;

        _guestTcpClient = client;
        _connectedHostTransport = "wifi";
        // The address is shown as the host name until welcome brings the real one.
        _connectedHostName = ip;

        var stream = client.GetStream();
        // Reader and writer share the socket stream with leaveOpen, so disposing either leaves the
        // socket open; StopSession disposes the client itself.
        var reader = new StreamReader(stream, Encoding.UTF8, leaveOpen: true);
        _guestWriter = new StreamWriter(stream, new UTF8Encoding(false), leaveOpen: true) { AutoFlush = true };

        // The host must see hello first: it registers this device as a guest and answers with
        // welcome. No UdpListenPort is sent, so the host sends live audio to LiveUdpPort, the port
        // bound below.
        SendGuestMessageSafe(new SyncControlMessage
        {
            Type = "hello",
            DeviceId = _settings.DeviceId,
            Name = _settings.DeviceName,
            Platform = "windows",
            Transport = "wifi"
        });

        // Binding the fixed live port throws if another process holds it. The 2 MB receive buffer
        // is requested on a best-effort basis, and a refusal is ignored.
        var udpRecv = new UdpClient(SyncProtocol.LiveUdpPort);
        try { udpRecv.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, 2 * 1024 * 1024); } catch { }
        _guestUdpReceiver = udpRecv;

        // Three loops share the session token: host control messages, live audio packets and clock
        // sync pings.
        _ = Task.Run(() => GuestControlReadLoopAsync(reader, ip, token), token);
        _ = Task.Run(() => GuestUdpAudioLoopAsync(udpRecv, token), token);
        _ = Task.Run(() => GuestClockSyncLoopAsync(token), token);

        SyncStateChanged?.Invoke(GetSnapshot());
    }

    private async Task JoinBluetoothAsync(string macAddress, string peerName)
    {
        // Checked before teardown, so a join on a machine without Bluetooth leaves the current
        // session running.
        if (!_radar.IsBluetoothSupported)
        {
            throw new InvalidOperationException("آداپتور بلوتوث روی این سیستم فعال نیست.");
        }

        StopSession(silent: true);

        // The peer address must parse as a Bluetooth address; otherwise the device stays idle.
        if (!BluetoothAddress.TryParse(macAddress, out var btAddr))
        {
            throw new InvalidOperationException("آدرس بلوتوث معتبر نیست.");
        }

        var btClient = new BluetoothClient();
        // Connect blocks, so it runs on a pool thread. On failure the client is disposed and the
        // exception rethrown.
        try { await Task.Run(() => btClient.Connect(btAddr, SyncProtocol.BluetoothServiceUuid)).ConfigureAwait(false); }
        catch { btClient.Dispose(); throw; }

        StreamReader reader;
        CancellationToken token;
        // All guest state of a Bluetooth join, including the reader and writer, is set inside one
        // lock.
        lock (_lock)
        {
            _clockSyncTracker.Reset();
            _guestLiveDelayLine.Clear();
            _guestLiveDelayLine.DelayMs = Math.Max(0, _settings.SyncOffsetMs);
            _role = SyncRole.Guest;
            _sessionCts = new CancellationTokenSource();
            token = _sessionCts.Token;

            _guestBtClient = btClient;
            _connectedHostTransport = "bluetooth";
            _connectedHostName = peerName;

            var stream = btClient.GetStream();
            reader = new StreamReader(stream, Encoding.UTF8, leaveOpen: true);
            _guestWriter = new StreamWriter(stream, new UTF8Encoding(false), leaveOpen: true) { AutoFlush = true };
        }

        SendGuestMessageSafe(new SyncControlMessage
        {
            Type = "hello",
            DeviceId = _settings.DeviceId,
            Name = _settings.DeviceName,
            Platform = "windows",
            Transport = "bluetooth"
        });

        // No UDP loop is started: the host sends live packets only to Wi-Fi guests, so a Bluetooth
        // guest receives tracks as chunks on this stream and no live audio.
        _ = Task.Run(() => GuestControlReadLoopAsync(reader, macAddress, token), token);
        _ = Task.Run(() => GuestClockSyncLoopAsync(token), token);

        SyncStateChanged?.Invoke(GetSnapshot());
    }

    /// <summary>
    /// Clamps to the protocol range and stores the setting; live audio uses only the positive part
    /// as buffer delay, while track playback is moved at once below.
    /// </summary>
    public void SetSyncOffsetMs(int offsetMs)
    {
        var clamped = Math.Clamp(offsetMs, SyncProtocol.SyncOffsetMinMs, SyncProtocol.SyncOffsetMaxMs);
        // مقدار منفی به صفر کم می‌شود چون بافر تأخیر منفی ندارد.
        var liveDelayMs = Math.Max(0, clamped);
        // Both delay lines are updated outside the lock, since the live sender and the UDP loop
        // use them without taking _lock.
        _hostLiveDelayLine.DelayMs = liveDelayMs;
        _guestLiveDelayLine.DelayMs = liveDelayMs;
        lock (_lock)
        {
            _settings.SyncOffsetMs = clamped;
            // The save is scheduled rather than done at once, as this setting can change rapidly
            // from a slider.
            _settingsService.ScheduleSave(_settings);

            // A guest in live mode with zero or negative offset drops the audio already buffered,
            // so the shorter delay takes effect at once.
            if (_role == SyncRole.Guest && _contentMode == SyncContentMode.LiveSystemAudio && clamped <= 0)
            {
                _guestLiveBuffer?.ClearBuffer();
            }

            // During track playback the running reader is moved to the anchor position minus the
            // new offset. On a host, anchor 10,000 ms, 2,000 ms after the start, with offset 150
            // gives 11,850.
            if (_contentMode == SyncContentMode.Track && _isPlaying)
            {
                if (_role == SyncRole.Host && _hostTrackReader != null)
                {
                    var currentPos = _anchorPositionMs + Math.Max(0, SyncProtocol.NowUnixMs() - _anchorServerTimeMs);
                    var newPos = Math.Clamp(currentPos - clamped, 0, Math.Max(0L, (long)_hostTrackReader.TotalTime.TotalMilliseconds));
                    _hostTrackReader.CurrentTime = TimeSpan.FromMilliseconds(newPos);
                }
                else if (_role == SyncRole.Guest && _guestTrackReader != null)
                {
                    // A guest does the same on the host clock through _clockOffsetMs; both results
                    // are clamped to the file length.
                    var currentPos = _anchorPositionMs + Math.Max(0, (SyncProtocol.NowUnixMs() + _clockOffsetMs) - _anchorServerTimeMs);
                    var newPos = Math.Clamp(currentPos - clamped, 0, Math.Max(0L, (long)_guestTrackReader.TotalTime.TotalMilliseconds));
                    _guestTrackReader.CurrentTime = TimeSpan.FromMilliseconds(newPos);
                }
            }
        }
        SyncStateChanged?.Invoke(GetSnapshot());
    }

    public void SetGuestVolume(int volumePercent)
    {
        // Volume runs from 0 to 120 percent, so gain can reach 1.2; the wrapper clamps samples to
        // [-1, 1].
        var clamped = Math.Clamp(volumePercent, 0, 120);
        lock (_lock)
        {
            _guestVolumePercent = clamped;
            // Applied at once to the playing wrapper; a player created later reads the stored
            // fields.
            if (_guestVolumeWrapper != null)
            {
                _guestVolumeWrapper.Volume = _guestMuted ? 0f : clamped / 100f;
            }
        }

        SyncStateChanged?.Invoke(GetSnapshot());
    }

    public void SetGuestMuted(bool muted)
    {
        lock (_lock)
        {
            // Muting keeps the stored percentage, so unmuting restores it.
            _guestMuted = muted;
            if (_guestVolumeWrapper != null)
            {
                _guestVolumeWrapper.Volume = muted ? 0f : _guestVolumePercent / 100f;
            }
        }

        SyncStateChanged?.Invoke(GetSnapshot());
    }

    // ── Session teardown ──────────────────────────────────────────────────────

    public void StopSession(bool silent = false)
    {
        // Resets every field whether or not a session runs, so it also serves as cleanup before
        // hosting or joining. Events fire only when a session actually ended.
        SyncRole previousRole;
        lock (_lock)
        {
            previousRole = _role;
            // Role goes to Idle first, so pending scheduled starts and the guest control loop's
            // finally block see the session as over.
            _role = SyncRole.Idle;
            _isPlaying = false;
            _anchorPositionMs = 0;
            _currentTrack = null;
            _hostTrackPath = null;
            _guestDownloadedTrackPath = null;
            _connectedHostName = null;
            _connectedHostPlatform = null;
            _connectedHostTransport = null;
            _guestRttMs = 0;
            _clockOffsetMs = 0;
            _clockSyncTracker.Reset();
            _hostLiveDelayLine.Clear();
            _guestLiveDelayLine.Clear();

            // Pending starts are cancelled before the session token; a start that wakes from its
            // delay is dropped by its own final check.
            try { _scheduledPlayCts?.Cancel(); } catch { }
            _scheduledPlayCts?.Dispose();
            _scheduledPlayCts = null;

            try { _sessionCts?.Cancel(); } catch { }
            _sessionCts?.Dispose();
            _sessionCts = null;

            // Stopping the listeners makes pending accepts throw, which ends the accept loops
            // together with the cancelled token.
            try { _controlTcpListener?.Stop(); } catch { }
            _controlTcpListener = null;
            try { _httpTrackListener?.Stop(); } catch { }
            _httpTrackListener = null;
            try { _btListener?.Stop(); } catch { }
            _btListener = null;

            try { _hostUdpSender?.Dispose(); } catch { }
            _hostUdpSender = null;

            // Disposing each connection closes its socket, which ends that guest's read loop.
            foreach (var guest in _guests.Values)
            {
                guest.Dispose();
            }
            _guests.Clear();

            // Local audio of both roles and the live capture stop here.
            StopHostTrackPlaybackOnly();
            StopLiveCaptureLocked();

            StopGuestPlaybackLocked();

            try { _guestWriter?.Dispose(); } catch { }
            _guestWriter = null;
            try { _guestTcpClient?.Dispose(); } catch { }
            _guestTcpClient = null;
            try { _guestBtClient?.Dispose(); } catch { }
            _guestBtClient = null;
            try { _guestUdpReceiver?.Dispose(); } catch { }
            _guestUdpReceiver = null;

            try { _btTrackWriteStream?.Dispose(); } catch { }
            _btTrackWriteStream = null;
        }

        // The radar refresh runs every time, so the beacon returns to idle; events and the toast
        // appear only if a session was running.
        _radar.TriggerImmediateRefresh();
        if (previousRole != SyncRole.Idle)
        {
            SyncStateChanged?.Invoke(GetSnapshot());
            if (!silent)
            {
                RaiseToast("info", "اتصال همگام‌سازی متوقف شد", null);
            }
        }
    }

    // ── Host: TCP accept ──────────────────────────────────────────────────────

    private async Task AcceptTcpGuestsLoopAsync(CancellationToken token)
    {
        // Runs until cancellation or until StopSession clears the listener; each accepted guest is
        // handled on its own task.
        while (!token.IsCancellationRequested && _controlTcpListener != null)
        {
            TcpClient client;
            try
            {
                client = await _controlTcpListener.AcceptTcpClientAsync(token).ConfigureAwait(false);
                // Disables Nagle batching, so short control lines such as ping replies and play_at
                // leave without delay.
                client.NoDelay = true;

                // The remote address is kept as the UDP target for live packets to this guest.
                var remoteIp = ((IPEndPoint?)client.Client.RemoteEndPoint)?.Address;
                _ = Task.Run(() => HandleHostGuestStreamAsync(client.GetStream(), client, null, remoteIp, "wifi", token), token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch
            {
                // Other accept errors wait 150 ms before the next try, so a failing listener does
                // not spin.
                await Task.Delay(150, token).ConfigureAwait(false);
            }
        }
    }

    private async Task AcceptBluetoothGuestsLoopAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested && _btListener != null)
        {
            BluetoothClient btClient;
            try
            {
                // Accepting blocks, so it runs on a pool thread. Bluetooth guests carry no IP, so
                // they never get live UDP packets.
                btClient = await Task.Run(() => _btListener.AcceptBluetoothClient(), token).ConfigureAwait(false);
                _ = Task.Run(() => HandleHostGuestStreamAsync(btClient.GetStream(), null, btClient, null, "bluetooth", token), token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch
            {
                await Task.Delay(300, token).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Serves one guest connection by reading JSON lines, one message per line, until the guest
    /// closes, the token is cancelled or an error occurs. The finally block removes the guest,
    /// disposes the connection and publishes the new guest list.
    /// </summary>
    private async Task HandleHostGuestStreamAsync(
        Stream stream,
        TcpClient? tcpClient,
        BluetoothClient? btClient,
        IPAddress? remoteIp,
        string transport,
        CancellationToken token)
    {
        // The key is random per connection, so a device that reconnects gets a new entry, and the
        // old one is removed by its own handler.
        var connKey = Guid.NewGuid().ToString("N");
        HostGuestConnection? conn = null;
        try
        {
            using var reader = new StreamReader(stream, Encoding.UTF8, leaveOpen: true);

            var writer = new StreamWriter(stream, new UTF8Encoding(false), leaveOpen: true)
            {
                AutoFlush = true
            };

            // The connection exists before hello but enters _guests only on hello, so broadcasts
            // skip it until then.
            conn = new HostGuestConnection(connKey, writer, tcpClient, btClient, remoteIp, transport);

            while (!token.IsCancellationRequested)
            {
                var line = await reader.ReadLineAsync(token).ConfigureAwait(false);
                // A null line means the guest closed the stream.
                if (line == null) break;
                if (string.IsNullOrWhiteSpace(line)) continue;

                // A line that is not valid JSON throws, which ends this connection through the
                // general catch.
                var msg = JsonSerializer.Deserialize<SyncControlMessage>(line, SyncProtocol.JsonOptions);
                if (msg == null) continue;

                switch (msg.Type)
                {
                    case "hello":
                        // A missing device id falls back to the connection key; a missing name or
                        // platform gets a default.
                        conn.DeviceId = msg.DeviceId ?? connKey;
                        conn.Name = string.IsNullOrWhiteSpace(msg.Name) ? "دستگاه مهمان" : msg.Name;
                        conn.Platform = msg.Platform ?? "android";
                        // پورت UDP زنده را همان لحظه ثبت می‌کنیم تا نخستین پکت زنده بدون انتظار برای مهمان ارسال شود.
                        conn.UdpPort = msg.UdpListenPort ?? SyncProtocol.LiveUdpPort;

                        _guests[connKey] = conn;

                        SyncTrackInfo? trackToPush = null;
                        string? pathToPush = null;
                        SyncControlMessage welcomeMsg;
                        // Welcome is built under the lock, so mode, track and position form one
                        // consistent state. Its ServerTimeMs is host now, the moment that position
                        // was computed for.
                        lock (_lock)
                        {
                            welcomeMsg = new SyncControlMessage
                            {
                                Type = "welcome",
                                HostId = _settings.DeviceId,
                                HostName = _settings.DeviceName,
                                HostPlatform = "windows",
                                HttpPort = SyncProtocol.TrackHttpPort,
                                Mode = _contentMode == SyncContentMode.LiveSystemAudio ? "live" : "track",
                                Track = _currentTrack,
                                State = new SyncStatePayload
                                {
                                    IsPlaying = _isPlaying,
                                    PositionMs = ComputeCurrentPositionMsLocked(),
                                    ServerTimeMs = SyncProtocol.NowUnixMs()
                                }
                            };

                            if (_contentMode == SyncContentMode.Track && _currentTrack != null && _hostTrackPath != null)
                            {
                                trackToPush = _currentTrack;
                                pathToPush = _hostTrackPath;
                            }
                        }

                        // Welcome and follow-ups are sent outside the lock; Send serializes them
                        // with other writes on this connection.
                        conn.Send(welcomeMsg);
                        // A live host follows with the stream format. A Bluetooth guest of a track
                        // host gets the current file as chunks; a Wi-Fi guest fetches it over HTTP
                        // after welcome.
                        if (_contentMode == SyncContentMode.LiveSystemAudio)
                        {
                            conn.Send(new SyncControlMessage
                            {
                                Type = "live_config",
                                SampleRate = SyncProtocol.LiveSampleRate,
                                Channels = SyncProtocol.LiveChannels,
                                FrameMs = SyncProtocol.LiveFrameMs
                            });
                        }
                        else if (transport == "bluetooth" && trackToPush != null && pathToPush != null)
                        {
                            _ = Task.Run(() => StreamTrackChunksToBluetoothGuestAsync(conn, trackToPush.Id, pathToPush), token);
                        }

                        SyncStateChanged?.Invoke(GetSnapshot());
                        RaiseToast("success", $"{conn.Name} متصل شد", transport == "bluetooth" ? "اتصال بلوتوث" : "اتصال وای‌فای");
                        break;

                    case "ping":
                        // The pong echoes seq and the guest's T1 and adds T2 at receipt and T3
                        // just before the reply, both on the host clock; the guest adds T4 when it
                        // reads the pong.
                        var serverRecvMs = SyncProtocol.NowUnixMs();
                        conn.Send(new SyncControlMessage
                        {
                            Type = "pong",
                            Seq = msg.Seq,
                            T1 = msg.T1,
                            T2 = serverRecvMs,
                            T3 = SyncProtocol.NowUnixMs()
                        });
                        break;

                    // Blank names are ignored; the stored name is trimmed.
                    case "rename":
                        if (!string.IsNullOrWhiteSpace(msg.Name))
                        {
                            conn.Name = msg.Name.Trim();
                            SyncStateChanged?.Invoke(GetSnapshot());
                        }
                        break;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            AppLogger.Error("Host guest stream error", ex);
        }
        finally
        {
            // Runs on every exit, so a dropped guest disappears from the list and its socket is
            // closed.
            _guests.TryRemove(connKey, out _);
            conn?.Dispose();
            SyncStateChanged?.Invoke(GetSnapshot());
        }
    }

    // ── Host: HTTP range track stream server ──────────────────────────────────

    private async Task ServeHttpTrackLoopAsync(CancellationToken token)
    {
        // Accepts HTTP connections until cancellation or until StopSession clears the listener;
        // each request is served on its own task.
        while (!token.IsCancellationRequested && _httpTrackListener != null)
        {
            try
            {
                var client = await _httpTrackListener.AcceptTcpClientAsync(token).ConfigureAwait(false);
                _ = Task.Run(() => HandleHttpTrackRequestAsync(client, token), token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch
            {
                await Task.Delay(100, token).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// A minimal HTTP/1.1 responder: any non-blank request line, whatever its method or path, gets
    /// the current track. Only a Range header is read, and the connection closes after one
    /// response.
    /// </summary>
    private async Task HandleHttpTrackRequestAsync(TcpClient client, CancellationToken token)
    {
        try
        {
            using var ownedClient = client;
            var stream = client.GetStream();
            using var reader = new StreamReader(stream, Encoding.ASCII, leaveOpen: true);

            var requestLine = await reader.ReadLineAsync(token).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(requestLine))
            {
                return;
            }

            string? rangeHeader = null;
            string? line;
            // Header lines are read up to the blank line that ends them.
            while ((line = await reader.ReadLineAsync(token).ConfigureAwait(false)) != null && !string.IsNullOrEmpty(line))
            {
                if (line.StartsWith("Range:", StringComparison.OrdinalIgnoreCase))
                {
                    rangeHeader = line["Range:".Length..].Trim();
                }
            }

            string filePath;
            string mime;
            // Path and MIME are read under the lock, so a track change mid-request cannot mix
            // them.
            lock (_lock)
            {
                filePath = _hostTrackPath ?? string.Empty;
                mime = _currentTrack?.Mime ?? "audio/mpeg";
            }

            // With no track or a deleted file the reply is an empty 404.
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                var notFound = Encoding.ASCII.GetBytes("HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                await stream.WriteAsync(notFound, token).ConfigureAwait(false);
                return;
            }

            var fileInfo = new FileInfo(filePath);
            var totalLength = fileInfo.Length;

            long startByte = 0;
            long endByte = totalLength - 1;
            bool isPartial = false;

            // bytes=100-199 on a 1000-byte file gives bytes 100 to 199, 100 bytes, status 206;
            // bytes=500- leaves the end at 999 and sends 500 bytes. An end before the start is
            // raised to the start.
            if (!string.IsNullOrEmpty(rangeHeader) && rangeHeader.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase))
            {
                var rangesStr = rangeHeader["bytes=".Length..];
                var parts = rangesStr.Split('-');
                if (long.TryParse(parts[0], out var parsedStart))
                {
                    startByte = Math.Clamp(parsedStart, 0, totalLength - 1);
                }

                if (parts.Length > 1 && long.TryParse(parts[1], out var parsedEnd))
                {
                    endByte = Math.Clamp(parsedEnd, startByte, totalLength - 1);
                }

                // Any bytes= header makes the reply 206 with a Content-Range, even when the range
                // covers the whole file.
                isPartial = true;
            }

            var contentLength = endByte - startByte + 1;
            var sb = new StringBuilder();
            sb.Append(isPartial ? "HTTP/1.1 206 Partial Content\r\n" : "HTTP/1.1 200 OK\r\n");
            sb.Append($"Content-Type: {mime}\r\n");
            sb.Append("Accept-Ranges: bytes\r\n");
            if (isPartial)
            {
                sb.Append($"Content-Range: bytes {startByte}-{endByte}/{totalLength}\r\n");
            }

            sb.Append($"Content-Length: {contentLength}\r\n");
            sb.Append("Connection: close\r\n\r\n");

            var headerBytes = Encoding.ASCII.GetBytes(sb.ToString());
            await stream.WriteAsync(headerBytes, token).ConfigureAwait(false);

            // Opened per request with FileShare.Read, so several guests can download at once.
            await using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 64 * 1024, useAsync: true);
            fs.Seek(startByte, SeekOrigin.Begin);

            var buffer = new byte[64 * 1024];
            long remaining = contentLength;
            // Copies in 64 KB blocks until the range is sent; a file shorter than expected ends
            // the loop early.
            while (remaining > 0 && !token.IsCancellationRequested)
            {
                var toRead = (int)Math.Min(buffer.Length, remaining);
                var read = await fs.ReadAsync(buffer.AsMemory(0, toRead), token).ConfigureAwait(false);
                if (read <= 0)
                {
                    break;
                }

                await stream.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
                remaining -= read;
            }
        }
        catch
        {
            // ignore
        }
    }

    // ── Host: Bluetooth raw stream fallback push ──────────────────────────────

    private async Task StreamTrackChunksToBluetoothGuestAsync(HostGuestConnection guest, string trackId, string filePath)
    {
        // Sends the whole file to one Bluetooth guest as base64 JSON chunks of 12 KB, in order, on
        // that guest's control stream. Send swallows write errors, so only file errors reach the
        // catch.
        try
        {
            var buffer = new byte[12 * 1024]; // 12 KB chunks
            await using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            long offset = 0;
            while (true)
            {
                var count = await fs.ReadAsync(buffer).ConfigureAwait(false);
                // A short read counts as the last chunk. A 30,000-byte file gives 12,288, 12,288
                // and 5,424 bytes, the last marked Eof; a 24,576-byte file gives two full chunks
                // and then an empty Eof chunk.
                var eof = count < buffer.Length;
                var chunkDataB64 = count > 0 ? Convert.ToBase64String(buffer, 0, count) : string.Empty;

                guest.Send(new SyncControlMessage
                {
                    Type = "track_chunk",
                    TrackId = trackId,
                    Offset = offset,
                    Eof = eof,
                    Data = chunkDataB64
                });

                // The offset advances by the bytes sent; the guest writes chunks in arrival order.
                offset += count;
                if (eof || count == 0) break;

                // small pacing delay to prevent Bluetooth buffer overflow
                await Task.Delay(10).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error("Bluetooth track chunk stream failed", ex);
        }
    }

    // ── Windows Host: live WASAPI loopback capture ────────────────────────────

    private void StartLiveSystemCaptureLocked()
    {
        // Captures whatever the default Windows playback device is playing; both lookups throw if
        // that device is missing.
        var playbackId = _deviceManager.GetDefaultPlaybackDeviceId(out _);
        if (string.IsNullOrWhiteSpace(playbackId))
        {
            throw new InvalidOperationException("دستگاه خروجی پیش‌فرض ویندوز یافت نشد.");
        }

        var device = _deviceManager.TryGetDeviceById(playbackId)
                     ?? throw new InvalidOperationException("دسترسی به دستگاه پیش‌فرض ویندوز ناموفق بود.");

        _liveCapture = new WasapiLoopbackCapture(device);
        // The format is stored before recording starts, because the callback reads it to convert
        // each block.
        _liveCaptureFormat = _liveCapture.WaveFormat;
        _liveAccum.Clear();
        // Sequence numbers restart with each capture.
        _liveSeq = 0;

        _liveCapture.DataAvailable += OnLiveCaptureDataAvailable;
        _liveCapture.StartRecording();
    }

    private void StopLiveCaptureLocked()
    {
        if (_liveCapture != null)
        {
            _liveCapture.DataAvailable -= OnLiveCaptureDataAvailable;
            // Stop and dispose errors are ignored, so teardown continues.
            try { _liveCapture.StopRecording(); } catch { }
            try { _liveCapture.Dispose(); } catch { }
            _liveCapture = null;
        }
        // Clearing the format makes any late callback return at once.
        _liveCaptureFormat = null;
        _liveAccum.Clear();
    }

    /// <summary>
    /// The live host's sender, on the capture thread. It takes no _lock, because
    /// StopLiveCaptureLocked disposes the capture under _lock and that waits for this thread. The
    /// live fields are only touched here and before the capture starts or after it has stopped.
    /// Blocks rarely hold whole packets, so the remainder waits in _liveAccum for the next block.
    /// Each packet passes the host delay line, so a positive sync offset delays the live stream.
    /// </summary>
    private void OnLiveCaptureDataAvailable(object? sender, WaveInEventArgs e)
    {
        var format = _liveCaptureFormat;
        var udpSender = _hostUdpSender;
        if (format == null || udpSender == null) return;

        // Converts the captured block to stereo floats at the live sample rate in the scratch
        // buffer; count is the number of floats written.
        var count = StereoFloatConverter.ToStereoFloat(format, e.Buffer, e.BytesRecorded, SyncProtocol.LiveSampleRate, ref _liveNormScratch);
        _liveAccum.AddRange(_liveNormScratch.AsSpan(0, count));

        // If a packet held 960 floats, 2,500 accumulated floats give two packets, used becomes
        // 1,920, and 580 remain for the next block.
        const int packetSamples = SyncProtocol.LiveFramesPerPacket * SyncProtocol.LiveChannels;
        var accumulated = CollectionsMarshal.AsSpan(_liveAccum);
        var used = 0;
        for (; used + packetSamples <= accumulated.Length; used += packetSamples)
        {
            // Each packet is stamped with the next sequence number and the host time of packing
            // before it enters the delay line.
            var packet = SyncProtocol.PackLivePacket(_liveSeq++, SyncProtocol.NowUnixMs(), accumulated.Slice(used, packetSamples));
            var delayed = _hostLiveDelayLine.PushAndPop(packet);
            if (delayed == null) continue;

            foreach (var guest in _guests.Values)
            {
                // Bluetooth guests and guests without an address are skipped; each Wi-Fi guest
                // gets the packet at its hello UDP port.
                if (guest.Transport != "wifi" || guest.RemoteIp == null) continue;
                try
                {
                    udpSender.Send(delayed, delayed.Length, new IPEndPoint(guest.RemoteIp, guest.UdpPort));
                }
                catch
                {
                    // drop
                }
            }
        }
        // Only the floats sent as packets are removed, keeping the remainder in order.
        _liveAccum.RemoveRange(0, used);
    }

    // ── Host play scheduling ──────────────────────────────────────────────────

    private void ScheduleHostTrackPlay(long posMs, long targetServerMs)
    {
        // Callers hold _lock. The previous pending start is cancelled, so only this one can take
        // over the player.
        try { _scheduledPlayCts?.Cancel(); } catch { }
        _scheduledPlayCts?.Dispose();
        var cts = new CancellationTokenSource();
        _scheduledPlayCts = cts;
        var trackPath = _hostTrackPath;
        // Path and offset are captured now; a later offset change doesn't move this start, but
        // SetSyncOffsetMs repositions the reader once playing.
        var syncOffset = _settings.SyncOffsetMs;

        // With no track the new token source stays installed and nothing is scheduled.
        if (string.IsNullOrEmpty(trackPath)) return;

        _ = Task.Run(async () =>
        {
            AudioFileReader? reader = null;
            IWavePlayer? player = null;
            try
            {
                // The host clock is the reference, so the target only shifts by the sync offset:
                // start 1,000,550 with offset 100 plays at local 1,000,650.
                var targetLocalMs = targetServerMs + syncOffset;

                // Reader and player are prepared before the wait, so opening the file does not eat
                // into the time before the start.
                reader = new AudioFileReader(trackPath);
                var totalMs = Math.Max(0L, (long)reader.TotalTime.TotalMilliseconds);
                reader.CurrentTime = TimeSpan.FromMilliseconds(Math.Clamp(posMs, 0L, totalMs));

                player = CreateDefaultPlayer(reader);

                var sleepMs = targetLocalMs - SyncProtocol.NowUnixMs();
                // Waits only if more than 5 ms remain; closer or past targets start at once.
                if (sleepMs > 5)
                {
                    try
                    {
                        await Task.Delay((int)sleepMs, cts.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        player.Dispose();
                        reader.Dispose();
                        return;
                    }
                }

                if (cts.Token.IsCancellationRequested)
                {
                    player.Dispose();
                    reader.Dispose();
                    return;
                }

                // If it woke more than 8 ms late, the reader jumps ahead by the lateness: 25 ms
                // late from position 10,000 starts at 10,025, in step with the others.
                var elapsedJitterMs = SyncProtocol.NowUnixMs() - targetLocalMs;
                if (elapsedJitterMs > 8)
                {
                    reader.CurrentTime = TimeSpan.FromMilliseconds(Math.Clamp(posMs + elapsedJitterMs, 0L, totalMs));
                }

                lock (_lock)
                {
                    // Final check under the lock: a pause, a new track, a teardown or a newer
                    // schedule since the wait drops this start and frees its reader and player.
                    if (_role != SyncRole.Host || !_isPlaying || _hostTrackPath != trackPath || cts.Token.IsCancellationRequested)
                    {
                        player.Dispose();
                        reader.Dispose();
                        return;
                    }

                    // The old player stops only here, so during a seek the previous audio runs
                    // until the new start is ready.
                    StopHostTrackPlaybackOnly();

                    _hostTrackReader = reader;
                    _hostPlayer = player;
                    player.Play();
                }
            }
            catch
            {
                // Any failure frees what was created; the start is lost, and the state still says
                // playing.
                try { player?.Dispose(); } catch { }
                try { reader?.Dispose(); } catch { }
            }
        }, cts.Token);
    }

    /// <summary>
    /// Called with _lock held; each step tolerates null, so it does nothing when no host track
    /// plays.
    /// </summary>
    private void StopHostTrackPlaybackOnly()
    {
        try { _hostPlayer?.Stop(); } catch { }
        try { _hostPlayer?.Dispose(); } catch { }
        _hostPlayer = null;

        try { _hostTrackReader?.Dispose(); } catch { }
        _hostTrackReader = null;
    }

    // ── Guest ────────────────────────────────────────────────────────────────

    private async Task GuestClockSyncLoopAsync(CancellationToken token)
    {
        // sync burst of 5 pings, 120 ms apart
        for (var burst = 0; burst < 5 && !token.IsCancellationRequested; burst++)
        {
            // Each ping records its send time; the offset is updated only when the matching pong
            // arrives on the control loop.
            SendGuestPing();
            try
            {
                await Task.Delay(120, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }

        // then one ping every 4 seconds to follow clock drift
        while (!token.IsCancellationRequested)
        {
            try
            {
                // Cancellation during the wait ends the loop without another ping.
                await Task.Delay(4000, token).ConfigureAwait(false);
                SendGuestPing();
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    private void SendGuestPing()
    {
        // The sequence number and send time are stored before sending, so a fast pong always finds
        // its entry.
        var seq = Interlocked.Increment(ref _pingSeq);
        var t1 = SyncProtocol.NowUnixMs();
        _pendingPings[seq] = t1;
        // With no writer or a failed write the ping is lost and its pending entry stays.
        SendGuestMessageSafe(new SyncControlMessage
        {
            Type = "ping",
            Seq = seq,
            T1 = t1
        });
    }

    /// <summary>
    /// Reads the host's JSON lines and applies each to guest state. The host address passed in is
    /// used for HTTP downloads and as the fallback host name.
    /// </summary>
    private async Task GuestControlReadLoopAsync(StreamReader reader, string hostAddress, CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                var line = await reader.ReadLineAsync(token).ConfigureAwait(false);
                if (line == null) break;
                if (string.IsNullOrWhiteSpace(line)) continue;

                var msg = JsonSerializer.Deserialize<SyncControlMessage>(line, SyncProtocol.JsonOptions);
                if (msg == null) continue;

                switch (msg.Type)
                {
                    case "welcome":
                        // Welcome copies the host's whole state: mode, track and play anchor. The
                        // anchor time is on the host clock and combines with _clockOffsetMs when
                        // the position is computed.
                        lock (_lock)
                        {
                            _connectedHostName = msg.HostName ?? hostAddress;
                            _connectedHostPlatform = msg.HostPlatform ?? "android";
                            _contentMode = msg.Mode == "live" ? SyncContentMode.LiveSystemAudio : SyncContentMode.Track;
                            _currentTrack = msg.Track;
                            _isPlaying = msg.State?.IsPlaying ?? false;
                            _anchorPositionMs = msg.State?.PositionMs ?? 0;
                            _anchorServerTimeMs = msg.State?.ServerTimeMs ?? SyncProtocol.NowUnixMs();
                        }

                        // Wi-Fi guests download the current track, and the download schedules
                        // playback itself if the host is playing; Bluetooth guests wait for
                        // chunks.
                        if (msg.Track != null && _connectedHostTransport == "wifi")
                        {
                            _ = DownloadGuestTrackHttpAsync(hostAddress, msg.HttpPort ?? SyncProtocol.TrackHttpPort, msg.Track, msg.State);
                        }
                        else if (_contentMode == SyncContentMode.LiveSystemAudio)
                        {
                            // A live host gets its player started here as well as on live_config.
                            StartGuestLivePlayer();
                        }

                        SyncStateChanged?.Invoke(GetSnapshot());
                        RaiseToast("success", $"متصل به {_connectedHostName}", "همگام‌سازی زمان فعال شد.");
                        break;

                    case "pong":
                        if (msg.Seq.HasValue && msg.T1.HasValue && msg.T2.HasValue && msg.T3.HasValue)
                        {
                            // T4 is taken right after reading the line, closing the four-timestamp
                            // exchange.
                            var t4 = SyncProtocol.NowUnixMs();
                            _pendingPings.TryRemove(msg.Seq.Value, out _);

                            // The raw round trip and offset come from the four timestamps; the
                            // tracker returns the smoothed offset that is stored, while the round
                            // trip shown is this sample's raw value.
                            var (rtt, offset) = SyncProtocol.ComputeClockSync(msg.T1.Value, msg.T2.Value, msg.T3.Value, t4);
                            var smoothedOffset = _clockSyncTracker.AddSample(rtt, offset);

                            lock (_lock)
                            {
                                // Round trip is stored as whole milliseconds, matching the
                                // snapshot field.
                                _guestRttMs = (int)rtt;
                                _clockOffsetMs = smoothedOffset;
                            }
                        }
                        break;

                    case "track_meta":
                        if (msg.Track != null)
                        {
                            lock (_lock)
                            {
                                _contentMode = SyncContentMode.Track;
                                _currentTrack = msg.Track;
                                // A new track always starts paused at 0, as the host stops the old
                                // one. Playback waits for the next play_at.
                                _isPlaying = false;
                                _anchorPositionMs = 0;
                                StopGuestPlaybackLocked();
                                // The previous track's file must not play for this one.
                                _guestDownloadedTrackPath = null;
                            }

                            // The download passes no state, because a new track waits paused for
                            // the next play_at.
                            if (_connectedHostTransport == "wifi")
                            {
                                _ = DownloadGuestTrackHttpAsync(hostAddress, SyncProtocol.TrackHttpPort, msg.Track, null);
                            }
                            SyncStateChanged?.Invoke(GetSnapshot());
                        }
                        break;

                    case "track_chunk":
                        // Chunks are written on this loop's thread, in the order the host sent
                        // them.
                        HandleGuestBluetoothTrackChunk(msg);
                        break;

                    // Switches to live mode and starts a fresh live player; packets from the UDP
                    // loop fill its buffer.
                    case "live_config":
                        lock (_lock)
                        {
                            _contentMode = SyncContentMode.LiveSystemAudio;
                        }
                        StartGuestLivePlayer();
                        SyncStateChanged?.Invoke(GetSnapshot());
                        break;

                    case "play_at":
                    case "seek_at":
                        // Both messages set the anchor and schedule the start. If the file has not
                        // arrived, the schedule returns, and the download or Eof path later starts
                        // from this anchor.
                        if (msg.ServerTimeMs.HasValue)
                        {
                            var positionMs = msg.PositionMs ?? 0;
                            lock (_lock)
                            {
                                _isPlaying = true;
                                _anchorPositionMs = positionMs;
                                _anchorServerTimeMs = msg.ServerTimeMs.Value;
                            }

                            ScheduleGuestTrackPlay(positionMs, msg.ServerTimeMs.Value);
                            SyncStateChanged?.Invoke(GetSnapshot());
                        }
                        break;

                    // A pause without a position resets the anchor to 0; local playback stops
                    // under the lock.
                    case "pause":
                        lock (_lock)
                        {
                            _isPlaying = false;
                            _anchorPositionMs = msg.PositionMs ?? 0;
                            StopGuestPlaybackLocked();
                        }
                        SyncStateChanged?.Invoke(GetSnapshot());
                        break;

                    case "sync_pulse":
                        // The beep time is converted with the offset and sync setting read under
                        // the lock at the moment the pulse arrives.
                        if (msg.ServerTimeMs.HasValue)
                        {
                            long guestOffset;
                            int syncOffset;
                            lock (_lock)
                            {
                                guestOffset = _clockOffsetMs;
                                syncOffset = _settings.SyncOffsetMs;
                            }
                            ScheduleLocalSyncBeep(msg.ServerTimeMs.Value, guestOffset, syncOffset);
                        }
                        break;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            AppLogger.Error("Guest control loop ended", ex);
        }
        finally
        {
            // If the host closed the connection or sent bad data, the role is still Guest and the
            // token not cancelled, so the session is torn down with a warning. After StopSession
            // the token is cancelled and this is skipped.
            if (_role == SyncRole.Guest && !token.IsCancellationRequested)
            {
                StopSession(silent: true);
                RaiseToast("warning", "ارتباط با میزبان قطع شد", null);
            }
        }
    }

    /// <summary>
    /// Fetches the whole track file into a temp folder, publishes it, refreshes the clock offset
    /// and, if the host is playing, starts playback caught up to now.
    /// </summary>
    private async Task DownloadGuestTrackHttpAsync(string ip, int httpPort, SyncTrackInfo track, SyncStatePayload? currentState)
    {
        try
        {
            var tempDir = Path.Combine(Path.GetTempPath(), "PelveNorSync");
            Directory.CreateDirectory(tempDir);
            // The file is named from the track id with an extension chosen from the MIME type, the
            // reverse of the host's mapping; audio/mpeg and unknown types get .mp3.
            var localPath = Path.Combine(tempDir, $"guest_{track.Id}{(track.Mime switch { "audio/wav" => ".wav", "audio/flac" => ".flac", "audio/mp4" => ".m4a", "audio/ogg" => ".ogg", _ => ".mp3" })}");
            // A name that would land outside the temp folder ends the download before any request.
            if (!IsDirectChildOf(tempDir, localPath))
            {
                return;
            }

            using var http = new HttpClient();
            http.Timeout = TimeSpan.FromMinutes(2);

            // The request carries no Range header, so the host answers 200 with the whole file.
            await using var respStream = await http.GetStreamAsync($"http://{ip}:{httpPort}{track.HttpPath}").ConfigureAwait(false);
            // Create truncates an earlier copy of the same id; the file is closed before the path
            // is published.
            await using (var fs = new FileStream(localPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                await respStream.CopyToAsync(fs).ConfigureAwait(false);
            }

            lock (_lock)
            {
                // A download that a newer track_meta overtook is not published.
                if (_currentTrack?.Id != track.Id) return;
                // The path is published only after the full copy, so a scheduled start never opens
                // a partial file. A play_at that came meanwhile found no file, and a pause or seek
                // may have come too, so the catch-up below starts from the state as it is now.
                _guestDownloadedTrackPath = localPath;
                currentState = new SyncStatePayload { IsPlaying = _isPlaying, PositionMs = _anchorPositionMs, ServerTimeMs = _anchorServerTimeMs };
            }

            // Three pings 80 ms apart feed fresh offset samples before the start time below is
            // computed.
            for (var k = 0; k < 3; k++)
            {
                SendGuestPing();
                await Task.Delay(80).ConfigureAwait(false);
            }

            if (currentState != null && currentState.IsPlaying)
            {
                // Converts the state to now on the host clock and adds a 400 ms lead for setup. If
                // state was 30000 ms at ServerTimeMs and the download finished 5000 host-ms later,
                // play resumes from 35400 at host-now + 400. A play_at start still further ahead is
                // kept as it is.
                var startAt = Math.Max(SyncProtocol.NowUnixMs() + _clockOffsetMs + 400, currentState.ServerTimeMs);
                var playbackAt = currentState.PositionMs + startAt - currentState.ServerTimeMs;
                ScheduleGuestTrackPlay(playbackAt, startAt);
            }
        }
        catch (Exception ex)
        {
            // Errors are logged and shown as a toast; the path stays unpublished, so scheduled
            // starts keep returning without audio.
            AppLogger.Error("Guest HTTP track download failed", ex);
            RaiseToast("error", "خطا در دریافت آهنگ از میزبان", ex.Message);
        }
    }

    // ── Guest Bluetooth raw stream assembler ──────────────────────────────────

    private void HandleGuestBluetoothTrackChunk(SyncControlMessage msg)
    {
        // The host goes on sending a track that a newer track_meta replaced. Its chunks are
        // dropped, so they neither reopen and truncate the new track's file nor publish the old one.
        if (string.IsNullOrEmpty(msg.TrackId) || msg.TrackId != _currentTrack?.Id) return;

        try
        {
            var tempDir = Path.Combine(Path.GetTempPath(), "PelveNorSync");
            Directory.CreateDirectory(tempDir);
            // Bluetooth copies use their own name prefix, so they never overwrite an HTTP copy of
            // the same id.
            var localPath = Path.Combine(tempDir, $"guest_bt_{msg.TrackId}{(_currentTrack?.Mime switch { "audio/wav" => ".wav", "audio/flac" => ".flac", "audio/mp4" => ".m4a", "audio/ogg" => ".ogg", _ => ".mp3" })}");
            if (!IsDirectChildOf(tempDir, localPath))
            {
                return;
            }

            // The first chunk of a new id creates or truncates the file; later chunks append in
            // arrival order, and the offset field is not read.
            if (_btTrackReceivingId != msg.TrackId)
            {
                _btTrackWriteStream?.Dispose();
                _btTrackWriteStream = new FileStream(localPath, FileMode.Create, FileAccess.Write, FileShare.None);
                _btTrackReceivingId = msg.TrackId;
            }

            if (!string.IsNullOrEmpty(msg.Data) && _btTrackWriteStream != null)
            {
                // Data that is not valid base64 throws, which is logged below, and the chunk is
                // lost.
                var chunk = Convert.FromBase64String(msg.Data);
                _btTrackWriteStream.Write(chunk, 0, chunk.Length);
            }

            if (msg.Eof == true)
            {
                // Closing the file on Eof flushes it before the path is published.
                _btTrackWriteStream?.Dispose();
                _btTrackWriteStream = null;

                bool isPlaying;
                long positionMs, serverTimeMs;
                lock (_lock)
                {
                    // As with the HTTP path, the file becomes playable only once the Eof chunk has
                    // closed the stream, and a playback that is already due starts then.
                    _guestDownloadedTrackPath = localPath;
                    (isPlaying, positionMs, serverTimeMs) = (_isPlaying, _anchorPositionMs, _anchorServerTimeMs);
                }
                // The stored anchor is used as is. If its start time has passed, the wait is
                // skipped and the late-start step moves the reader forward by the delay.
                if (isPlaying) ScheduleGuestTrackPlay(positionMs, serverTimeMs);
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error("Bluetooth track chunk receive failed", ex);
        }
    }

    /// <summary>
    /// Resolves both paths and compares the file's parent folder with the base, ignoring case. A
    /// track id such as a/b makes the parent guest_a inside the base, so the check fails.
    /// </summary>
    private static bool IsDirectChildOf(string baseDir, string path)
    {
        var baseFull = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var parent = Path.GetDirectoryName(Path.GetFullPath(path));
        return parent != null && string.Equals(parent, baseFull, StringComparison.OrdinalIgnoreCase);
    }

    // ── Guest play scheduling & playback ──────────────────────────────────────

    private void ScheduleGuestTrackPlay(long posMs, long targetServerMs)
    {
        // Callers may or may not hold _lock; the previous pending start is cancelled, so only the
        // latest schedule can start playback.
        try { _scheduledPlayCts?.Cancel(); } catch { }
        _scheduledPlayCts?.Dispose();
        var cts = new CancellationTokenSource();
        _scheduledPlayCts = cts;

        _ = Task.Run(async () =>
        {
            AudioFileReader? reader = null;
            IWavePlayer? player = null;
            try
            {
                long targetLocalMs;
                string? filePath;
                int volPct;
                bool muted;

                lock (_lock)
                {
                    // Host time becomes local time: start 1,000,550 on the host, with offset +30
                    // and sync offset 100, gives local 1,000,620.
                    targetLocalMs = targetServerMs - _clockOffsetMs + _settings.SyncOffsetMs;
                    filePath = _guestDownloadedTrackPath;
                    volPct = _guestVolumePercent;
                    muted = _guestMuted;
                }

                // No published file yet means no playback; the download or Eof path schedules
                // again when the file is ready.
                if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                {
                    return;
                }

                reader = new AudioFileReader(filePath);
                var totalMs = Math.Max(0L, (long)reader.TotalTime.TotalMilliseconds);
                reader.CurrentTime = TimeSpan.FromMilliseconds(Math.Clamp(posMs, 0L, totalMs));

                // Volume sits between reader and player, so later volume changes reach the playing
                // audio through the wrapper.
                var volumeWrapper = new VolumeSampleProviderWrapper(reader)
                {
                    Volume = muted ? 0f : volPct / 100f
                };

                player = CreateDefaultPlayer(volumeWrapper);

                var sleepMs = targetLocalMs - SyncProtocol.NowUnixMs();
                // Same wait rule as the host: only gaps over 5 ms are slept.
                if (sleepMs > 5)
                {
                    try
                    {
                        await Task.Delay((int)sleepMs, cts.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        player.Dispose();
                        reader.Dispose();
                        return;
                    }
                }

                if (cts.Token.IsCancellationRequested)
                {
                    player.Dispose();
                    reader.Dispose();
                    return;
                }

                // Same catch-up as the host: waking 20 ms late from position 5,000 starts at
                // 5,020.
                var elapsedJitterMs = SyncProtocol.NowUnixMs() - targetLocalMs;
                if (elapsedJitterMs > 8)
                {
                    reader.CurrentTime = TimeSpan.FromMilliseconds(Math.Clamp(posMs + elapsedJitterMs, 0L, totalMs));
                }

                // The same final check as the host side. StopSession sets the role to Idle first,
                // so a start that waited through a teardown or a pause is dropped here.
                lock (_lock)
                {
                    if (_role != SyncRole.Guest || !_isPlaying || string.IsNullOrEmpty(_guestDownloadedTrackPath) || cts.Token.IsCancellationRequested)
                    {
                        player.Dispose();
                        reader.Dispose();
                        return;
                    }

                    StopGuestPlaybackLocked();
                    // Volume is read again, because it may have changed during the wait.
                    volumeWrapper.Volume = _guestMuted ? 0f : _guestVolumePercent / 100f;

                    _guestTrackReader = reader;
                    _guestVolumeWrapper = volumeWrapper;
                    _guestPlayer = player;
                    player.Play();
                }
            }
            catch
            {
                try { player?.Dispose(); } catch { }
                try { reader?.Dispose(); } catch { }
            }
        }, cts.Token);
    }

    /// <summary>
    /// Replaces any guest playback with a player fed from a 16-bit buffer in the live format; the
    /// UDP loop appends payloads to it.
    /// </summary>
    private void StartGuestLivePlayer()
    {
        lock (_lock)
        {
            StopGuestPlaybackLocked();

            // Holds 400 ms of audio; when full, new samples are dropped rather than blocking the
            // UDP loop.
            var bufferedWaveProvider = new BufferedWaveProvider(new WaveFormat(SyncProtocol.LiveSampleRate, 16, SyncProtocol.LiveChannels))
            {
                BufferDuration = TimeSpan.FromMilliseconds(400),
                DiscardOnBufferOverflow = true
            };

            // Converted to floats so the volume wrapper can scale them.
            var sampleProvider = bufferedWaveProvider.ToSampleProvider();
            var volumeWrapper = new VolumeSampleProviderWrapper(sampleProvider)
            {
                Volume = _guestMuted ? 0f : _guestVolumePercent / 100f
            };

            var player = CreateDefaultPlayer(volumeWrapper);

            _guestLiveBuffer = bufferedWaveProvider;
            _guestVolumeWrapper = volumeWrapper;
            _guestPlayer = player;
            player.Play();
        }
    }

    /// <summary>
    /// Packets that fail to unpack are skipped. Unpacked payloads pass the guest delay line before
    /// reaching the live buffer; with no live player yet they are dropped.
    /// </summary>
    private async Task GuestUdpAudioLoopAsync(UdpClient udp, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                var result = await udp.ReceiveAsync(token).ConfigureAwait(false);
                if (SyncProtocol.TryUnpackLivePacket(result.Buffer.AsSpan(), out _, out _, out _, out _, out var payload))
                {
                    var active = _guestLiveDelayLine.PushAndPop(payload);
                    if (active != null)
                    {
                        // The buffer field is read without the lock; a null buffer drops the
                        // payload.
                        _guestLiveBuffer?.AddSamples(active, 0, active.Length);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch
            {
                // drop
            }
        }
    }

    /// <summary>
    /// Called with _lock held. The live buffer and volume wrapper are only dropped, not disposed;
    /// the player using them is already stopped.
    /// </summary>
    private void StopGuestPlaybackLocked()
    {
        try { _guestPlayer?.Stop(); } catch { }
        try { _guestPlayer?.Dispose(); } catch { }
        _guestPlayer = null;

        try { _guestTrackReader?.Dispose(); } catch { }
        _guestTrackReader = null;

        _guestLiveBuffer = null;
        _guestVolumeWrapper = null;
    }

    // ── Sync Pulse audio tone ─────────────────────────────────────────────────

    private void ScheduleLocalSyncBeep(long targetServerMs, long clockOffsetMs, int syncOffsetMs)
    {
        // Runs without cancellation, so a beep scheduled before StopSession still plays.
        _ = Task.Run(async () =>
        {
            try
            {
                var nowMs = SyncProtocol.NowUnixMs();
                // A host beep at 2,000,450 with clock offset 30 and sync offset 0 plays at local
                // 2,000,420; on the host the offset is 0.
                var targetLocalMs = targetServerMs - clockOffsetMs + syncOffsetMs;
                var sleepMs = targetLocalMs - nowMs;

                if (sleepMs > 4)
                {
                    await Task.Delay((int)sleepMs).ConfigureAwait(false);
                }

                // The pulse buffer is made at 48 kHz and played as stereo float.
                var provider = new FloatArraySampleProvider(SyncTestGenerator.CreateStandalonePulseBuffer(48000), 48000);
                using var player = CreateDefaultPlayer(provider);
                player.Play();
                // The provider never ends, so the player is stopped after 200 ms and then disposed
                // by using.
                await Task.Delay(200).ConfigureAwait(false);
                player.Stop();
            }
            catch
            {
                // ignore
            }
        });
    }

    /// <summary>
    /// Prefers the current default playback device through WASAPI, and otherwise falls back to
    /// WaveOut.
    /// </summary>
    private IWavePlayer CreateDefaultPlayer(ISampleProvider source)
    {
        try
        {
            var playbackId = _deviceManager.GetDefaultPlaybackDeviceId(out _);
            if (!string.IsNullOrWhiteSpace(playbackId))
            {
                var device = _deviceManager.TryGetDeviceById(playbackId);
                if (device != null)
                {
                    // Shared-mode WASAPI, 40 ms latency, timer-driven rather than event-driven.
                    var wasapi = new WasapiOut(device, AudioClientShareMode.Shared, useEventSync: false, latency: 40);
                    wasapi.Init(source);
                    return wasapi;
                }
            }
        }
        catch
        {
            // fallback to WaveOutEvent below
        }

        // Fallback when there is no default device id, the lookup returns null or WASAPI setup
        // throws.
        var waveOut = new WaveOutEvent
        {
            DesiredLatency = 80,
            NumberOfBuffers = 3
        };
        waveOut.Init(source);
        return waveOut;
    }

    // ── Radar helpers ────────────────────────────────────────────────────────

    private RadarBeaconMessage BuildSelfBeacon()
    {
        // The radar calls this from its own thread, so state is read under the lock. Mode is live
        // or track only for a host and idle otherwise.
        lock (_lock)
        {
            return new RadarBeaconMessage
            {
                Proto = SyncProtocol.ProtocolId,
                DeviceId = _settings.DeviceId ?? string.Empty,
                Name = _settings.DeviceName ?? "LORRIVAN Windows",
                Platform = "windows",
                Role = _role switch
                {
                    SyncRole.Host => "host",
                    SyncRole.Guest => "guest",
                    _ => "idle"
                },
                Mode = _role == SyncRole.Host ? (_contentMode == SyncContentMode.LiveSystemAudio ? "live" : "track") : "idle",
                TcpPort = SyncProtocol.ControlTcpPort,
                HttpPort = SyncProtocol.TrackHttpPort,
                UdpPort = SyncProtocol.LiveUdpPort,
                TrackTitle = _currentTrack?.Title,
                IsPlaying = _isPlaying
            };
        }
    }

    private long ComputeCurrentPositionMsLocked()
    {
        if (!_isPlaying)
        {
            return _anchorPositionMs;
        }

        // Before the scheduled start, elapsed is clamped to 0, so the position stays at the anchor
        // until the start time. After that it is capped at the track duration when the duration is
        // known. The anchor is on the host clock, which a guest reaches with _clockOffsetMs (0 on
        // a host).
        var elapsed = Math.Max(0, SyncProtocol.NowUnixMs() + _clockOffsetMs - _anchorServerTimeMs);
        // Anchor 5,000 at host time 1,000,000 with host now 1,002,500 gives 7,500; for a 6,000 ms
        // track it reports 6,000.
        var position = _anchorPositionMs + elapsed;
        if (_currentTrack != null && _currentTrack.DurationMs > 0)
        {
            position = Math.Min(position, _currentTrack.DurationMs);
        }
        return position;
    }

    private void BroadcastToGuests(SyncControlMessage msg)
    {
        // Callers hold _lock. Each Send takes the guest's own write lock and swallows write
        // errors, so one dead guest doesn't stop the others.
        foreach (var guest in _guests.Values)
        {
            guest.Send(msg);
        }
    }

    private void SendGuestMessageSafe(SyncControlMessage msg)
    {
        try
        {
            // Does nothing before a join sets the writer. Write errors are ignored; a broken link
            // shows up as the control read loop ending.
            _guestWriter?.Write(SyncProtocol.SerializeLine(msg));
        }
        catch
        {
            // ignore
        }
    }

    private void RaiseToast(string kind, string title, string? detail)
    {
        // Kinds used are success, info, warning and error.
        ToastRaised?.Invoke(new ToastMessage
        {
            Kind = kind,
            Title = title,
            Detail = detail
        });
    }

    public void Dispose()
    {
        // Later calls return at once; the first ends any session and then stops the radar.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        StopSession(silent: true);
        _radar.Dispose();
    }

    // ── Inner connection bookkeeping ──────────────────────────────────────────

    private sealed class HostGuestConnection : IDisposable
    {
        private readonly StreamWriter _writer;
        private readonly TcpClient? _tcpClient;
        private readonly BluetoothClient? _btClient;
        /// <summary>
        /// Serializes writes from broadcasts, the connection's own reply loop and Bluetooth chunk
        /// streaming, so JSON lines never interleave.
        /// </summary>
        private readonly object _writeLock = new();

        public string ConnectionKey { get; }
        public string DeviceId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Platform { get; set; } = "android";
        public string Transport { get; }
        public IPAddress? RemoteIp { get; }
        /// <summary>
        /// Replaced by the port from hello; defaults to the fixed live port.
        /// </summary>
        public int UdpPort { get; set; } = SyncProtocol.LiveUdpPort;
        public int RttMs { get; set; }

        public HostGuestConnection(string key, StreamWriter writer, TcpClient? tcp, BluetoothClient? bt, IPAddress? ip, string transport)
        {
            ConnectionKey = key;
            _writer = writer;
            _tcpClient = tcp;
            _btClient = bt;
            RemoteIp = ip;
            Transport = transport;
        }

        public void Send(SyncControlMessage msg)
        {
            lock (_writeLock)
            {
                try
                {
                    // Write errors are swallowed, so a dead guest fails silently here and is
                    // removed when its read loop ends.
                    _writer.Write(SyncProtocol.SerializeLine(msg));
                }
                catch
                {
                }
            }
        }

        public void Dispose()
        {
            // Closing the client ends the pending read in this guest's handler, which then removes
            // the guest.
            try { _writer.Dispose(); } catch { }
            try { _tcpClient?.Dispose(); } catch { }
            try { _btClient?.Dispose(); } catch { }
        }
    }

    /// <summary>Applies a live linear gain to the wrapped sample source, clamped to [-1, 1].</summary>
    private sealed class VolumeSampleProviderWrapper : ISampleProvider
    {
        private readonly ISampleProvider _source;
        public WaveFormat WaveFormat => _source.WaveFormat;
        /// <summary>
        /// Written by the UI thread and read by the audio thread in Read, so it is volatile.
        /// </summary>
        public volatile float Volume = 1f;

        public VolumeSampleProviderWrapper(ISampleProvider source)
        {
            _source = source;
        }

        public int Read(float[] buffer, int offset, int count)
        {
            var samples = _source.Read(buffer, offset, count);
            var v = Volume;
            // Gain within 0.001 of 1 skips the loop. Otherwise 1.2 turns 0.9 into 1.08, clamped to
            // 1.0, and 0 silences every sample.
            if (Math.Abs(v - 1f) > 0.001f)
            {
                for (var i = 0; i < samples; i++)
                {
                    buffer[offset + i] = Math.Clamp(buffer[offset + i] * v, -1f, 1f);
                }
            }
            return samples;
        }
    }

    /// <summary>
    /// Plays a fixed float buffer as stereo IEEE float audio, then keeps returning silence.
    /// </summary>
    private sealed class FloatArraySampleProvider : ISampleProvider
    {
        private readonly float[] _samples;
        private int _cursor;

        public WaveFormat WaveFormat { get; }

        public FloatArraySampleProvider(float[] samples, int sampleRate)
        {
            _samples = samples;
            // Stereo IEEE float at the given rate; the buffer must already be interleaved stereo.
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, 2);
        }

        public int Read(float[] buffer, int offset, int count)
        {
            var remaining = _samples.Length - _cursor;
            var toCopy = Math.Min(remaining, count);
            if (toCopy > 0)
            {
                // Span copies, because a player hands in NAudio's byte buffer viewed as float[],
                // which Array.Copy rejects and Array.Clear would clear only a quarter of.
                _samples.AsSpan(_cursor, toCopy).CopyTo(buffer.AsSpan(offset, toCopy));
                _cursor += toCopy;
            }

            // If we only have partial data, zero-pad the rest
            if (toCopy < count)
            {
                buffer.AsSpan(offset + toCopy, count - toCopy).Clear();
            }

            // Returns the requested count every time, so the stream never ends and the caller must
            // stop the player.
            return count;
        }
    }
}
