/*
 * Derives a machine identifier by joining a registry value with host properties and returning the
 * lowercase hex SHA-256 of that text.
 */
using Microsoft.Win32;

namespace z;

internal static class MachineFingerprint
{
    public static string Compute()
    {
        string registryValue = j.daltedor.ple();
        try
        {
            // A missing subkey or value yields the same fallback through the null-conditional
            // chain.
            registryValue = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(j.daltedor.vca())?.GetValue(j.daltedor.vcb())?.ToString() ?? j.daltedor.ple();
        }
        catch
        {
            // Keep the fallback when the registry value is not readable.
        }

        // Changing field order or contents changes every fingerprint produced.
        string material = string.Join(j.daltedor.rmy(), [
            j.daltedor.vcc(),
            registryValue,
            Environment.MachineName,
            Environment.GetFolderPath(Environment.SpecialFolder.System).ToUpperInvariant(),
            Environment.ProcessorCount,
            Environment.Is64BitOperatingSystem]);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(material))).ToLowerInvariant();
    }
}
