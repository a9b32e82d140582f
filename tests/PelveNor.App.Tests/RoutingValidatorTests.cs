/*
 * Pins down the order of RoutingValidator's checks, using three known devices and an unknown id,
 * gone.
 */
using PelveNor.App.Audio;
using PelveNor.App.Models;

namespace PelveNor.App.Tests;

public class RoutingValidatorTests
{
    private static readonly AudioDeviceInfo[] _devices =
    {
        new("spk", "Speakers", DeviceKind.Speaker),
        new("hp", "Headphones", DeviceKind.WiredHeadphones),
        new("cable", "CABLE Input", DeviceKind.Virtual),
    };

    /// <summary>The first failing check in order wins; LoopbackMirror skips the virtual rules.</summary>
    [Theory]
    [InlineData(RoutingMode.LoopbackMirror, null, "gone", null, "هر دو دستگاه")]
    [InlineData(RoutingMode.LoopbackMirror, "gone", "GONE", null, "یکسان")]
    [InlineData(RoutingMode.VirtualHub, "spk", "gone", null, "مجازی فعالی")]
    [InlineData(RoutingMode.VirtualHub, "cable", "gone", "CABLE", "حلقه بازخورد")]
    [InlineData(RoutingMode.VirtualHub, "gone", "cable", "cable", "حلقه بازخورد")]
    [InlineData(RoutingMode.VirtualHub, "gone", "spk", "cable", "اول در دسترس")]
    [InlineData(RoutingMode.LoopbackMirror, "SPK", "gone", null, "دوم در دسترس")]
    [InlineData(RoutingMode.LoopbackMirror, "cable", "HP", null, null)]
    [InlineData(RoutingMode.VirtualHub, "spk", "hp", "cable", null)]
    public void ChecksRunInOrder(RoutingMode mode, string? a, string? b, string? virtualId, string? expected)
    {
        // Each row fails one check that comes before every other check it would fail.
        // "gone"/"GONE" fails the same-device check before either id is looked up. Ids compare
        // without regard to case ("SPK", "HP", "CABLE"). Only VirtualHub demands a virtual id that
        // is neither output, and LoopbackMirror accepts the cable as an output.
        var result = RoutingValidator.Validate(mode, a, b, virtualId, _devices);

        Assert.Equal(expected == null, result.IsValid);
        if (expected != null) Assert.Contains(expected, result.ErrorMessage);
    }
}
