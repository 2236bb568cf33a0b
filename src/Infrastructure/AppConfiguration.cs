namespace PelsaDex.Infrastructure;

/// <summary>
/// All values are init-only, so they stay fixed once the object is built.
/// </summary>
public sealed class AppConfiguration
{
    public string LicenseApiBaseUrl { get; init; } = string.Empty;
    public int RequestTimeoutSeconds { get; init; } = 15;
    public int OfflineGraceDays { get; init; } = 7;
}
