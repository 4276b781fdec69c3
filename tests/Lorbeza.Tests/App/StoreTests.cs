using System.Text.Json;
using Lorbeza.App;
using Lorbeza.Core;

namespace Lorbeza.Tests.App;

public class StoreTests
{
    public StoreTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", TestEnvironment.TempDirectory("lorbeza-data-"));

    [Fact]
    public void HistoryAppendsNewestFirstDeletesExportsAndClears()
    {
        var history = new HistoryStore();
        var first = new HistoryEntry(new DateTime(2026, 5, 1, 9, 30, 0), "первая запись", 2, "m", null!, "WINWORD");
        var second = new HistoryEntry(new DateTime(2026, 5, 1, 9, 31, 0), "вторая", 1.5, "m", "/r.wav");
        history.Append(first);
        history.Append(second);
        // A line that is not valid JSON is skipped when the history is read.
        File.AppendAllText(Path.Combine(AppConfig.DataDirectory, "history.jsonl"), "not json\n");

        Assert.Equal(new[] { second, first }, history.Recent(10));
        Assert.Equal(new[] { second }, history.Recent(1));
        // Text export lists entries in the order given, one "[time] text" line each. Line endings
        // are normalised, so the check holds whatever newline the export writes.
        Assert.Equal("[2026-05-01 09:31] вторая\n[2026-05-01 09:30] первая запись\n", history.ExportText(history.Recent(10), "txt").ReplaceLineEndings("\n"));
        var markdown = history.ExportText([first], "md");
        Assert.StartsWith("# История диктовки Lorbeza", markdown);
        Assert.Contains("## 2026-05-01 09:30 · 2 слов", markdown);

        history.Delete(second);
        Assert.Equal(new[] { first }, history.Recent(10));
        // Deleting an entry that is already gone does not throw.
        history.Delete(second);
        history.Clear();
        Assert.Empty(history.Recent(10));
    }

    [Fact]
    public async Task StatsStoreAddsUpAndFeedsTheControllerStats()
    {
        await using var app = new AppHarness(config => config with { TypingWpm = 100 });
        Assert.Equal(StatsData.Zero, StatsStore.Load());
        StatsStore.Add(10, 2);
        StatsStore.Add(5, 1);
        Assert.Equal(new StatsData(15, 3), StatsStore.Load());
        File.WriteAllText(Path.Combine(AppConfig.DataDirectory, "stats.json"), "{broken");
        // An unreadable stats file counts as zero, so the next Add starts again from 300 words and
        // 1 session.
        Assert.Equal(StatsData.Zero, StatsStore.Load());
        StatsStore.Add(300, 1);

        // One 60-second entry with 300 words gives 300 words per minute.
        app.Controller.History.Append(new HistoryEntry(DateTime.Now, "x", 60, "m", null!));
        var stats = app.Controller.Stats();
        Assert.Equal((300L, 1L), (stats.WordsTotal, stats.SessionsTotal));
        Assert.Equal(300, stats.AverageWpm, 3);
        Assert.Equal(StatsCalculator.Compute(300, 1, 60, 100), stats);
    }

    [Fact]
    public void ModesStorePersistsCustomModesAndTheActiveOne()
    {
        var modes = new ModesStore();
        modes.Load();
        // Without a modes file, Load lists only the presets.
        Assert.Equal(DictationMode.Presets.Length, modes.Modes.Count);
        var custom = new DictationMode("notes", "Заметки", "", new ModeEffect("en", "speed", false, false, false, 30), false);
        modes.Upsert(custom);
        // Upsert with an existing Id replaces that mode instead of adding a second one.
        modes.Upsert(custom with { Name = "Мои заметки" });
        modes.SetActive("notes");
        // An unknown Id is ignored, so "notes" stays active. The "default" mode cannot be deleted.
        modes.SetActive("missing");
        Assert.False(modes.Delete("default"));

        var reloaded = new ModesStore();
        reloaded.Load();
        Assert.Equal("Мои заметки", reloaded.Modes.Single(mode => mode.Id == "notes").Name);
        Assert.Equal("notes", reloaded.ActiveId);
        Assert.Equal(30, reloaded.Active.Effect.MaxRecordSeconds);

        Assert.True(reloaded.Delete("notes"));
        var afterDelete = new ModesStore();
        afterDelete.Load();
        Assert.DoesNotContain(afterDelete.Modes, mode => mode.Id == "notes");
        // Deleting the active mode makes "default" active again.
        Assert.Equal("default", afterDelete.ActiveId);

        // A modes file that can't be read is kept aside when the next save replaces it.
        File.WriteAllText(Path.Combine(AppConfig.DataDirectory, "modes.json"), "[{\"Id\":\"memo\",");
        var unreadable = new ModesStore();
        unreadable.Load();
        unreadable.Upsert(custom);
        // The unreadable content is copied to modes-unreadable.json before the save overwrites
        // modes.json.
        Assert.Equal("[{\"Id\":\"memo\",", File.ReadAllText(Path.Combine(AppConfig.DataDirectory, "modes-unreadable.json")));
    }

