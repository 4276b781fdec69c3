/*
 * Tests ModelLibrary's scan of installed models, its deletion guards, and download and install
 * from a local FileServer. The model folders are built by TestEnvironment. The constructor puts
 * stubs/bin at the front of PATH, so executables there are found before system ones. Archive packs
 * one model folder, plus a random payload, into a tar.bz2 with the tar tool and returns its bytes
 * for the server to send.
 */
using System.Diagnostics;
using System.Net;
using Lorbeza.App;
using Lorbeza.Core;
using Lorbeza.Stubs;

namespace Lorbeza.Tests.App;

public class ModelLibraryTests
{
    /// <summary>Serves one file, with or without byte ranges, like a release download host.</summary>
    private sealed class FileServer(byte[] file, bool ranges) : StubServer
    {
        /// <summary>
        /// Counts 206 replies. Interlocked is used because the server may handle requests
        /// concurrently.
        /// </summary>
        public int RangedRequests;

        protected override async Task HandleAsync(HttpListenerContext context, string body)
        {
            var response = context.Response;
            if (ranges) response.AddHeader("Accept-Ranges", "bytes");
            var range = context.Request.Headers["Range"];
            if (ranges && range is not null)
            {
                // The header must be "bytes=start-end" with both bounds. The end is inclusive, so
                // "bytes=0-1023" returns 1024 bytes.
                var bounds = range["bytes=".Length..].Split('-').Select(long.Parse).ToArray();
                Interlocked.Increment(ref RangedRequests);
                response.StatusCode = 206;
                response.AddHeader("Content-Range", $"bytes {bounds[0]}-{bounds[1]}/{file.Length}");
                await response.OutputStream.WriteAsync(file.AsMemory((int)bounds[0], (int)(bounds[1] - bounds[0] + 1)));
                return;
            }
            response.ContentLength64 = file.Length;
            // A HEAD request gets only the length, with no body.
            if (context.Request.HttpMethod != "HEAD") await response.OutputStream.WriteAsync(file);
        }
    }

    public ModelLibraryTests()
    {
        var shim = Path.Combine(TestEnvironment.RepoRoot, "stubs", "bin");
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        // The prefix check stops the shim directory being added again by each new test-class
        // instance.
        if (!path.StartsWith(shim)) Environment.SetEnvironmentVariable("PATH", shim + Path.PathSeparator + path);
    }

    private static AppConfig ConfigFor(string modelDirectory) =>
        new(TestEnvironment.Python, modelDirectory, "worker.py", "f8", "ru");

    private static byte[] Archive(string folder, int payloadBytes)
    {
        var work = TestEnvironment.TempDirectory();
        var model = TestEnvironment.MakeWhisperModel(work, folder);
        var payload = new byte[payloadBytes];
        // Random bytes barely compress, so the archive stays close to the payload size.
        Random.Shared.NextBytes(payload);
        File.WriteAllBytes(Path.Combine(model, "weights.bin"), payload);
        // The archive is read only after tar has exited.
        using (var tar = Process.Start(new ProcessStartInfo("tar", ["-cjf", "model.tar.bz2", folder]) { WorkingDirectory = work })!) tar.WaitForExit();
        return File.ReadAllBytes(Path.Combine(work, "model.tar.bz2"));
    }

    [Fact]
    public void ScanListsInstalledModelsWithSizesAndDeleteGuardsTheActiveOneAndTheRoot()
    {
        var root = TestEnvironment.TempDirectory();
        var active = TestEnvironment.MakeWhisperModel(root, "active");
        var other = TestEnvironment.MakeWhisperModel(root, "other");
        Directory.CreateDirectory(Path.Combine(root, "notes"));
        var config = ConfigFor(active);

        var models = ModelLibrary.Scan(config);
        // The "notes" folder is not listed. Each model is marked active by comparing it with the
        // config's ModelDirectory. Each fake model has 3 files of "placeholder" text, so its size
        // is 33 bytes.
        Assert.Equal(new[] { ("active", true), ("other", false) }, models.Select(m => (m.Name, m.Active)));
        Assert.All(models, m => Assert.Equal((3, 3 * "placeholder".Length), (m.FileCount, (int)m.SizeBytes)));
        Assert.False(ModelLibrary.IsInstalled(config, ModelDownloadCatalog.Find("whisper-tiny")!));

        // Deleting the active model throws, and so do a folder outside the models root and the
        // root itself. The outside folder is left in place.
        Assert.Throws<IOException>(() => ModelLibrary.Delete(config, models[0]));
        var outside = TestEnvironment.MakeWhisperModel();
        Assert.Throws<IOException>(() => ModelLibrary.Delete(config, models[1] with { Directory = outside }));
        Assert.Throws<IOException>(() => ModelLibrary.Delete(config, models[1] with { Directory = root }));
        Assert.True(Directory.Exists(outside));

        ModelLibrary.Delete(config, models[1]);
        Assert.False(Directory.Exists(other));
        Assert.Single(ModelLibrary.Scan(config));
    }

    [Theory]
    [InlineData(false, 1000)]
    [InlineData(true, 9 * 1024 * 1024)]
    public async Task DownloadInstallsTheModelFolder(bool ranges, int payloadBytes)
    {
        using var server = new FileServer(Archive("sherpa-onnx-test", payloadBytes), ranges);
        var config = ConfigFor(Path.Combine(TestEnvironment.TempDirectory(), "current"));
        var spec = new ModelDownloadSpec("test", "Test", "whisper", server.Url + "/model.tar.bz2", "sherpa-onnx-test", 1, "", false);
        var progress = new List<double>();

        var installed = await ModelLibrary.DownloadAsync(config, spec, new Progress<double>(progress.Add));

        Assert.Equal(Path.Combine(ModelLibrary.ModelsRoot(config), "sherpa-onnx-test"), installed.Directory);
        Assert.Equal("whisper", SherpaModelCatalog.DetectModelType(installed.Directory));
        Assert.Equal(payloadBytes, new FileInfo(Path.Combine(installed.Directory, "weights.bin")).Length);
        Assert.True(ModelLibrary.IsInstalled(config, spec));
        // With range support and a 9 MiB payload the download makes 8 ranged requests. Without
        // ranges it makes none.
        Assert.Equal(ranges ? 8 : 0, server.RangedRequests);
        // Progress<T> reports through a posted callback, so the final 1.0 may arrive after
        // DownloadAsync returns.
        await AppHarness.Until(() => progress.Contains(1.0));
    }
}
