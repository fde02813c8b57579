/*
 * Points the app's data folder at a per-process temp folder and rebuilds the database on demand,
 * with helpers that add members and subscriptions and find a free port. Test parallelization is
 * turned off because all tests share one database file.
 */
using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;
using ValtaLin.Data;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValtaLin.Tests;

/// <summary>Db.Folder is fixed per process, so every test gets a fresh database in one temp folder.</summary>
static class TestDb
{
    /// <summary>
    /// Runs when the test assembly loads, before any test code, so the variable is in place before
    /// Db is used.
    /// </summary>
    [ModuleInitializer]
    internal static void PointDataFolder() =>
        Environment.SetEnvironmentVariable("VALTALIN_DATA", Path.Combine(Path.GetTempPath(), "gym-tests-" + Environment.ProcessId));

    public static void Fresh()
    {
        // Clears pooled connections so the files can be deleted. The WAL and shared-memory files
        // are removed too, so no old data survives.
        SqliteConnection.ClearAllPools();
        Directory.CreateDirectory(Db.Folder);
        foreach (var f in new[] { Db.DbPath, Db.DbPath + "-wal", Db.DbPath + "-shm" }) File.Delete(f);
        Db.Init();
    }

    public static long Member(string name, string phone = "01012345678", string? birth = null) =>
        Db.SaveMember(new Member(0, Db.NextCode(), name, phone, "ذكر", birth, null, null));

    /// <summary>A subscription running from start to end days away from today.</summary>
    public static long Sub(long memberId, int start, int end, decimal price = 500, decimal paid = 500, int invites = 0)
    {
        Db.AddSubscription(new Subscription(0, memberId, "شهر", 0, DateTime.Today.AddDays(start), DateTime.Today.AddDays(end), price, paid, null, 0, invites));
        // The new subscription is found by its end date. If two share that date, First picks
        // whichever comes first.
        return Db.GetSubscriptions(memberId).First(s => s.End == DateTime.Today.AddDays(end)).Id;
    }

    public static int FreePort()
    {
        // Port 0 lets the OS choose a free port, which is read and then released for the caller.
        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        var port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }
}
