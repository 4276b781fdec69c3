using System.Net.Http;
using System.Text;
using System.Text.Json;
using Lorbeza.Core;

namespace Lorbeza.App;

/// <summary>Перевод диктовки локальной LLM Ollama: POST /api/generate с промптом из <c>TranslationPrompt.Build</c>, ответ очищает <c>TranslationPrompt.Sanitize</c>.</summary>
public sealed class TranslateEngine : IDisposable
{
    /// <summary>
    /// One client per engine with a 20-second limit shared by translation and probe. Hitting the
    /// limit raises TaskCanceledException, which becomes null or false.
    /// </summary>
    private readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>Переводит диктовку; null при ошибке запроса, разбора ответа или отмене.</summary>
    /// <param name="text">Распознанная диктовка (на языке <paramref name="fromLanguage"/>).</param>
    /// <param name="fromLanguage">Язык распознавания.</param>
    /// <param name="toLanguage">Целевой язык перевода.</param>
    /// <param name="endpoint">Адрес POST /api/generate, например http://localhost:11434/api/generate.</param>
    /// <param name="model">Модель Ollama.</param>
    /// <param name="cancellationToken">Прерывание запроса; отмена даёт null.</param>
    public async Task<(string Text, long Milliseconds)?> TranslateAsync(
        string text,
        string fromLanguage,
        string toLanguage,
        string endpoint,
        string model,
        CancellationToken cancellationToken = default)
    {
        string prompt = TranslationPrompt.Build(text, fromLanguage, toLanguage);
        // With stream=false, Ollama returns a single JSON object whose "response" holds the whole
        // text. Temperature 0 keeps the output as repeatable as the model allows.
        string body = JsonSerializer.Serialize(new { model, prompt, stream = false, options = new { temperature = 0.0 } });
        // Elapsed time is a TickCount difference. Unchecked int subtraction stays correct across
        // the counter's wrap.
        int started = Environment.TickCount;
        try
        {
            using HttpResponseMessage response = await _http.PostAsync(
                endpoint,
                new StringContent(body, Encoding.UTF8, "application/json"),
                cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            string content = await response.Content.ReadAsStringAsync(cancellationToken);
            using JsonDocument document = JsonDocument.Parse(content);
            // A body without "response" counts as a failed translation, the same as an HTTP error.
            if (!document.RootElement.TryGetProperty("response", out JsonElement answer))
            {
                return null;
            }

            string? sanitized = TranslationPrompt.Sanitize(answer.GetString(), text);
            // The milliseconds cover sending, waiting, reading and parsing, not just model time.
            return sanitized is null ? null : (sanitized, Environment.TickCount - started);
        }
        catch (HttpRequestException)
        {
            return null;
        }
        catch (TaskCanceledException)
        {
            return null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Проверка доступности Ollama разовым GET по /api/tags.</summary>
    /// <param name="baseUrl">Адрес POST /api/generate или сервера; хвост «/api/generate» отрезается, проба идёт на /api/tags.</param>
    public async Task<bool> ProbeAsync(string baseUrl, CancellationToken cancellationToken = default)
    {
        try
        {
            string root = baseUrl.Replace("/api/generate", string.Empty, StringComparison.OrdinalIgnoreCase);
            using HttpResponseMessage response = await _http.GetAsync(root.TrimEnd('/') + "/api/tags", cancellationToken);
            // Any 2xx status counts as reachable. The body is not read.
            return response.IsSuccessStatusCode;
        }
        catch (HttpRequestException)
        {
            return false;
        }
        catch (TaskCanceledException)
        {
            return false;
        }
    }

    public void Dispose()
    {
        _http.Dispose();
    }
}
