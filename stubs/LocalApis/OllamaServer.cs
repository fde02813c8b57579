// Stand-in for a local Ollama server (no registry serves it, and a language model would outgrow
// all its callers), written from Services/MealPlanner's calls: GET /api/tags lists the models it
// was started with; POST /api/generate answers from the request itself with six numbered Arabic
// tips that name the goal and the daily calories written in the prompt.
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LocalApis;

public sealed class OllamaServer(IReadOnlyList<string> models, int port = 11434) : JsonServer(port)
{
    protected override (int, string) Handle(string method, string path, string? authorization, string body)
    {
        if (method == "GET" && path == "/api/tags")
            return (200, JsonSerializer.Serialize(new { models = models.Select(name => new { name }) }));
        if (method != "POST" || path != "/api/generate") return (404, JsonSerializer.Serialize(new { error = "not found" }));
        var request = JsonDocument.Parse(body).RootElement;
        var model = Str(request, "model");
        if (model is null || !models.Contains(model)) return (404, JsonSerializer.Serialize(new { error = $"model '{model}' not found" }));
        var prompt = Str(request, "prompt") ?? "";
        var goal = Regex.Match(prompt, @"هدفه (.+?):") is { Success: true } g ? g.Groups[1].Value : "هدفك";
        var kcal = Regex.Match(prompt, @"السعرات اليومية: (\d+)") is { Success: true } k ? k.Groups[1].Value : "السعرات المحسوبة";
        string[] tips =
        [
            $"التزم بـ {kcal} سعر في اليوم عشان توصل لهدف {goal} من غير حرمان.",
            $"خلي البروتين في كل وجبة عشان تحافظ على عضلك وانت ماشي في {goal}.",
            $"نام من سبع لتمن ساعات، قلة النوم بتزود الجوع وبتأخر {goal}.",
            $"اشرب مية كتير قبل الأكل وبعده، ده بيسهل عليك {goal}.",
            $"تمرن بالحديد أربع مرات في الأسبوع وزود الأوزان بالتدريج مع {goal}.",
            $"اتوزن الصبح على الريق وقارن المتوسط كل أسبوع عشان تتابع {goal}.",
        ];
        return (200, JsonSerializer.Serialize(new { model, response = string.Join("\n", tips.Select((t, i) => $"{i + 1}. {t}")), done = true }));
    }
}
