using NAudio.CoreAudioApi;
using NAudio.Wave;
using PelveNor.App.Audio;
using PelveNor.App.Models;

namespace PelveNor.App.Services;

/// <summary>
/// Reads the playback endpoints through Core Audio. Each call asks the enumerator afresh, so
/// devices plugged in or removed since the last call are seen.
/// </summary>
public sealed class DeviceManager
{
    public List<AudioDeviceInfo> GetPlaybackDevices()
    {
        var devices = new List<AudioDeviceInfo>();
        foreach (var device in new MMDeviceEnumerator().EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
        {
            using (device)
            {
                devices.Add(new AudioDeviceInfo(device.ID, device.FriendlyName, ClassifyKind(device.FriendlyName)));
            }
        }
        return devices;
    }

    public string? GetDefaultPlaybackDeviceId(out string? error)
    {
        try
        {
            using var device = new MMDeviceEnumerator().GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            error = null;
            return device.ID;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return null;
        }
    }

    public MMDevice? TryGetDeviceById(string deviceId)
    {
        try
        {
            return new MMDeviceEnumerator().GetDevice(deviceId);
        }
        catch (Exception ex)
        {
            AppLogger.Error($"Device {deviceId} is not available", ex);
            return null;
        }
    }

    /// <summary>
    /// waveOut product names are cut to 31 characters, so the endpoint's full name is matched by
    /// the product name as its prefix.
    /// </summary>
    public static int? TryFindWaveOutDeviceNumber(string deviceName)
    {
        try
        {
            for (var i = 0; i < WaveOut.DeviceCount; i++)
            {
                var productName = WaveOut.GetCapabilities(i).ProductName;
                if (!string.IsNullOrEmpty(productName) && deviceName.StartsWith(productName, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error("waveOut device lookup failed", ex);
        }
        return null;
    }

    /// <summary>
    /// Endpoint names are all that tells the kinds apart; the first match wins, so a virtual
    /// cable named after speakers still counts as virtual.
    /// </summary>
    private static DeviceKind ClassifyKind(string name)
    {
        var lower = name.ToLowerInvariant();
        if (lower.Contains("virtual") || lower.Contains("cable")) return DeviceKind.Virtual;
        if (lower.Contains("bluetooth") || lower.Contains("hands-free")) return DeviceKind.Bluetooth;
        if (lower.Contains("headphone")) return DeviceKind.WiredHeadphones;
        if (lower.Contains("hdmi") || lower.Contains("display")) return DeviceKind.Hdmi;
        if (lower.Contains("usb")) return DeviceKind.Usb;
        if (lower.Contains("speaker")) return DeviceKind.Speaker;
        return DeviceKind.Other;
    }
}
