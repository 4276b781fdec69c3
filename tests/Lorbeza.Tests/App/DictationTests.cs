/*
 * Drives the dictation controller end to end through AppHarness, which starts it with a test
 * microphone device and a speech worker, and checks the states it passes through, the typed text,
 * history, stats, hotkey handling and failure states. Each test disposes its harness with await
 * using. Speech and asynchronous state changes are waited for with AppHarness.Speak and Until
 * rather than fixed delays, except where a hold length matters. The last test builds a
 * DictationSession directly to check that its events are posted to the synchronization context
 * that was current when it was built.
 */
using Lorbeza.App;
using Lorbeza.Core;
using Lorbeza.Service;

namespace Lorbeza.Tests.App;

public class DictationTests
{
    [Fact]
    public async Task InitializeListsTheMicrophonesAndGetsReady()
    {
        await using var app = await AppHarness.StartAsync();
        Assert.Equal(new[] { "Test Mic" }, app.Controller.Microphones);
        Assert.True(app.Controller.IsReady);
        Assert.Contains("idle", app.States);
    }

    [Theory]
    [InlineData("python")]
    [InlineData("worker")]
    [InlineData("model")]
    [InlineData("hotkey")]
    public async Task InitializeWithAWrongSettingEndsInError(string wrong)
    {
        // Each InlineData value breaks one config field, and the discard arm covers "hotkey" with
        // a combo naming an unknown key. The harness is created without StartAsync so that
        // InitializeAsync is called here and its failure can be observed.
        await using var app = new AppHarness(config => wrong switch
        {
            "python" => config with { PythonPath = "/missing/python" },
            "worker" => config with { WorkerPath = "/missing/stt_worker.py" },
            "model" => config with { ModelDirectory = "/missing/model" },
            _ => config with { Hotkey = "ctrl+nothing" },
        });
        await app.Controller.InitializeAsync();
        Assert.Equal("error", app.States.Last());
        Assert.NotEmpty(app.Notices.Last());
        Assert.False(app.Controller.IsReady);
    }

    [Fact]
    public async Task RecordButtonTranscribesIntoHistoryAndStatsWithTheGlossary()
    {
        await using var app = await AppHarness.StartAsync();
        // The glossary is saved before recording, so the history entry should carry the
        // replacement "two three" to "2-3", while the typed text is checked only for the spoken
        // phrase.
        GlossaryStore.Save([new GlossaryEntry("two three", "2-3")]);
        // The baseline is read first, so the test asserts only a one-session increase whatever
        // totals earlier tests left behind.
        var sessions = StatsStore.Load().SessionsTotal;

        app.Controller.StartRecording();
        Assert.Equal("recording", app.Controller.State);
        await AppHarness.Speak();
        app.Controller.StopRecording();

        Assert.Contains(AppHarness.Spoken, await app.TextAsync());
        var entry = Assert.Single(app.Controller.History.Recent(10));
        Assert.Contains("2-3", entry.Text);
        Assert.Null(entry.RecordingPath);
        // A range of 2 to 4 seconds allows for timing jitter around the spoken sample.
        Assert.InRange(entry.DurationSeconds, 2, 4);
        Assert.Equal(sessions + 1, StatsStore.Load().SessionsTotal);
        // The return to idle can lag behind the text, so the full state sequence is checked only
        // after waiting for it.
        await AppHarness.Until(() => app.Controller.State == "idle");
        Assert.Equal(new[] { "idle", "recording", "processing", "idle" }, app.States);
    }

    [Fact]
    public async Task RecordingWithoutAMicrophoneEndsInDeviceLost()
    {
        await using var app = await AppHarness.StartAsync();
        // Deleting the device's WAV file removes the test microphone, so StartRecording finds no
        // device to open.
        File.Delete(Path.Combine(app.Devices, "Test Mic.wav"));
        app.Controller.StartRecording();
        Assert.Equal("device_lost", app.Controller.State);
        Assert.False(app.Controller.IsRecording);
        Assert.StartsWith("Микрофон недоступен", app.Notices.Last());
    }

    [Fact]
    public async Task HotkeyHeldAndReleasedTranscribes()
    {
        await using var app = await AppHarness.StartAsync();
        Assert.True(app.Key(0x77, down: true));
        // A repeated key-down, as from auto-repeat, is still reported as handled and leaves the
        // recording running.
        Assert.True(app.Key(0x77, down: true));
        Assert.True(app.Controller.IsRecording);
        await AppHarness.Speak();
        Assert.True(app.Key(0x77, down: false));

        Assert.Contains(AppHarness.Spoken, await app.TextAsync());
        Assert.Single(app.Controller.History.Recent(10));
    }

    [Fact]
    public async Task TapWithTapToggleRecordsUntilTheNextPress()
    {
        await using var app = await AppHarness.StartAsync();
        // ApplyConfigAsync returns true when the new config is accepted. With tap toggle on, a
        // short press and release starts a recording instead of discarding it.
        Assert.True(await app.Controller.ApplyConfigAsync(app.Controller.Config with { HotkeyTapToggle = true }));
        app.Key(0x77, down: true);
        app.Key(0x77, down: false);
        Assert.True(app.Controller.IsRecording);
        await AppHarness.Speak();
        // Still recording after the speech, because only the next press ends a tap-toggled
        // recording.
        Assert.True(app.Controller.IsRecording);
        app.Key(0x77, down: true);
        app.Key(0x77, down: false);

        Assert.Contains(AppHarness.Spoken, await app.TextAsync());
    }