    [Fact]
    public void AppConfigResolvesFromEnvironmentSavedFileAndLegacyLocation()
    {
        // With no config file, Resolve falls back to the worker script shipped under Resources.
        Assert.Null(AppConfig.Load());
        Assert.Equal(Path.Combine(AppContext.BaseDirectory, "Resources", "stt_worker.py"), AppConfig.Resolve().WorkerPath);
        Assert.True(File.Exists(AppConfig.Resolve().WorkerPath));
        var legacy = AppConfig.LegacyConfigPath;
        Directory.CreateDirectory(Path.GetDirectoryName(legacy)!);
        File.WriteAllText(legacy, JsonSerializer.Serialize(new AppConfig("/py", "/m", "/w.py", "f7", "en", TypingWpm: 90)));
        // The legacy location is read when the current config file does not exist.
        Assert.Equal(90, AppConfig.Load()!.TypingWpm);

        var resolved = AppConfig.Resolve();
        Assert.Equal(("/py", "f7", "en", 90), (resolved.PythonPath, resolved.Hotkey, resolved.Language, resolved.TypingWpm));
        Assert.NotNull(resolved.ModeHotkeys);

        (resolved with { TypingWpm = 120, DecodeMode = "Accuracy" }).Save();
        Assert.True(File.Exists(AppConfig.ConfigPath));
        Assert.Equal(120, AppConfig.Load()!.TypingWpm);
        // Resolve keeps a decode mode only on an exact match, so "Accuracy" becomes "speed".
        Assert.Equal("speed", AppConfig.Resolve().DecodeMode);

        try
        {
            // Environment variables override the Python path and the language, and "English"
            // becomes "en". The model folder still comes from the saved file.
            Environment.SetEnvironmentVariable("DICTPOD_PYTHON", "/env/python");
            Environment.SetEnvironmentVariable("LORBEZA_LANG", "English");
            var overridden = AppConfig.Resolve();
            Assert.Equal(("/env/python", "en", "/m"), (overridden.PythonPath, overridden.Language, overridden.ModelDirectory));
        }
        finally
        {
            // Environment variables are process-wide, so they are cleared here even if an
            // assertion failed.
            Environment.SetEnvironmentVariable("DICTPOD_PYTHON", null);
            Environment.SetEnvironmentVariable("LORBEZA_LANG", null);
        }
    }

    /// <summary>
    /// Matching ignores surrounding spaces and case. Anything unknown, and null, becomes "ru".
    /// </summary>
    [Theory]
    [InlineData(" English ", "en")]
    [InlineData("EN", "en")]
    [InlineData("de", "ru")]
    [InlineData(null, "ru")]
    public void NormalizeLanguageKnowsEnglishAndDefaultsToRussian(string? language, string expected) =>
        Assert.Equal(expected, AppConfig.NormalizeLanguage(language));

    [Fact]
    public void NormalizeDecodeModeIsExact()
    {
        Assert.Equal("accuracy", AppConfig.NormalizeDecodeMode("accuracy"));
        // Matching is case-sensitive: only "accuracy" is kept, and everything else becomes
        // "speed".
        Assert.Equal("speed", AppConfig.NormalizeDecodeMode("Accuracy"));
        Assert.Equal("speed", AppConfig.NormalizeDecodeMode(null));
    }
}
