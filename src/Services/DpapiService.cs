using System.Security.Cryptography;

namespace PelsaDex.Services;

public static class DpapiService
{
    /// <summary>
    /// Only the same Windows user can unprotect this; no extra entropy is used.
    /// </summary>
    public static byte[] Protect(byte[] data) => ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
    public static byte[] Unprotect(byte[] data) => ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
}
