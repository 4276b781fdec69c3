/*
 * Turns one stdout line from the speech worker into a WorkerEvent, returning null for anything it
 * cannot use.
 */
using System.Text.Json;

namespace Lorbeza.Core;

/// <summary>One line the speech worker writes to stdout.</summary>
public abstract record WorkerEvent
{
    public sealed record Ready : WorkerEvent;

    public sealed record Fatal(string Message) : WorkerEvent;

    public sealed record Result(int Id, string Text) : WorkerEvent;

    public sealed record Error(int Id, string Message) : WorkerEvent;
}

/// <summary>
/// Worker protocol: one JSON object a line with "type" ready, fatal (message), result (id, text)
/// or error (id, message).
/// </summary>
public static class WorkerMessageParser
{
    public static WorkerEvent? Parse(string line)
    {
        try
        {
            using var doc = JsonDocument.Parse(line);
            var root = doc.RootElement;
            // Null results come from non-objects, a missing or unknown type, and invalid JSON. A
            // missing id or a non-integer id also gives null, as does a non-string text or message
            // field, through the caught exceptions.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("type", out var type)) return null;
            // An absent or JSON-null field becomes an empty string, so the line with type result,
            // id 3 and text hi gives Result(3, "hi").
            string Text(string name) => root.TryGetProperty(name, out var value) ? value.GetString() ?? "" : "";
            int Id() => root.GetProperty("id").GetInt32();
            return type.GetString() switch
            {
                "ready" => new WorkerEvent.Ready(),
                "fatal" => new WorkerEvent.Fatal(Text("message")),
                "result" => new WorkerEvent.Result(Id(), Text("text")),
                "error" => new WorkerEvent.Error(Id(), Text("message")),
                _ => null,
            };
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException or KeyNotFoundException or FormatException)
        {
            return null;
        }
    }
}
