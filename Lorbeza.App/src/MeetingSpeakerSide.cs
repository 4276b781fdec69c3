namespace Lorbeza.App;

/// <summary>Сторона речи на встрече.</summary>
public enum MeetingSpeakerSide
{
    /// <summary>Удалённые собеседники.</summary>
    Remote,

    /// <summary>Пользователь.</summary>
    Local,
}
