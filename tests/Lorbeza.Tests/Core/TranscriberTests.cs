/*
 * Tests Transcriber against a real Python worker process. Create builds each transcriber from
 * TestEnvironment defaults, and the tests feed it espeak-ng speech or short sample arrays. They
 * then check the returned text, the error messages and how long worker processes live. Workers are
 * counted by scanning /proc command lines for the model path, so these tests depend on Linux.
 */
using Lorbeza.Core;

namespace Lorbeza.Tests.Core;

public class TranscriberTests
{
    /// <summary>
    /// Any argument left out falls back to the TestEnvironment defaults, and each call without a
    /// model makes a fresh model folder; the language is fixed to "en".
    /// </summary>
    private static Transcriber Create(string? model = null, string python = TestEnvironment.Python, string? worker = null) =>
        new(python, worker ?? TestEnvironment.WorkerPath, new WorkerPreferences(model ?? TestEnvironment.MakeWhisperModel(), "whisper", "en"));

    [Fact]
    public async Task SpeechComesBackAsTextAndRequestsAnswerInOrder()
    {
        await using var transcriber = Create();
        // Both requests start before either is awaited, so the asserts check that each answer
        // reaches the request that asked for it.
        var numbers = transcriber.TranscribeAsync(await TestEnvironment.SpeechAsync("one two three"));
        var yes = transcriber.TranscribeAsync(await TestEnvironment.SpeechAsync("yes"));

        Assert.Contains("two three", await numbers);
        Assert.Equal("yes", await yes);
    }

    [Fact]
    public async Task EmptySamplesNeverStartTheWorkerAndMissingPiecesThrow()
    {
        await using var idle = Create(python: "/missing/python");
        // A nonexistent Python path still yields "" for no samples, which shows empty input never
        // launches a worker.
        Assert.Equal("", await idle.TranscribeAsync([]));

        // Two non-zero samples are enough to force a launch, so each missing path must be named in
        // the exception message.
        float[] tone = [0.1f, 0.2f];
        await using var noPython = Create(python: "/missing/python");
        Assert.Contains("Python", (await Assert.ThrowsAsync<TranscriptionException>(() => noPython.TranscribeAsync(tone))).Message);
        await using var noWorker = Create(worker: "/missing/worker.py");
        Assert.Contains("Worker", (await Assert.ThrowsAsync<TranscriptionException>(() => noWorker.TranscribeAsync(tone))).Message);
        await using var noModel = Create(model: "/missing/model");
        Assert.Contains("Model", (await Assert.ThrowsAsync<TranscriptionException>(() => noModel.TranscribeAsync(tone))).Message);
    }

    [Fact]
    public async Task WorkerThatCannotBuildItsRecogniserFailsThePendingRequestAndExits()
    {
        // The empty folder has none of the model files, so the worker cannot build its recogniser.
        var model = TestEnvironment.TempDirectory();
        await using var transcriber = Create(model: model);
        var error = await Assert.ThrowsAsync<TranscriptionException>(() => transcriber.TranscribeAsync(new float[1600]));
        Assert.Contains("Model load failed", error.Message);

        // The transcriber stays alive and never closes the worker's stdin.
        int Workers() => Directory.GetDirectories("/proc").Count(process =>
        {
            // Processes can vanish or be unreadable during the scan, so those errors count as no
            // match.
            try { return File.ReadAllText(Path.Combine(process, "cmdline")).Contains(model); }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        });
        // Exactly one worker outlives the failed request, and it must then exit on its own.
        Assert.Equal(1, Workers());
        await Lorbeza.Tests.App.AppHarness.Until(() => Workers() == 0, 15);

        // A request right after a fatal report gets a new worker in place of the failed one, and
        // the failed one's exit leaves the new one in the transcriber's hands.
        await using var retry = Create(model: model);
        await Assert.ThrowsAsync<TranscriptionException>(() => retry.TranscribeAsync(new float[1600]));
        // Same path, now filled with model files, so the next request can succeed.
        TestEnvironment.MakeWhisperModel(Path.GetDirectoryName(model), Path.GetFileName(model));
        Assert.Equal("yes", await retry.TranscribeAsync(await TestEnvironment.SpeechAsync("yes")));
        // Six seconds gives the failed worker time to exit; a count of one shows its exit left the
        // replacement running.
        await Task.Delay(TimeSpan.FromSeconds(6));
        Assert.Equal(1, Workers());
        // Disposed before scope end so the final wait can check that disposal stops every worker.
        await retry.DisposeAsync();
        await Lorbeza.Tests.App.AppHarness.Until(() => Workers() == 0, 5);
    }

    [Fact]
    public async Task RestartLeavesAWorkerThatAnswers()
    {
        await using var transcriber = Create();
        await transcriber.RestartAsync();
        Assert.Equal("yes", await transcriber.TranscribeAsync(await TestEnvironment.SpeechAsync("yes")));
    }
}
