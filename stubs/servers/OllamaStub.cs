// Stand-in for a local Ollama server: POST /api/generate and GET /api/tags. The reply is computed
// from the prompt: for the polish prompt, the text with immediate repeats and fillers removed,
// capitalised and ended with a full stop; for the translation prompt, the segment marked with the
// target language, e.g. "[ru] hello". Markdown wraps the reply in ** and Echo returns the text
// unchanged, so tests can make the guards reject it.
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Lorbeza.Stubs;

public sealed class OllamaStub : StubServer
{
    private static readonly string[] Fillers = ["ну", "короче", "эээ", "вот"];

    public bool Markdown { get; set; }

    public bool Echo { get; set; }

    /// <summary>Generate address, as AppConfig.OllamaUrl takes it.</summary>
    public string GenerateUrl => Url + "/api/generate";

    protected override async Task HandleAsync(HttpListenerContext context, string body)
    {
        var path = context.Request.Url!.AbsolutePath;
        if (path == "/api/tags" && context.Request.HttpMethod == "GET")
        {
            await ReplyAsync(context, 200, new { models = new[] { new { name = "qwen2.5:3b" } } });
            return;
        }
        if (path != "/api/generate" || context.Request.HttpMethod != "POST")
        {
            await ReplyAsync(context, 404, new { error = "not found" });
            return;
        }
        var prompt = JsonDocument.Parse(body).RootElement.GetProperty("prompt").GetString() ?? "";
        var reply = Answer(prompt);
        await ReplyAsync(context, 200, new { response = Markdown ? $"**{reply}**" : reply, done = true });
    }

    private string Answer(string prompt)
    {
        var translation = Regex.Match(prompt, @"^Translate the following segment from \S+ to (\S+)\..*?\n\n(.*)$", RegexOptions.Singleline);
        if (translation.Success)
        {
            var segment = translation.Groups[2].Value;
            return Echo ? segment : $"[{translation.Groups[1].Value}] {segment}";
        }
        var marker = prompt.LastIndexOf("Текст: ", StringComparison.Ordinal);
        var text = marker < 0 ? prompt : prompt[(marker + "Текст: ".Length)..];
        if (Echo) return text;
        var words = new List<string>();
        foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var bare = word.Trim(',', '.', '!', '?').ToLowerInvariant();
            if (Fillers.Contains(bare)) continue;
            if (words.Count > 0 && words[^1].Trim(',', '.', '!', '?').ToLowerInvariant() == bare) continue;
            words.Add(word);
        }
        var polished = string.Join(' ', words);
        return polished.Length == 0 ? polished : char.ToUpperInvariant(polished[0]) + polished[1..].TrimEnd('.') + ".";
    }
}
