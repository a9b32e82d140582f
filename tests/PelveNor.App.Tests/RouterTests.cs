/*
 * Builds real two-output routes over test endpoints and inspects what each output played, then
 * checks that a route the validator refuses leaves no pipeline and no endpoint files behind.
 */
using NAudio.Wave;
using PelveNor.App.Audio;
using PelveNor.App.Models;
using PelveNor.App.Services;

namespace PelveNor.App.Tests;

public class RouterTests : IsolatedTest
{
    /// <summary>
    /// LoopbackMirror captures the default endpoint (first by name), VirtualHub the virtual one,
    /// whose making-default fails without COM and does not stop the route.
    /// </summary>
    [Theory]
    [InlineData(RoutingMode.LoopbackMirror, "A-Speakers", false)]
    [InlineData(RoutingMode.VirtualHub, "Z-VirtualCable", true)]
    public async Task TwoOutputsPlayTheCaptureEachWithItsOwnVolumeMuteDelayAndPulse(RoutingMode mode, string source, bool expectPolicyError)
    {
        foreach (var name in new[] { "A-Speakers", "Z-VirtualCable" }) Endpoint(name);
        var outA = Endpoint("B-Headphones");
        var outB = Endpoint("C-USB");
        // The source endpoint plays one second of constant 0.25 stereo at 48 kHz, which both
        // outputs receive through capture.
        WriteWav(Path.Combine(Endpoint(source), "playing.wav"), WaveFormat.CreateIeeeFloatWaveFormat(48000, 2), Constant(96000, 0.25f));
        var generator = new SyncTestGenerator();
        var router = new AudioRouter(new DeviceManager(), generator);
        Owned.Add(router);

        // "c-usb" differs in case from the endpoint C-USB, and B still plays, so ids are matched
        // without regard to case.
        var policyError = router.Route(mode, "B-Headphones", "c-usb", 40);
        router.OutputA!.SetVolumePercent(50);
        router.OutputB!.SetDelayMs(300);
        await Task.Delay(800);
        generator.Trigger();
        await Task.Delay(500);
        router.OutputA.SetMuted(true);
        await Task.Delay(300);
        router.Unroute();

        Assert.Equal(expectPolicyError, policyError != null);
        var a = Played(outA).Single();
        var b = Played(outB).Single();
        // A at 50% plays 0.125 and B plays 0.25; A's pulse peak is half of B's because A's volume
        // scales the pulse along with the capture.
        Assert.Contains(a, s => Math.Abs(s - 0.125f) < 1e-4);
        Assert.InRange(Peak(a), 0.29f, 0.31f);
        // Muting A must leave its last samples silent.
        Assert.All(a[^4800..], s => Assert.Equal(0f, s));
        Assert.Contains(b, s => Math.Abs(s - 0.25f) < 1e-4);
        Assert.InRange(Peak(b), 0.59f, 0.61f);
        // At 48 kHz stereo there are 96 samples per millisecond, so B's 300 ms delay must put its
        // first non-zero sample 250–350 ms after A's.
        Assert.InRange(Array.FindIndex(b, s => s != 0) - Array.FindIndex(a, s => s != 0), 250 * 96, 350 * 96);
    }

    [Fact]
    public void ARefusedRouteBuildsNothing()
    {
        Endpoint("Speakers");
        Endpoint("Headphones");
        var router = new AudioRouter(new DeviceManager(), new SyncTestGenerator());
        Owned.Add(router);

        var refused = Assert.Throws<InvalidOperationException>(() => router.Route(RoutingMode.VirtualHub, "Speakers", "Headphones", 40));

        Assert.Contains("مجازی", refused.Message);
        Assert.Null(router.OutputA);
        Assert.Null(router.OutputB);
        // The refusal carries text from the validator's case of VirtualHub without a virtual id,
        // and no endpoint under Root received any file.
        Assert.Empty(Directory.GetFiles(Path.Combine(Root, "PelveNor.Endpoints"), "*", SearchOption.AllDirectories));
    }
}
