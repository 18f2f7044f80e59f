/*
 * Builds a device ID from machine name, user name and OS version, and provides the base32 encoder
 * shared with the Windows provider.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Valneren.Core.Licensing;

/// <summary>
/// Portable fallback (non-Windows, or when MachineGuid is unavailable).
/// Hashes a stable device descriptor and encodes it as RFC 4648 base32 (no padding).
/// </summary>
public sealed class FallbackMachineIdProvider : IMachineIdProvider
{
    private const string B32 = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    public string GetHwId()
    {
        // Stable-ish descriptor; not perfect identity, only a device marker.
        var seed = $"{Environment.MachineName}|{Environment.UserName}|{Environment.OSVersion}";
        return ToBase32NoPad(SHA256.HashData(Encoding.UTF8.GetBytes(seed)));
    }

    internal static string ToBase32NoPad(byte[] data)
    {
        // Capacity is the exact output length: a 32-byte SHA-256 hash gives (256 + 4) / 5 = 52
        // characters.
        var sb = new StringBuilder((data.Length * 8 + 4) / 5);
        int buffer = 0, bits = 0;
        foreach (var b in data)
        {
            buffer = (buffer << 8) | b;
            bits += 8;
            while (bits >= 5)
            {
                bits -= 5;
                // Each 5-bit group is read from the top of the unconsumed bits; the & 31 mask
                // drops older bits still held in buffer.
                sb.Append(B32[(buffer >> bits) & 31]);
            }
        }
        // Leftover bits are zero-filled on the right to make one last character; for 256 bits, 1
        // bit remains after 51 characters.
        if (bits > 0) sb.Append(B32[(buffer << (5 - bits)) & 31]);
        return sb.ToString();
    }
}
