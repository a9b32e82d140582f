using System.Text.Json;

namespace PelveNor.App.Services;

/// <summary>
/// Keeps AppSettings as JSON in the PelveNor folder under the user's application data. Dispose
/// writes a save that is still scheduled, so the last slider step survives a quick exit.
/// </summary>
public sealed class SettingsService : IDisposable
{
    private const int ScheduledSaveDelayMs = 400;
    private static readonly JsonSerializerOptions _jsonOptions = new() { WriteIndented = true };

    private readonly object _lock = new();
    private readonly string _path;
    private Timer? _saveTimer;
    private AppSettings? _pendingSave;

    /// <summary>
    /// DoNotVerify, because a folder that does not exist yet would otherwise give an empty path.
    /// </summary>
    public static string DefaultFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "PelveNor");

    /// <summary>
    /// Another folder keeps a second instance, or a test, apart from the user's settings.
    /// </summary>
    public SettingsService(string? folder = null)
    {
        _path = Path.Combine(folder ?? DefaultFolder, "settings.json");
    }

    /// <summary>
    /// A missing or unreadable file gives the defaults, which the caller fills in and saves.
    /// </summary>
    public AppSettings LoadSettings()
    {
        try
        {
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_path)) ?? new AppSettings();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new AppSettings();
        }
    }

    /// <summary>
    /// A failed write is logged, not thrown: losing a setting must not stop the audio.
    /// </summary>
    public void SaveSettings(AppSettings settings)
    {
        lock (_lock)
        {
            _pendingSave = null;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                File.WriteAllText(_path, JsonSerializer.Serialize(settings, _jsonOptions));
            }
            catch (Exception ex)
            {
                AppLogger.Error("Saving settings failed", ex);
            }
        }
    }

    /// <summary>
    /// A slider calls this at every step, so each call pushes the write back and only the last
    /// value is written, once the steps stop.
    /// </summary>
    public void ScheduleSave(AppSettings settings)
    {
        lock (_lock)
        {
            _pendingSave = settings;
            _saveTimer ??= new Timer(_ => SavePending());
            _saveTimer.Change(ScheduledSaveDelayMs, Timeout.Infinite);
        }
    }

    private void SavePending()
    {
        AppSettings? pending;
        lock (_lock)
        {
            pending = _pendingSave;
        }

        if (pending != null)
        {
            SaveSettings(pending);
        }
    }

    public void Dispose()
    {
        _saveTimer?.Dispose();
        SavePending();
    }
}
