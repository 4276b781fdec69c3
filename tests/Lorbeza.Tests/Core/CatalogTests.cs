using Lorbeza.Core;

namespace Lorbeza.Tests.Core;

public class CatalogTests
{
    [Fact]
    public void DeviceSelectorResolvesDefaultIndexAndName()
    {
        string[] names = ["Микрофон (USB)", "Headset Mic", "Line In"];
        // Null or "default" (trimmed, any case) gives -1 for the system default device. "#n" is a
        // zero-based index, and an index out of range or negative throws.
        Assert.Equal(-1, DeviceSelector.SelectIndex(null, names));
        Assert.Equal(-1, DeviceSelector.SelectIndex(" Default ", names));
        Assert.Equal(2, DeviceSelector.SelectIndex("#2", names));
        // Any other text is a case-insensitive substring match against the device names, so "usb"
        // finds the Cyrillic-named device.
        Assert.Equal(1, DeviceSelector.SelectIndex("headset", names));
        Assert.Equal(0, DeviceSelector.SelectIndex("usb", names));
        Assert.Throws<DeviceNotFoundException>(() => DeviceSelector.SelectIndex("#3", names));
        Assert.Throws<DeviceNotFoundException>(() => DeviceSelector.SelectIndex("#-1", names));
        Assert.Throws<DeviceNotFoundException>(() => DeviceSelector.SelectIndex("webcam", names));
    }

    [Fact]
    public void DownloadCatalogFindsIgnoringCaseAndUsesKnownTypes()
    {
        // Find ignores case. Ids must be unique and every type must be one the scanner recognises.
        Assert.Equal("sherpa-onnx-whisper-tiny", ModelDownloadCatalog.Find("Whisper-Tiny")!.FolderName);
        Assert.Null(ModelDownloadCatalog.Find("nope"));
        Assert.Equal(ModelDownloadCatalog.Specs.Length, ModelDownloadCatalog.Specs.Select(spec => spec.Id).Distinct().Count());
        Assert.All(ModelDownloadCatalog.Specs, spec => Assert.Contains(spec.Type, new[] { "nemo", "whisper" }));
    }

    [Fact]
    public void SherpaCatalogDetectsModelFoldersByTheirFiles()
    {
        var root = Directory.CreateTempSubdirectory("lorbeza-models-").FullName;
        try
        {
            void Make(string folder, params string[] files)
            {
                Directory.CreateDirectory(Path.Combine(root, folder));
                foreach (var file in files) File.WriteAllText(Path.Combine(root, folder, file), "x");
            }
            // The whisper files use a name prefix and an int8 encoder variant. A folder with only
            // part of the nemo set, or an empty folder, is not a model.
            Make("b-whisper", "tiny-encoder.int8.onnx", "tiny-decoder.onnx", "tiny-tokens.txt");
            Make("a-nemo", "encoder.onnx", "decoder.onnx", "joiner.onnx", "tokens.txt");
            Make("c-half", "encoder.onnx");
            Make("d-empty");

            var models = SherpaModelCatalog.Scan(root);
            // Results are sorted by folder name whatever order the folders were created in, and
            // Directory holds the full path.
            Assert.Equal(new[] { ("a-nemo", "nemo"), ("b-whisper", "whisper") }, models.Select(m => (m.Name, m.Type)));
            Assert.Equal(Path.Combine(root, "a-nemo"), models[0].Directory);
            Assert.Null(SherpaModelCatalog.DetectModelType(Path.Combine(root, "c-half")));
            Assert.Null(SherpaModelCatalog.DetectModelType(Path.Combine(root, "missing")));
            // A missing root yields an empty list instead of throwing.
            Assert.Empty(SherpaModelCatalog.Scan(Path.Combine(root, "missing")));
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void WorkerMessagesParseIntoEvents()
    {
        Assert.IsType<WorkerEvent.Ready>(WorkerMessageParser.Parse("{\"type\":\"ready\"}"));
        Assert.Equal(new WorkerEvent.Fatal("no model"), WorkerMessageParser.Parse("{\"type\":\"fatal\",\"message\":\"no model\"}"));
        Assert.Equal(new WorkerEvent.Result(3, "привет"), WorkerMessageParser.Parse("{\"type\":\"result\",\"id\":3,\"text\":\"привет\"}"));
        Assert.Equal(new WorkerEvent.Error(4, "bad wav"), WorkerMessageParser.Parse("{\"type\":\"error\",\"id\":4,\"message\":\"bad wav\"}"));
        // Worker lines that are not JSON, have an unknown type, are a result with no id, are not a
        // JSON object, or are empty all give null so the caller skips them.
        Assert.Null(WorkerMessageParser.Parse("Loading model..."));
        Assert.Null(WorkerMessageParser.Parse("{\"type\":\"progress\"}"));
        Assert.Null(WorkerMessageParser.Parse("{\"type\":\"result\",\"text\":\"no id\"}"));
        Assert.Null(WorkerMessageParser.Parse("[1,2]"));
        Assert.Null(WorkerMessageParser.Parse(""));
    }
}
