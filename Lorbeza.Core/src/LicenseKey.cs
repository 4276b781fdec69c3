/*
 * Canonicalises, validates and masks keys of the form ZVK-XXXX-XXXX-XXXX. IsFormatValid and Mask
 * both work on the output of Normalize, so they accept the same loose input: any case, spacing or
 * separators, with or without the prefix.
 */
using System.Text.RegularExpressions;

namespace Lorbeza.Core;

/// <summary>Ключи Lorbeza Studio.</summary>
public static partial class LicenseKey
{
    public const string Prefix = "ZVK";
    public const string Endpoint = "https://license.example/api/license";

    /// <summary>
    /// Matches only the 18-character canonical form that Normalize produces.
    /// </summary>
    [GeneratedRegex(@"^ZVK-[0-9A-Z]{4}-[0-9A-Z]{4}-[0-9A-Z]{4}$")]
    private static partial Regex KeyPattern();

    /// <summary>Приводит ввод пользователя к каноническому виду ZVK-XXXX-XXXX-XXXX.</summary>
    public static string Normalize(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return string.Empty;
        }

        // Keeps only ASCII letters and digits after upper-casing. For example, " zvk abcd-1234
        // efgh" becomes "ZVKABCD1234EFGH".
        var compact = new System.Text.StringBuilder(raw.Length);
        var upper = raw.Trim().ToUpperInvariant();
        foreach (var ch in upper)
        {
            if (ch is >= 'A' and <= 'Z' || ch is >= '0' and <= '9')
            {
                compact.Append(ch);
            }
        }

        var body = compact.ToString();
        // The prefix is stripped here so that the 12-character branch below re-adds it, leaving
        // one path to the final format.
        if (body.StartsWith(Prefix, StringComparison.Ordinal) && body.Length == 15)
        {
            body = body[3..];
        }

        // Ключ без префикса (12 символов) — дописываем префикс.
        if (body.Length == 12)
        {
            body = Prefix + body;
        }

        if (body.Length != 15)
        {
            // Input of the wrong length comes back trimmed and upper-cased, which fails the
            // pattern check.
            return upper;
        }

        return $"{Prefix}-{body.Substring(3, 4)}-{body.Substring(7, 4)}-{body.Substring(11, 4)}";
    }

    public static bool IsFormatValid(string? raw) =>
        KeyPattern().IsMatch(Normalize(raw));

    public static string Mask(string? raw)
    {
        var n = Normalize(raw);
        if (n.Length != 18)
        {
            return "—";
        }

        // Keeps "ZVK-" plus the first group and the last group, so ZVK-ABCD-1234-EFGH shows as
        // ZVK-ABCD-••••-EFGH.
        return $"{n[..8]}-••••-{n[^4..]}";
    }
}
