using System.Security.Cryptography;

namespace PrilaTra.Core;

/// <summary>
/// Seals data to the current Windows user with DPAPI; the entropy must match to open it again.
/// </summary>
public static class WindowsDataProtection
{
    public static byte[] Protect(byte[] data, byte[] entropy) =>
        ProtectedData.Protect(data, entropy, DataProtectionScope.CurrentUser);

    public static byte[] Unprotect(byte[] data, byte[] entropy) =>
        ProtectedData.Unprotect(data, entropy, DataProtectionScope.CurrentUser);
}
