using Lorbeza.App;

namespace Lorbeza.Tests.App;

public class PresentationTests
{
    /// <summary>
    /// The recording overlay appears only on the change from idle to recording while the main
    /// window is visible. Repeating the same state changes nothing, and the window is restored only
    /// when processing ends in idle.
    /// </summary>
    [Theory]
    [InlineData("idle", "recording", true, OverlaySurface.Recording, true, false)]
    [InlineData("recording", "recording", true, OverlaySurface.Hidden, false, false)]
    [InlineData("recording", "processing", true, OverlaySurface.Processing, false, false)]
    [InlineData("idle", "processing", true, OverlaySurface.Hidden, false, false)]
    [InlineData("processing", "idle", true, OverlaySurface.Hidden, false, true)]
    [InlineData("recording", "device_lost", false, OverlaySurface.Hidden, false, false)]
    [InlineData(null, "error", true, OverlaySurface.Hidden, false, false)]
    public void OverlayFollowsTheSessionState(string? previous, string current, bool mainVisible, OverlaySurface surface, bool hide, bool restore) =>
        Assert.Equal(new OverlayDecision(surface, hide, restore), OverlayLayoutPolicy.Evaluate(previous, current, mainVisible));

    [Fact]
    public void SessionStatesMapToCaptionBrushAndOrb()
    {
        Assert.Equal(new StatePresentation("Готов", "SuccessBrush", OrbVisualState.Idle, false), SessionStatePresentation.For("idle"));
        Assert.Equal(OrbVisualState.Recording, SessionStatePresentation.For("recording").Orb);
        Assert.True(SessionStatePresentation.For("processing").ShowIndeterminateProgress);
        Assert.Equal(SessionStatePresentation.For("error").DotBrushKey, SessionStatePresentation.For("device_lost").DotBrushKey);
        Assert.Equal("Инициализация…", SessionStatePresentation.For("initializing").Label);
        // A null state is shown like initializing.
        Assert.Equal("Инициализация…", SessionStatePresentation.For(null!).Label);
    }

    [Fact]
    public void TimesAndWordsAreFormattedForTheShell()
    {
        // Fractions are cut, not rounded: 125.9 gives 2:05. Minutes never roll over into hours, so
        // 3725 gives 62:05. Negative values show as 0:00.
        Assert.Equal("2:05", ElapsedTimeFormatter.Format(125.9));
        Assert.Equal("62:05", ElapsedTimeFormatter.Format(3725));
        Assert.Equal("0:00", ElapsedTimeFormatter.Format(-3));

        // Words counts runs of non-space characters, so "  one   two\n" has 2. A duration of 90.7
        // s shows as 1:30.
        var entry = new HistoryEntry(DateTime.Now, "  one   two\n", 90.7, "m", null!);
        Assert.Equal(2, entry.Words);
        Assert.Equal("1:30", entry.DurationText);
        Assert.Equal(0, (entry with { Text = " " }).Words);
        Assert.Equal("0:00", (entry with { DurationSeconds = -1 }).DurationText);
    }

    private sealed class RecordingBackend : IMeetingSpeechBackend
    {
        public readonly List<string> Spoken = new();
        public readonly List<string> Interrupted = new();
        public readonly ManualResetEventSlim Gate = new();
        public int Stops;
        private volatile string? _speaking;

        public void Speak(string text, string language)
        {
            lock (Spoken) Spoken.Add($"{language}:{text}");
            _speaking = text;
            // Blocks like a long phrase until the test opens Gate, or for at most 5 s.
            Gate.Wait(TimeSpan.FromSeconds(5));
            _speaking = null;
        }

        public void Stop()
        {
            // Gives an idle pump time to start a phrase that this stop would cut short.
            Thread.Sleep(100);
            // Records the phrase this stop cut short, if one was playing.
            if (_speaking is { } phrase) lock (Interrupted) Interrupted.Add(phrase);
            Interlocked.Increment(ref Stops);
        }

        public void Dispose()
        {
        }
    }

    [Fact]
    public async Task MeetingSpeechSpeaksOnlyTheLatestPhrase()
    {
        var backend = new RecordingBackend();
        using (var speech = new MeetingSpeech(backend))
        {
            speech.Speak("first", "ru");
            await AppHarness.Until(() => backend.Spoken.Count == 1);
            Assert.Empty(backend.Interrupted);
            speech.Speak("second", "en");
            speech.Speak("third", "en");
            speech.Speak(" ", "en");
            // The stops were counted without waiting, so Speak calls Stop before it returns. Four
            // calls give three stops.
            Assert.Equal(3, backend.Stops);
            backend.Gate.Set();
            await AppHarness.Until(() => backend.Spoken.Count == 2);
        }
        // "second" was replaced by "third" before it could play, and the blank phrase did not
        // replace "third".
        Assert.Equal(new[] { "ru:first", "en:third" }, backend.Spoken);
    }
}
