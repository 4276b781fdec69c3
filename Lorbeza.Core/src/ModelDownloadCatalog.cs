/*
 * Lists the speech-recognition models offered for download from the sherpa-onnx asr-models
 * releases, and finds one by id. Each spec pairs an archive URL with a folder name, an approximate
 * size in megabytes, a description and a flag for Russian. Its Type uses the same "nemo" and
 * "whisper" values that SherpaModelCatalog.DetectModelType reports for an installed folder.
 */
using System.Linq;

namespace Lorbeza.Core;

/// <summary>Модели для скачивания с официального канала sherpa-onnx.</summary>
public sealed record ModelDownloadSpec(
    string Id,
    string Name,
    string Type,
    string Url,
    string FolderName,
    long SizeMb,
    string Description,
    bool RecommendedForRussian);

public static class ModelDownloadCatalog
{
    /// <summary>
    /// Every entry's Url is this base plus an archive file name.
    /// </summary>
    private const string ReleaseBase =
        "https://github.com/k2-fsa/sherpa-onnx/releases/download/asr-models";

    /// <summary>
    /// Find returns the first match in this array's order, so ids must stay unique ignoring case.
    /// Only giga-am-v2 is marked as recommended for Russian.
    /// </summary>
    public static readonly ModelDownloadSpec[] Specs =
    [
        new(
            Id: "giga-am-v2",
            Name: "GigaAM v2 Russian",
            Type: "nemo",
            Url: ReleaseBase + "/sherpa-onnx-nemo-transducer-giga-am-v2-russian-2025-04-19.tar.bz2",
            FolderName: "sherpa-onnx-giga-am-v2-russian",
            SizeMb: 1500,
            Description:
            "Лучшая модель для русской речи (SberDevices GigaAM, MIT). Пунктуацию не ставит.",
            RecommendedForRussian: true),
        new(
            Id: "whisper-tiny",
            Name: "Whisper Tiny (multilingual)",
            Type: "whisper",
            Url: ReleaseBase + "/sherpa-onnx-whisper-tiny.tar.bz2",
            FolderName: "sherpa-onnx-whisper-tiny",
            SizeMb: 75,
            Description:
            "Лёгкая мультиязычная модель (OpenAI Whisper, MIT). Ставит пунктуацию сама.",
            RecommendedForRussian: false),
        new(
            Id: "whisper-base",
            Name: "Whisper Base (multilingual)",
            Type: "whisper",
            Url: ReleaseBase + "/sherpa-onnx-whisper-base.tar.bz2",
            FolderName: "sherpa-onnx-whisper-base",
            SizeMb: 145,
            Description:
            "Базовая мультиязычная модель: точнее tiny, всё ещё быстрая (OpenAI Whisper, MIT).",
            RecommendedForRussian: false),
        new(
            Id: "whisper-tiny-en",
            Name: "Whisper Tiny English",
            Type: "whisper",
            Url: ReleaseBase + "/sherpa-onnx-whisper-tiny.en.tar.bz2",
            FolderName: "sherpa-onnx-whisper-tiny.en",
            SizeMb: 60,
            Description: "Минимальная английская модель — только для английской речи.",
            RecommendedForRussian: false),
    ];

    /// <summary>
    /// Compares ordinally and ignores case, so "Whisper-Base" finds whisper-base. An unknown id, or
    /// null, returns null.
    /// </summary>
    public static ModelDownloadSpec? Find(string id) =>
        Specs.FirstOrDefault(spec =>
            string.Equals(spec.Id, id, StringComparison.OrdinalIgnoreCase));
}
