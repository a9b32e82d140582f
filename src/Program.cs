/*
 * Wires one shared DeviceManager into both the SyncSessionManager and the AudioRouter, and one
 * SyncTestGenerator into the router and the test command, so sync, routing and the test pulse act
 * on the same devices and the same pulse state. Run maps the first word of a line to one call on
 * these objects. Local helpers parse the remaining words only when a command reads them, so a
 * missing or malformed argument throws only for the command that needs it. After quit or end of
 * input, the router and the session manager are disposed before the settings service the manager
 * was built on.
 */
using PelveNor.App.Audio;
using PelveNor.App.Models;
using PelveNor.App.Services;
using PelveNor.App.Sync;

// The console start: one command a line, as README.md lists them. Toasts print as they come; each
// command prints its result or the message of what it threw.
var settingsService = new SettingsService();
var deviceManager = new DeviceManager();
var syncGenerator = new SyncTestGenerator();
var policyConfig = new PolicyConfigClient();
var sync = new SyncSessionManager(settingsService, deviceManager);
var router = new AudioRouter(deviceManager, syncGenerator);
sync.ToastRaised += toast => Console.WriteLine($"[{toast.Kind}] {toast.Title}{(string.IsNullOrEmpty(toast.Detail) ? "" : " — " + toast.Detail)}");

const string Done = "انجام شد.";
string? line;
// ReadLine returns null at end of input, so piped input ends the loop the same way quit does.
while ((line = Console.ReadLine()) != null)
{
    // Empty entries are dropped, so runs of spaces never give empty words, and a blank line is
    // skipped.
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    if (words.Length == 0) continue;
    if (words[0] == "quit") break;
    // rest is the raw text after the first word with its inner spacing kept, for commands whose
    // argument may hold spaces (name, track, connect, default); e.g. "name  Living  room " gives
    // "Living  room".
    var rest = line.Trim()[words[0].Length..].Trim();
    try
    {
        Console.WriteLine(Run(words, rest));
    }
    catch (Exception ex)
    {
        Console.WriteLine(ex.Message);
    }
}

router.Dispose();
sync.Dispose();
settingsService.Dispose();

