using System.Linq;

namespace Lorbeza.Core;

/// <summary>Установленная модель sherpa-onnx: папка с
/// <c>encoder*</c> + <c>decoder*</c> или <c>joiner-*</c> (*.onnx).</summary>
public sealed record SherpaModelInfo(string Name, string Directory, string Type);

public static class SherpaModelCatalog
{
    /// <summary>
    /// Перечисляет установленные модели, отсортированные по имени каталога. Несуществующий корень
    /// (например, первый запуск) даёт пустой список. Ошибка доступа прерывает сканирование,
    /// найденное до неё возвращается.
    /// </summary>
    public static IReadOnlyList<SherpaModelInfo> Scan(string modelsRoot)
    {
        var found = new List<SherpaModelInfo>();
        try
        {
            if (!Directory.Exists(modelsRoot))
            {
                return found;
            }

            // Paths share the same root, so sorting by full path orders the list by folder name.
            foreach (var path in Directory.EnumerateDirectories(modelsRoot).OrderBy(name => name))
            {
                // Folders that don't look like a model are skipped. An access error inside one
                // folder propagates up and ends the whole scan.
                var type = DetectModelType(path);
                if (type is not null)
                {
                    found.Add(new SherpaModelInfo(
                        Name: Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar)),
                        Directory: path,
                        Type: type));
                }
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }

        return found;
    }

    /// <summary>
    /// Определяет тип модели по её содержимому. nemo-transducer имеет
    /// <c>joiner-*.onnx</c>; модель Whisper — <c>encoder*.onnx</c> + <c>decoder*.onnx</c>.
    /// Папка, не похожая на модель распознавания, даёт <see langword="null"/>.
    /// </summary>
    public static string? DetectModelType(string directory)
    {
        try
        {
            // Only files directly in the folder are read, not subfolders. Name checks ignore case.
            var names = Directory.EnumerateFiles(directory)
                .Select(Path.GetFileName)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // joiner is checked first, so a folder with joiner, encoder and decoder files counts
            // as nemo.
            if (names.Any(name =>
                    name.StartsWith("joiner", StringComparison.OrdinalIgnoreCase) &&
                    name.EndsWith(".onnx", StringComparison.OrdinalIgnoreCase)))
            {
                return "nemo";
            }

            // Names only need to contain "encoder" or "decoder", so quantised variants such as
            // tiny-encoder.int8.onnx also match.
            if (names.Any(name =>
                    name.Contains("encoder", StringComparison.OrdinalIgnoreCase) &&
                    name.EndsWith(".onnx", StringComparison.OrdinalIgnoreCase)) &&
                names.Any(name =>
                    name.Contains("decoder", StringComparison.OrdinalIgnoreCase) &&
                    name.EndsWith(".onnx", StringComparison.OrdinalIgnoreCase)))
            {
                return "whisper";
            }
        }
        catch (IOException)
        {
        }

        return null;
    }
}
