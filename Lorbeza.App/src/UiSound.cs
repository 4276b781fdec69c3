namespace Lorbeza.App;

/// <summary>Звуки интерфейса.</summary>
public enum UiSound
{
    /// <summary>Старт диктовки.</summary>
    RecordStart,

    /// <summary>Стоп диктовки.</summary>
    RecordStop,

    /// <summary>Старт записи встречи.</summary>
    MeetingStart,
}