string Run(string[] words, string rest)
{
    // Arg(i) is the i-th word, counting the command itself as word 0; asking past the end throws,
    // so the loop prints the incomplete-command message instead of crashing.
    string Arg(int i) => i < words.Length ? words[i] : throw new InvalidOperationException("دستور ناقص است.");
    int Number(int i) => int.TryParse(Arg(i), out var n) ? n : throw new InvalidOperationException("یک عدد معتبر وارد کنید.");
    bool OnOff(int i) => Arg(i) switch { "on" => true, "off" => false, _ => throw new InvalidOperationException("on یا off وارد کنید.") };
    // Picks a pipeline by the second word in either case ("a" or "B"), and throws a different
    // message when that pipeline is null because no route has been built yet.
    OutputPipeline Output() => (Arg(1).ToUpperInvariant() switch
    {
        "A" => router.OutputA,
        "B" => router.OutputB,
        _ => throw new InvalidOperationException("خروجی A یا B را نام ببرید.")
    }) ?? throw new InvalidOperationException("ابتدا با route مسیر دو خروجی را بسازید.");

    switch (words[0])
    {
        case "status": return FormatStatus(sync.GetSnapshot());
        case "refresh": sync.RefreshRadar(); return Done;
        case "name": sync.SetDeviceName(rest); return Done;
        case "transport":
            sync.SetTransport(Arg(1) switch
            {
                "wifi" => SyncTransportMode.Wifi,
                "bluetooth" => SyncTransportMode.Bluetooth,
                _ => throw new InvalidOperationException("wifi یا bluetooth وارد کنید.")
            });
            return Done;
        case "host":
            sync.StartHost(Arg(1) switch
            {
                "track" => SyncContentMode.Track,
                "live" => SyncContentMode.LiveSystemAudio,
                _ => throw new InvalidOperationException("track یا live وارد کنید.")
            });
            return Done;
        case "track": sync.SetHostTrackFile(rest); return Done;
        case "play": sync.HostPlayOrResume(); return Done;
        case "pause": sync.HostPause(); return Done;
        case "seek": sync.HostSeek(Number(1)); return Done;
        case "pulse": sync.TriggerSyncPulse(); return Done;
        case "join":
            // join takes a 1-based number into the radar list, numbered as FormatStatus prints it;
            // the list is read fresh here, so the number refers to the current snapshot.
            var peers = sync.GetSnapshot().RadarPeers;
            var index = Number(1);
            if (index < 1 || index > peers.Count) throw new InvalidOperationException("شماره دستگاه در فهرست رادار نیست.");
            // GetAwaiter().GetResult() blocks the loop until the join finishes and rethrows its
            // exception unwrapped, so the catch prints that exception's own message.
            sync.JoinPeerAsync(peers[index - 1]).GetAwaiter().GetResult();
            return Done;
        case "connect": sync.JoinManualIpAsync(rest).GetAwaiter().GetResult(); return Done;
        case "offset": sync.SetSyncOffsetMs(Number(1)); return Done;
        case "volume": sync.SetGuestVolume(Number(1)); return Done;
        case "mute": sync.SetGuestMuted(OnOff(1)); return Done;
        case "stop": sync.StopSession(); return Done;
        case "devices":
            // The default device's id is marked with * in the listing; the error output is
            // ignored, and a null id marks nothing.
            var defaultId = deviceManager.GetDefaultPlaybackDeviceId(out _);
            return string.Join(Environment.NewLine, deviceManager.GetPlaybackDevices()
                .Select(d => $"{(d.Id == defaultId ? "*" : " ")} {d.Id} | {d.Name} | {d.Kind}"));
        case "route":
            var mode = Arg(1) switch
            {
                "LoopbackMirror" => RoutingMode.LoopbackMirror,
                "VirtualHub" => RoutingMode.VirtualHub,
                _ => throw new InvalidOperationException("LoopbackMirror یا VirtualHub وارد کنید.")
            };
            // Arguments are mode, output A id, output B id and an optional fifth number, which is
            // 40 when absent; e.g. "route LoopbackMirror spk hp" passes 40. A non-null return is
            // printed after Done, and the route still stands.
            var policyError = router.Route(mode, Arg(2), Arg(3), words.Length > 4 ? Number(4) : 40);
            return policyError == null ? Done : $"{Done} {policyError}";
        case "out":
            var output = Output();
            // Form: out A|B volume|mute|delay value, e.g. "out b delay 300".
            switch (Arg(2))
            {
                case "volume": output.SetVolumePercent(Number(3)); break;
                case "mute": output.SetMuted(OnOff(3)); break;
                case "delay": output.SetDelayMs(Number(3)); break;
                default: throw new InvalidOperationException("volume، mute یا delay وارد کنید.");
            }
            return Done;
        case "test": syncGenerator.Trigger(); return Done;
        case "levels":
            // Prints a dash for a side with no pipeline; otherwise it prints that pipeline's
            // current peak, rms, drift, delay and backend.
            return string.Join(Environment.NewLine, new[] { ("A", router.OutputA), ("B", router.OutputB) }.Select(o => o.Item2 == null
                ? $"{o.Item1}: —"
                : $"{o.Item1}: peak {o.Item2.PeakLevel:0.000} | rms {o.Item2.RmsLevel:0.000} | drift {o.Item2.DriftPpm:0.0} ppm | delay {o.Item2.DelayMs} ms | {o.Item2.ActiveBackend}"));
        case "unroute": router.Unroute(); return Done;
        case "default":
            // The whole rest of the line is the device id; on failure the error text is printed
            // instead of Done, or an empty line if there is none.
            return policyConfig.TrySetDefaultPlaybackDevice(rest, out var error) ? Done : error ?? string.Empty;
        default: throw new InvalidOperationException("دستور ناشناخته است.");
    }
}

// Radar peers are numbered from 1 here, which is the numbering join expects.
static string FormatStatus(SyncSnapshot s) => string.Join(Environment.NewLine, new[]
{
    $"نقش: {s.Role} | انتقال: {s.Transport} | محتوا: {s.ContentMode}",
    $"پخش: {(s.IsPlaying ? "بله" : "خیر")} | موقعیت: {s.PositionMs} ms | آهنگ: {(s.CurrentTrack == null ? "—" : $"{s.CurrentTrack.Title} ({s.CurrentTrack.DurationMs} ms)")}",
    $"دستگاه: {s.DeviceName} ({s.DeviceId})",
    $"آفست همگام‌سازی: {s.SyncOffsetMs} ms | صدای مهمان: {s.GuestVolumePercent}% | بی‌صدا: {(s.GuestMuted ? "بله" : "خیر")}",
    $"RTT: {s.RttMs} ms | اختلاف ساعت: {s.ClockOffsetMs} ms",
    $"میزبان: {s.ConnectedHostName ?? "—"} ({s.ConnectedHostPlatform ?? "—"}, {s.ConnectedHostTransport ?? "—"})",
    $"IPها: {string.Join(", ", s.LocalIps)}",
    $"مهمان‌ها: {string.Join(", ", s.Guests.Select(g => $"{g.Name} ({g.Platform}, {g.Transport})"))}",
    "رادار:",
}.Concat(s.RadarPeers.Select((p, i) => $"  {i + 1}. {p.Name} | {p.Role}/{p.Mode} | {p.Platform} | {p.Transport} {p.Address}{(p.TrackTitle == null ? "" : " | " + p.TrackTitle)}")));
