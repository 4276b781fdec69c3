/*
 * Reduces text to lowercase letter-and-digit words and compares texts by that list: it gates the
 * language model at three words, flags text holding only parenthesized notes, and accepts a
 * punctuated version only if its words match.
 */
using System.Text.RegularExpressions;

namespace Lorbeza.Core;

public static class TextProcessing
{
    /// <summary>
    /// Example: "Hello, world-2!" yields hello, world and 2.
    /// </summary>
    public static string[] WordsOnly(string text) =>
        text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .SelectMany(word => Regex.Matches(word, @"[\p{L}\p{N}]+")
                .Select(match => match.Value.ToLowerInvariant()))
            .ToArray();

    public static bool ShouldUseLanguageModel(string text) => WordsOnly(text).Length >= 3;

    public static bool IsHallucination(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return true;
        return string.IsNullOrWhiteSpace(Regex.Replace(text.Trim(), @"\([^)]*\)", string.Empty));
    }

    public static string? SanePunctuated(string punctuated, string original)
    {
        if (string.IsNullOrWhiteSpace(punctuated) || punctuated.Contains("**") || punctuated.Contains("```")) return null;
        // Example: a 100-character original allows 65 to 135 characters.
        if (Math.Abs(punctuated.Length - original.Length) / Math.Max(1d, original.Length) > 0.35) return null;
        var left = WordsOnly(punctuated);
        var right = WordsOnly(original);
        return left.SequenceEqual(right) ? punctuated : null;
    }
}
