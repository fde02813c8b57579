namespace ValtaLin.Data;

/// <summary>مشترك (كود + بيانات).</summary>
public record Member(long Id, string Code, string Name, string? Phone, string? Gender, string? BirthDate, string? PhotoPath, string? Notes);