    [Fact]
    public async Task TapWithoutTapToggleAndTheCancelHotkeyDiscard()
    {
        await using var app = await AppHarness.StartAsync();
        app.Key(0x77, down: true);
        app.Key(0x77, down: false);
        Assert.False(app.Controller.IsRecording);

        app.Key(0x77, down: true);
        // The hotkey is held for 500 ms so the press counts as a hold. The cancel key 0x1B is then
        // consumed and discards the recording.
        await Task.Delay(500);
        Assert.True(app.Key(0x1B, down: true));
        Assert.False(app.Controller.IsRecording);
        app.Key(0x77, down: false);
        // Once the hotkey is released no recording is active, so the cancel key is no longer
        // consumed.
        Assert.False(app.Key(0x1B, down: true));

        // The delay gives a discarded recording time to reach history. None should appear, and the
        // controller must never have entered processing.
        await Task.Delay(500);
        Assert.Empty(app.Controller.History.Recent(10));
        Assert.DoesNotContain("processing", app.States);
    }

    [Fact]
    public async Task ModeHotkeysCycleAndSelectModesAndRawKeysAreReported()
    {
        await using var app = await AppHarness.StartAsync(config => config with
        {
            ModeHotkeys = new Dictionary<string, string> { ["english"] = "alt+1", ["broken"] = "alt+" },
        });
        var raw = new List<string>();
        app.Controller.RawKeyPressed += raw.Add;

        // A lone modifier press is neither reported nor consumed. Ctrl+Shift with 0x75 is reported
        // as the raw combo "ctrl+shift+f6" but is not consumed either.
        Assert.False(app.Key(0xA2, down: true, HotkeyModifiers.Control));
        Assert.False(app.Key(0x75, down: true, HotkeyModifiers.Control | HotkeyModifiers.Shift));
        Assert.Equal(new[] { "ctrl+shift+f6" }, raw);

        // Ctrl+Alt+M switches to the "meeting" mode, which turns on KeepRecordings. The switch
        // completes asynchronously, so the test waits for it.
        Assert.True(app.Key('M', down: true, HotkeyModifiers.Control | HotkeyModifiers.Alt));
        await AppHarness.Until(() => app.Controller.Modes.ActiveId == "meeting");
        Assert.True(app.Controller.Config.KeepRecordings);
        await AppHarness.Until(() => app.Controller.State == "idle");

        // Alt+1 selects the configured "english" mode, which sets Language to "en". The combo is
        // also raised as a raw key.
        Assert.True(app.Key('1', down: true, HotkeyModifiers.Alt));
        await AppHarness.Until(() => app.Controller.Modes.ActiveId == "english");
        Assert.Equal("en", app.Controller.Config.Language);
        Assert.Contains("alt+1", raw);
    }

    [Fact]
    public async Task MaxRecordSecondsStopsAndKeepRecordingsSavesTheWav()
    {
        // MaxRecordSeconds of 2.5 ends the recording without a StopRecording call. The length
        // bounds 32000 and 48000 bracket 2.5 s at 16000 per second.
        await using var app = await AppHarness.StartAsync(config => config with { MaxRecordSeconds = 2.5, KeepRecordings = true });
        app.Controller.StartRecording();

        Assert.Contains(AppHarness.Spoken, await app.TextAsync());
        var entry = Assert.Single(app.Controller.History.Recent(10));
        Assert.StartsWith(Path.Combine(AppConfig.DataDirectory, "Recordings"), entry.RecordingPath);
        Assert.InRange((await WavReader.ReadAsync(entry.RecordingPath)).Length, 16000 * 2, 16000 * 3);
    }

    /// <summary>
    /// Stores posted callbacks instead of running them, so the test decides when session events are
    /// delivered.
    /// </summary>
    private sealed class QueueContext : SynchronizationContext
    {
        public readonly List<Action> Posted = new();

        public override void Post(SendOrPostCallback callback, object? state) => Posted.Add(() => callback(state));
    }

    [Fact]
    public void SessionEventsArriveOnTheContextThatBuiltTheSession()
    {
        var context = new QueueContext();
        // The context is set only while the session is built, so the session captures it. It is
        // cleared in finally so it does not stay set on this test thread.
        SynchronizationContext.SetSynchronizationContext(context);
        DictationSession session;
        try
        {
            // The transcriber is only constructed here; the test exercises HandleKey alone.
            session = new DictationSession(new Transcriber("python", "worker.py", new WorkerPreferences("model", "whisper", "en")),
                new DictationSession.Options(new HotkeySpec(0x77, HotkeyModifiers.None), -1, 0, false, false, null, null, null,
                    new Dictionary<string, HotkeySpec>(), false));
        }
        finally { SynchronizationContext.SetSynchronizationContext(null); }
        var raw = new List<string>();
        session.RawKeyPressed += raw.Add;

        // 'A' is not the hotkey, so it is not consumed. Its raw-key event is posted rather than
        // raised inline, so the list stays empty until the single posted callback runs.
        Assert.False(session.HandleKey('A', HotkeyModifiers.None, down: true));
        Assert.Empty(raw);
        Assert.Single(context.Posted)();
        Assert.Equal(new[] { "a" }, raw);
    }
}
