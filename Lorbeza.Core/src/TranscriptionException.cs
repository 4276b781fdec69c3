namespace Lorbeza.Core;

/// <summary>Ошибка распознавания: worker, модель или входной файл.</summary>
public sealed class TranscriptionException : Exception
{
    public TranscriptionException(string message)
        : base(message)
    {
    }
}
