/*
 * Holds a member's subscription terms and payments, deriving the unpaid balance and the days left
 * until End.
 */
namespace ValtaLin.Data;

public record Subscription(long Id, long MemberId, string Type, int Sessions,
                           DateTime Start, DateTime End,
                           decimal Price, decimal Paid, string Trainer,
                           int FrozenDays, int Invites = 0)
{
    public int InvitesLeft { get; init; }

    public decimal Remaining => Price - Paid;

    /// <summary>
    /// Compares dates only, so an End of yesterday yields -1.
    /// </summary>
    public int DaysLeft => (End.Date - DateTime.Today).Days;
}
