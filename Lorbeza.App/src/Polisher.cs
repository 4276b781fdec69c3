/*
 * Sends dictated text to a local Ollama server as a generate request with a fixed editing prompt.
 * The answer is returned only when it passes AIPolishGuard. Returns null when the text is not
 * worth sending or on any HTTP, timeout, cancellation or JSON failure. It returns the original
 * text when the guard rejects the answer, so callers can tell an unpolished text from one that was
 * kept as is. Dispose releases the owned HttpClient.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Lorbeza.Core;

namespace Lorbeza.App;

/// Neural polish over a local Ollama server, best-effort: any failure leaves the text untouched.
public sealed class Polisher : IDisposable
{
    /// <summary>
    /// Requests taking longer than 30 seconds throw TaskCanceledException, which becomes a null
    /// result below.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };

    private const string Prompt =
        "Ты редактор устной речи. Удали только повторы и явный мусор. НЕ переписывай текст, НЕ заменяй слова синонимами, НЕ меняй порядок слов. " +
        "Сохрани все остальные слова дословно, их форму и последовательность. Добавь только необходимую пунктуацию. " +
        "Отвечай только самим отредактированным текстом: без вступлений, пояснений, кавычек и Markdown.";

    public async Task<string?> TryPolishAsync(string text, string ollamaUrl, CancellationToken cancellationToken = default)
    {
        if (!TextProcessing.ShouldUseLanguageModel(text))
        {
            return null;
        }

        try
        {
            // With stream set to false, Ollama returns one JSON object whose "response" field
            // holds the full text.
            var payload = JsonSerializer.Serialize(new
            {
                model = "lorbeza-text-1.5b",
                prompt = $"{Prompt}\n\nТекст: {text}",
                stream = false,
            });
            using var content = new StringContent(payload, Encoding.UTF8, "application/json");
            using var response = await _http.PostAsync(ollamaUrl, content, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            if (!doc.RootElement.TryGetProperty("response", out var value))
            {
                return null;
            }

            var polished = value.GetString();
            if (string.IsNullOrWhiteSpace(polished))
            {
                return null;
            }

            return AIPolishGuard.Sane(polished.Trim(), text) ?? text;
        }
        catch (HttpRequestException)
        {
            return null;
        }
        catch (TaskCanceledException)
        {
            // Covers both the client timeout and the caller's token, so cancelling returns null
            // instead of throwing.
            return null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public void Dispose() => _http.Dispose();
}
