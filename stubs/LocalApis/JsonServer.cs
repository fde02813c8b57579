// Shared HTTP loop of the local stand-ins in this folder (WhatsApp Cloud API, Ollama): a
// localhost HttpListener that answers every request with a JSON body.
using System.Net;
using System.Text;
using System.Text.Json;

namespace LocalApis;

public abstract class JsonServer : IDisposable
{
    readonly HttpListener _listener = new();

    protected JsonServer(int port)
    {
        _listener.Prefixes.Add($"http://localhost:{port}/");
        _listener.Start();
        _ = Task.Run(Serve);
    }

    async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            var body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
            (int, string) answer;
            // A body that isn't the JSON the endpoint expects gets a 400 with the reason.
            try { answer = Handle(ctx.Request.HttpMethod, ctx.Request.Url!.AbsolutePath, ctx.Request.Headers["Authorization"], body); }
            catch (Exception ex) { answer = (400, JsonSerializer.Serialize(new { error = new { message = ex.Message } })); }
            var (status, json) = answer;
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            await ctx.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(json));
            ctx.Response.Close();
        }
    }

    protected abstract (int Status, string Json) Handle(string method, string path, string? authorization, string body);

    protected static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    public void Dispose() => _listener.Close();
}
