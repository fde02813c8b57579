/*
 * Keeps the signed-in user and database session id in static state; End closes only a positive
 * session id, and with no user the name is "system" and role checks are false.
 */
using ValtaLin.Data;
using ValtaLin.Services;

namespace ValtaLin.Services;

public static class Auth
{
    public static User Current { get; set; }
    public static long SessionId { get; set; }

    public static void Begin(User u) { Current = u; SessionId = Db.StartSession(u); }
    public static void End() { if (SessionId > 0) Db.EndSession(SessionId); SessionId = 0; Current = null; }

    public static string UserName => Current?.Username ?? "system";
    public static bool IsSuper => Current?.Role == "superadmin";
    public static bool IsAdmin => Current?.Role is "admin" or "superadmin";
}
