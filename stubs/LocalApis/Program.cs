// Starts one of the local stand-ins:
//   dotnet run --project stubs/LocalApis -- wacloud [PORT] [TOKEN]
//   dotnet run --project stubs/LocalApis -- ollama [MODEL ...]
using LocalApis;

if (args.FirstOrDefault() == "ollama")
{
    var models = args.Length > 1 ? args[1..] : ["qwen2.5:7b"];
    using var ollama = new OllamaServer(models);
    Console.WriteLine($"Ollama stand-in at http://localhost:11434 with {string.Join(", ", models)}. Ctrl+C stops.");
    await Task.Delay(Timeout.Infinite);
}
var port = args.Length > 1 ? int.Parse(args[1]) : 8090;
var token = args.Length > 2 ? args[2] : "local-test-token-0123456789";
using var server = new CloudApiServer(port, token);
Console.WriteLine($"WhatsApp Cloud API stand-in at {server.Url} (token {token}); put it in the waApiUrl setting. Ctrl+C stops.");
while (true)
{
    while (server.Messages.TryDequeue(out var m)) Console.WriteLine($"{m.PhoneId} -> {m.To} [{m.Type}]: {m.Text}");
    await Task.Delay(500);
}
