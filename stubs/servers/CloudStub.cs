// Stand-in for the maker's cloud. The licence API (/api/license/activate, /api/license/{key},
// /api/license/deactivate) knows no key and refuses every one; it never answers "active". The
// glossary API (/api/glossary, Bearer key) is a real versioned store in memory: GET gives the
// current copy, PUT with base_version stores it and bumps the version, or answers 409 with the
// current copy when the base is stale.
using System.Net;
using System.Text.Json;

namespace Lorbeza.Stubs;

public sealed class CloudStub : StubServer
{
    private readonly object _sync = new();
    private readonly Dictionary<string, (int Version, DateTime UpdatedAt, JsonElement Entries)> _glossaries = new();
    private readonly List<string> _requests = new();

    /// <summary>Licence API address, as AppConfig.LicenseEndpoint takes it.</summary>
    public string LicenseEndpoint => Url + "/api/license";

    /// <summary>"METHOD path body" of every request, oldest first.</summary>
    public IReadOnlyList<string> Requests
    {
        get { lock (_sync) return _requests.ToArray(); }
    }

    protected override async Task HandleAsync(HttpListenerContext context, string body)
    {
        var request = context.Request;
        var path = request.Url!.AbsolutePath;
        lock (_sync) _requests.Add($"{request.HttpMethod} {request.Url.PathAndQuery} {body}".TrimEnd());

        if (path == "/api/license/deactivate")
        {
            await ReplyAsync(context, 200, new { ok = true });
        }
        else if (path.StartsWith("/api/license/", StringComparison.Ordinal))
        {
            await ReplyAsync(context, 404, new { status = "invalid", error = "key not found" });
        }
        else if (path == "/api/glossary")
        {
            await GlossaryAsync(context, body);
        }
        else
        {
            await ReplyAsync(context, 404, new { error = "not found" });
        }
    }

    private async Task GlossaryAsync(HttpListenerContext context, string body)
    {
        var authorization = context.Request.Headers["Authorization"];
        if (authorization is null || !authorization.StartsWith("Bearer ", StringComparison.Ordinal))
        {
            await ReplyAsync(context, 401, new { error = "unauthorized" });
            return;
        }
        var key = authorization["Bearer ".Length..];
        int status = 200;
        object payload;
        lock (_sync)
        {
            var current = _glossaries.TryGetValue(key, out var stored)
                ? stored
                : (0, DateTime.UtcNow, JsonDocument.Parse("[]").RootElement);
            if (context.Request.HttpMethod == "PUT")
            {
                var update = JsonDocument.Parse(body).RootElement;
                if (update.GetProperty("base_version").GetInt32() == current.Item1)
                {
                    current = (current.Item1 + 1, DateTime.UtcNow, update.GetProperty("entries").Clone());
                    _glossaries[key] = current;
                }
                else
                {
                    status = 409;
                }
            }
            payload = new { version = current.Item1, updated_at = current.Item2, entries = current.Item3 };
        }
        await ReplyAsync(context, status, payload);
    }
}
