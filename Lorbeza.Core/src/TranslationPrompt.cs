/*
 * Builds a translation prompt, defaulting the languages to auto and ru, and screens the reply,
 * returning null for blank, echoed or overly long output.
 */
namespace Lorbeza.Core;

public static class TranslationPrompt
{
    public static string Build(string sourceText, string fromLanguage, string toLanguage)
    {
        var source = string.IsNullOrWhiteSpace(fromLanguage) ? "auto" : fromLanguage.Trim();
        var target = string.IsNullOrWhiteSpace(toLanguage) ? "ru" : toLanguage.Trim();
        return $"Translate the following segment from {source} to {target}. " +
            "Output only the translation: no explanations, no notes, no quotes, keep the original meaning.\n\n" +
            sourceText.Trim();
    }

    public static string? Sanitize(string? response, string sourceText)
    {
        if (string.IsNullOrWhiteSpace(response)) return null;
        var text = response.Trim().Trim('"', '«', '»');
        if (text.Length == 0) return null;
        // An echo counts as failure only when the source exceeds four characters, so short words
        // that translate to themselves pass.
        if (string.Equals(text, sourceText.Trim(), StringComparison.OrdinalIgnoreCase)
            && sourceText.Trim().Length > 4) return null;
        // Example: a 100-character source allows up to 600.
        if (text.Length > Math.Max(600, sourceText.Length * 4)) return null;
        return text;
    }
}
