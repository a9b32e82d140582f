namespace PelveNor.App.Services;

/// <summary>
/// Appends to pelvenor.log beside the settings. Audio and network threads call it from their
/// error paths, so a failure to log is swallowed rather than thrown into them.
/// </summary>
public static class AppLogger
{
    private static readonly object _lock = new();
    private static readonly string _logPath = Path.Combine(SettingsService.DefaultFolder, "pelvenor.log");

    public static void Info(string message) => Write("INFO", message);

    public static void Error(string message, Exception? ex) => Write("ERROR", ex is null ? message : $"{message}: {ex}");

    private static void Write(string level, string message)
    {
        try
        {
            lock (_lock)
            {
                Directory.CreateDirectory(SettingsService.DefaultFolder);
                File.AppendAllText(_logPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
            }
        }
        catch
        {
        }
    }
}
