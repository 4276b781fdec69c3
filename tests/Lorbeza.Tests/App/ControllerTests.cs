/*
 * Tests AppController end to end through AppHarness: file transcription, worker self-test and
 * restart, settings refused while recording, which config changes rebuild the dictation session,
 * mode application, and behaviour without a usable licence or after disposal. Six of the seven
 * tests start a licensed harness. AppHarness.Session is compared by reference to tell a session
 * rebuild from a plain save.
 */
using System.Diagnostics;
using Lorbeza.App;
using Lorbeza.Core;
using Lorbeza.Stubs;

namespace Lorbeza.Tests.App;

public class ControllerTests
{
    [Fact]
    public async Task TranscribeFileReadsWavAndConvertsOtherFormatsWithFfmpeg()
    {
        await using var app = await AppHarness.StartAsync();
        var wav = Path.Combine(app.Devices, "Test Mic.wav");
        Assert.Contains(AppHarness.Spoken, await app.Controller.TranscribeFileAsync(wav));

        var flac = Path.Combine(TestEnvironment.TempDirectory(), "speech.flac");
        // ffmpeg must be on PATH. The FLAC copy exercises conversion, and the check below expects
        // the input file to still exist afterwards.
        using (var ffmpeg = Process.Start("ffmpeg", new[] { "-loglevel", "error", "-i", wav, flac })!) ffmpeg.WaitForExit();
        Assert.Contains(AppHarness.Spoken, await app.Controller.TranscribeFileAsync(flac));
        Assert.True(File.Exists(flac));
        // Each successful transcription adds one history entry: one for the WAV and one for the
        // FLAC.
        Assert.Equal(2, app.Controller.History.Recent(10).Count);

        var shortFile = Path.Combine(TestEnvironment.TempDirectory(), "short.wav");
        // 8000 zero samples at 16000 Hz is half a second of silence; the test expects
        // TranscriptionException for it.
        await WavWriter.WriteAsync(new float[8000], 16000, shortFile);
        await Assert.ThrowsAsync<TranscriptionException>(() => app.Controller.TranscribeFileAsync(shortFile));
    }

    [Fact]
    public async Task SelfTestAndWorkerRestartAnswer()
    {
        await using var app = await AppHarness.StartAsync();
        Assert.NotNull(await app.Controller.SelfTestAsync());
        await app.Controller.RestartWorkerAsync();
        Assert.Contains(app.Controller.Log, entry => entry.Text == "STT-worker перезапущен");
        Assert.NotNull(await app.Controller.SelfTestAsync());
    }

    [Fact]
    public async Task SettingsAreRefusedWhileRecording()
    {
        await using var app = await AppHarness.StartAsync();
        // Recording is left running, so each of the three changes below is refused with a notice
        // starting "Нельзя сменить".
        app.Controller.StartRecording();
        Assert.False(await app.Controller.SetLanguageAsync("ru"));
        Assert.False(await app.Controller.ApplyConfigAsync(app.Controller.Config with { TypingWpm = 50 }));
        Assert.False(await app.Controller.ApplyModeAsync(DictationMode.Find("accurate")!));
        Assert.Equal(3, app.Notices.Count(notice => notice.StartsWith("Нельзя сменить")));
        app.Controller.CancelRecording();
        // The refused changes leave the harness's "en" language and the "default" mode in place.
        Assert.Equal("en", app.Controller.Config.Language);
        Assert.Equal("default", app.Controller.Modes.ActiveId);
    }

    [Fact]
    public async Task SessionFieldsRebuildTheSessionAndOtherFieldsOnlySave()
    {
        await using var app = await AppHarness.StartAsync();
        var session = app.Session;

        Assert.True(await app.Controller.ApplyConfigAsync(app.Controller.Config with { TypingWpm = 50 }));
        // A TypingWpm change only saves: the session object is the same, and the value is read
        // back from disk with AppConfig.Load.
        Assert.Same(session, app.Session);
        Assert.Equal(50, AppConfig.Load()!.TypingWpm);

        Assert.True(await app.Controller.ApplyConfigAsync(app.Controller.Config with { Hotkey = "f9" }));
        Assert.NotSame(session, app.Session);
        // 0x78 is the Windows virtual-key code for F9, so the rebuilt session answers to the new
        // hotkey.
        Assert.True(app.Key(0x78, down: true));
        app.Controller.CancelRecording();

        session = app.Session;
        var languages = new List<string>();
        app.Controller.LanguageChanged += languages.Add;
        // " EN " counts as the current language, so nothing is rebuilt and LanguageChanged is not
        // raised; only the switch to "ru" rebuilds and is reported.
        Assert.True(await app.Controller.SetLanguageAsync(" EN "));
        Assert.Same(session, app.Session);
        Assert.True(await app.Controller.SetLanguageAsync("ru"));
        Assert.NotSame(session, app.Session);
        Assert.Equal(new[] { "ru" }, languages);
        Assert.Equal("ru", AppConfig.Load()!.Language);
        Assert.Equal("idle", app.Controller.State);
    }

    [Fact]
    public async Task ApplyModeSetsItsFieldsAndTheActiveMode()
    {
        await using var app = await AppHarness.StartAsync();
        Assert.True(await app.Controller.ApplyModeAsync(DictationMode.Find("accurate")!));
        var config = app.Controller.Config;
        Assert.Equal(("ru", "accuracy", true, true, true), (config.Language, config.DecodeMode, config.AiPolish, config.Paste, config.KeepRecordings));
        Assert.Equal("accurate", app.Controller.Modes.ActiveId);
        Assert.Equal(app.Config.ModelDirectory, config.ModelDirectory);
    }

    [Fact]
    public async Task WithoutAUsableLicenceSavesAndLanguageSwitchesBuildNoSession()
    {
        using var cloud = new CloudStub();
        await using var app = new AppHarness(licensed: false);
        // The cloud refuses every key, so after this activation the licence is still unusable.
        await app.Controller.Licenses.ActivateAsync(LicenceTests.Key, cloud.LicenseEndpoint, new HttpClient());
        Assert.False(LicenseGate.AllowsCore(app.Controller.Licenses.Current));

        Assert.True(await app.Controller.ApplyConfigAsync(app.Controller.Config with { DecodeMode = "accuracy" }));
        Assert.Equal("accuracy", AppConfig.Load()!.DecodeMode);
        Assert.True(await app.Controller.SetLanguageAsync("ru"));
        // Without a licence, settings still save, but no session is built, so IsReady stays false.
        Assert.False(app.Controller.IsReady);

        app.Controller.StartRecording();
        await AppHarness.Speak();
        app.Controller.StopRecording();
        // Speech plays for 2.5 s and then gets one more second; no text and no history entry show
        // that no transcription ran.
        await Task.Delay(1000);
        Assert.False(app.Text.Task.IsCompleted);
        Assert.Empty(app.Controller.History.Recent(10));
    }

    [Fact]
    public async Task AWithdrawnLicenceStopsTheCoreAndASecondDisposeDoesNothing()
    {
        await using var app = await AppHarness.StartAsync();
        app.Controller.Licenses.Deactivate(app.Controller.Config.LicenseEndpoint, new HttpClient());
        // As the shell does when the licence becomes unusable.
        await app.Controller.DisposeAsync();

        // After disposal a language switch still succeeds but builds no session.
        Assert.True(await app.Controller.SetLanguageAsync("ru"));
        Assert.False(app.Controller.IsReady);
        // As the tray's Exit does afterwards.
        await app.Controller.DisposeAsync();
    }
}
