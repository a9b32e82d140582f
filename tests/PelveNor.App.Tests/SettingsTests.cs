/*
 * Checks that settings persist through SettingsService across managers, that unreadable or unknown
 * stored values fall back to defaults, and that scheduled saves are debounced.
 */
using PelveNor.App.Services;
using PelveNor.App.Sync;

namespace PelveNor.App.Tests;

public class SettingsTests : IsolatedTest
{
    [Fact]
    public void SettingsSurviveARestart()
    {
        var folder = Path.Combine(Root, "settings");
        SyncSnapshot before;
        using (var settings = new SettingsService(folder))
        using (var first = new SyncSessionManager(settings, new DeviceManager()))
        {
            // The name is stored trimmed, and the second offset, 1500, is stored as 1000, so
            // offsets are clamped.
            first.SetDeviceName("  Living room  ");
            first.SetTransport(SyncTransportMode.Bluetooth);
            first.SetSyncOffsetMs(80);
            first.SetSyncOffsetMs(1500);
            before = first.GetSnapshot();
        }

        // A fresh manager reads the settings folder after both objects above have been disposed.
        var after = NewManager("settings").GetSnapshot();

        Assert.Equal((before.DeviceId, "Living room", SyncTransportMode.Bluetooth, 1000),
            (after.DeviceId, after.DeviceName, after.Transport, after.SyncOffsetMs));
    }

    [Fact]
    public void UnreadableOrUnknownSettingsFallBackToDefaults()
    {
        var folder = Directory.CreateDirectory(Path.Combine(Root, "settings")).FullName;
        var file = Path.Combine(folder, "settings.json");
        File.WriteAllText(file, "{not json");
        // Unparsable JSON yields default settings, with an empty DeviceId.
        Assert.Equal(string.Empty, new SettingsService(folder).LoadSettings().DeviceId);

        File.WriteAllText(file, "{\"DeviceId\":\"abc\",\"SyncTransport\":\"pigeon\"}");
        // An unknown transport falls back to Wifi and the absent name is generated from the id;
        // loading the file afterwards shows "wifi", so the corrected value was written back.
        var snapshot = NewManager("settings").GetSnapshot();

        Assert.Equal(("abc", DeviceAliasGenerator.Generate("abc"), SyncTransportMode.Wifi), (snapshot.DeviceId, snapshot.DeviceName, snapshot.Transport));
        Assert.Equal("wifi", new SettingsService(folder).LoadSettings().SyncTransport);
    }

    /// <summary>Each call pushes the write back, so it lands a full delay after the last call.</summary>
    [Fact]
    public async Task ScheduledSavesWriteOnceAfterTheLastCall()
    {
        var file = Path.Combine(Root, "settings", "settings.json");
        using var service = new SettingsService(Path.GetDirectoryName(file));
        var settings = new AppSettings();
        var lastCall = DateTime.UtcNow;
        // Six saves run 100 ms apart; the file must be written later than 350 ms after the last
        // call and must hold 6, the last value.
        for (var step = 1; step <= 6; step++)
        {
            settings.SyncOffsetMs = step;
            lastCall = DateTime.UtcNow;
            service.ScheduleSave(settings);
            await Task.Delay(100);
        }

        await WaitFor(() => File.Exists(file) && File.GetLastWriteTimeUtc(file) > lastCall.AddMilliseconds(350), 2000);
        Assert.Equal(6, new SettingsService(Path.GetDirectoryName(file)).LoadSettings().SyncOffsetMs);
    }
}
