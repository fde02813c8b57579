/*
 * Records for a gym trainer, with an active or stopped label, and for a trainer's statistics over
 * a period.
 */
using Microsoft.Data.Sqlite;

namespace ValtaLin.Data;

/// <summary>مدرّب الجيم.</summary>
public record Trainer(long Id, string Name, string? Phone, string? Specialty,
                      double CommissionPct, decimal Salary, bool Active, string? PhotoPath)
{
    public string StatusText => Active ? "شغال" : "موقوف";
}

/// <summary>إحصاءات مدرّب لفترة: عدد المشتركين + ما يستحقّه.</summary>
public record TrainerStats(int ActiveClients, int SessionsInPeriod, decimal SessionValue, decimal Commission, decimal Salary)
{
    /// <summary>
    /// SessionValue is not added; Total is commission plus salary only.
    /// </summary>
    public decimal Total => Commission + Salary;
}
