/*
 * Launches WhatsApp chats with a prefilled message and tracks a daily send counter, a spacing
 * delay and message templates, all read from Db settings on every access. Normalize turns raw
 * input into an international digit string, and Open and WaCloud.SendAsync both rely on it. The
 * count lives in the "waCount" setting as a "date|count" pair: SentToday reads it and BumpSent
 * rewrites it. NextGap returns a value between GapSeconds and twice that, inclusive, for example 8
 * to 16. One Random instance serves both NextGap and Spin.
 */
using System.Diagnostics;
using ValtaLin.Data;

namespace ValtaLin.Services;

/// <summary>
/// واتساب بدون API: فتح محادثة برسالة جاهزة عن طريق سكيم
/// whatsapp:// (مباشر لتطبيق سطح المكتب)، ولو فشل بنقعد على
/// واتساب ويب اللي بيفتح المتصفح.
/// اليوزر لازم يضغط إرسال لكل رسالة. الحد اليومي والفاصل العشوائي
/// بيحددوا معدل الإرسال.
/// </summary>
public static class WhatsApp
{
    /// <summary>
    /// Shared by NextGap and Spin.
    /// </summary>
    private static readonly Random Rng = new();

    public static string? Normalize(string phone)
    {
        // Strips everything but digits, so "+20 100-123-4567" becomes "201001234567".
        var digits = new string(phone.Where(char.IsDigit).ToArray());
        // Drops the "00" international dialling prefix, so "00201001234567" becomes
        // "201001234567".
        if (digits.StartsWith("00")) digits = digits[2..];
        // A local 11-digit number such as "01001234567" becomes "201001234567".
        if (digits.StartsWith("01") && digits.Length == 11) digits = "2" + digits;
        // A 10-digit number without its leading zero, such as "1001234567", becomes
        // "201001234567".
        if (digits.StartsWith("1") && digits.Length == 10) digits = "20" + digits;
        // Anything left with fewer than 11 digits is rejected, empty input included. Longer
        // strings pass through unchanged.
        return digits.Length >= 11 ? digits : null;
    }

    /// <summary>يفتح واتساب بالرسالة. useWeb: واتساب ويب بدل سطح المكتب.</summary>
    public static bool Open(string phone, string message, bool useWeb = false)
    {
        var n = Normalize(phone);
        if (n is null) return false;
        // Percent-encodes the message so that newlines, "&" and Arabic text survive inside the
        // query string.
        var txt = Uri.EscapeDataString(message);
        var url = useWeb
            ? $"https://web.whatsapp.com/send?phone={n}&text={txt}"
            : $"whatsapp://send?phone={n}&text={txt}";
        try
        {
            // Shell execution hands the URL to the operating system's handler for that scheme
            // instead of trying to run it as a program.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            return true;
        }
        catch when (!useWeb)
        {
            // The filter only catches failures of the desktop attempt, so the fallback happens at
            // most once. An exception thrown by the web attempt reaches the caller.
            return Open(phone, message, useWeb: true);
        }
    }

    // ====== الحد اليومي ======
    public static int SentToday()
    {
        var v = Db.Setting("waCount", "");
        var parts = v.Split('|');
        // A malformed value or an earlier date reads as zero, which resets the count each day
        // without clearing the setting. A non-numeric count part makes int.Parse throw.
        if (parts.Length != 2 || parts[0] != DateTime.Today.ToString("yyyy-MM-dd")) return 0;
        return int.Parse(parts[1]);
    }

    /// <summary>
    /// On a new day SentToday returns 0, so the first bump stores today's date with a count of 1.
    /// </summary>
    public static void BumpSent() =>
        Db.SetSetting("waCount", $"{DateTime.Today:yyyy-MM-dd}|{SentToday() + 1}");

    /// <summary>صفر أو أقل = بدون حد.</summary>
    public static int DailyLimit
    {
        get
        {
            // A non-numeric setting makes int.Parse throw.
            var n = int.Parse(Db.Setting("waDailyLimit", "0"));
            return n <= 0 ? int.MaxValue : n;
        }
    }

    /// <summary>
    /// An explicitly configured limit of int.MaxValue also reads as unlimited.
    /// </summary>
    public static bool Unlimited => DailyLimit == int.MaxValue;

    public static string QuotaText => Unlimited
        ? $"اتبعت النهارده: {SentToday()} (بدون حد)"
        : $"اتبعت النهارده: {SentToday()} / {DailyLimit}";

    // ====== الفاصل بين الرسائل (عشوائي) ======
    public static int GapSeconds => Math.Max(5, int.Parse(Db.Setting("waGapSeconds", "8")));
    /// <summary>
    /// Negative values are clamped to 0.
    /// </summary>
    public static int BreakEvery => Math.Max(0, int.Parse(Db.Setting("waBreakEvery", "20")));
    /// <summary>
    /// The value is always at least one minute.
    /// </summary>
    public static int BreakMinutes => Math.Max(1, int.Parse(Db.Setting("waBreakMinutes", "5")));

    /// <summary>فاصل عشوائي: من الفاصل لضعفه.</summary>
    public static int NextGap() => Rng.Next(GapSeconds, GapSeconds * 2 + 1);

    /// <summary>[عربي|مصري] بيختار واحد عشوائي من الاختيارات.</summary>
    public static string Spin(string text) =>
        System.Text.RegularExpressions.Regex.Replace(text, @"\[([^\[\]]+)\]", m =>
        {
            var opts = m.Groups[1].Value.Split('|');
            // Each option is equally likely. "[x]" with no pipe just loses its brackets and
            // becomes "x".
            return opts[Rng.Next(opts.Length)];
        });

    // ====== الـ placeholders في التذكير ======
    public static string Fill(string template, AlertRow r) => Spin(template)
        .Replace("{الاسم}", r.Name.Split(' ')[0])
        .Replace("{الاسم_كامل}", r.Name)
        .Replace("{الكود}", r.Code)
        .Replace("{الأيام}", r.End.Year > 2001 ? Math.Max(0, r.DaysLeft).ToString() : "-")
        .Replace("{الانتهاء}", r.EndText)
        .Replace("{المديونية}", r.Remaining.ToString("N0"))
        .Replace("{الجيم}", Db.Setting("gymName", "VALTALIN"));

    /// <summary>رسالة تذكير الانتهاء.</summary>
    public static string ExpiryMessage(string name, DateTime end, int daysLeft, decimal debt)
    {
        // A negative daysLeft gives past-tense wording with the end date, 0 and 1 have fixed
        // wording, and any other value shows the count plus the date.
        var when = daysLeft switch
        {
            < 0 => $"خلص يوم {end:yyyy/MM/dd}",
            0 => "بيخلص النهارده",
            1 => "بيخلص بكره",
            _ => $"هيخلص بعد {daysLeft} أيام ({end:yyyy/MM/dd})",
        };
        // The gym name is fixed here, while Fill reads it from the gymName setting.
        var msg = $"أهلاً كابتن {name} 👋\nاشتراكك في VALTALIN {when}.";
        // Only a positive debt adds this line, and the "0" format drops the decimals, so 150.4
        // shows as 150.
        if (debt > 0) msg += $"\nمتبقي عليك {debt:0} جنيه.";
        return msg + "\nمستنيينك تجدد وتكمل 💪";
    }
}
