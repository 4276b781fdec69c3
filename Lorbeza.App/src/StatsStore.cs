using System.IO;
using System.Text.Json;
using Lorbeza.Core;

namespace Lorbeza.App;

/// <summary>Показатели «Статистики» вкладки Главная: суммарные слова и сессии лежат в stats.json каталога данных.</summary>
/// <param name="WordsTotal">Суммарное число продиктованных слов.</param>
/// <param name="SessionsTotal">Суммарное число диктовок (сессий записи).</param>
public sealed record StatsData(long WordsTotal, long SessionsTotal)
{
    /// <summary>Статистика по умолчанию: ноль слов и ноль сессий.</summary>
    public static StatsData Zero => new StatsData(0, 0);
}

/// <summary>Хранилище статистики вкладки Главная в stats.json: чтение устойчиво к отсутствию и повреждению файла.</summary>
public static class StatsStore
{
    /// <summary>
    /// Recomputed on every access, so reads and writes use whatever AppConfig.DataDirectory holds
    /// at call time.
    /// </summary>
    private static string StatsPath => Path.Combine(AppConfig.DataDirectory, "stats.json");

    /// <summary>Читает статистику; нет файла или повреждённый — нули без исключений и без перезаписи файла.</summary>
    public static StatsData Load()
    {
        try
        {
            if (!File.Exists(StatsPath))
            {
                return StatsData.Zero;
            }

            string json = File.ReadAllText(StatsPath);
            // A file that holds the JSON literal null deserialises to null, so it is also treated
            // as zero totals.
            return JsonSerializer.Deserialize<StatsData>(json) ?? StatsData.Zero;
        }
        catch (IOException)
        {
            return StatsData.Zero;
        }
        catch (JsonException)
        {
            return StatsData.Zero;
        }
    }

    /// <summary>Прибавляет к сохранённым суммарным показателям слова и сессии и пишет stats.json; файл повреждён — перезаписывает заново.</summary>
    /// <param name="words">Число слов, прибавляемых к сумме.</param>
    /// <param name="sessions">Число сессий, прибавляемых к сумме.</param>
    public static void Add(long words, long sessions)
    {
        // Write failures are swallowed and the stored totals stay as they were. Example: with 10
        // words and 2 sessions stored, Add(5, 1) writes 15 and 3.
        try
        {
            // Load turns a missing or corrupt file into zeros, so the write below replaces a
            // corrupt file with just this call's increments.
            StatsData current = Load();
            StatsData updated = new StatsData(current.WordsTotal + words, current.SessionsTotal + sessions);
            // Needed before the first write, since the data directory may not exist yet. It does
            // nothing if the directory already exists.
            Directory.CreateDirectory(AppConfig.DataDirectory);
            File.WriteAllText(StatsPath, JsonSerializer.Serialize(updated));
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
