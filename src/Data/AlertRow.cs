namespace ValtaLin.Data;

public record AlertRow(long MemberId, string Code, string Name, string Phone,
                        DateTime End, int DaysLeft, decimal Remaining)
{
    /// <summary>
    /// Set only through an initializer and stays zero when omitted.
    /// </summary>
    public int Absent { get; init; }

    // No subscription gives the SQL's 2000-01-01 end, shown as "-" in the grids and in WhatsApp.Fill.
    public string EndText => End.Year > 2001 ? End.ToString("yyyy/MM/dd") : "-";
    public string DaysLeftText => End.Year > 2001 ? DaysLeft.ToString() : "-";
}
