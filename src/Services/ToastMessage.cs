namespace PelveNor.App.Services;

public sealed class ToastMessage
{
    /// <summary>success, info, warning or error.</summary>
    public string Kind { get; init; } = "info";
    public string Title { get; init; } = string.Empty;
    public string? Detail { get; init; }
}
