/*
 * Checks the administration side of Db against a fresh database: login sessions are opened and
 * closed once and can be filtered by day and user, users can be added, changed, disabled and
 * deleted except for the last active superadmin, settings keep their latest value, backups keep
 * only the newest 30 files, and the demo seeder fills only an empty database.
 */
using ValtaLin.Data;
using ValtaLin.Services;

namespace ValtaLin.Tests;

public class AdminTests
{
    [Fact]
    public void LoginSessionsOpenCloseOnceAndFilter()
    {
        TestDb.Fresh();
        // The seeded admin/admin account is expected to log in; Begin opens the session whose id
        // is read next.
        Auth.Begin(Db.Login("admin", "admin")!);
        var id = Auth.SessionId;
        var open = Assert.Single(Db.Sessions(DateTime.Today, DateTime.Today));
        Assert.Equal((id, "admin", (DateTime?)null), (open.Id, open.Username, open.LogoutAt));

        Auth.End();
        var closed = Db.Sessions(DateTime.Today, DateTime.Today)[0].LogoutAt;
        Assert.NotNull(closed);
        Assert.Null(Auth.Current);
        // Waits over a second so that, if EndSession rewrote the logout time of an already closed
        // session, the stored value would differ from the first one.
        Thread.Sleep(1100);
        Db.EndSession(id);
        Assert.Equal(closed, Db.Sessions(DateTime.Today, DateTime.Today)[0].LogoutAt);

        // The third argument filters by username; the last check uses a range ending yesterday, so
        // today's session drops out.
        Assert.Single(Db.Sessions(DateTime.Today, DateTime.Today, "admin"));
        Assert.Empty(Db.Sessions(DateTime.Today, DateTime.Today, "reception"));
        Assert.Empty(Db.Sessions(DateTime.Today.AddDays(-3), DateTime.Today.AddDays(-1)));
    }

    [Fact]
    public void UsersPasswordsAndTheLastSuperadmin()
    {
        TestDb.Fresh();
        Db.AddUser("mona", "1111", "admin");
        var mona = Db.Users().Single(u => u.Username == "mona");
        Db.SetPassword(mona.Id, "2222");
        Assert.Null(Db.Login("mona", "1111"));
        Assert.Equal("مدير", Db.Login("mona", "2222")?.RoleText);
        Db.ToggleUser(mona.Id);
        Assert.Null(Db.Login("mona", "2222"));

        var admin = Db.Users().Single(u => u.Username == "admin");
        Assert.False(Db.DeleteUser(admin.Id));
        Db.SetRole(mona.Id, "superadmin");
        // mona is now a superadmin but still disabled by the toggle above, so admin remains the
        // only active superadmin.
        Assert.False(Db.DeleteUser(admin.Id));
        // The second toggle re-enables mona, and with another active superadmin the delete goes
        // through.
        Db.ToggleUser(mona.Id);
        Assert.True(Db.DeleteUser(admin.Id));
        Assert.Equal(["mona"], Db.Users().Select(u => u.Username));
    }

    [Fact]
    public void SettingsRoundTripAndBackupsKeepTheNewest30()
    {
        TestDb.Fresh();
        Assert.Equal("3", Db.Setting("alertDays", "3"));
        Db.SetSetting("alertDays", "5");
        Db.SetSetting("alertDays", "6");
        Assert.Equal("6", Db.Setting("alertDays", "3"));

        foreach (var f in Directory.GetFiles(Db.BackupFolder)) File.Delete(f);
        // Names run from gym_20000102 (i = 1: month 01, day 02) to gym_20000402 (i = 31), all
        // distinct and older than the new backup; with Backup's file that makes 32, so the two
        // oldest go.
        for (int i = 1; i <= 31; i++) File.WriteAllText(Path.Combine(Db.BackupFolder, $"gym_2000{i / 10 + 1:00}{i % 10 + 1:00}_000000.db"), "");
        var path = Db.Backup();
        var kept = Directory.GetFiles(Db.BackupFolder, "gym_*.db").Select(Path.GetFileName).Order().ToList();
        Assert.Equal(30, kept.Count);
        Assert.Equal(Path.GetFileName(path), kept[^1]);
        Assert.DoesNotContain("gym_20000102_000000.db", kept);
        Assert.NotNull(Db.LastBackup());
    }

    [Fact]
    public void DemoSeedFillsAnEmptyDatabaseOnly()
    {
        TestDb.Fresh();
        Assert.Contains("60 مشترك، 3 مدربين", DemoSeeder.Seed());
        Assert.Equal((60, 3), (Db.Stats().Members, Db.Trainers().Count));
        // The demo data includes exactly two members whose birthday falls today.
        Assert.Equal(2, Db.Birthdays(0).Count);
        // A second Seed on the now filled database refuses and changes no counts.
        Assert.Contains("فيها بيانات بالفعل", DemoSeeder.Seed());
        Assert.Equal((60, 3), (Db.Stats().Members, Db.Trainers().Count));
    }
}
