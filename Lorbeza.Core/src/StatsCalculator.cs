namespace Lorbeza.Core;

/// <summary>Счётчики рабочей области «Главная».</summary>
public sealed record HomeStats(
    long WordsTotal,
    long SessionsTotal,
    double AverageWpm,
    double HoursSaved,
    double HoursSpoken);

/// <summary>
/// Чистое вычисление счётчиков «Главной»: слова, сессии, средняя скорость речи и часы,
/// которые сэкономила диктовка по сравнению с набором текста.
/// </summary>
public static class StatsCalculator
{
    public const int DefaultTypingWpm = 200;

    /// <summary>
    /// Вычисляет счётчики. "Hours saved" — часы, нужные на набор того же текста со скоростью
    /// <paramref name="typingWpm"/>, минус фактическое время речи; не бывает отрицательным.
    /// Неположительная скорость заменяется на <see cref="DefaultTypingWpm"/>.
    /// </summary>
    public static HomeStats Compute(
        long wordsTotal,
        long sessionsTotal,
        double speakSeconds,
        int typingWpm)
    {
        var wpm = typingWpm <= 0 ? DefaultTypingWpm : typingWpm;

        // Under one second of speech the average is reported as 0 rather than dividing by a tiny
        // time. For example, 300 words in 120 s gives 150 wpm.
        var averageWpm = speakSeconds > 1 ? wordsTotal / (speakSeconds / 60.0) : 0.0;
        // For example, 1200 words at 200 wpm is 0.1 h typed. With 180 s spoken (0.05 h), 0.05 h is
        // saved.
        var typedHours = (double)wordsTotal / wpm / 60.0;
        var speakHours = speakSeconds / 3600.0;
        var hoursSaved = Math.Max(0.0, typedHours - speakHours);

        return new HomeStats(wordsTotal, sessionsTotal, averageWpm, hoursSaved, speakHours);
    }
}
