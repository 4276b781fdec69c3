using Lorbeza.Core;

namespace Lorbeza.Tests.Core;

public class TextRulesTests
{
    [Fact]
    public void PolishGuardKeepsOnlyTheDraftWordsWithoutFillersAndRepeats()
    {
        // The guard trims the reply and allows it to drop fillers ("ну", "эээ") and repeated
        // words. It rejects markdown, changed words, fillers left in, blank replies, and replies
        // that are nothing but a filler.
        Assert.Equal("Я пошёл домой.", AIPolishGuard.Sane(" Я пошёл домой. ", "ну я я пошёл эээ домой"));
        Assert.Null(AIPolishGuard.Sane("**Я** пошёл домой", "я пошёл домой"));
        Assert.Null(AIPolishGuard.Sane("```я пошёл домой```", "я пошёл домой"));
        Assert.Null(AIPolishGuard.Sane("Я ушёл домой.", "я пошёл домой"));
        Assert.Null(AIPolishGuard.Sane("ну я пошёл домой", "ну я пошёл домой"));
        Assert.Null(AIPolishGuard.Sane("  ", "я пошёл"));
        Assert.Null(AIPolishGuard.Sane("ну", "ну вот"));
    }

    [Fact]
    public void TextProcessingSplitsWordsAndSpotsHallucinations()
    {
        // WordsOnly lowercases, drops punctuation and keeps digits. The language model is used
        // only from three words up.
        Assert.Equal(new[] { "hello", "world", "42" }, TextProcessing.WordsOnly("Hello, World! 42"));
        Assert.True(TextProcessing.ShouldUseLanguageModel("one two three"));
        Assert.False(TextProcessing.ShouldUseLanguageModel("one two"));
        Assert.True(TextProcessing.IsHallucination(null));
        // Text made only of bracketed noise tags, or null, counts as a hallucination. Any real
        // word outside the brackets clears it.
        Assert.True(TextProcessing.IsHallucination(" (music) (applause) "));
        Assert.False(TextProcessing.IsHallucination("(music) hello"));
    }

    [Fact]
    public void SanePunctuatedAllowsOnlyPunctuationAndCase()
    {
        Assert.Equal("Привет, мир.", TextProcessing.SanePunctuated("Привет, мир.", "привет мир"));
        // Only punctuation and case may change. An added word, markdown, or a long run of
        // punctuation gives null.
        Assert.Null(TextProcessing.SanePunctuated("Привет, весь мир.", "привет мир"));
        Assert.Null(TextProcessing.SanePunctuated("**Привет** мир", "привет мир"));
        Assert.Null(TextProcessing.SanePunctuated("a!!!!!!!!!!!!!!!!", "a"));
    }

    [Fact]
    public void TranslationPromptBuildsWithDefaultsAndSanitizesReplies()
    {
        // Blank languages default to auto and ru, and the trimmed text ends the prompt after a
        // blank line.
        var prompt = TranslationPrompt.Build("  hello there ", " ", "");
        Assert.Contains("from auto to ru", prompt);
        Assert.EndsWith("\n\nhello there", prompt);
        Assert.Contains("from en to de", TranslationPrompt.Build("x", "en", "de"));

        // Guillemets and spaces are stripped. A reply equal to the two-word source apart from case
        // is rejected, yet "hi" for "hi" is kept.
        Assert.Equal("привет", TranslationPrompt.Sanitize(" «привет» ", "hello"));
        Assert.Null(TranslationPrompt.Sanitize("Hello there", "hello there"));
        Assert.Equal("hi", TranslationPrompt.Sanitize("hi", "hi"));
        Assert.Null(TranslationPrompt.Sanitize("\"\"", "hello"));
        // The length limit grows with the source: 601 characters fail for a 5-character source,
        // while 800 pass for a 200-character one.
        Assert.Null(TranslationPrompt.Sanitize(new string('a', 601), "short"));
        Assert.NotNull(TranslationPrompt.Sanitize(new string('a', 800), new string('b', 200)));
    }

    [Fact]
    public void GlossaryAppliesLongestRuleFirstAndCountsReplacements()
    {
        // Entries with an empty or unchanged source are dropped, sources are trimmed, and a source
        // repeated in another case loses to the first, which leaves 2 rules.
        var corrector = new GlossaryCorrector(new[]
        {
            new GlossaryEntry("jira", "джира"),
            new GlossaryEntry(" jira клиент ", "Джира-клиент"),
            new GlossaryEntry("JIRA", "дубль"),
            new GlossaryEntry("same", "same"),
            new GlossaryEntry("", "x"),
        });

        Assert.Equal(2, corrector.Count);
        // The two-word phrase is replaced before the single word can split it, and matching
        // ignores case. That is 1 + 2 = 3 replacements.
        Assert.Equal("Джира-клиент и джира и джира", corrector.Apply("JIRA клиент и jira и Jira", out var count));
        Assert.Equal(3, count);
        Assert.Equal(new[] { "Джира-клиент", "джира" }, corrector.Hotwords);
        Assert.Equal("", new GlossaryCorrector([]).Apply(""));
    }

    [Fact]
    public void GlossaryJsonRoundTripsAndToleratesGarbage()
    {
        var entries = new[] { new GlossaryEntry("гит хаб", "GitHub") };
        var json = GlossaryJson.Write(entries);
        // Property names are written lowercase but read in any case. Invalid JSON or null yields
        // an empty list rather than an error.
        Assert.Contains("\"from\"", json);
        Assert.Equal(entries, GlossaryJson.Parse(json));
        Assert.Single(GlossaryJson.Parse("[{\"FROM\":\"a\",\"To\":\"b\"}]"));
        Assert.Empty(GlossaryJson.Parse("not json"));
        Assert.Empty(GlossaryJson.Parse("null"));
    }

    [Fact]
    public void StatsCalculatorComputesSpeedAndSavedHours()
    {
        // 1200 words in 180 s is 400 wpm, and 180 s is 0.05 h. Typing the same words at 200 wpm
        // takes 0.1 h, so 0.05 h is saved.
        var stats = StatsCalculator.Compute(1200, 4, 180, 200);
        Assert.Equal(400, stats.AverageWpm, 3);
        Assert.Equal(0.05, stats.HoursSaved, 6);
        Assert.Equal(0.05, stats.HoursSpoken, 6);
        // A typing speed of 0 falls back to 200. Half a second of speech reports 0 wpm, and time
        // saved never goes below 0.
        Assert.Equal(StatsCalculator.Compute(1200, 4, 180, 0), StatsCalculator.Compute(1200, 4, 180, 200));
        Assert.Equal(0, StatsCalculator.Compute(10, 1, 0.5, 200).AverageWpm);
        Assert.Equal(0, StatsCalculator.Compute(1, 1, 3600, 200).HoursSaved);
    }

    [Fact]
    public void DictationModeFindIsExactAndPresetsIncludeDefault()
    {
        Assert.Equal("Обычная диктовка", DictationMode.Find(DictationMode.DefaultId)!.Name);
        Assert.Equal("accuracy", DictationMode.Find("accurate")!.Effect.DecodeMode);
        // Find matches ids exactly, so case or blank text gives null.
        Assert.Null(DictationMode.Find("Default"));
        Assert.Null(DictationMode.Find(" "));
    }
}
