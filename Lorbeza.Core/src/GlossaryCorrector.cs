/*
 * A user glossary of from→to phrase substitutions is stored as JSON and applied to recognized text
 * without AI. GlossaryJson round-trips the entry list with case-insensitive property names and
 * turns malformed JSON into an empty list. GlossaryCorrector cleans and orders the entries once in
 * its constructor. Apply then runs them in that order as case-insensitive ordinal replacements and
 * reports how many occurred, while Hotwords exposes the distinct target phrases.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lorbeza.Core;

public sealed record GlossaryEntry(
    [property: JsonPropertyName("from")] string From,
    [property: JsonPropertyName("to")] string To)
{
    /// <summary>
    /// Both sides must contain non-whitespace text and must differ after trimming. The comparison
    /// is ordinal, so an entry that only changes letter case, such as "jira"→"Jira", still counts
    /// as valid.
    /// </summary>
    public bool IsValid => !string.IsNullOrWhiteSpace(From)
                           && !string.IsNullOrWhiteSpace(To)
                           && !string.Equals(From.Trim(), To.Trim(), StringComparison.Ordinal);
}

public static class GlossaryJson
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// A JsonException and a literal JSON null both yield an empty list. Other exceptions, such as
    /// the one thrown for a null string, are not caught here.
    /// </summary>
    public static List<GlossaryEntry> Parse(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<List<GlossaryEntry>>(json, Options) ?? new List<GlossaryEntry>();
        }
        catch (JsonException)
        {
            return new List<GlossaryEntry>();
        }
    }

    public static string Write(IEnumerable<GlossaryEntry> entries) =>
        JsonSerializer.Serialize(entries.ToArray(), Options);
}

/// <summary>
/// Точечная подмена слов и фраз после распознавания.
/// Детерминированно, локально, без ИИ.
/// </summary>
public sealed class GlossaryCorrector
{
    private readonly List<GlossaryEntry> _entries;

    /// <summary>
    /// Invalid entries are dropped and both sides are trimmed. Duplicates of From that differ only
    /// in case keep the first occurrence. OrderByDescending is stable, so equal-length phrases keep
    /// their input order.
    /// </summary>
    public GlossaryCorrector(IEnumerable<GlossaryEntry> entries)
    {
        // Длинные выражения раньше коротких: иначе «jira клиент» превратится
        // сначала в «джира клиент», а правило «jira клиент» уже не сработает.
        _entries = entries
            .Where(entry => entry.IsValid)
            .Select(entry => new GlossaryEntry(entry.From.Trim(), entry.To.Trim()))
            .GroupBy(entry => entry.From, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderByDescending(entry => entry.From.Length)
            .ToList();
    }

    public IReadOnlyList<GlossaryEntry> Entries => _entries;

    public int Count => _entries.Count;

    public string Apply(string text, out int replacements)
    {
        replacements = 0;
        if (_entries.Count == 0 || string.IsNullOrEmpty(text))
        {
            return text;
        }

        var result = text;
        // Each entry runs on the output of the previous ones, so a later, shorter rule can still
        // match text that an earlier rule inserted.
        foreach (var entry in _entries)
        {
            result = ReplaceOrdinalIgnoreCase(result, entry.From, entry.To, out var count);
            replacements += count;
        }
        return result;
    }

    public string Apply(string text) => Apply(text, out _);

    /// <summary>
    /// Словарь превращается не только в замену, но и в hotwords: тогда термин
    /// уже правильный на входе, а подстановка лишь страхует.
    /// </summary>
    public IReadOnlyList<string> Hotwords =>
        _entries.Select(entry => entry.To).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>
    /// Matching is by substring, not whole word. For example, "Jira jira" with "jira"→"Джира"
    /// matches at 0 and gives "Джира jira" with searchAt 5. The next match at 6 gives "Джира
    /// Джира", and count is 2. From is never empty here because the constructor rejects blank
    /// entries.
    /// </summary>
    private static string ReplaceOrdinalIgnoreCase(string source, string from, string to, out int count)
    {
        count = 0;
        var searchAt = 0;
        while (searchAt < source.Length)
        {
            var index = source.IndexOf(from, searchAt, StringComparison.OrdinalIgnoreCase);
            if (index < 0)
            {
                break;
            }

            source = source[..index] + to + source[(index + from.Length)..];
            searchAt = index + to.Length; // подстановка уже не обрабатывается повторно
            count++;
        }
        return source;
    }
}
