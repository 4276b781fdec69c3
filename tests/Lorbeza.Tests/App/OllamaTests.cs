using Lorbeza.App;
using Lorbeza.Core;
using Lorbeza.Stubs;

namespace Lorbeza.Tests.App;

public class OllamaTests
{
    [Fact]
    public async Task TranscribeFileWithAiPolishReturnsThePolishedText()
    {
        using var ollama = new OllamaStub();
        // AI polish is turned on and pointed at the stub, so the dictation passes through the
        // model.
        await using var app = await AppHarness.StartAsync(config => config with { AiPolish = true, OllamaUrl = ollama.GenerateUrl });
        var file = Path.Combine(app.Devices, "Test Mic.wav");

        var polished = await app.Controller.TranscribeFileAsync(file);
        Assert.Matches("^[A-Z].* two three\\.$", polished);
        var raw = app.Controller.History.Recent(1)[0].Text;
        // Polishing may change only capitals and punctuation. The words must match the raw text
        // kept in history.
        Assert.Equal(TextProcessing.WordsOnly(raw), TextProcessing.WordsOnly(polished));

        // A Markdown reply is rejected, and the raw transcript is returned unchanged.
        ollama.Markdown = true;
        Assert.Equal(app.Controller.History.Recent(1)[0].Text, await app.Controller.TranscribeFileAsync(file));
    }

    [Fact]
    public async Task PolisherKeepsTheDraftWhenTheGuardRejectsTheReply()
    {
        using var ollama = new OllamaStub();
        using var polisher = new Polisher();
        // An accepted reply replaces the draft. A two-word draft gives null.
        Assert.Equal("Я пошёл домой.", await polisher.TryPolishAsync("ну я я пошёл домой", ollama.GenerateUrl));
        Assert.Null(await polisher.TryPolishAsync("два слова", ollama.GenerateUrl));
        ollama.Markdown = true;
        // A rejected reply gives back the draft itself, while an unreachable server gives null.
        Assert.Equal("ну я я пошёл домой", await polisher.TryPolishAsync("ну я я пошёл домой", ollama.GenerateUrl));
        Assert.Null(await polisher.TryPolishAsync("ну я я пошёл домой", "http://127.0.0.1:9/api/generate"));
    }

    [Fact]
    public async Task TranslateEngineReturnsTheTranslationOrNull()
    {
        using var ollama = new OllamaStub();
        using var engine = new TranslateEngine();
        var translated = await engine.TranslateAsync("hello there", "en", "ru", ollama.GenerateUrl, "qwen2.5:3b");
        // The stub translates by prefixing the target language code.
        Assert.Equal("[ru] hello there", translated!.Value.Text);

        Assert.Null(await engine.TranslateAsync("hello there", "en", "ru", ollama.Url + "/api/missing", "qwen2.5:3b"));
        ollama.Echo = true;
        // A reply that only echoes the input does not count as a translation.
        Assert.Null(await engine.TranslateAsync("hello there", "en", "ru", ollama.GenerateUrl, "qwen2.5:3b"));

        Assert.True(await engine.ProbeAsync(ollama.GenerateUrl));
        Assert.False(await engine.ProbeAsync("http://127.0.0.1:9/api/generate"));
    }

    [Fact]
    public async Task MeetingSimulationWithTranslationCarriesItInTheCaptions()
    {
        using var ollama = new OllamaStub();
        await using var app = new AppHarness();
        await using var session = new MeetingSession();
        var caption = new TaskCompletionSource<MeetingCaption>(TaskCreationOptions.RunContinuationsAsynchronously);
        session.CaptionAdded += caption.SetResult;

        // Translation is on here, and the speaker side is Local, so both show up in the caption.
        await session.StartAsync(new MeetingOptions(MeetingSourceKind.SimulationFile, Path.Combine(app.Devices, "Test Mic.wav"),
            "en", "en", "ru", true, ollama.GenerateUrl, "qwen2.5:3b", MeetingSpeakerSide.Local, false), app.Config);

        var result = await caption.Task.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal("[ru] " + result.Original, result.Translated);
        Assert.Equal(MeetingSpeakerSide.Local, result.Side);
    }
}
