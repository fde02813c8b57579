/*
 * Static data layer over one SQLite file. It stores gym members, subscriptions, attendance,
 * payments, shop sales, expenses, invitations, users and login sessions, trainers and
 * personal-training packages. Nearly every method opens its own connection through Open, runs
 * parameterized SQL, maps the rows into records and disposes the connection, so the database file
 * and the static path fields are the only shared state. Init must run first: it creates the
 * folders, tables and indexes, adds any missing columns, and seeds a first user. Money changes on
 * subscriptions, packages and visitors also append Payments rows, and MoneyByDay later totals
 * those rows per day.
 */
using Microsoft.Data.Sqlite;
using System.IO;
using System.Security.Cryptography;

namespace ValtaLin.Data;

/// <summary>
/// Holds no instance state; every member is static and works on the file at DbPath.
/// </summary>
public static class Db
{
    /// <summary>Where the app keeps its database. Local AppData folder works from any install location
    /// (USB, Program Files, network share) because it never needs admin rights to write there.
    /// If a folder named "data" sits next to the app, that one is used instead — handy for a "portable"
    /// install on a USB stick or an existing PC.</summary>
    public static readonly string Folder =
        System.Environment.GetEnvironmentVariable("VALTALIN_DATA") is { Length: > 0 } envDir ? envDir
        : Directory.Exists(Path.Combine(AppContext.BaseDirectory, "data"))
            ? Path.Combine(AppContext.BaseDirectory, "data")
            : Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "ValtaLin");

    /// <summary>
    /// C# runs static field initializers in textual order, so Folder is already set when these
    /// three paths are built from it.
    /// </summary>
    public static readonly string PhotosFolder = Path.Combine(Folder, "Photos");
    public static readonly string BackupFolder = Path.Combine(Folder, "Backups");
    public static readonly string DbPath       = Path.Combine(Folder, "gym.db");

    private const string MemberCols = "Id,Code,Name,Phone,Gender,BirthDate,PhotoPath,Notes";
    /// <summary>
    /// Ranks each member's subscriptions by EndDate, newest first, with the higher Id winning a
    /// tie; rn=1 is the member's latest subscription. ExpiredBetween, MemberIdsByStatus,
    /// DebtsByMember and Recipients prepend it, and AtRisk and Birthdays inline the same text.
    /// </summary>
    private const string LatestSubCte = """
        WITH latest AS (
          SELECT s.*, ROW_NUMBER() OVER (PARTITION BY s.MemberId ORDER BY s.EndDate DESC, s.Id DESC) AS rn
          FROM Subscriptions s)
        """;

    /// <summary>
    /// This is true for the "data" folder and for any VALTALIN_DATA path under the app directory.
    /// That variable, when non-empty, takes priority over both other locations.
    /// </summary>
    public static bool Portable => Folder.StartsWith(AppContext.BaseDirectory, System.StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Holds only the file path, so every Open points at the same database file.
    /// </summary>
    private static string Cs => $"Data Source={DbPath}";

    /// <summary>Every query opens its own connection.</summary>
    private static SqliteConnection Open()
    {
        // The caller owns the returned connection and must dispose it; nothing here keeps a
        // connection between calls.
        var c = new SqliteConnection(Cs);
        c.Open();
        using var pr = c.CreateCommand();
        // SQLite's foreign_keys setting applies per connection, so it is turned on in every Open;
        // the schema's ON DELETE CASCADE and SET NULL clauses depend on it. journal_mode=WAL is
        // stored in the file, and busy_timeout makes a statement wait up to 5000 ms for another
        // connection's lock before failing.
        pr.CommandText = "PRAGMA foreign_keys=ON; PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; PRAGMA busy_timeout=5000;";
        pr.ExecuteNonQuery();
        return c;
    }

    /// <summary>
    /// Directory.CreateDirectory also creates missing parent folders, so creating PhotosFolder
    /// makes Folder exist before Open creates gym.db inside it.
    /// </summary>
    public static void Init()
    {
        Directory.CreateDirectory(PhotosFolder);
        Directory.CreateDirectory(BackupFolder);
        using var c = Open();
        Exec(c, """
        CREATE TABLE IF NOT EXISTS Members(
          Id INTEGER PRIMARY KEY AUTOINCREMENT,
          Code TEXT NOT NULL UNIQUE,
          Name TEXT NOT NULL,
          Phone TEXT NOT NULL DEFAULT '',
          Gender TEXT NOT NULL DEFAULT 'Ø°ÙƒØ±',
          BirthDate TEXT, PhotoPath TEXT, Notes TEXT,
          CreatedAt TEXT NOT NULL DEFAULT (datetime('now','localtime')));
        CREATE TABLE IF NOT EXISTS Subscriptions(
          Id INTEGER PRIMARY KEY AUTOINCREMENT,
          MemberId INTEGER NOT NULL REFERENCES Members(Id) ON DELETE CASCADE,
          Type TEXT NOT NULL, Sessions INTEGER NOT NULL DEFAULT 0,
          StartDate TEXT NOT NULL, EndDate TEXT NOT NULL,
          Price REAL NOT NULL DEFAULT 0, Paid REAL NOT NULL DEFAULT 0,
          Trainer TEXT, FrozenDays INTEGER NOT NULL DEFAULT 0,
          CreatedAt TEXT NOT NULL DEFAULT (datetime('now','localtime')));
        CREATE TABLE IF NOT EXISTS Attendance(
          Id INTEGER PRIMARY KEY AUTOINCREMENT,
          MemberId INTEGER NOT NULL REFERENCES Members(Id) ON DELETE CASCADE,
          CheckIn TEXT NOT NULL, CheckOut TEXT);
        CREATE TABLE IF NOT EXISTS MealPlans(
          Id INTEGER PRIMARY KEY AUTOINCREMENT,
          MemberId INTEGER REFERENCES Members(Id) ON DELETE SET NULL,
          Weight REAL, Height REAL, Age INTEGER, Goal TEXT, Tier TEXT, PhotoPath TEXT,
          PlanText TEXT NOT NULL,
          CreatedAt TEXT NOT NULL DEFAULT (datetime('now','localtime')));
        CREATE INDEX IF NOT EXISTS IX_Att_CheckIn ON Attendance(CheckIn);
        CREATE INDEX IF NOT EXISTS IX_Sub_Member ON Subscriptions(MemberId);
        """);
        // InitExtra runs after the core tables because it alters Subscriptions and Members and
        // creates tables that reference them. It also creates Settings, which the migration lines
        // below read. InitTrainers needs Members for its foreign key.
        InitExtra(c);
        InitTrainers(c);
        // One-time migration: old DBs had a 40/day WhatsApp cap — out with it.
        if (Setting("mig_waUnlimited", "") == "") { if (Setting("waDailyLimit", "0") == "40") SetSetting("waDailyLimit", "0"); SetSetting("mig_waUnlimited", "1"); }
        // Each migration writes its marker key even when the old value differs, so it runs at most
        // once per database. It replaces only the exact old value (for example "20" becomes "8")
        // and leaves any other stored value alone.
        if (Setting("mig_waFaster", "") == "") { if (Setting("waGapSeconds", "8") == "20") SetSetting("waGapSeconds", "8"); SetSetting("mig_waFaster", "1"); }
    }

    /// <summary>
    /// Runs on the caller's connection, so last_insert_rowid and transactions started on that
    /// connection apply to it. A null value is bound as DBNull and stored as SQL NULL.
    /// </summary>
    private static void Exec(SqliteConnection c, string sql, params (string, object?)[] ps)
    {
        using var cmd = c.CreateCommand(); cmd.CommandText = sql;
        foreach (var (n, v) in ps) cmd.Parameters.AddWithValue(n, v ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }
    /// <summary>
    /// Produces the same "yyyy-MM-dd" text that SQLite's date() returns, so comparisons such as
    /// date(CheckIn)=$d and BETWEEN work as plain string comparisons.
    /// </summary>
    private static string D(DateTime d)  => d.ToString("yyyy-MM-dd");
    /// <summary>
    /// Matches the "yyyy-MM-dd HH:mm:ss" text of datetime('now','localtime'), so values written
    /// from C# and defaults written by SQLite sort together.
    /// </summary>
    private static string DT(DateTime d) => d.ToString("yyyy-MM-dd HH:mm:ss");

    /// <summary>
    /// Column ordinals must follow the select order
    /// Id,Code,Name,Phone,Gender,BirthDate,PhotoPath,Notes; only the last three may be NULL.
    /// SearchMembers, GetMemberByCode and ExpiredMembers reuse it.
    /// </summary>
    private static Member ReadMember(SqliteDataReader r) => new(
        r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4),
        r.IsDBNull(5) ? null : r.GetString(5), r.IsDBNull(6) ? null : r.GetString(6), r.IsDBNull(7) ? null : r.GetString(7));

    // ---- Members ----
    public static List<Member> SearchMembers(string q)
    {
        using var c = Open(); using var cmd = c.CreateCommand();
        q = q.Trim();
        // كود النادي أرقام بس. لو البحث كله أرقام وأقل من 5 خانات: يطابق الكود بالظبط بس،
        // ولو أطول: الكود أو رقم التليفون.
        // أي بحث فيه حرف أو مسافة بيدور في الاسم (أو الكود بالظبط) مهما كان طوله.
        bool allDigits = q.Length > 0 && q.All(char.IsDigit);
        // Examples: "" lists the newest 300 members by Id; "123" returns only Code "123";
        // "0100123" matches that exact code, any phone containing it, or codes starting with it,
        // with the exact code first; "Ali" matches names containing it, listing names that start
        // with it first.
        if (q.Length == 0)
            cmd.CommandText = "SELECT Id,Code,Name,Phone,Gender,BirthDate,PhotoPath,Notes FROM Members ORDER BY Id DESC LIMIT 300";
        else if (allDigits && q.Length < 5)
            cmd.CommandText = "SELECT Id,Code,Name,Phone,Gender,BirthDate,PhotoPath,Notes FROM Members WHERE Code=$exact LIMIT 300";
        else if (allDigits)
            cmd.CommandText = "SELECT Id,Code,Name,Phone,Gender,BirthDate,PhotoPath,Notes FROM Members WHERE Code=$exact OR Phone LIKE $q OR Code LIKE $prefix ORDER BY (Code=$exact) DESC, Id DESC LIMIT 300";
        else
            cmd.CommandText = "SELECT Id,Code,Name,Phone,Gender,BirthDate,PhotoPath,Notes FROM Members WHERE Name LIKE $q OR Code=$exact ORDER BY (Name LIKE $prefix) DESC, Name LIMIT 300";
        // All three parameters are bound whatever branch was chosen; each SQL text uses only the
        // subset it names.
        cmd.Parameters.AddWithValue("$q", $"%{q}%");
        cmd.Parameters.AddWithValue("$prefix", q + "%");
        cmd.Parameters.AddWithValue("$exact", q);
        using var r = cmd.ExecuteReader();
        var list = new List<Member>();
        while (r.Read()) list.Add(ReadMember(r));
        return list;
    }

    public static Member? GetMemberByCode(string code)
    {
        using var c = Open(); using var cmd = c.CreateCommand();
        // Code is UNIQUE in the schema, so this returns at most one row. The input is trimmed to
        // match how codes are compared.
        cmd.CommandText = "SELECT Id,Code,Name,Phone,Gender,BirthDate,PhotoPath,Notes FROM Members WHERE Code=$c";
        cmd.Parameters.AddWithValue("$c", code.Trim());
        using var r = cmd.ExecuteReader();
        return r.Read() ? ReadMember(r) : null;
    }

    public static string NextCode()
    {
        using var c = Open(); using var cmd = c.CreateCommand();
        // Only codes that start with a digit are considered, and CAST keeps their leading digits.
        // With codes "7", "12" and "A3" the result is "13"; with no numeric codes it is "1".
        cmd.CommandText = "SELECT COALESCE(MAX(CAST(Code AS INTEGER)),0)+1 FROM Members WHERE Code GLOB '[0-9]*'";
        return Convert.ToInt64(cmd.ExecuteScalar()).ToString();
    }

    public static long SaveMember(Member m)
    {
        // نسخة العرض: 90 مشترك بالكتير
        const int DemoLimit = 90;
        // The cap applies only to inserts (Id 0) and counts all members through Stats, which uses
        // its own connection. With 90 members already stored, a new one throws and nothing is
        // written; edits to existing members still pass.
        if (m.Id == 0 && Stats().Members >= DemoLimit)
            throw new InvalidOperationException($"نسخة العرض فيها حد أقصى {DemoLimit} مشترك.\nكلمنا عشان تاخد النسخة الكاملة ✔");
        using var c = Open();
        // One parameter array serves both statements; the INSERT ignores $id.
        var ps = new[] { ("$code", (object?)m.Code), ("$name", m.Name), ("$phone", m.Phone), ("$g", m.Gender),
                         ("$b", m.BirthDate), ("$p", m.PhotoPath), ("$n", m.Notes), ("$id", m.Id) };
        if (m.Id == 0)
        {
            Exec(c, "INSERT INTO Members(Code,Name,Phone,Gender,BirthDate,PhotoPath,Notes) VALUES($code,$name,$phone,$g,$b,$p,$n)", ps);
            // last_insert_rowid is per connection, so it has to be read on c, the connection that
            // ran the INSERT.
            using var cmd = c.CreateCommand(); cmd.CommandText = "SELECT last_insert_rowid()";
            return (long)cmd.ExecuteScalar()!;
        }
        Exec(c, "UPDATE Members SET Code=$code,Name=$name,Phone=$phone,Gender=$g,BirthDate=$b,PhotoPath=$p,Notes=$n WHERE Id=$id", ps);
        return m.Id;
    }

    public static void DeleteMember(long id)
    {
        using var c = Open();
        // Because Open enables foreign keys, this cascades to the member's Subscriptions,
        // Attendance, InBody and PtPackages rows (and through packages to PtSessions). Payments,
        // Sales, Invitations and MealPlans keep their rows with MemberId set to NULL.
        Exec(c, "DELETE FROM Members WHERE Id=$id", ("$id", id));
    }

    // ---- Subscriptions ----
    public static List<Subscription> GetSubscriptions(long memberId)
    {
        using var c = Open(); using var cmd = c.CreateCommand();
        // The last column is Invites minus the invitation rows tied to this subscription. Rows are
        // newest EndDate first, and UseInvitation relies on that order when it takes the first
        // match.
        cmd.CommandText = """
            SELECT s.Id,s.MemberId,s.Type,s.Sessions,s.StartDate,s.EndDate,s.Price,s.Paid,s.Trainer,s.FrozenDays,s.Invites,
                   s.Invites - (SELECT COUNT(*) FROM Invitations i WHERE i.SubscriptionId=s.Id)
            FROM Subscriptions s WHERE s.MemberId=$m ORDER BY s.EndDate DESC
            """;
        cmd.Parameters.AddWithValue("$m", memberId);
        using var r = cmd.ExecuteReader();
        var list = new List<Subscription>();
        // Price and Paid are stored as REAL, read as double and cast to decimal. InvitesLeft is
        // floored at 0: with Invites 3 and 5 linked invitations it reads 0, not -2.
        while (r.Read()) list.Add(new Subscription(r.GetInt64(0), r.GetInt64(1), r.GetString(2), r.GetInt32(3),
            DateTime.Parse(r.GetString(4)), DateTime.Parse(r.GetString(5)), (decimal)r.GetDouble(6), (decimal)r.GetDouble(7),
            r.IsDBNull(8) ? null : r.GetString(8), r.GetInt32(9), r.GetInt32(10)) { InvitesLeft = Math.Max(0, r.GetInt32(11)) });
        return list;
    }

    public static void AddSubscription(Subscription s)
    {
        using var c = Open();
        // Invites is clamped to zero or more before storing. Dates are written date-only through
        // D.
        Exec(c, "INSERT INTO Subscriptions(MemberId,Type,Sessions,StartDate,EndDate,Price,Paid,Trainer,Invites) VALUES($m,$t,$s,$a,$b,$p,$pd,$tr,$inv)",
            ("$m", s.MemberId), ("$t", s.Type), ("$s", s.Sessions), ("$a", D(s.Start)), ("$b", D(s.End)), ("$p", (double)s.Price), ("$pd", (double)s.Paid), ("$tr", s.Trainer), ("$inv", Math.Max(0, s.Invites)));
        // last_insert_rowid() inside VALUES is evaluated before the Payments row exists, so it
        // yields the subscription just inserted on this connection. No payment row is logged when
        // Paid is 0.
        if (s.Paid > 0) Exec(c, "INSERT INTO Payments(MemberId,SubscriptionId,Amount,Kind,UserName) VALUES($m,last_insert_rowid(),$a,'اشتراك',$u)",
            ("$m", s.MemberId), ("$a", (double)s.Paid), ("$u", Services.Auth.UserName));
    }

    public static void UpdateSubscription(Subscription s)
    {
        using var c = Open();
        // Diff the paid amount so the payments log records only the change, on the day it is made.
        using var old = c.CreateCommand();
        old.CommandText = "SELECT Paid FROM Subscriptions WHERE Id=$id";
        old.Parameters.AddWithValue("$id", s.Id);
        // Reads the old Paid value before the UPDATE overwrites it. A missing row gives null,
        // which becomes 0.
        decimal prev = Convert.ToDecimal(old.ExecuteScalar() ?? 0d);
        Exec(c, "UPDATE Subscriptions SET Type=$t,Sessions=$s,StartDate=$a,EndDate=$b,Price=$p,Paid=$pd,Trainer=$tr,Invites=$inv WHERE Id=$id",
            ("$t", s.Type), ("$s", s.Sessions), ("$a", D(s.Start)), ("$b", D(s.End)), ("$p", (double)s.Price), ("$pd", (double)s.Paid), ("$tr", s.Trainer), ("$inv", Math.Max(0, s.Invites)), ("$id", s.Id));
        // Only the difference is logged, with a different Kind label for each sign. Example: Paid
        // 200 changed to 350 logs +150; changed to 100 logs -100; unchanged logs nothing.
        decimal delta = s.Paid - prev;
        if (delta != 0) Exec(c, "INSERT INTO Payments(MemberId,SubscriptionId,Amount,Kind,UserName) VALUES($m,$id,$a,$k,$u)",
            ("$m", s.MemberId), ("$id", s.Id), ("$a", (double)delta), ("$k", delta > 0 ? "تعديل اشتراك" : "تصحيح مبلغ"), ("$u", Services.Auth.UserName));
    }

    public static void DeleteSubscription(long id)
    {
        using var c = Open();
        // Payments rows that name this subscription stay, because Payments.SubscriptionId has no
        // foreign key, so they still count in MoneyByDay. Invitations linked through the added
        // SubscriptionId column get NULL.
        Exec(c, "DELETE FROM Subscriptions WHERE Id=$id", ("$id", id));
    }

    /// <summary>
    /// Paid never goes above Price, and the payment is logged first so it records only what Paid
    /// takes: with Price 500 and Paid 400, paying 150 stores 500 and logs 100. The payment row is
    /// built from the subscription row, so an unknown subId logs nothing.
    /// </summary>
    public static void PayDebt(long subId, decimal amount)
    {
        using var c = Open();
        Exec(c, "INSERT INTO Payments(MemberId,SubscriptionId,Amount,Kind,UserName) SELECT MemberId,Id,MIN($a,Price-Paid),'سداد مديونية',$u FROM Subscriptions WHERE Id=$id", ("$a", (double)amount), ("$id", subId), ("$u", Services.Auth.UserName));
        Exec(c, "UPDATE Subscriptions SET Paid=MIN(Price,Paid+$a) WHERE Id=$id", ("$a", (double)amount), ("$id", subId));
    }

    public static void Freeze(long subId, int days)
    {
        using var c = Open();
        // Shifts EndDate by the given number of days using SQLite date arithmetic and keeps a
        // running total in FrozenDays. Example: days 7 moves EndDate a week later and adds 7 to
        // FrozenDays.
        Exec(c, "UPDATE Subscriptions SET EndDate=date(EndDate,'+'||$d||' days'), FrozenDays=FrozenDays+$d WHERE Id=$id",
            ("$d", days), ("$id", subId));
    }

    public static int SessionsUsed(long memberId, DateTime from, DateTime to)
    {
        using var c = Open(); using var cmd = c.CreateCommand();
        // Counts attendance rows, not distinct days, so two check-ins on one day count as 2. Both
        // ends of the range are inclusive because the comparison uses date(CheckIn).
        cmd.CommandText = "SELECT COUNT(*) FROM Attendance WHERE MemberId=$m AND date(CheckIn) BETWEEN $a AND $b";
        cmd.Parameters.AddWithValue("$m", memberId); cmd.Parameters.AddWithValue("$a", D(from)); cmd.Parameters.AddWithValue("$b", D(to));
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    // ---- Attendance ----
    /// <summary>Returns (checkedIn, row): if today's check-in is still open & not yet checked out → checkout; else create.</summary>
    public static (bool CheckedIn, AttendanceRow Row) Scan(Member m)
    {
        using var c = Open(); using var cmd = c.CreateCommand();
        // Looks only at today's open check-in. A row left open on an earlier day is ignored, so
        // the next scan starts a new check-in.
        cmd.CommandText = "SELECT Id FROM Attendance WHERE MemberId=$m AND date(CheckIn)=$d AND CheckOut IS NULL ORDER BY Id DESC LIMIT 1";
        cmd.Parameters.AddWithValue("$m", m.Id); cmd.Parameters.AddWithValue("$d", D(DateTime.Today));
        var open = cmd.ExecuteScalar();
        var now = DateTime.Now;
        // ExecuteScalar returns a long for an INTEGER column and null when no row matches, which
        // sends control to the insert branch.
        if (open is long id)
        {
            Exec(c, "UPDATE Attendance SET CheckOut=$t WHERE Id=$id", ("$t", DT(now)), ("$id", id));
            // Reuses cmd: $m and $d are still bound and $id is added, so the same command reads
            // back the original check-in time.
            cmd.CommandText = "SELECT CheckIn FROM Attendance WHERE Id=$id"; cmd.Parameters.AddWithValue("$id", id);
            var checkIn = DateTime.Parse((string)cmd.ExecuteScalar()!);
            return (false, new AttendanceRow(id, m.Id, m.Code, m.Name, checkIn, now));
        }
        Exec(c, "INSERT INTO Attendance(MemberId,CheckIn) VALUES($m,$t)", ("$m", m.Id), ("$t", DT(now)));
        // The returned row has Id 0 because the new row id is not read back.
        return (true, new AttendanceRow(0, m.Id, m.Code, m.Name, now, null));
    }

    public static List<AttendanceRow> AttendanceOn(DateTime day)
    {
        using var c = Open(); using var cmd = c.CreateCommand();
        // The inner join to Members leaves out attendance rows whose member no longer exists.
        // Newest check-in comes first.
        cmd.CommandText = """
            SELECT a.Id,a.MemberId,m.Code,m.Name,a.CheckIn,a.CheckOut FROM Attendance a JOIN Members m ON m.Id=a.MemberId
            WHERE date(a.CheckIn)=$d ORDER BY a.CheckIn DESC
            """;
        cmd.Parameters.AddWithValue("$d", D(day));
        using var r = cmd.ExecuteReader();
        var list = new List<AttendanceRow>();
        while (r.Read()) list.Add(new AttendanceRow(r.GetInt64(0), r.GetInt64(1), r.GetString(2), r.GetString(3),
            DateTime.Parse(r.GetString(4)), r.IsDBNull(5) ? null : DateTime.Parse(r.GetString(5))));
        return list;
    }

    public static void DeleteAttendance(long id)
    {
        using var c = Open();
        Exec(c, "DELETE FROM Attendance WHERE Id=$id", ("$id", id));
    }

    // ---- Alerts & stats ----
    public static List<AlertRow> ExpiryAlerts(int soonDays = 3, int pastDays = 7)
    {
        using var c = Open(); using var cmd = c.CreateCommand();
        // A member's latest subscription is picked by EndDate through a correlated subquery,
        // without the Id tiebreak LatestSubCte uses. With the defaults the window runs from 7 days
        // ago to 3 days ahead, and expired members get a negative day count.
        cmd.CommandText = """
            SELECT m.Id,m.Code,m.Name,m.Phone,s.EndDate,(s.Price-s.Paid) FROM Members m
            JOIN Subscriptions s ON s.Id=(SELECT Id FROM Subscriptions WHERE MemberId=m.Id ORDER BY EndDate DESC LIMIT 1)
            WHERE s.EndDate BETWEEN $a AND $b ORDER BY s.EndDate
            """;
        cmd.Parameters.AddWithValue("$a", D(DateTime.Today.AddDays(-pastDays)));
        cmd.Parameters.AddWithValue("$b", D(DateTime.Today.AddDays(soonDays)));
        using var r = cmd.ExecuteReader();
        var list = new List<AlertRow>();
        while (r.Read())
        {
            var end = DateTime.Parse(r.GetString(4));
            list.Add(new AlertRow(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3), end, (end - DateTime.Today).Days, (decimal)r.GetDouble(5)));
        }
        return list;
    }

    public static (int Members, int ActiveSubs, int TodayVisits, decimal Debts) Stats()
    {
        using var c = Open(); using var cmd = c.CreateCommand();
        // ActiveSubs counts members with any subscription ending today or later, not only their
        // latest one. Debts adds Price-Paid over every subscription, unlike DebtsByMember and
        // Debts, which skip balances of 0.009 or less.
        cmd.CommandText = """
            SELECT (SELECT COUNT(*) FROM Members),
                   (SELECT COUNT(DISTINCT MemberId) FROM Subscriptions WHERE EndDate>=$t),
                   (SELECT COUNT(DISTINCT MemberId) FROM Attendance WHERE date(CheckIn)=$t),
                   (SELECT COALESCE(SUM(Price-Paid),0) FROM Subscriptions)
            """;
        cmd.Parameters.AddWithValue("$t", D(DateTime.Today));
        // An aggregate-only SELECT always returns exactly one row, so Read is called without
        // checking its result.
        using var r = cmd.ExecuteReader(); r.Read();
        return (r.GetInt32(0), r.GetInt32(1), r.GetInt32(2), (decimal)r.GetDouble(3));
    }

    // ---- Meal plans ----
    public static void SaveMealPlan(long? memberId, double w, double h, int age, string goal, string tier, string? photo, string text)
    {
        using var c = Open();
        // memberId may be null; MealPlans.MemberId is nullable and is also set to NULL when a
        // member is deleted.
        Exec(c, "INSERT INTO MealPlans(MemberId,Weight,Height,Age,Goal,Tier,PhotoPath,PlanText) VALUES($m,$w,$h,$a,$g,$t,$p,$x)",
            ("$m", memberId), ("$w", w), ("$h", h), ("$a", age), ("$g", goal), ("$t", tier), ("$p", photo), ("$x", text));
    }

    // ---- Backups ----
    public static string Backup()
    {
        // The timestamp sorts in time order as plain text, which the retention loop below and
        // LastBackup rely on when they order by Name.
        var path = Path.Combine(BackupFolder, $"gym_{DateTime.Now:yyyyMMdd_HHmmss}.db");
        using var src = Open();
        using var dst = new SqliteConnection($"Data Source={path}");
        dst.Open();
        src.BackupDatabase(dst);                 // safe online backup via SQLite API
        // keep the 30 most recent, delete older ones
        foreach (var f in new DirectoryInfo(BackupFolder).GetFiles("gym_*.db").OrderByDescending(f => f.Name).Skip(30))
            f.Delete();
        return path;
    }

    // نسخة قاعدة قديمة ممكن تبقى ناقصها الجداول دي، فبيتعملوا هنا (CREATE IF NOT EXISTS)
    // قبل ما أي حاجة تحاول تكتب فيهم.
    private static void InitExtra(SqliteConnection c)
    {
        // Every table and index here uses IF NOT EXISTS, so this block does nothing on a database
        // that already has them.
        Exec(c, """
        CREATE TABLE IF NOT EXISTS Users(
          Id INTEGER PRIMARY KEY AUTOINCREMENT, Username TEXT NOT NULL UNIQUE COLLATE NOCASE,
          Hash TEXT NOT NULL, Salt TEXT NOT NULL, Role TEXT NOT NULL DEFAULT 'reception', Active INTEGER NOT NULL DEFAULT 1);
        CREATE TABLE IF NOT EXISTS Payments(
          Id INTEGER PRIMARY KEY AUTOINCREMENT, MemberId INTEGER REFERENCES Members(Id) ON DELETE SET NULL,
          SubscriptionId INTEGER, Amount REAL NOT NULL, Kind TEXT NOT NULL, UserName TEXT,
          CreatedAt TEXT NOT NULL DEFAULT (datetime('now','localtime')));
        CREATE TABLE IF NOT EXISTS Products(
          Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT NOT NULL, Price REAL NOT NULL DEFAULT 0,
          Cost REAL NOT NULL DEFAULT 0, Stock INTEGER NOT NULL DEFAULT 0);
        CREATE TABLE IF NOT EXISTS Sales(
          Id INTEGER PRIMARY KEY AUTOINCREMENT, ProductId INTEGER REFERENCES Products(Id) ON DELETE SET NULL,
          ProductName TEXT NOT NULL, Qty INTEGER NOT NULL, UnitPrice REAL NOT NULL, UnitCost REAL NOT NULL DEFAULT 0,
          MemberId INTEGER REFERENCES Members(Id) ON DELETE SET NULL, UserName TEXT,
          CreatedAt TEXT NOT NULL DEFAULT (datetime('now','localtime')));
        CREATE TABLE IF NOT EXISTS Expenses(
          Id INTEGER PRIMARY KEY AUTOINCREMENT, Date TEXT NOT NULL, Category TEXT NOT NULL, Amount REAL NOT NULL,
          Note TEXT, UserName TEXT);
        CREATE TABLE IF NOT EXISTS InBody(
          Id INTEGER PRIMARY KEY AUTOINCREMENT, MemberId INTEGER NOT NULL REFERENCES Members(Id) ON DELETE CASCADE,
          Date TEXT NOT NULL, Weight REAL, FatPct REAL, Muscle REAL, Water REAL, Bmi REAL, Notes TEXT);
        CREATE TABLE IF NOT EXISTS Invitations(
          Id INTEGER PRIMARY KEY AUTOINCREMENT, MemberId INTEGER REFERENCES Members(Id) ON DELETE SET NULL,
          GuestName TEXT NOT NULL, GuestPhone TEXT, Fee REAL NOT NULL DEFAULT 0,
          CreatedAt TEXT NOT NULL DEFAULT (datetime('now','localtime')));
        CREATE TABLE IF NOT EXISTS Settings(Key TEXT PRIMARY KEY, Value TEXT);
        CREATE TABLE IF NOT EXISTS UserSessions(
          Id INTEGER PRIMARY KEY AUTOINCREMENT, UserId INTEGER, Username TEXT NOT NULL, Role TEXT,
          LoginAt TEXT NOT NULL DEFAULT (datetime('now','localtime')), LogoutAt TEXT, Machine TEXT);
        CREATE INDEX IF NOT EXISTS IX_Sess_Login ON UserSessions(LoginAt);
        CREATE INDEX IF NOT EXISTS IX_Pay_At ON Payments(CreatedAt);
        CREATE INDEX IF NOT EXISTS IX_Sales_At ON Sales(CreatedAt);
        CREATE INDEX IF NOT EXISTS IX_Sub_Member_End ON Subscriptions(MemberId, EndDate DESC);
        CREATE INDEX IF NOT EXISTS IX_Sub_End ON Subscriptions(EndDate);
        CREATE INDEX IF NOT EXISTS IX_Att_Member ON Attendance(MemberId, CheckIn);
        CREATE INDEX IF NOT EXISTS IX_Members_Name ON Members(Name);
        CREATE INDEX IF NOT EXISTS IX_Members_Phone ON Members(Phone);
        CREATE INDEX IF NOT EXISTS IX_Exp_Date ON Expenses(Date);
        CREATE INDEX IF NOT EXISTS IX_Inv_At ON Invitations(CreatedAt);
        """);
        // Users table existed before roles did — old rows get promoted so the DB keeps having an
        // admin who can manage users once this first runs on an existing install.
        using var cmd = c.CreateCommand();
        // An empty Users table gets one account named admin with role superadmin. Its default
        // password goes through HashPassword like every other password.
        cmd.CommandText = "SELECT COUNT(*) FROM Users";
        if (Convert.ToInt32(cmd.ExecuteScalar()) == 0)
        {
            var (hash, salt) = HashPassword("admin");
            Exec(c, "INSERT INTO Users(Username,Hash,Salt,Role) VALUES('admin',$h,$s,'superadmin')", ("$h", hash), ("$s", salt));
        }
        // When no superadmin exists, the admin row with the lowest Id is promoted. With admins at
        // Ids 2 and 5, Id 2 becomes superadmin; with no admins, nothing changes.
        cmd.CommandText = "SELECT COUNT(*) FROM Users WHERE Role='superadmin'";
        if (Convert.ToInt32(cmd.ExecuteScalar()) == 0)
            Exec(c, "UPDATE Users SET Role='superadmin' WHERE Id=(SELECT MIN(Id) FROM Users WHERE Role='admin')");
        // Old installs have no Invites column yet — added without losing data
        cmd.CommandText = "SELECT COUNT(*) FROM pragma_table_info('Subscriptions') WHERE name='Invites'";
        if (Convert.ToInt32(cmd.ExecuteScalar()) == 0)
            Exec(c, "ALTER TABLE Subscriptions ADD COLUMN Invites INTEGER NOT NULL DEFAULT 0;");
        cmd.CommandText = "SELECT COUNT(*) FROM pragma_table_info('Invitations') WHERE name='SubscriptionId'";
        if (Convert.ToInt32(cmd.ExecuteScalar()) == 0)
            Exec(c, "ALTER TABLE Invitations ADD COLUMN SubscriptionId INTEGER REFERENCES Subscriptions(Id) ON DELETE SET NULL;");
        // Created only after the column check above, because the index needs SubscriptionId to
        // exist.
        Exec(c, "CREATE INDEX IF NOT EXISTS IX_Inv_Sub ON Invitations(SubscriptionId);");
        // Members can be blocked (non-payment / behaviour) without renewal.
        cmd.CommandText = "SELECT COUNT(*) FROM pragma_table_info('Members') WHERE name='Blocked'";
        // Both columns are added together under one check on Blocked. Recipients, AtRisk,
        // Birthdays and MemberBlock all read them.
        if (Convert.ToInt32(cmd.ExecuteScalar()) == 0)
            Exec(c, "ALTER TABLE Members ADD COLUMN Blocked INTEGER NOT NULL DEFAULT 0; ALTER TABLE Members ADD COLUMN BlockReason TEXT;");
    }

    /// <summary>
    /// fromDaysAgo is the older bound. Example: (30, 1) returns members whose latest subscription
    /// ended between 30 days ago and yesterday, most recent first. If fromDaysAgo is smaller than
    /// toDaysAgo, the range is empty.
    /// </summary>
    public static List<AlertRow> ExpiredBetween(int fromDaysAgo, int toDaysAgo) => Query($"""
        {LatestSubCte}
        SELECT m.Id,m.Code,m.Name,m.Phone,l.EndDate,(l.Price-l.Paid) FROM Members m
        JOIN latest l ON l.MemberId=m.Id AND l.rn=1
        WHERE l.EndDate BETWEEN $a AND $b ORDER BY l.EndDate DESC
        """, r =>
    {
        var end = DateTime.Parse(r.GetString(4));
        return new AlertRow(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3), end, (end - DateTime.Today).Days, M(r, 5));
    }, ("$a", D(DateTime.Today.AddDays(-fromDaysAgo))), ("$b", D(DateTime.Today.AddDays(-toDaysAgo))));

    /// <summary>
    /// The LEFT JOIN keeps members with no subscription, so they count as inactive. The two calls
    /// return complementary sets that together cover every member.
    /// </summary>
    public static HashSet<long> MemberIdsByStatus(bool active) => Query($"""
        {LatestSubCte}
        SELECT m.Id FROM Members m LEFT JOIN latest l ON l.MemberId=m.Id AND l.rn=1
        WHERE {(active ? "l.EndDate >= $t" : "(l.EndDate IS NULL OR l.EndDate < $t)")}
        """, r => r.GetInt64(0), ("$t", D(DateTime.Today))).ToHashSet();

    /// <summary>
    /// Only balances above 0.009 are summed: 0.005 is ignored, 50 is counted. The EndDate shown
    /// comes from the latest subscription, which need not be the one that owes.
    /// </summary>
    public static List<AlertRow> DebtsByMember() => Query($"""
        {LatestSubCte}
        SELECT m.Id,m.Code,m.Name,m.Phone,l.EndDate,d.total FROM Members m
        JOIN (SELECT MemberId, SUM(Price-Paid) total FROM Subscriptions WHERE Price-Paid>0.009 GROUP BY MemberId) d ON d.MemberId=m.Id
        JOIN latest l ON l.MemberId=m.Id AND l.rn=1
        ORDER BY d.total DESC
        """, r =>
    {
        var end = DateTime.Parse(r.GetString(4));
        return new AlertRow(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3), end, (end - DateTime.Today).Days, M(r, 5));
    });

    /// <summary>Message recipients with a usable phone. filter: 0 all, 1 active, 2 ending within soonDays,
    /// 3 expired or never subscribed, 4 owing money.</summary>
    public static List<AlertRow> Recipients(int filter, int soonDays = 3) => Query($"""
        {LatestSubCte}
        SELECT m.Id,m.Code,m.Name,m.Phone,COALESCE(l.EndDate,'2000-01-01'),COALESCE(d.total,0) FROM Members m
        LEFT JOIN latest l ON l.MemberId=m.Id AND l.rn=1
        LEFT JOIN (SELECT MemberId, SUM(Price-Paid) total FROM Subscriptions WHERE Price-Paid>0.009 GROUP BY MemberId) d ON d.MemberId=m.Id
        WHERE m.Blocked=0 AND length(m.Phone) >= 10 AND (
            $f=0
         OR ($f=1 AND l.EndDate >= $t)
         OR ($f=2 AND l.EndDate BETWEEN $t AND $soon)
         OR ($f=3 AND (l.EndDate IS NULL OR l.EndDate < $t))
         OR ($f=4 AND d.total > 0))
        ORDER BY m.Name
        """, r =>
    {
        // Members without a subscription get the placeholder end date '2000-01-01' from COALESCE,
        // so their day count is a large negative number. Members with no debt get 0. Blocked
        // members and phones shorter than 10 characters are always excluded.
        var end = DateTime.Parse(r.GetString(4));
        return new AlertRow(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3), end, (end - DateTime.Today).Days, M(r, 5));
    }, ("$f", filter), ("$t", D(DateTime.Today)), ("$soon", D(DateTime.Today.AddDays(soonDays))));

    // ===== login sessions & blocking =====
    public static long StartSession(User u)
    {
        // Machine records the local computer name so logins can be told apart per workstation.
        Run("INSERT INTO UserSessions(UserId,Username,Role,Machine) VALUES($i,$u,$r,$m)",
            ("$i", u.Id), ("$u", u.Username), ("$r", u.Role), ("$m", System.Environment.MachineName));
        // Run has already closed its connection, so last_insert_rowid is unavailable and the new
        // row is found as this user's highest session Id.
        return Convert.ToInt64(Scalar("SELECT MAX(Id) FROM UserSessions WHERE UserId=$i", ("$i", u.Id)));
    }

    /// <summary>
    /// The LogoutAt IS NULL guard keeps the first logout time if this runs twice for the same
    /// session.
    /// </summary>
    public static void EndSession(long id) =>
        Run("UPDATE UserSessions SET LogoutAt=datetime('now','localtime') WHERE Id=$id AND LogoutAt IS NULL", ("$id", id));

    /// <summary>
    /// A null user binds NULL, and "$u IS NULL" then matches every user. Both date bounds are
    /// inclusive.
    /// </summary>
    public static List<SessionRow> Sessions(DateTime from, DateTime to, string? user = null) => Query(
        "SELECT Id,Username,COALESCE(Role,''),LoginAt,LogoutAt,COALESCE(Machine,'') FROM UserSessions\r\n" +
        "WHERE date(LoginAt) BETWEEN $a AND $b AND ($u IS NULL OR Username=$u) ORDER BY LoginAt DESC",
        r => new SessionRow(r.GetInt64(0), r.GetString(1), r.GetString(2), DateTime.Parse(r.GetString(3)),
            r.IsDBNull(4) ? null : DateTime.Parse(r.GetString(4)), r.GetString(5)),
        ("$a", D(from)), ("$b", D(to)), ("$u", user));

    /// <summary>
    /// An unknown id yields no rows, so FirstOrDefault returns the default tuple (false, null).
    /// </summary>
    public static (bool Blocked, string? Reason) MemberBlock(long memberId) => Query(
        "SELECT Blocked,BlockReason FROM Members WHERE Id=$id",
        r => (r.GetInt64(0) == 1, S(r, 1)), ("$id", memberId)).FirstOrDefault();

    /// <summary>
    /// Unblocking clears BlockReason whatever reason is passed.
    /// </summary>
    public static void SetMemberBlocked(long memberId, bool blocked, string? reason) =>
        Run("UPDATE Members SET Blocked=$b, BlockReason=$r WHERE Id=$id", ("$b", blocked ? 1 : 0), ("$r", blocked ? reason : null), ("$id", memberId));

    public static void SetRole(long userId, string role) => Run("UPDATE Users SET Role=$r WHERE Id=$id", ("$r", role), ("$id", userId));

    /// <summary>Refuses (returns false) to delete the last active superadmin.</summary>
    public static bool DeleteUser(long userId)
    {
        // Only active superadmins count. Deleting the sole active one is refused. Deleting an
        // inactive superadmin, or any user when another active superadmin exists, goes ahead.
        var supers = Users().Where(u => u.Role == "superadmin" && u.Active).ToList();
        if (supers.Count == 1 && supers[0].Id == userId) return false;
        Run("DELETE FROM Users WHERE Id=$id", ("$id", userId));
        return true;
    }

    // ===== alerts & reports =====
    private static List<T> Query<T>(string sql, Func<SqliteDataReader, T> map, params (string, object?)[] ps)
    {
        // Results are copied into a list before the reader and connection are disposed, so map
        // must read what it needs from the current row only.
        using var c = Open(); using var cmd = c.CreateCommand(); cmd.CommandText = sql;
        foreach (var (n, v) in ps) cmd.Parameters.AddWithValue(n, v ?? DBNull.Value);
        using var r = cmd.ExecuteReader();
        var list = new List<T>();
        while (r.Read()) list.Add(map(r));
        return list;
    }

    private static object? Scalar(string sql, params (string, object?)[] ps)
    {
        // Returns null when no row comes back and DBNull.Value when the selected value is NULL;
        // callers convert or cast accordingly.
        using var c = Open(); using var cmd = c.CreateCommand(); cmd.CommandText = sql;
        foreach (var (n, v) in ps) cmd.Parameters.AddWithValue(n, v ?? DBNull.Value);
        return cmd.ExecuteScalar();
    }

    private static void Run(string sql, params (string, object?)[] ps)
    {
        using var c = Open(); Exec(c, sql, ps);
    }

    /// <summary>
    /// S, M and F map a NULL column to null, 0 and 0 respectively, so nullable REAL and TEXT
    /// columns never throw on read.
    /// </summary>
    private static string? S(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetString(i);
    private static decimal M(SqliteDataReader r, int i) => r.IsDBNull(i) ? 0 : (decimal)r.GetDouble(i);
    private static double F(SqliteDataReader r, int i) => r.IsDBNull(i) ? 0 : r.GetDouble(i);

    // ===== users & sessions =====
    private static (string Hash, string Salt) HashPassword(string pw, byte[]? salt = null)
    {
        // A fresh 16-byte random salt is drawn unless one is supplied. Login passes the stored
        // salt so the same password reproduces the same hash.
        salt ??= RandomNumberGenerator.GetBytes(16);
        // PBKDF2 with SHA-256, 100,000 iterations and a 32-byte output; both hash and salt are
        // stored as base64 text.
        var hash = Rfc2898DeriveBytes.Pbkdf2(pw, salt, 100_000, HashAlgorithmName.SHA256, 32);
        return (Convert.ToBase64String(hash), Convert.ToBase64String(salt));
    }

    public static User? Login(string username, string password)
    {
        // Username is declared COLLATE NOCASE, so the lookup ignores letter case; the input is
        // also trimmed.
        var row = Query("SELECT Id,Username,Role,Active,Hash,Salt FROM Users WHERE Username=$u", r =>
            (new User(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetInt64(3) == 1), r.GetString(4), r.GetString(5)),
            ("$u", username.Trim())).FirstOrDefault();
        // An unknown username leaves the default tuple with a null user; an inactive user is
        // rejected before any hashing.
        if (row.Item1 == null || !row.Item1.Active) return null;
        var (hash, _) = HashPassword(password, Convert.FromBase64String(row.Item3));
        // FixedTimeEquals compares the byte arrays without stopping at the first difference and
        // returns false if their lengths differ.
        return CryptographicOperations.FixedTimeEquals(Convert.FromBase64String(hash), Convert.FromBase64String(row.Item2)) ? row.Item1 : null;
    }

    public static List<User> Users() => Query("SELECT Id,Username,Role,Active FROM Users ORDER BY Id", r =>
        new User(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetInt64(3) == 1));

    public static void AddUser(string username, string password, string role)
    {
        var (hash, salt) = HashPassword(password);
        // Username is UNIQUE with NOCASE, so adding "Admin" when "admin" exists makes the INSERT
        // throw.
        Run("INSERT INTO Users(Username,Hash,Salt,Role) VALUES($u,$h,$s,$r)", ("$u", username.Trim()), ("$h", hash), ("$s", salt), ("$r", role));
    }

    public static void SetPassword(long userId, string password)
    {
        var (hash, salt) = HashPassword(password);
        // Every password change also gets a new salt.
        Run("UPDATE Users SET Hash=$h,Salt=$s WHERE Id=$id", ("$h", hash), ("$s", salt), ("$id", userId));
    }

    /// <summary>
    /// 1-Active flips between 1 and 0 in a single statement, without reading the value first.
    /// </summary>
    public static void ToggleUser(long id) => Run("UPDATE Users SET Active=1-Active WHERE Id=$id", ("$id", id));

    /// <summary>
    /// The "as string" cast turns both a missing row (null) and a NULL Value (DBNull) into def.
    /// </summary>
    public static string? Setting(string key, string? def) =>
        Scalar("SELECT Value FROM Settings WHERE Key=$k", ("$k", key)) as string ?? def;
    /// <summary>
    /// Upserts on the Key primary key, so repeated calls overwrite the value instead of failing.
    /// </summary>
    public static void SetSetting(string key, string value) =>
        Run("INSERT INTO Settings(Key,Value) VALUES($k,$v) ON CONFLICT(Key) DO UPDATE SET Value=$v", ("$k", key), ("$v", value));

    // ===== products =====
    public static List<Product> Products() => Query("SELECT Id,Name,Price,Cost,Stock FROM Products ORDER BY Name",
        r => new Product(r.GetInt64(0), r.GetString(1), M(r, 2), M(r, 3), r.GetInt32(4)));

    public static void SaveProduct(Product p)
    {
        // One parameter array serves both statements; Id 0 means insert, anything else updates
        // that row.
        var ps = new (string, object?)[] { ("$n", p.Name), ("$p", (double)p.Price), ("$c", (double)p.Cost), ("$s", p.Stock), ("$id", p.Id) };
        Run(p.Id == 0 ? "INSERT INTO Products(Name,Price,Cost,Stock) VALUES($n,$p,$c,$s)"
                      : "UPDATE Products SET Name=$n,Price=$p,Cost=$c,Stock=$s WHERE Id=$id", ps);
    }
    public static void DeleteProduct(long id) => Run("DELETE FROM Products WHERE Id=$id", ("$id", id));

    public static void Sell(Product p, int qty, long? memberId)
    {
        using var c = Open();
        // The sale row and the stock decrement are committed together, so either both are stored
        // or neither is.
        using var tx = c.BeginTransaction();
        Exec(c, "INSERT INTO Sales(ProductId,ProductName,Qty,UnitPrice,UnitCost,MemberId,UserName) VALUES($p,$n,$q,$u,$c,$m,$usr)",
            ("$p", p.Id), ("$n", p.Name), ("$q", qty), ("$u", (double)p.Price), ("$c", (double)p.Cost), ("$m", memberId), ("$usr", Services.Auth.UserName));
        Exec(c, "UPDATE Products SET Stock=Stock-$q WHERE Id=$p", ("$q", qty), ("$p", p.Id));
        tx.Commit();
    }

    public static List<SaleRow> SalesBetween(DateTime from, DateTime to) => Query(
        "SELECT s.Id,s.CreatedAt,s.ProductName,s.Qty,s.Qty*s.UnitPrice,m.Name,COALESCE(s.UserName,'') FROM Sales s\r\n" +
        "LEFT JOIN Members m ON m.Id=s.MemberId WHERE date(s.CreatedAt) BETWEEN $a AND $b ORDER BY s.Id DESC",
        r => new SaleRow(r.GetInt64(0), DateTime.Parse(r.GetString(1)), r.GetString(2), r.GetInt32(3), M(r, 4), S(r, 5), r.GetString(6)),
        ("$a", D(from)), ("$b", D(to)));

    public static void DeleteSale(long id)
    {
        using var c = Open();
        // Stock is restored before the DELETE because both subqueries read the sale row. If the
        // sale's ProductId is NULL, the UPDATE matches no product and only the delete happens.
        Exec(c, "UPDATE Products SET Stock=Stock+(SELECT Qty FROM Sales WHERE Id=$id) WHERE Id=(SELECT ProductId FROM Sales WHERE Id=$id)", ("$id", id));
        Exec(c, "DELETE FROM Sales WHERE Id=$id", ("$id", id));
    }

    // ===== expenses =====
    public static List<Expense> ExpensesBetween(DateTime from, DateTime to) => Query(
        "SELECT Id,Date,Category,Amount,Note,COALESCE(UserName,'') FROM Expenses WHERE Date BETWEEN $a AND $b ORDER BY Date DESC,Id DESC",
        r => new Expense(r.GetInt64(0), DateTime.Parse(r.GetString(1)), r.GetString(2), M(r, 3), S(r, 4), r.GetString(5)),
        ("$a", D(from)), ("$b", D(to)));

    public static void AddExpense(DateTime date, string cat, decimal amount, string note) =>
        Run("INSERT INTO Expenses(Date,Category,Amount,Note,UserName) VALUES($d,$c,$a,$n,$u)", ("$d", D(date)), ("$c", cat), ("$a", (double)amount), ("$n", note), ("$u", Services.Auth.UserName));
    public static void DeleteExpense(long id) => Run("DELETE FROM Expenses WHERE Id=$id", ("$id", id));

    // ===== debts =====
    public static List<DebtRow> Debts() => Query(
        "SELECT s.Id,m.Id,m.Code,m.Name,m.Phone,s.Type,s.EndDate,s.Price,s.Paid FROM Subscriptions s\r\n" +
        "JOIN Members m ON m.Id=s.MemberId WHERE s.Price-s.Paid>0.009 ORDER BY (s.Price-s.Paid) DESC",
        r => new DebtRow(r.GetInt64(0), r.GetInt64(1), r.GetString(2), r.GetString(3), r.GetString(4),
            r.GetString(5), DateTime.Parse(r.GetString(6)), M(r, 7), M(r, 8)));

    // ===== in-body =====
    public static List<InBodyRow> InBodyFor(long memberId) => Query(
        "SELECT Id,MemberId,Date,Weight,FatPct,Muscle,Water,Bmi,Notes FROM InBody WHERE MemberId=$m ORDER BY Date DESC",
        r => new InBodyRow(r.GetInt64(0), r.GetInt64(1), DateTime.Parse(r.GetString(2)), F(r, 3), F(r, 4), F(r, 5), F(r, 6), F(r, 7), S(r, 8)),
        ("$m", memberId));

    public static void AddInBody(long memberId, DateTime date, double w, double fat, double muscle, double water, double bmi, string? notes) =>
        Run("INSERT INTO InBody(MemberId,Date,Weight,FatPct,Muscle,Water,Bmi,Notes) VALUES($m,$d,$w,$f,$mu,$wa,$b,$n)",
            ("$m", memberId), ("$d", D(date)), ("$w", w), ("$f", fat), ("$mu", muscle), ("$wa", water), ("$b", bmi), ("$n", notes));
    public static void DeleteInBody(long id) => Run("DELETE FROM InBody WHERE Id=$id", ("$id", id));
    /// <summary>
    /// Counts every InBody row stored for the member.
    /// </summary>
    public static int InBodyCount(long memberId) => Convert.ToInt32(Scalar("SELECT COUNT(*) FROM InBody WHERE MemberId=$m", ("$m", memberId)));

    // ===== invitations =====
    public static List<Invitation> InvitationsBetween(DateTime from, DateTime to) => Query(
        "SELECT i.Id,i.CreatedAt,COALESCE(m.Name,'زائر'),i.GuestName,i.GuestPhone,i.Fee FROM Invitations i\r\n" +
        "LEFT JOIN Members m ON m.Id=i.MemberId WHERE date(i.CreatedAt) BETWEEN $a AND $b ORDER BY i.Id DESC",
        r => new Invitation(r.GetInt64(0), DateTime.Parse(r.GetString(1)), r.GetString(2), r.GetString(3), S(r, 4), M(r, 5)),
        ("$a", D(from)), ("$b", D(to)));

    public static void AddVisitor(string guest, string? phone, decimal fee)
    {
        // Visitors are stored with MemberId NULL and no subscription link. A fee above 0 also logs
        // a Payments row without member or subscription.
        Run("INSERT INTO Invitations(MemberId,GuestName,GuestPhone,Fee) VALUES(NULL,$g,$p,$f)", ("$g", guest), ("$p", phone), ("$f", (double)fee));
        if (fee > 0) Run("INSERT INTO Payments(Amount,Kind,UserName) VALUES($a,'زائر',$u)", ("$a", (double)fee), ("$u", Services.Auth.UserName));
    }

    /// <summary>لو المشترك عنده دعوات باقية في اشتراكه الساري — بيسجل استخدام واحدة. بيرجع سبب المنع لو لأ.</summary>
    public static string? UseInvitation(long memberId, string guest, string? phone)
    {
        // Takes the first subscription, in GetSubscriptions' newest-EndDate order, whose DaysLeft
        // is 0 or more. Each refusal returns a message; null means the invitation was recorded.
        var sub = GetSubscriptions(memberId).FirstOrDefault(s => s.DaysLeft >= 0);
        if (sub == null) return "المشترك ملوش اشتراك ساري";
        if (sub.InvitesLeft <= 0) return $"المشترك استخدم كل دعواته ({sub.Invites} من {sub.Invites})";
        // Linking SubscriptionId makes the row count against that subscription's InvitesLeft on
        // the next GetSubscriptions. Fee is fixed at 0.
        Run("INSERT INTO Invitations(MemberId,SubscriptionId,GuestName,GuestPhone,Fee) VALUES($m,$s,$g,$p,0)",
            ("$m", memberId), ("$s", sub.Id), ("$g", guest), ("$p", phone));
        return null;
    }

    /// <summary>
    /// count may be negative; MAX keeps the stored value at 0 or more. Example: Invites 2 with
    /// count -5 stores 0.
    /// </summary>
    public static void AddInvites(long subscriptionId, int count) =>
        Run("UPDATE Subscriptions SET Invites=MAX(0, Invites+$n) WHERE Id=$id", ("$n", count), ("$id", subscriptionId));

    public static void DeleteInvitation(long id) => Run("DELETE FROM Invitations WHERE Id=$id", ("$id", id));
    /// <summary>
    /// Counts every invitation row for the member since the given day, whatever subscription it
    /// belongs to.
    /// </summary>
    public static int InvitationsUsed(long memberId, DateTime from) => Convert.ToInt32(Scalar(
        "SELECT COUNT(*) FROM Invitations WHERE MemberId=$m AND date(CreatedAt)>=$a", ("$m", memberId), ("$a", D(from))));

    // ===== dashboard/reports =====
    public static List<DayMoney> MoneyByDay(DateTime from, DateTime to)
    {
        // Payments includes the negative correction rows that UpdateSubscription logs, so a day's
        // total can fall below its new payments.
        var pay = Query("SELECT date(CreatedAt),SUM(Amount) FROM Payments WHERE date(CreatedAt) BETWEEN $a AND $b GROUP BY 1",
            r => (r.GetString(0), M(r, 1)), ("$a", D(from)), ("$b", D(to))).ToDictionary(x => x.Item1, x => x.Item2);
        var sales = Query("SELECT date(CreatedAt),SUM(Qty*UnitPrice) FROM Sales WHERE date(CreatedAt) BETWEEN $a AND $b GROUP BY 1",
            r => (r.GetString(0), M(r, 1)), ("$a", D(from)), ("$b", D(to))).ToDictionary(x => x.Item1, x => x.Item2);
        var exp = Query("SELECT Date,SUM(Amount) FROM Expenses WHERE Date BETWEEN $a AND $b GROUP BY 1",
            r => (r.GetString(0), M(r, 1)), ("$a", D(from)), ("$b", D(to))).ToDictionary(x => x.Item1, x => x.Item2);
        // The three dictionaries are keyed by "yyyy-MM-dd" text, which D reproduces, so every day
        // in the range appears even with no data: from equal to to gives one entry, from after to
        // gives none.
        var days = new List<DayMoney>();
        for (var d = from.Date; d <= to.Date; d = d.AddDays(1))
        {
            var k = D(d);
            days.Add(new DayMoney(d, pay.GetValueOrDefault(k), sales.GetValueOrDefault(k), exp.GetValueOrDefault(k)));
        }
        return days;
    }

    public static List<(DateTime Day, int Count)> AttendanceByDay(DateTime from, DateTime to)
    {
        // Counts distinct members per day, so a member who checks in twice is counted once; days
        // without visits are filled with 0 below.
        var map = Query("SELECT date(CheckIn),COUNT(DISTINCT MemberId) FROM Attendance WHERE date(CheckIn) BETWEEN $a AND $b GROUP BY 1",
            r => (r.GetString(0), r.GetInt32(1)), ("$a", D(from)), ("$b", D(to))).ToDictionary(x => x.Item1, x => x.Item2);
        var list = new List<(DateTime, int)>();
        for (var d = from.Date; d <= to.Date; d = d.AddDays(1)) list.Add((d, map.GetValueOrDefault(D(d))));
        return list;
    }

    /// <summary>
    /// Uses the CreatedAt stamp, which Backdate can move to the first subscription's start.
    /// </summary>
    public static int NewMembersBetween(DateTime from, DateTime to) => Convert.ToInt32(Scalar(
        "SELECT COUNT(*) FROM Members WHERE date(CreatedAt) BETWEEN $a AND $b", ("$a", D(from)), ("$b", D(to))));

    /// <summary>
    /// Profit uses the price and cost copied into each sale at the time of sale, so later product
    /// edits don't change past figures.
    /// </summary>
    public static decimal SalesProfitBetween(DateTime from, DateTime to) => Convert.ToDecimal(Scalar(
        "SELECT COALESCE(SUM(Qty*(UnitPrice-UnitCost)),0) FROM Sales WHERE date(CreatedAt) BETWEEN $a AND $b", ("$a", D(from)), ("$b", D(to))));

    /// <summary>
    /// Groups by when the subscription row was created, not its StartDate, and totals Price, not
    /// Paid.
    /// </summary>
    public static List<(string Type, int Count, decimal Revenue)> SubscriptionsByType(DateTime from, DateTime to) => Query(
        "SELECT Type,COUNT(*),SUM(Price) FROM Subscriptions WHERE date(CreatedAt) BETWEEN $a AND $b GROUP BY Type ORDER BY 2 DESC",
        r => (r.GetString(0), r.GetInt32(1), M(r, 2)), ("$a", D(from)), ("$b", D(to)));

    /// <summary>
    /// Uses each member's latest EndDate. The window runs from withinDays ago to yesterday, so a
    /// subscription ending today is not listed; withinDays 7 covers the past week.
    /// </summary>
    public static List<Member> ExpiredMembers(int withinDays) => Query(
        "SELECT Id,Code,Name,Phone,Gender,BirthDate,PhotoPath,Notes FROM Members m WHERE (SELECT MAX(EndDate) FROM Subscriptions WHERE MemberId=m.Id) BETWEEN $a AND $b ORDER BY Name",
        ReadMember, ("$a", D(DateTime.Today.AddDays(-withinDays))), ("$b", D(DateTime.Today.AddDays(-1))));

    /// <summary>آخر ملف نسخة احتياطية — بيترتب بالاسم لأن اسمها فيه التاريخ والساعة (yyyyMMdd_HHmmss).</summary>
    public static string? LastBackup()
    {
        // Reports the file's LastWriteTime in 12-hour form, and null when no backup file exists.
        var f = new DirectoryInfo(BackupFolder).GetFiles("gym_*.db").OrderByDescending(x => x.Name).FirstOrDefault();
        return f == null ? null : f.LastWriteTime.ToString("yyyy/MM/dd hh:mm tt");
    }

    // ===== trainers & PT packages =====
    private static void InitTrainers(SqliteConnection c) => Exec(c, """
        CREATE TABLE IF NOT EXISTS Trainers(
          Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT NOT NULL, Phone TEXT NOT NULL DEFAULT '',
          Specialty TEXT, CommissionPct REAL NOT NULL DEFAULT 50, Salary REAL NOT NULL DEFAULT 0,
          Active INTEGER NOT NULL DEFAULT 1, PhotoPath TEXT,
          CreatedAt TEXT NOT NULL DEFAULT (datetime('now','localtime')));
        CREATE TABLE IF NOT EXISTS PtPackages(
          Id INTEGER PRIMARY KEY AUTOINCREMENT,
          MemberId INTEGER NOT NULL REFERENCES Members(Id) ON DELETE CASCADE,
          TrainerId INTEGER NOT NULL REFERENCES Trainers(Id),
          Sessions INTEGER NOT NULL, Price REAL NOT NULL DEFAULT 0, Paid REAL NOT NULL DEFAULT 0,
          StartDate TEXT NOT NULL, EndDate TEXT NOT NULL, Notes TEXT,
          CreatedAt TEXT NOT NULL DEFAULT (datetime('now','localtime')));
        CREATE TABLE IF NOT EXISTS PtSessions(
          Id INTEGER PRIMARY KEY AUTOINCREMENT,
          PackageId INTEGER NOT NULL REFERENCES PtPackages(Id) ON DELETE CASCADE,
          At TEXT NOT NULL DEFAULT (datetime('now','localtime')), Notes TEXT, UserName TEXT);
        CREATE INDEX IF NOT EXISTS IX_Pt_Member ON PtPackages(MemberId);
        CREATE INDEX IF NOT EXISTS IX_Pt_Trainer ON PtPackages(TrainerId);
        CREATE INDEX IF NOT EXISTS IX_PtS_Pkg ON PtSessions(PackageId, At);
        """);

    /// <summary>
    /// activeOnly adds the WHERE clause; either way active trainers come first, then by name.
    /// </summary>
    public static List<Trainer> Trainers(bool activeOnly = false) => Query(
        "SELECT Id,Name,Phone,Specialty,CommissionPct,Salary,Active,PhotoPath FROM Trainers " +
        (activeOnly ? "WHERE Active=1" : "") + " ORDER BY Active DESC, Name",
        r => new Trainer(r.GetInt64(0), r.GetString(1), r.GetString(2), S(r, 3), F(r, 4), M(r, 5), r.GetInt64(6) == 1, S(r, 7)));

    public static long SaveTrainer(Trainer t)
    {
        var ps = new (string, object?)[] { ("$n", t.Name), ("$p", t.Phone), ("$s", t.Specialty), ("$c", t.CommissionPct), ("$sal", (double)t.Salary), ("$a", t.Active ? 1 : 0), ("$ph", t.PhotoPath), ("$id", t.Id) };
        if (t.Id == 0)
        {
            Run("INSERT INTO Trainers(Name,Phone,Specialty,CommissionPct,Salary,Active,PhotoPath) VALUES($n,$p,$s,$c,$sal,$a,$ph)", ps);
            // Run has closed its connection, so the new Id is taken as the highest Trainers Id.
            return Convert.ToInt64(Scalar("SELECT MAX(Id) FROM Trainers")!);
        }
        Run("UPDATE Trainers SET Name=$n,Phone=$p,Specialty=$s,CommissionPct=$c,Salary=$sal,Active=$a,PhotoPath=$ph WHERE Id=$id", ps);
        return t.Id;
    }

    /// <summary>
    /// Column 8 counts the sessions logged against each package; ReadPkg depends on this exact
    /// column order.
    /// </summary>
    private const string PkgSelect = """
        SELECT p.Id,p.MemberId,m.Code,m.Name,m.Phone,p.TrainerId,t.Name,p.Sessions,
               (SELECT COUNT(*) FROM PtSessions s WHERE s.PackageId=p.Id),p.Price,p.Paid,p.StartDate,p.EndDate,p.Notes
        FROM PtPackages p JOIN Members m ON m.Id=p.MemberId JOIN Trainers t ON t.Id=p.TrainerId
        """;
    private static PtPackage ReadPkg(SqliteDataReader r) => new(r.GetInt64(0), r.GetInt64(1), r.GetString(2), r.GetString(3), r.GetString(4),
        r.GetInt64(5), r.GetString(6), r.GetInt32(7), r.GetInt32(8), M(r, 9), M(r, 10), DateTime.Parse(r.GetString(11)), DateTime.Parse(r.GetString(12)), S(r, 13));

    public static List<PtPackage> PackagesForTrainer(long trainerId) => Query(PkgSelect + " WHERE p.TrainerId=$t ORDER BY p.EndDate DESC", ReadPkg, ("$t", trainerId));
    public static List<PtPackage> PackagesForMember(long memberId) => Query(PkgSelect + " WHERE p.MemberId=$m ORDER BY p.EndDate DESC", ReadPkg, ("$m", memberId));
    /// <summary>
    /// Packages are sorted newest EndDate first, so this returns the first one whose Active
    /// property is true.
    /// </summary>
    public static PtPackage? ActivePackage(long memberId) => PackagesForMember(memberId).FirstOrDefault(p => p.Active);

    public static long AddPackage(long memberId, long trainerId, int sessions, decimal price, decimal paid, DateTime start, DateTime end, string? notes)
    {
        // The package insert and its optional payment row are committed as one transaction.
        using var c = Open(); using var tx = c.BeginTransaction();
        Exec(c, "INSERT INTO PtPackages(MemberId,TrainerId,Sessions,Price,Paid,StartDate,EndDate,Notes) VALUES($m,$t,$s,$p,$pd,$a,$b,$n)",
            ("$m", memberId), ("$t", trainerId), ("$s", sessions), ("$p", (double)price), ("$pd", (double)paid), ("$a", D(start)), ("$b", D(end)), ("$n", notes));
        long id;
        // last_insert_rowid is read before the payment insert, which would replace it with the
        // Payments row id.
        using (var cmd = c.CreateCommand()) { cmd.CommandText = "SELECT last_insert_rowid()"; id = (long)cmd.ExecuteScalar()!; }
        if (paid > 0) Exec(c, "INSERT INTO Payments(MemberId,Amount,Kind,UserName) VALUES($m,$a,'تدريب خاص',$u)",
            ("$m", memberId), ("$a", (double)paid), ("$u", Services.Auth.UserName));
        tx.Commit();
        return id;
    }

    public static void PayPackage(long packageId, decimal amount)
    {
        using var c = Open();
        // Logged before the update, as in PayDebt, so only what Paid takes is logged.
        Exec(c, "INSERT INTO Payments(MemberId,Amount,Kind,UserName) SELECT MemberId,MIN($a,Price-Paid),'تدريب خاص - سداد',$u FROM PtPackages WHERE Id=$id",
            ("$a", (double)amount), ("$id", packageId), ("$u", Services.Auth.UserName));
        // Example: Price 1000, Paid 600, paying 500 logs 400 and stores Paid 1000. These payment
        // rows carry no SubscriptionId, so Backdate leaves them alone.
        Exec(c, "UPDATE PtPackages SET Paid=MIN(Price,Paid+$a) WHERE Id=$id", ("$a", (double)amount), ("$id", packageId));
    }

    public static void DeletePackage(long id) => Run("DELETE FROM PtPackages WHERE Id=$id", ("$id", id));

    /// <summary>Returns an error message if refused (missing/finished/expired), null on success.</summary>
    public static string? LogPtSession(long packageId, string? notes = null)
    {
        // Checks run in order (missing package, no sessions left, past end date) and return the
        // first matching message. A package ending today still accepts sessions.
        var pkg = Query(PkgSelect + " WHERE p.Id=$id", ReadPkg, ("$id", packageId)).FirstOrDefault();
        if (pkg == null) return "الباقة مش موجودة";
        if (pkg.Left <= 0) return "الحصص خلصت";
        if (pkg.End.Date < DateTime.Today) return "مدة الباقة خلصت";
        Run("INSERT INTO PtSessions(PackageId,Notes,UserName) VALUES($p,$n,$u)", ("$p", packageId), ("$n", notes), ("$u", Services.Auth.UserName));
        return null;
    }

    public static void DeletePtSession(long id) => Run("DELETE FROM PtSessions WHERE Id=$id", ("$id", id));

    /// <summary>
    /// Only sessions from packages of the given trainer whose date falls inside the inclusive range
    /// are returned.
    /// </summary>
    public static List<PtSessionRow> PtSessions(long trainerId, DateTime from, DateTime to) => Query(
        "SELECT s.Id,s.At,m.Name,t.Name,s.Notes,COALESCE(s.UserName,'') FROM PtSessions s\r\n" +
        "JOIN PtPackages p ON p.Id=s.PackageId JOIN Members m ON m.Id=p.MemberId JOIN Trainers t ON t.Id=p.TrainerId\r\n" +
        "WHERE p.TrainerId=$t AND date(s.At) BETWEEN $a AND $b ORDER BY s.At DESC",
        r => new PtSessionRow(r.GetInt64(0), DateTime.Parse(r.GetString(1)), r.GetString(2), r.GetString(3), S(r, 4), r.GetString(5)),
        ("$t", trainerId), ("$a", D(from)), ("$b", D(to)));

    public static TrainerStats TrainerStatsFor(long trainerId, DateTime from, DateTime to)
    {
        // First throws if no trainer has this id.
        var t = Trainers().First(x => x.Id == trainerId);
        // Each session earns its package's Price divided by Sessions; the * 1.0 forces real
        // division, and packages with 0 sessions are skipped. Example: Price 1200 over 12 sessions
        // earns 100 per session, so 5 logged sessions give 500.
        decimal earned = Convert.ToDecimal(Scalar(
            "SELECT COALESCE(SUM(p.Price * 1.0 / p.Sessions),0) FROM PtSessions s JOIN PtPackages p ON p.Id=s.PackageId\r\n" +
            "WHERE p.TrainerId=$t AND p.Sessions>0 AND date(s.At) BETWEEN $a AND $b", ("$t", trainerId), ("$a", D(from)), ("$b", D(to))));
        int sessions = Convert.ToInt32(Scalar(
            "SELECT COUNT(*) FROM PtSessions s JOIN PtPackages p ON p.Id=s.PackageId WHERE p.TrainerId=$t AND date(s.At) BETWEEN $a AND $b",
            ("$t", trainerId), ("$a", D(from)), ("$b", D(to))));
        // Counts distinct members with an active package now, independent of the requested date
        // range.
        int students = PackagesForTrainer(trainerId).Where(p => p.Active).Select(p => p.MemberId).Distinct().Count();
        // Salary is prorated over the inclusive day count against a 30-day month: Salary 3000 over
        // 15 days gives 1500. Commission is earned times the percentage: 500 at 50 gives 250.
        decimal salary = Math.Round(t.Salary * (decimal)((to.Date - from.Date).TotalDays + 1) / 30m, 0);
        return new TrainerStats(students, sessions, Math.Round(earned, 2), Math.Round(earned * (decimal)t.CommissionPct / 100m, 2), salary);
    }

    // ===== at-risk & birthday alerts =====
    public static List<AlertRow> AtRisk(int days = 10) => Query("""
        WITH latest AS (
          SELECT s.*, ROW_NUMBER() OVER (PARTITION BY s.MemberId ORDER BY s.EndDate DESC, s.Id DESC) AS rn
          FROM Subscriptions s)
        SELECT m.Id,m.Code,m.Name,m.Phone,l.EndDate,(SELECT COALESCE(julianday($t)-julianday(MAX(date(a.CheckIn))), 999) FROM Attendance a WHERE a.MemberId=m.Id)
        FROM Members m JOIN latest l ON l.MemberId=m.Id AND l.rn=1
        WHERE l.EndDate >= $t AND m.Blocked=0
          AND COALESCE((SELECT MAX(date(a.CheckIn)) FROM Attendance a WHERE a.MemberId=m.Id), l.StartDate) <= $cut
        ORDER BY 6 DESC
        """, r =>
    {
        // Column 6 is the number of days since the last check-in, or 999 when there is none. Only
        // unblocked members whose latest subscription is still running and whose last visit (or
        // start date, if never visited) is at least days ago are listed. Example: days 10 and a
        // last visit 12 days ago gives Absent 12. The debt field is fixed at 0.
        var end = DateTime.Parse(r.GetString(4));
        return new AlertRow(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3), end, (end - DateTime.Today).Days, 0) { Absent = (int)r.GetDouble(5) };
    }, ("$t", D(DateTime.Today)), ("$cut", D(DateTime.Today.AddDays(-days))));

    public static List<AlertRow> Birthdays(int days = 0)
    {
        var rows = Query("""
            WITH latest AS (
              SELECT s.*, ROW_NUMBER() OVER (PARTITION BY s.MemberId ORDER BY s.EndDate DESC, s.Id DESC) AS rn
              FROM Subscriptions s)
            SELECT m.Id,m.Code,m.Name,m.Phone,COALESCE(l.EndDate,'2000-01-01'),m.BirthDate FROM Members m
            LEFT JOIN latest l ON l.MemberId=m.Id AND l.rn=1
            WHERE m.BirthDate IS NOT NULL AND m.Blocked=0
            """, r =>
        {
            // Members without a subscription get the placeholder end date, as in Recipients. The
            // birth date is returned alongside for the month-and-day filter below.
            var end = DateTime.Parse(r.GetString(4));
            return (new AlertRow(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3), end, (end - DateTime.Today).Days, 0),
                    DateTime.Parse(r.GetString(5)));
        });
        // Matching is done in C# on month and day over today plus the next days: days 0 means
        // today only, days 3 means four days. A Feb 29 birth date matches only when Feb 29 falls
        // inside that window.
        return rows.Where(x => Enumerable.Range(0, days + 1).Any(d =>
        {
            var day = DateTime.Today.AddDays(d);
            return x.Item2.Month == day.Month && x.Item2.Day == day.Day;
        })).Select(x => x.Item1).ToList();
    }

    // ===== demo data =====
    /// <summary>نسخة العرض: بترجع تواريخ التسجيل والمدفوعات لتاريخ بداية الاشتراك.</summary>
    public static void Backdate()
    {
        // Only payments linked to a subscription are moved, to that subscription's start at
        // midday. Visitor and training-package payments keep their stamps.
        Run("UPDATE Payments SET CreatedAt=(SELECT StartDate||' 12:00:00' FROM Subscriptions s WHERE s.Id=Payments.SubscriptionId) WHERE SubscriptionId IS NOT NULL");
        Run("UPDATE Subscriptions SET CreatedAt=StartDate||' 12:00:00'");
        // A member with no subscriptions keeps their CreatedAt through COALESCE; others take their
        // earliest StartDate at 10:00.
        Run("UPDATE Members SET CreatedAt=COALESCE((SELECT MIN(StartDate)||' 10:00:00' FROM Subscriptions s WHERE s.MemberId=Members.Id),CreatedAt)");
        Run("UPDATE PtPackages SET CreatedAt=StartDate||' 12:00:00'");
    }
    /// <summary>
    /// Writes explicit check-in and check-out times in the same format DT uses, so date(CheckIn)
    /// queries find them.
    /// </summary>
    public static void InsertAttendance(long memberId, DateTime checkIn, DateTime? checkOut) =>
        Run("INSERT INTO Attendance(MemberId,CheckIn,CheckOut) VALUES($m,$i,$o)",
            ("$m", memberId), ("$i", checkIn.ToString("yyyy-MM-dd HH:mm:ss")), ("$o", checkOut?.ToString("yyyy-MM-dd HH:mm:ss")));
    /// <summary>
    /// At is given explicitly instead of using the column default, and the user is recorded as
    /// 'demo'.
    /// </summary>
    public static void InsertPtSession(long packageId, DateTime at) =>
        Run("INSERT INTO PtSessions(PackageId,At,UserName) VALUES($p,$a,'demo')", ("$p", packageId), ("$a", at.ToString("yyyy-MM-dd HH:mm:ss")));
    /// <summary>
    /// Unlike Sell, this inserts the sale with an explicit CreatedAt and does not change product
    /// stock.
    /// </summary>
    public static void InsertSale(Product p, int qty, DateTime at) =>
        Run("INSERT INTO Sales(ProductId,ProductName,Qty,UnitPrice,UnitCost,UserName,CreatedAt) VALUES($p,$n,$q,$u,$c,'demo',$at)",
            ("$p", p.Id), ("$n", p.Name), ("$q", qty), ("$u", (double)p.Price), ("$c", (double)p.Cost), ("$at", at.ToString("yyyy-MM-dd HH:mm:ss")));
}
