using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace PelsaDex.Services;

public static class DeviceFingerprintService
{
    public static string Create()
    {
        // Changing any part, such as the machine name, gives a different fingerprint.
        var raw = string.Join('|', Environment.MachineName, Environment.OSVersion.Platform, RuntimeInformation.OSArchitecture, Environment.ProcessorCount);
        // Yields 64 uppercase hex characters from the 32-byte hash.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)));
    }
}
