/*
 * Prepares process-wide state before any test runs. A module initializer sends XDG_DATA_HOME to a
 * new temp folder and replaces PYTHONPATH with the repo's python stubs. Helpers then make temp
 * folders, model folders and espeak-ng speech samples. These environment variables are shared, so
 * test parallelisation is turned off.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Lorbeza.Core;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lorbeza.Tests;

/// <summary>
/// Points the app's data directory at a temporary folder and the speech worker at Debian's Python
/// with the sherpa_onnx stand-in, before any test runs.
/// </summary>
public static class TestEnvironment
{
    public const string Python = "/usr/bin/python3";

    /// <summary>
    /// Initialize reads RepoRoot, so a missing Lorbeza.sln throws before any test runs.
    /// </summary>
    public static readonly string RepoRoot = FindRepoRoot();

    public static string WorkerPath => Path.Combine(RepoRoot, "Lorbeza.App", "Resources", "stt_worker.py");

    [ModuleInitializer]
    internal static void Initialize()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("lorbeza-data-").FullName);
        Environment.SetEnvironmentVariable("PYTHONPATH", Path.Combine(RepoRoot, "stubs", "python"));
    }

    public static string TempDirectory(string prefix = "lorbeza-test-") => Directory.CreateTempSubdirectory(prefix).FullName;

    /// <summary>A folder that SherpaModelCatalog sees as a whisper model.</summary>
    public static string MakeWhisperModel(string? root = null, string name = "whisper-test")
    {
        var directory = Path.Combine(root ?? TempDirectory(), name);
        Directory.CreateDirectory(directory);
        // Only these three names are written, each holding the same short text.
        foreach (var file in new[] { "tiny-encoder.onnx", "tiny-decoder.onnx", "tiny-tokens.txt" })
            File.WriteAllText(Path.Combine(directory, file), "placeholder");
        return directory;
    }

    /// <summary>English speech from espeak-ng as a WAV file.</summary>
    public static string SpeechFile(string text, string? path = null)
    {
        path ??= Path.Combine(TempDirectory(), "speech.wav");
        // espeak-ng uses the en-us voice at 160 words per minute, and -w writes WAV to path
        // instead of playing it.
        using var process = Process.Start("espeak-ng", new[] { "-v", "en-us", "-s", "160", "-w", path, text })!;
        process.WaitForExit();
        // A non-zero exit fails the calling test here, rather than later on an unreadable file.
        Assert.Equal(0, process.ExitCode);
        return path;
    }

    public static Task<float[]> SpeechAsync(string text) => WavReader.ReadAsync(SpeechFile(text));

    private static string FindRepoRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test binary's folder; reaching the filesystem root gives null, which
        // throws below.
        while (directory is not null && !File.Exists(Path.Combine(directory.FullName, "Lorbeza.sln")))
            directory = directory.Parent;
        return directory?.FullName ?? throw new InvalidOperationException("Lorbeza.sln not found");
    }
}
