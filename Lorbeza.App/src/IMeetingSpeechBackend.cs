namespace Lorbeza.App;

/// <summary>Бэкенд озвучки синтетической реплики симуляции встречи.</summary>
public interface IMeetingSpeechBackend : System.IDisposable
{
    /// <summary>Произносит <paramref name="text"/> на языке <paramref name="language"/>.</summary>
    void Speak(string text, string language);

    /// <summary>Прерывает текущую озвучку, если идёт.</summary>
    void Stop();
}
