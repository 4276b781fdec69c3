// Base of the HTTP stand-ins in stubs/servers: an HttpListener on 127.0.0.1 at a free port,
// started and stopped by the tests.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace Lorbeza.Stubs;

public abstract class StubServer : IDisposable
{
    private readonly HttpListener _listener = new();

    protected StubServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    /// <summary>Root address, without a trailing slash.</summary>
    public string Url { get; }

    protected abstract Task HandleAsync(HttpListenerContext context, string body);

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(async () =>
            {
                try
                {
                    using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
                    await HandleAsync(context, await reader.ReadToEndAsync());
                }
                catch (Exception) { context.Response.StatusCode = 500; }
                finally { context.Response.Close(); }
            });
        }
    }

    protected static async Task ReplyAsync(HttpListenerContext context, int status, object payload)
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload);
        await context.Response.OutputStream.WriteAsync(bytes);
    }

    public void Dispose() => _listener.Close();
}
