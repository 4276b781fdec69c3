/*
 * Exposes the Lorbeza.Core model catalog to the app by copying each scanned entry into the app's
 * own ModelInfo record; type detection is passed straight through.
 */
using Lorbeza.Core;

namespace Lorbeza.App;

public sealed record ModelInfo(string Name, string Directory, string Type)
{
    public override string ToString() => Name;
}

public static class ModelCatalog
{
    /// <summary>
    /// The array is filled at once, so callers get a fixed list, not a query that rescans each time
    /// it is enumerated.
    /// </summary>
    public static IReadOnlyList<ModelInfo> Scan(string modelsRoot) =>
        SherpaModelCatalog.Scan(modelsRoot)
            .Select(info => new ModelInfo(info.Name, info.Directory, info.Type))
            .ToArray();

    public static string DetectModelType(string directory) =>
        SherpaModelCatalog.DetectModelType(directory);
}
