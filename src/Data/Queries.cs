/*
 * Immutable records holding report query rows for subscription debts, body measurements, guest
 * invitations and daily money totals; two of them compute a figure from their own amounts.
 */
namespace ValtaLin.Data;

// صفوف التقارير
public record DebtRow(long SubscriptionId, long MemberId, string Code, string Name, string Phone,
    string Type, DateTime End, decimal Price, decimal Paid)
{
    /// <summary>
    /// Recomputed on each read, e.g. Price 300 and Paid 120 give 180; paying more than the price
    /// gives a negative value.
    /// </summary>
    public decimal Remaining => Price - Paid;
}

public record InBodyRow(long Id, long MemberId, DateTime Date, double Weight,
    double FatPct, double Muscle, double Water, double Bmi, string Notes);

public record Invitation(long Id, DateTime At, string Member, string Guest, string? GuestPhone, decimal Fee);
public record DayMoney(DateTime Day, decimal Subscriptions, decimal Sales, decimal Expenses)
{
    /// <summary>
    /// Income minus expenses, e.g. 500 + 200 - 150 = 550.
    /// </summary>
    public decimal Net => Subscriptions + Sales - Expenses;
}
