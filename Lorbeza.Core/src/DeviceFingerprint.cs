using System.Security.Cryptography;
using System.Text;

namespace Lorbeza.Core;

/// <summary>
/// Device ID — a 32-char hex SHA-256 prefix of the machine-identity components joined by <c>'\n'</c>. Pure
/// composition so the hashing + validation surface is testable here without the Windows-only machine-identity
/// reader that feeds it in production.
/// </summary>
public static class DeviceFingerprint
{
    /// <summary>Device IDs are 32-char hex (16 bytes of SHA-256).</summary>
    public const int DeviceIdLength = 32;

    /// <summary>
    /// Joins the machine-identity <paramref name="components"/> (null → empty string) with <c>'\n'</c>, SHA-256s
    /// the UTF-8 of that join, and returns the lowercase hex of the first 16 bytes (32 chars). The hash is the
    /// device's stable identity — losing it loses the activation slot, so the composition + encoding stay pinned
    /// by unit tests.
    /// </summary>
    public static string ComputeStableId(IEnumerable<string> components)
    {
        // Null and "" give the same ID. Changing the order or the number of components changes the
        // hash.
        var joined = string.Join("\n", components.Select(component => component ?? string.Empty));
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(joined));
        var id = new StringBuilder(DeviceIdLength);
        // The first 16 of the 32 digest bytes are used, at two hex chars each, giving
        // DeviceIdLength characters.
        for (var i = 0; i < 16; i++)
        {
            // "x2" yields lowercase, which is the only form IsValidDeviceId accepts.
            id.Append(hash[i].ToString("x2"));
        }

        return id.ToString();
    }

    /// <summary>
    /// A lowercase-hex device ID of exactly <c>32</c> chars — <c>0-9a-f</c> only, no whitespace/padding/other
    /// encodings. Upper-case or non-hex input is rejected, not normalized.
    /// </summary>
    public static bool IsValidDeviceId(string? deviceId)
    {
        if (string.IsNullOrEmpty(deviceId) || deviceId.Length != DeviceIdLength)
        {
            return false;
        }

        foreach (var ch in deviceId)
        {
            var isDigit = ch is >= '0' and <= '9';
            var isLowerHex = ch is >= 'a' and <= 'f';
            if (!isDigit && !isLowerHex)
            {
                return false;
            }
        }

        return true;
    }
}
