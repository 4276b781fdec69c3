/*
 * Runs MeetingSession with AppHarness's config and test device, fed either from a WAV file or the
 * test microphone, and checks the first caption, status and level events, and stopping. RunAsync
 * subscribes to CaptionAdded before starting the session, so the first caption cannot be missed,
 * and gives up after 30 seconds.
 */
using Lorbeza.App;

namespace Lorbeza.Tests.App;

public class MeetingTests
{
    /// <summary>
    /// Only the source and path vary between tests. With these options captions come back on the
    /// Remote side with no translation.
    /// </summary>
    private static MeetingOptions Options(MeetingSourceKind source, string path = "") =>
        new(source, path, "en", "en", "ru", false, "", "", MeetingSpeakerSide.Remote, false);

    private static async Task<MeetingCaption> RunAsync(MeetingSession session, Func<Task> afterStart)
    {
        // RunContinuationsAsynchronously keeps the awaiting test from resuming inline on the
        // thread that raises CaptionAdded.
        var caption = new TaskCompletionSource<MeetingCaption>(TaskCreationOptions.RunContinuationsAsynchronously);
        session.CaptionAdded += caption.SetResult;
        await afterStart();
        return await caption.Task.WaitAsync(TimeSpan.FromSeconds(30));
    }

    [Fact]
    public async Task SimulationFileRunCaptionsTheSpokenWords()
    {
        await using var app = new AppHarness();
        await using var session = new MeetingSession();
        var statuses = new List<string>();
        session.StatusChanged += statuses.Add;

        var caption = await RunAsync(session, () => session.StartAsync(Options(MeetingSourceKind.SimulationFile, Path.Combine(app.Devices, "Test Mic.wav")), app.Config));

        Assert.Contains(AppHarness.Spoken, caption.Original);
        Assert.Equal(MeetingSpeakerSide.Remote, caption.Side);
        Assert.Null(caption.Translated);
        // Waits for the status the session reports once the whole file has been processed.
        await AppHarness.Until(() => statuses.Contains("Симуляция завершена — готово"));
    }

    [Fact]
    public async Task MicrophoneRunCaptionsEachSixSecondSegment()
    {
        await using var app = new AppHarness();
        await using var session = new MeetingSession();
        var levels = new List<double>();
        session.LevelChanged += levels.Add;

        var caption = await RunAsync(session, () => session.StartAsync(Options(MeetingSourceKind.Microphone), app.Config));

        Assert.Contains(AppHarness.Spoken, caption.Original);
        // At least one reported level above 0.01 shows that microphone audio reached the session.
        Assert.Contains(levels, level => level > 0.01);
        await session.StopAsync();
        Assert.False(session.IsRunning);
    }

    [Fact]
    public async Task StoppingAMicrophoneRunCaptionsWhatFollowedTheLastSegment()
    {
        await using var app = new AppHarness();
        await using var session = new MeetingSession();

        await session.StartAsync(Options(MeetingSourceKind.Microphone), app.Config);
        // Three seconds is shorter than the six-second segment of the test above, so only
        // StopAsync can caption this audio.
        await Task.Delay(TimeSpan.FromSeconds(3));
        await session.StopAsync();

        Assert.Contains(session.Captions, caption => caption.Original.Contains(AppHarness.Spoken));
    }

    [Fact]
    public async Task MissingSimulationFileThrows()
    {
        await using var app = new AppHarness();
        await using var session = new MeetingSession();
        // StartAsync raises FileNotFoundException for a simulation file that does not exist.
        await Assert.ThrowsAsync<FileNotFoundException>(() => session.StartAsync(Options(MeetingSourceKind.SimulationFile, "/missing.wav"), app.Config));
    }
}
