using Lorbeza.Core;

namespace Lorbeza.App;

/// <summary>Дикторский текст, цвет точки и состояние сферы по строковому состоянию сессии записи.</summary>
public static class SessionStatePresentation
{
    /// <summary>Описание отображения по строковому состоянию сессии записи.</summary>
    /// <param name="state">Имя состояния, например <c>idle</c>, <c>recording</c>.</param>
    /// <returns>Текст подписи, имя ключа ресурса цвета точки, состояние сферы и признак неопределённого прогресса.</returns>
    public static StatePresentation For(string state)
    {
        // Any state not listed, null included, falls through to the initialising caption instead
        // of throwing. Only that fallback and "processing" show indeterminate progress.
        // "device_lost" and "error" share the error brush and orb and differ only in caption.
        return state switch
        {
            "idle" => new("Готов", "SuccessBrush", OrbVisualState.Idle, false),
            "recording" => new("Запись", "RecordBrush", OrbVisualState.Recording, false),
            "processing" => new("Распознаю…", "WarningBrush", OrbVisualState.Processing, true),
            "device_lost" => new("Микрофон отключён", "ErrorBrush", OrbVisualState.Error, false),
            "error" => new("Ошибка", "ErrorBrush", OrbVisualState.Error, false),
            _ => new("Инициализация…", "TextFaintBrush", OrbVisualState.Idle, true),
        };
    }
}

/// <summary>Результат перевода состояния сессии записи в дикторский текст, точку на экране и сферу.</summary>
/// <param name="Label">Дикторский текст под строковым состоянием.</param>
/// <param name="DotBrushKey">Имя ключа ресурса цвета индикатора-точки.</param>
/// <param name="Orb">Состояние сферы-визуала.</param>
/// <param name="ShowIndeterminateProgress">True только для обработки/инициализации — неопределённый прогресс виден лишь там.</param>
public sealed record StatePresentation(
    string Label,
    string DotBrushKey,
    OrbVisualState Orb,
    bool ShowIndeterminateProgress);
