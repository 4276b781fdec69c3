/*
 * Dictation modes are immutable records that pair an id, display name, description and ModeEffect
 * with a Builtin flag. A fixed table of five built-in presets is exposed, and Find resolves a
 * preset by its id.
 */
namespace Lorbeza.Core;

/// <summary>
/// Режим диктовки: пресет распознавания, полировки и сохранения встречи.
/// </summary>
public sealed record DictationMode(
    string Id,
    string Name,
    string Description,
    ModeEffect Effect,
    bool Builtin)
{
    /// <summary>
    /// This matches the Id of the first entry in Presets, so Find(DefaultId) returns that preset.
    /// </summary>
    public const string DefaultId = "default";

    /// <summary>
    /// Встроенные пресеты режимов.
    /// </summary>
    public static readonly DictationMode[] Presets =
    {
        new("default", "Обычная диктовка", "Стандартный режим: вставка текста, greedy-распознавание, без полировки.",
            new ModeEffect("ru", "speed", false, true, false, 0.0), true),
        new("meeting", "Совещание", "Длинные записи с сохранением wav и AI-полировкой протокола.",
            new ModeEffect("ru", "speed", true, true, true, 0.0), true),
        new("draft", "Быстрый черновик", "Максимальная скорость: без полировки, короткие вставки.",
            new ModeEffect("ru", "speed", false, true, false, 0.0), true),
        new("accurate", "Точная расшифровка", "Beam search и полировка для важных текстов.",
            new ModeEffect("ru", "accuracy", true, true, true, 0.0), true),
        new("english", "Английская диктовка", "Распознавание английской речи (Whisper).",
            new ModeEffect("en", "speed", false, true, false, 0.0), true),
    };

    /// <summary>
    /// Null, empty or whitespace ids return null without scanning. Other ids use ordinal,
    /// case-sensitive equality over Presets, so "Default" finds nothing and an unknown id also
    /// returns null.
    /// </summary>
    public static DictationMode? Find(string id)
        => string.IsNullOrWhiteSpace(id) ? null
            : Presets.FirstOrDefault(mode => mode.Id == id);
}
