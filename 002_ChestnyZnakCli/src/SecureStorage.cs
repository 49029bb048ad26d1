using System.Security.Cryptography;

namespace ChestnyZnakCli;

/// <summary>
/// Protects the private settings files with DPAPI for the current Windows user: only the same
/// user on the same machine can read them back.
/// </summary>
public static class SecureStorage
{
    public static byte[] Protect(byte[] data) =>
        ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);

    /// <summary>Throws <see cref="CryptographicException"/> for data protected by another user or machine, or damaged.</summary>
    public static byte[] Unprotect(byte[] data) =>
        ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
}
