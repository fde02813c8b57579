namespace ValtaLin.Data;

public record AlertRow(long MemberId, string Code, string Name, string Phone,
                        DateTime End, int DaysLeft, decimal Remaining)
{
    /// <summary>
    /// Set only through an initializer and stays zero when omitted.
    /// </summary>
    public int Absent { get; init; }
}
