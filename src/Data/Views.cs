/*
 * Immutable records carry rows for the user, login-log, cafeteria, sales and expense screens, and
 * some add computed display strings for role, status, logout and session length.
 */
using System;

namespace ValtaLin.Data;

/// <summary>شخص في شاشة المستخدمين.</summary>
public record User(long Id, string Username, string Role, bool Active)
{
    /// <summary>
    /// Any role other than the two admin values, including null, falls through the discard to the
    /// reception label.
    /// </summary>
    public string RoleText => Role switch
    {
        "superadmin" => "سوبر أدمن",
        "admin"      => "مدير",
        _            => "استقبال",
    };
    public string ActiveText => Active ? "نشط" : "موقوف";
}

/// <summary>صف في سجل الدخول.</summary>
public record SessionRow(long Id, string Username, string Role, DateTime LoginAt,
                         DateTime? LogoutAt, string Machine)
{
    public string RoleText => Role switch
    {
        "superadmin" => "سوبر أدمن",
        "admin"      => "مدير",
        _            => "استقبال",
    };
    /// <summary>
    /// A missing logout reads as still running only if the login was today; an earlier open session
    /// reads as closed without logout.
    /// </summary>
    public string LogoutText => LogoutAt?.ToString("yyyy/MM/dd hh:mm tt")
                                ?? (LoginAt.Date == DateTime.Today ? "🟢 لسه شغال" : "اتقفل من غير خروج");
    public string Duration
    {
        get
        {
            // Open sessions from today run to now, while older open ones end at login, giving zero
            // and the under-a-minute text.
            var end = LogoutAt ?? (LoginAt.Date == DateTime.Today ? DateTime.Now : LoginAt);
            var t = end - LoginAt;
            if (t.TotalMinutes < 1) return "أقل من دقيقة";
            // For 2h05m, TotalHours truncates to 2 and Minutes gives 5; for 45 minutes only the
            // minutes show.
            return t.TotalHours < 1 ? $"{t.Minutes} د" : $"{(int)t.TotalHours} س {t.Minutes} د";
        }
    }
}

/// <summary>صنف في شاشة الكافيتريا.</summary>
public record Product(long Id, string Name, decimal Price, decimal Cost, int Stock);

/// <summary>صف في سجل المبيعات.</summary>
public record SaleRow(long Id, DateTime At, string Product, int Qty, decimal Total,
                      string? Member, string User);

/// <summary>مصروف.</summary>
public record Expense(long Id, DateTime Date, string Category, decimal Amount,
                      string Note, string User);
