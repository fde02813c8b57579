/*
 * Carries one attendance entry with the member's code and name; CheckOut may be null.
 */
namespace ValtaLin.Data;

public record AttendanceRow(long Id, long MemberId, string Code, string Name, DateTime CheckIn, DateTime? CheckOut);
