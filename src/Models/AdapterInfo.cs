namespace PelsaDex.Models;

public sealed record AdapterInfo(
    string Id,
    string Name,
    string Description,
    string CurrentMac,
    string RegistryPath,
    bool IsUp,
    string InterfaceType,
    long SpeedMbps,
    string DriverProvider,
    string DriverDescription,
    bool HasNetworkAddressProperty,
    string CompatibilityNote)
{
    public string DisplayName => string.IsNullOrWhiteSpace(Description) || Description == Name ? Name : $"{Name} — {Description}";
    public bool HasRegistryMapping => !string.IsNullOrWhiteSpace(RegistryPath);
    public bool IsLikelySupported => HasRegistryMapping && !CompatibilityNote.StartsWith("Likely unsupported", StringComparison.OrdinalIgnoreCase);
}
