/*
 * Builds one member for each alert case against a fresh database and checks that each Db alert
 * list returns exactly the expected members, including that a renewed member drops out of the
 * expiry lists.
 */
using ValtaLin.Data;

namespace ValtaLin.Tests;

public class AlertsTests
{
    static string[] Names(List<AlertRow> rows) => rows.Select(r => r.Name).OrderBy(n => n).ToArray();

    [Fact]
    public void EachAlertListHoldsExactlyItsMembers()
    {
        TestDb.Fresh();
        var soon = TestDb.Member("أ قرب يخلص");
        // The two numbers place the subscription in days around today, here from five days ago to
        // two days ahead; 500 minus 200 paid leaves 300 owed.
        TestDb.Sub(soon, -5, 2, price: 500, paid: 200);
        var lastWeek = TestDb.Member("ب خلص من 3 أيام");
        TestDb.Sub(lastWeek, -33, -3);
        var longAgo = TestDb.Member("ج خلص من 20 يوم");
        TestDb.Sub(longAgo, -50, -20);
        var absent = TestDb.Member("د غايب");
        TestDb.Sub(absent, -30, 60);
        Db.InsertAttendance(absent, DateTime.Today.AddDays(-12).AddHours(9), null);
        var renewed = TestDb.Member("هـ جدد");
        TestDb.Sub(renewed, -35, -5);
        // The newer subscription covers today, so the expired one above must not put this member
        // on any expiry list.
        TestDb.Sub(renewed, -4, 30);
        Db.InsertAttendance(renewed, DateTime.Today.AddHours(8), null);
        TestDb.Member("و عيد ميلاده", birth: DateTime.Today.AddYears(-25).ToString("yyyy-MM-dd"));

        // Ending within 3 days (+2) or ended within the last 7 (−3) qualifies; the one ended 20
        // days ago does not.
        Assert.Equal(["أ قرب يخلص", "ب خلص من 3 أيام"], Names(Db.ExpiryAlerts(3, 7)));
        Assert.Equal(["ب خلص من 3 أيام", "ج خلص من 20 يوم"], Names(Db.ExpiredBetween(30, 1)));
        var risk = Assert.Single(Db.AtRisk(10));
        // Twelve days since the last visit is over the 10-day threshold; the renewed member came
        // today.
        Assert.Equal(("د غايب", 12), (risk.Name, risk.Absent));
        Assert.Equal(["و عيد ميلاده"], Names(Db.Birthdays(0)));
        var debt = Assert.Single(Db.DebtsByMember());
        Assert.Equal(("أ قرب يخلص", 300m, 2), (debt.Name, debt.Remaining, debt.DaysLeft));
    }
}
