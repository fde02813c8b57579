using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using ValtaLin.Data;

namespace ValtaLin.Services;

/// <summary>
/// WhatsApp Cloud API (Meta) — إرسال مباشر من الـ PC ومن رقم الجيم بدون
/// أي موبايل وسيط. البيانات كلها تتقري من الإعدادات في وقت الإرسال.
/// لو فيه اسم template في الإعدادات بيتبعت type="template"، غير كده type="text".
/// </summary>
public static class WaCloud
{
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(30),
    };

    /// <summary>
    /// These read the settings on every access, so edits take effect on the next send without a
    /// restart.
    /// </summary>
    public static string Token => Db.Setting("waApiToken", "");
    public static string PhoneId => Db.Setting("waApiPhoneId", "");
    public static string Template => Db.Setting("waApiTemplate", "");
    public static string Lang => Db.Setting("waApiLang", "ar");
    /// <summary>
    /// The address ends with a slash, so the relative path "{PhoneId}/messages" is added after
    /// the version segment instead of replacing it.
    /// </summary>
    public static string ApiUrl => Db.Setting("waApiUrl", "https://graph.facebook.com/v21.0/");
    /// <summary>
    /// Only lengths are checked here; whether the token and phone ID actually work is decided by
    /// the API.
    /// </summary>
    public static bool Configured => Token.Length > 20 && PhoneId.Length > 5;

    /// <summary>يرجع null لو تم، نص الخطأ لو فشل.</summary>
    public static async Task<string?> SendAsync(string phone, string text, CancellationToken ct)
    {
        var to = WhatsApp.Normalize(phone);
        if (to is null) return "رقم غلط";

        // With a template name set, the whole text becomes the template's single body parameter.
        // Otherwise it goes as plain text with link previews off.
        object body = Template.Length > 0
            ? new
            {
                messaging_product = "whatsapp",
                to,
                type = "template",
                template = new
                {
                    name = Template,
                    language = new { code = Lang },
                    components = new[]
                    {
                        new
                        {
                            type = "body",
                            // Meta ترفض أي سطر جديد جوّه parameter
                            parameters = new[] { new { type = "text", text = text.Replace("\n", " ") } },
                        },
                    },
                },
            }
            : new { messaging_product = "whatsapp", to, type = "text", text = new { preview_url = false, body = text } };

        using var req = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(ApiUrl), $"{PhoneId}/messages"))
        {
            Content = JsonContent.Create(body),
        };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        // Network errors, the 30-second timeout and cancellation through ct come back as the
        // exception message instead of being thrown.
        try
        {
            using var r = await Http.SendAsync(req, ct);
            if (r.IsSuccessStatusCode) return null;
            var raw = await r.Content.ReadAsStringAsync(ct);
            try
            {
                // The error text comes from the response's error.message field. A body that isn't
                // JSON or lacks that field falls back to "HTTP" plus the status code.
                using var doc = JsonDocument.Parse(raw);
                return doc.RootElement.GetProperty("error").GetProperty("message").GetString();
            }
            catch { return $"HTTP {(int)r.StatusCode}"; }
        }
        catch (Exception ex) { return ex.Message; }
    }
}
