/*
 * Checks how DeviceManager classifies endpoints by their names, which one it reports as default,
 * and how it maps an endpoint to its waveOut device number.
 */
using PelveNor.App.Models;
using PelveNor.App.Services;

namespace PelveNor.App.Tests;

public class DeviceManagerTests : IsolatedTest
{
    [Fact]
    public void ListsTheEndpointsWithTheirKindsAndTheDefaultFirst()
    {
        // The endpoints are created in a non-alphabetical order, yet the default reported is
        // Bluetooth-Buds, the first by name.
        foreach (var name in new[] { "HDMI-TV", "Bluetooth-Buds", "CABLE-Input", "Speakers", "Mic-Array" }) Endpoint(name);
        var devices = new DeviceManager();

        var kinds = devices.GetPlaybackDevices().ToDictionary(d => d.Id, d => d.Kind);

        Assert.Equal(new Dictionary<string, DeviceKind>
        {
            ["Bluetooth-Buds"] = DeviceKind.Bluetooth,
            ["CABLE-Input"] = DeviceKind.Virtual,
            ["HDMI-TV"] = DeviceKind.Hdmi,
            ["Mic-Array"] = DeviceKind.Other,
            ["Speakers"] = DeviceKind.Speaker,
        }, kinds);
        Assert.Equal("Bluetooth-Buds", devices.GetDefaultPlaybackDeviceId(out var error));
        Assert.Null(error);
        Assert.Null(devices.TryGetDeviceById("Unplugged"));
    }

    /// <summary>waveOut cuts names to 31 characters, so a longer endpoint name matches by prefix.</summary>
    [Fact]
    public void FindsTheWaveOutNumberOfALongName()
    {
        // The name is 43 characters, longer than waveOut's 31; it is the second endpoint, so its
        // number is 1, while an unknown name gives null.
        var longName = "Speakers-High-Definition-Audio-Device-Front";
        Endpoint("Headphones");
        Endpoint(longName);

        Assert.Equal(1, DeviceManager.TryFindWaveOutDeviceNumber(longName));
        Assert.Null(DeviceManager.TryFindWaveOutDeviceNumber("Elsewhere"));
    }
}
