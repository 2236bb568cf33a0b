namespace PelsaDex.Models;

public enum LicenseStatus
{
    NotActivated,
    Active,
    Invalid,
    Expired,
    Revoked,
    Suspended,
    DeviceLimitReached,
    ActivationDeadlineExpired,
    OfflineGrace,
    ServerUnavailable
}

public sealed record LicenseState(
    LicenseStatus Status,
    string Message,
    string? Plan = null,
    DateTimeOffset? ExpiresAtUtc = null,
    string? DeviceStatus = null,
    DateTimeOffset? LastValidatedUtc = null,
    string? MaskedKey = null)
{
    public bool AllowsLicensedActions => Status is LicenseStatus.Active or LicenseStatus.OfflineGrace;
    public static LicenseState Preview(string message = "Activate a license to apply this MAC address.")
        => new(LicenseStatus.NotActivated, message);
}
