namespace Lorbeza.App;

/// <summary>Источник звука записи встречи.</summary>
public enum MeetingSourceKind
{
    /// <summary>Захват своего микрофона.</summary>
    Microphone,

    /// <summary>WASAPI-loopback — системный звук встречи.</summary>
    SystemAudioLoopback,

    /// <summary>Файл L16 (симуляция встречи).</summary>
    SimulationFile,
}
