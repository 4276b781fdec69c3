/*
 * Turns the license server's JSON reply into a LicenseActivationResult. Parse reads the status,
 * plan, expiry, device counts and whether this device is active. Expiry text goes through
 * ParseUntil, and the counts go through ReadInt. A JsonException while parsing is caught and
 * becomes an Unknown result with no plan, no expiry, zero counts and false for this device.
 */
using System.Text.Json;

namespace Lorbeza.Core;

/// <summary>Разбор ответа сервера лицензий.</summary>
public static class LicenseActivationResultParser
{
    public static LicenseActivationResult Parse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // "status" wins when present. Without it, "valid": true maps to "active" and any other
            // "valid" value maps to "invalid". With neither property, statusRaw is null and the
            // switch below yields Unknown.
            var statusRaw = root.TryGetProperty("status", out var statusEl)
                ? statusEl.GetString()
                : root.TryGetProperty("valid", out var validEl)
                    ? (validEl.ValueKind == JsonValueKind.True ? "active" : "invalid")
                    : null;

            // Matching is exact and case-sensitive, so "Active" or "revoked" both end up as
            // Unknown.
            var status = statusRaw switch
            {
                "active" => LicenseActivationStatus.Active,
                "limit_reached" => LicenseActivationStatus.DeviceLimit,
                "expired" => LicenseActivationStatus.Expired,
                "invalid" => LicenseActivationStatus.InvalidKey,
                _ => LicenseActivationStatus.Unknown,
            };

            var plan = root.TryGetProperty("plan", out var planEl)
                ? planEl.GetString()
                : null;

            // Stays null when "until" is missing, null or not recognised by ParseUntil.
            DateTime? until = null;
            if (root.TryGetProperty("until", out var untilEl))
            {
                until = ParseUntil(untilEl.GetString());
            }

            var devices = ReadInt(root, "devices");
            var maxDevices = ReadInt(root, "max_devices");
            // "this_device" takes priority over "device_active". When neither is present the
            // result is false.
            var thisDevice = root.TryGetProperty("this_device", out var thisEl)
                ? thisEl.GetBoolean()
                : root.TryGetProperty("device_active", out var devEl) && devEl.GetBoolean();

            return new LicenseActivationResult(status, plan, until, devices, maxDevices, thisDevice);
        }
        catch (JsonException)
        {
            return new LicenseActivationResult(
                LicenseActivationStatus.Unknown,
                null,
                null,
                0,
                0,
                false);
        }
    }

    /// <summary>
    /// Returns a UTC DateTime, or null for null, blank or unrecognised text. Text without an offset
    /// is taken as UTC, and text with an offset is shifted to UTC, so 10:00+03:00 becomes 07:00.
    /// </summary>
    public static DateTime? ParseUntil(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        var formats = new[]
        {
            "yyyy-MM-dd'T'HH:mm:ss'Z'",
            "yyyy-MM-dd'T'HH:mm:ss",
            "yyyy-MM-dd HH:mm:ss",
            "yyyy-MM-dd'T'HH:mm:sszzz",
            "yyyy-MM-dd'T'HH:mm:ss.fff'Z'",
            "yyyy-MM-dd'T'HH:mm:ss.fffzzz",
        };

        // The listed exact formats are tried first. The quoted 'Z' is matched as a literal
        // character, and AssumeUniversal makes it count as UTC.
        if (DateTime.TryParseExact(
                raw.Trim(),
                formats,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal |
                System.Globalization.DateTimeStyles.AdjustToUniversal,
                out var exact))
        {
            return exact;
        }

        // This fallback accepts other shapes the fixed list misses, such as two-digit fractions,
        // and applies the same UTC handling.
        if (DateTime.TryParse(
                raw.Trim(),
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal |
                System.Globalization.DateTimeStyles.AdjustToUniversal,
                out var flexible))
        {
            return flexible;
        }

        return null;
    }

    /// <summary>
    /// Yields 0 for a missing property, a non-number such as the string "3", a fraction, or a value
    /// outside the Int32 range.
    /// </summary>
    private static int ReadInt(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value))
        {
            return 0;
        }

        return value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var n) ? n : 0;
    }
}
