namespace Lorbeza.App;

/// <summary>Визуальное состояние сферы.</summary>
public enum OrbVisualState
{
    /// <summary>Покой.</summary>
    Idle,

    /// <summary>Запись.</summary>
    Recording,

    /// <summary>Обработка диктовки.</summary>
    Processing,

    /// <summary>Ошибка.</summary>
    Error,

    /// <summary>Диктовка завершена.</summary>
    Done,
}
