/*
 * Tests personal-training packages: logging sessions, how a trainer's package grid and period
 * stats report them, and the refusals LogPtSession returns. A null return means the session was
 * logged, and any other return is the reason it was refused.
 */
using ValtaLin.Data;

namespace ValtaLin.Tests;

public class TrainersTests
{
    [Fact]
    public void PackageSessionsShowInTheGridAndPayTheTrainer()
    {
        TestDb.Fresh();
        var trainer = Db.SaveTrainer(new Trainer(0, "كابتن وليد", "01001234567", "تضخيم", 50, 3000, true, null));
        var member = TestDb.Member("عمر حسن");
        // 10 sessions priced 1000 with 400 paid, so Remaining is 1000 − 400 = 600.
        var pkg = Db.AddPackage(member, trainer, 10, 1000, 400, DateTime.Today.AddDays(-5), DateTime.Today.AddDays(20), null);
        Assert.Null(Db.LogPtSession(pkg));
        Assert.Null(Db.LogPtSession(pkg));

        var row = Assert.Single(Db.PackagesForTrainer(trainer));
        Assert.Equal((2, 8, "2/10", "باقي 8", 600m), (row.Used, row.Left, row.Progress, row.StatusText, row.Remaining));

        // 1000 over 10 sessions earns 100 a session; 50% of 200 is 100; 3000 over 15 of 30 days is 1500.
        var st = Db.TrainerStatsFor(trainer, DateTime.Today.AddDays(-14), DateTime.Today);
        // Total is commission plus salary: 100 + 1500 = 1600.
        Assert.Equal((1, 2, 200m, 100m, 1500m, 1600m), (st.ActiveClients, st.SessionsInPeriod, st.SessionValue, st.Commission, st.Salary, st.Total));
    }

    [Fact]
    public void LogPtSessionRefusesFinishedExpiredAndMissingPackages()
    {
        TestDb.Fresh();
        var trainer = Db.SaveTrainer(new Trainer(0, "كابتن هشام", "", null, 40, 0, true, null));
        var member = TestDb.Member("كريم علي");
        var finished = Db.AddPackage(member, trainer, 1, 150, 150, DateTime.Today, DateTime.Today.AddDays(30), null);
        Assert.Null(Db.LogPtSession(finished));
        // The one session has been used, so a second log is refused.
        Assert.Equal("الحصص خلصت", Db.LogPtSession(finished));
        var expired = Db.AddPackage(member, trainer, 8, 1200, 1200, DateTime.Today.AddDays(-40), DateTime.Today.AddDays(-1), null);
        Assert.Equal("مدة الباقة خلصت", Db.LogPtSession(expired));
        Assert.Equal("الباقة مش موجودة", Db.LogPtSession(999));
        // With one package used up and the other expired, the member has no active package.
        Assert.Null(Db.ActivePackage(member));
    }
}
