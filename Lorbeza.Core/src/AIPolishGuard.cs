namespace Lorbeza.Core;

/// <summary>
/// Sanity check for the AI polish output: the original draft is the fallback for any obviously-broken result.
/// </summary>
public static class AIPolishGuard
{
    private static readonly HashSet<string> Fillers = new(StringComparer.Ordinal)
    {
        "ну", "короче", "эээ", "вот",
    };

    /// <summary>
    /// Returns the polished text, or <see langword="null"/> if it's empty, has Markdown markers, or its words are not
    /// exactly the original's words minus fillers and immediate repeats (i.e. the model changed the content — keep
    /// the raw draft). Pure.
    /// </summary>
    public static string? Sane(string polished, string original)
    {
        // Markdown bold or code-fence markers anywhere reject the result outright, before any word
        // comparison.
        var result = polished.Trim();
        if (result.Length == 0 || result.Contains("**") || result.Contains("```"))
        {
            return null;
        }

        var originalWords = new List<string>();
        foreach (var word in TextProcessing.WordsOnly(original))
        {
            if (Fillers.Contains(word))
            {
                continue;
            }

            // Only back-to-back repeats collapse, and fillers are dropped first, so "я ну я"
            // reduces to a single "я".
            if (originalWords.Count == 0 || originalWords[^1] != word)
            {
                originalWords.Add(word);
            }
        }

        // The polished words are not filtered, so a result that keeps a filler or a repeat fails
        // the match. An original made only of fillers leaves no words and always rejects.
        return originalWords.Count > 0 && TextProcessing.WordsOnly(result).SequenceEqual(originalWords)
            ? result
            : null;
    }
}
