// Stand-in for the WhatsApp Cloud API, written from what Services/WaCloud.SendAsync sends: it takes
// POST {phoneId}/messages with the Bearer token it was started with, keeps each accepted message in
// Messages and answers with a message id; anything wrong gets an error status and error.message.
using System.Collections.Concurrent;
using System.Text.Json;

namespace LocalApis;

public record SentMessage(string PhoneId, string To, string Type, string Text);

public sealed class CloudApiServer(int port, string token) : JsonServer(port)
{
    public ConcurrentQueue<SentMessage> Messages { get; } = new();
    /// <summary>The address to store in the waApiUrl setting.</summary>
    public string Url { get; } = $"http://localhost:{port}/v21.0/";

    protected override (int, string) Handle(string method, string path, string? authorization, string body)
    {
        var parts = path.Trim('/').Split('/');
        if (method != "POST" || parts.Length < 2 || parts[^1] != "messages") return Error(404, "Unknown path");
        if (authorization != "Bearer " + token) return Error(401, "Invalid access token");
        var json = JsonDocument.Parse(body).RootElement;
        if (Str(json, "messaging_product") != "whatsapp") return Error(400, "messaging_product must be whatsapp");
        var to = Str(json, "to");
        if (to is not { Length: >= 8 } || !to.All(char.IsAsciiDigit)) return Error(400, "Invalid 'to' phone number");
        var type = Str(json, "type");
        var text = type switch
        {
            "text" => Str(json.GetProperty("text"), "body"),
            "template" when Str(json.GetProperty("template"), "name") is { Length: > 0 } =>
                json.GetProperty("template").GetProperty("components").EnumerateArray()
                    .Where(c => Str(c, "type") == "body")
                    .SelectMany(c => c.GetProperty("parameters").EnumerateArray())
                    .Select(p => Str(p, "text")).FirstOrDefault(),
            _ => null,
        };
        if (string.IsNullOrEmpty(text)) return Error(400, "Message body is missing");
        Messages.Enqueue(new SentMessage(parts[^2], to, type!, text));
        return (200, JsonSerializer.Serialize(new { messaging_product = "whatsapp", messages = new[] { new { id = "wamid." + Guid.NewGuid().ToString("N") } } }));
    }

    static (int, string) Error(int status, string message) => (status, JsonSerializer.Serialize(new { error = new { message } }));
}
