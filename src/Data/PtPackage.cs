/*
 * Records for a paid personal-training package and a completed session; package status, balance
 * owed, per-session price and progress are all computed from sessions used, price paid and the end
 * date.
 */
using Microsoft.Data.Sqlite;

namespace ValtaLin.Data;

/// <summary>خطّة تدريب شخصي واحدة (حصص مدفوعة لعميل).</summary>
public record PtPackage(long Id, long MemberId, string MemberCode, string MemberName, string? MemberPhone,
                        long TrainerId, string TrainerName, int Sessions, int Used,
                        decimal Price, decimal Paid, DateTime Start, DateTime End, string? Notes)
{
    /// <summary>
    /// Clamped at zero, so 12 used of 10 sessions gives 0, not -2.
    /// </summary>
    public int Left => Math.Max(0, Sessions - Used);
    public string Progress => $"{Used}/{Sessions}";
    public decimal Remaining => Price - Paid;
    public decimal PerSession => Sessions <= 0 ? 0m : Price / Sessions;
    public bool Active => Left > 0 && End.Date >= DateTime.Today;
    /// <summary>
    /// Used-up sessions are checked before the end date, so a finished, expired package shows as
    /// finished.
    /// </summary>
    public string StatusText => Left <= 0 ? "خلصت" : (End.Date < DateTime.Today ? "انتهت مدتها" : $"باقي {Left}");
}

/// <summary>جلسة تدريب تمت فعلاً.</summary>
public record PtSessionRow(long Id, DateTime At, string MemberName, string TrainerName, string? Notes, string? User);
