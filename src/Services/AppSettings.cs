namespace PelveNor.App.Services;

public sealed class AppSettings
{
    public string DeviceId { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
    /// <summary>"wifi" or "bluetooth"; SyncSessionManager resets anything else to "wifi".</summary>
    public string SyncTransport { get; set; } = "wifi";
    public int SyncOffsetMs { get; set; }
}
