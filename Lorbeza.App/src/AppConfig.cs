/*
 * Holds the app's settings as an immutable record, plus static helpers that locate, read and write
 * them as JSON under the local application data folder. Resolve builds the working config: for the
 * first five values, environment variables win over the saved file, which wins over built-in
 * defaults, while the other fields come only from the saved file or defaults. Load tries the
 * current path before the legacy one, and Save writes only to the current path, so saving copies a
 * legacy config into the new location.
 */
using System.Text.Json;

namespace Lorbeza.App;

/// <summary>
/// ModeHotkeys defaults to null here, but Resolve always replaces a missing value with an empty
/// dictionary.
/// </summary>
public sealed record AppConfig(
    string PythonPath,
    string ModelDirectory,
    string WorkerPath,
    string Hotkey,
    string Language,
    string DecodeMode = "speed",
    bool Paste = true,
    bool KeepRecordings = false,
    double MaxRecordSeconds = 0,
    bool AiPolish = false,
    string OllamaUrl = "http://127.0.0.1:11434/api/generate",
    int TypingWpm = 200,
    bool SoundEffects = true,
    int SoundVolume = 55,
    string TranslationUrl = "http://127.0.0.1:11434/api/generate",
    string TranslationModel = "qwen2.5:3b",
    string LicenseEndpoint = "https://licensing.example/api/license",
    string CancelHotkey = "esc",
    string ModeHotkey = "ctrl+alt+m",
    System.Collections.Generic.Dictionary<string, string> ModeHotkeys = null,
    bool HotkeyTapToggle = false)
{
    /// <summary>
    /// NormalizeLanguage falls back to this for every value that is not recognised as English.
    /// </summary>
    public const string DefaultLanguage = "ru";

    /// <summary>Old config location (kept so we can migrate it on first run).</summary>
    public static string LegacyConfigPath => System.IO.Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Lorbeza", "config.json");

    /// <summary>
    /// Sits one folder deeper than LegacyConfigPath, inside the app subfolder rather than directly
    /// under Lorbeza.
    /// </summary>
    public static string ConfigPath => System.IO.Path.Combine(DataDirectory, "config.json");

    public static string DefaultModelDirectory => System.IO.Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
        "Lorbeza", "Models", "sherpa-onnx-giga-am-v2-russian");

    /// <summary>
    /// Все данные приложения (конфиг и прочее) лежат в папке app\ внутри %LocalAppData%\Lorbeza.
    /// </summary>
    public static string DataDirectory => System.IO.Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Lorbeza", "app");

    /// <summary>Env vars win over the config file; otherwise derive sane defaults.</summary>
    public static AppConfig Resolve()
    {
        // May be null when no readable config exists, in which case every ?? chain below falls
        // through to its default.
        var saved = Load();
        var localAppData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
        var pythonPath = System.Environment.GetEnvironmentVariable("DICTPOD_PYTHON")
            ?? saved?.PythonPath
            ?? System.IO.Path.Combine(localAppData, "Lorbeza", "venv", "Scripts", "python.exe");
        var modelDir = System.Environment.GetEnvironmentVariable("DICTPOD_MODEL_DIR")
            ?? saved?.ModelDirectory ?? DefaultModelDirectory;
        var worker = System.Environment.GetEnvironmentVariable("DICTPOD_WORKER")
            ?? saved?.WorkerPath
            ?? System.IO.Path.Combine(System.AppContext.BaseDirectory, "Resources", "stt_worker.py");
        var hotkey = System.Environment.GetEnvironmentVariable("LORBEZA_HOTKEY") ?? saved?.Hotkey ?? "f8";
        // Normalisation runs after the source is chosen, so LORBEZA_LANG="de" yields "ru" even
        // when the saved file says "en".
        var language = NormalizeLanguage(System.Environment.GetEnvironmentVariable("LORBEZA_LANG") ?? saved?.Language);

        // Decode mode has no environment override, and any saved value other than "accuracy"
        // becomes "speed".
        return new AppConfig(pythonPath, modelDir, worker, hotkey, language,
            NormalizeDecodeMode(saved?.DecodeMode),
            Paste: saved?.Paste ?? true,
            KeepRecordings: saved?.KeepRecordings ?? false,
            MaxRecordSeconds: saved?.MaxRecordSeconds ?? 0,
            AiPolish: saved?.AiPolish ?? false,
            OllamaUrl: saved?.OllamaUrl ?? "http://127.0.0.1:11434/api/generate",
            TypingWpm: saved?.TypingWpm ?? 200,
            SoundEffects: saved?.SoundEffects ?? true,
            SoundVolume: saved?.SoundVolume ?? 55,
            TranslationUrl: saved?.TranslationUrl ?? "http://127.0.0.1:11434/api/generate",
            TranslationModel: saved?.TranslationModel ?? "qwen2.5:3b",
            LicenseEndpoint: saved?.LicenseEndpoint ?? "https://licensing.example/api/license",
            CancelHotkey: saved?.CancelHotkey ?? "esc",
            ModeHotkey: saved?.ModeHotkey ?? "ctrl+alt+m",
            ModeHotkeys: saved?.ModeHotkeys ?? new System.Collections.Generic.Dictionary<string, string>(),
            HotkeyTapToggle: saved?.HotkeyTapToggle ?? false);
    }

    public static AppConfig? Load()
    {
        // New config first; fall back to the legacy one.
        foreach (var path in new[] { ConfigPath, LegacyConfigPath })
        {
            // Only IO and JSON errors are swallowed so the next path is tried; other exception
            // types propagate to the caller.
            try
            {
                if (!System.IO.File.Exists(path))
                {
                    continue;
                }

                // Default serializer options are used, so JSON property names are matched
                // case-sensitively against the record's properties.
                var loaded = JsonSerializer.Deserialize<AppConfig>(System.IO.File.ReadAllText(path));
                // A file containing the JSON literal null deserializes to null and falls through
                // to the legacy path.
                if (loaded is not null)
                {
                    return loaded;
                }
            }
            catch (System.IO.IOException)
            {
            }
            catch (JsonException)
            {
            }
        }

        // Reached when neither file exists or neither parses.
        return null;
    }

    public void Save()
    {
        try
        {
            // Creates the app subfolder first so the write does not fail on a first run.
            System.IO.Directory.CreateDirectory(DataDirectory);
            // Replaces the whole file with indented JSON of every property.
            System.IO.File.WriteAllText(ConfigPath,
                JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (System.IO.IOException)
        {
            // Persisting the config is best-effort.
        }
        catch (System.UnauthorizedAccessException)
        {
        }
    }

    public static string NormalizeLanguage(string? language)
    {
        var normalized = language?.Trim().ToLowerInvariant();
        // Trims and lower-cases first, so " English " and "EN" both give "en", while null or "fr"
        // gives "ru".
        return normalized is "en" or "english" ? "en" : DefaultLanguage;
    }

    public static string NormalizeDecodeMode(string? mode)
    {
        // The comparison is exact, so "Accuracy" or " accuracy" maps to "speed".
        return mode == "accuracy" ? "accuracy" : "speed";
    }
}
