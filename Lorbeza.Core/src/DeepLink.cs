namespace Lorbeza.Core;

/// <summary>
/// Parses the <c>lorbeza://activate?key=ZVK-XXXX-XXXX-XXXX</c> URI (and a couple of command-line aliases) into a
/// license key. Pure and case-insensitive, so it's unit-testable on macOS/Linux CI.
/// </summary>
public static class DeepLink
{
    private const string Scheme = "lorbeza";
    private const string ActivateHost = "activate";

    /// <summary>Returns the normalized license key if <paramref name="argument"/> is one of our activation deep-links.</summary>
    public static bool TryParseActivation(string argument, out string key)
    {
        key = string.Empty;
        if (string.IsNullOrWhiteSpace(argument))
        {
            return false;
        }

        // Whitespace and quotes are trimmed on both sides, so a quoted URI with surrounding spaces
        // reduces to the bare URI.
        var text = argument.Trim().Trim('"').Trim();
        if (text.Length == 0)
        {
            return false;
        }

        // Only the "lorbeza:" prefix is required. Slashes are stripped during the host check, so
        // "lorbeza:activate?key=..." also matches.
        if (text.StartsWith($"{Scheme}:", StringComparison.OrdinalIgnoreCase)) // lorbeza://activate?key=...
        {
            var rest = text[(Scheme.Length + 1)..];
            var queryIndex = rest.IndexOf('?');
            string host;
            string? query = null;
            if (queryIndex < 0)
            {
                host = rest;
            }
            else
            {
                host = rest[..queryIndex];
                query = rest[(queryIndex + 1)..];
                // Anything after '#' is dropped so a fragment never ends up inside the key.
                var frag = query.IndexOf('#');
                if (frag >= 0)
                {
                    query = query[..frag];
                }
            }

            // Leading and trailing slashes are ignored, so "//activate/" compares equal to
            // "activate".
            if (!host.TrimStart('/').TrimEnd('/').Equals(ActivateHost, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (query is null)
            {
                return false;
            }

            // The first "key" parameter decides the result. If it normalizes to empty, this
            // returns false without trying any later "key".
            foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var equals = pair.IndexOf('=');
                var name = equals < 0 ? pair : pair[..equals];
                if (!name.Equals("key", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var value = equals < 0 ? string.Empty : pair[(equals + 1)..];
                key = LicenseKey.Normalize(DecodeQueryValue(value));
                return key.Length > 0;
            }

            return false;
        }

        const string slashPrefix = "/activate:";
        const string eqPrefix = "--activate=";
        const string colonPrefix = "--activate:";
        int valueStart = text.StartsWith(slashPrefix, StringComparison.OrdinalIgnoreCase) ? slashPrefix.Length
            : text.StartsWith(eqPrefix, StringComparison.OrdinalIgnoreCase) ? eqPrefix.Length
            : text.StartsWith(colonPrefix, StringComparison.OrdinalIgnoreCase) ? colonPrefix.Length
            : -1;
        if (valueStart >= 0)
        {
            key = LicenseKey.Normalize(text[valueStart..]);
            return key.Length > 0;
        }

        // The bare flag has no value, so it is rejected here instead of falling through to the
        // raw-key check.
        if (text.Equals("--activate", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // A bare key must pass the format check, while the prefixed forms only need a non-empty
        // normalized value.
        if (LicenseKey.IsFormatValid(text))
        {
            key = LicenseKey.Normalize(text);
            return true;
        }

        return false;
    }

    private static string DecodeQueryValue(string value)
    {
        try
        {
            // '+' becomes a space before percent-decoding, as in form encoding, so a literal plus
            // must arrive as %2B.
            return Uri.UnescapeDataString(value.Replace("+", " "));
        }
        catch (UriFormatException)
        {
            // A malformed escape shouldn't fail the parse — fall back to the raw value.
            return value;
        }
    }
}
