/*
 * Derives the device ID from the Windows MachineGuid registry value: the trimmed, lowercased GUID
 * gets a fixed prefix, is hashed with SHA-256 and is encoded by the fallback provider's base32
 * encoder. When the value can't be read, whether off Windows, missing or on any registry error,
 * the fallback provider's ID is returned instead.
 */
using System.Security.Cryptography;
using System.Text;

namespace Valneren.Core.Licensing;

public sealed class WindowsMachineIdProvider : IMachineIdProvider
{
    public string GetHwId()
    {
        var guid = ReadMachineGuid();
        if (string.IsNullOrWhiteSpace(guid)) return new FallbackMachineIdProvider().GetHwId();
        var salted = "valneren|" + guid.Trim().ToLowerInvariant();
        return FallbackMachineIdProvider.ToBase32NoPad(
            SHA256.HashData(Encoding.UTF8.GetBytes(salted)));
    }

    private static string? ReadMachineGuid()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(
                Microsoft.Win32.RegistryHive.LocalMachine,
                Microsoft.Win32.RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string;
        }
        catch { return null; }
    }
}
