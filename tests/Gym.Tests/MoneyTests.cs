/*
 * Tests money-related behaviour and checks every result through Db's report queries: subscription
 * payments and edits, debt payments, freezes, invitations and visitor fees, InBody history,
 * product sales and stock, debts, expenses, and multi-day reports. Each test starts from
 * TestDb.Fresh. Subscription income is read through PaidToday, which takes today's one row from
 * MoneyByDay.
 */
using ValtaLin.Data;

namespace ValtaLin.Tests;

public class MoneyTests
{
    static decimal PaidToday() => Db.MoneyByDay(DateTime.Today, DateTime.Today)[0].Subscriptions;

    [Fact]
    public void SubscriptionPaymentsFreezeAndInvites()
    {
        TestDb.Fresh();
        var id = TestDb.Member("هبة صلاح");
        var subId = TestDb.Sub(id, -5, 25, price: 600, paid: 300, invites: 2);
        Assert.Equal(300, PaidToday());

        var s = Db.GetSubscriptions(id)[0];
        // Moving the end date leaves today's income alone. Editing Paid sets it to the new value,
        // both up to 500 and back down to 450, instead of adding each edit.
        Db.UpdateSubscription(s with { End = s.End.AddDays(1) });
        Assert.Equal(300, PaidToday());
        Db.UpdateSubscription(s with { Paid = 500 });
        Assert.Equal(500, PaidToday());
        Db.UpdateSubscription(s with { Paid = 450 });
        Assert.Equal(450, PaidToday());

        // After the edits Paid is 450 against a price of 600. Two payments of 100 would reach 650,
        // but the test expects the total to stop at 600.
        Db.PayDebt(subId, 100);
        Db.PayDebt(subId, 100);
        Assert.Equal(600, Db.GetSubscriptions(id)[0].Paid);

        // The later edits were made from the original s, so End went back to today+25. A 7-day
        // freeze moves it to today+32.
        Db.Freeze(subId, 7);
        s = Db.GetSubscriptions(id)[0];
        Assert.Equal((DateTime.Today.AddDays(32), 7), (s.End, s.FrozenDays));

        // A null result means the invitation was accepted. Invites stays 2 and InvitesLeft drops
        // to 1.
        Assert.Null(Db.UseInvitation(id, "صاحبتها", null));
        Assert.Equal((2, 1), (Db.GetSubscriptions(id)[0].Invites, Db.GetSubscriptions(id)[0].InvitesLeft));
        // Taking 5 from 2 invites is expected to stop at 0, and InvitesLeft is 0 even though one
        // was used.
        Db.AddInvites(subId, -5);
        Assert.Equal((0, 0), (Db.GetSubscriptions(id)[0].Invites, Db.GetSubscriptions(id)[0].InvitesLeft));
    }

    [Fact]
    public void InvitationsNeedARunningSubscriptionWithInvitesLeftAndVisitorsPay()
    {
        TestDb.Fresh();
        var none = TestDb.Member("بدون اشتراك");
        Assert.Equal("المشترك ملوش اشتراك ساري", Db.UseInvitation(none, "ضيف", null));
        var expired = TestDb.Member("منتهي");
        // An expired subscription refuses even with invites on it, giving the same message as
        // having no subscription.
        TestDb.Sub(expired, -40, -10, invites: 3);
        Assert.Equal("المشترك ملوش اشتراك ساري", Db.UseInvitation(expired, "ضيف", null));
        var member = TestDb.Member("نور عادل");
        TestDb.Sub(member, -1, 29, invites: 1);
        Assert.Null(Db.UseInvitation(member, "مريم", "01011112222"));
        Assert.Equal("المشترك استخدم كل دعواته (1 من 1)", Db.UseInvitation(member, "دينا", null));

        var before = PaidToday();
        // A visitor's fee counts in today's subscription income. In InvitationsBetween the visitor
        // row carries its fee and comes first, while the member's guest shows a fee of 0.
        Db.AddVisitor("زائر يوم", null, 50);
        Assert.Equal(before + 50, PaidToday());
        var rows = Db.InvitationsBetween(DateTime.Today, DateTime.Today);
        Assert.Equal([("زائر", "زائر يوم", 50m), ("نور عادل", "مريم", 0m)], rows.Select(r => (r.Member, r.Guest, r.Fee)));
    }

    [Fact]
    public void InBodyListsNewestFirst()
    {
        TestDb.Fresh();
        var id = TestDb.Member("طارق سمير");
        Db.AddInBody(id, DateTime.Today.AddDays(-21), 95, 30, 33, 52, 29.3, null);
        Db.AddInBody(id, DateTime.Today, 92, 28, 34, 54, 28.4, "أحسن");
        Assert.Equal([92.0, 95.0], Db.InBodyFor(id).Select(r => r.Weight));
    }

    [Fact]
    public void SalesMoveStockAndKeepTheirCost()
    {
        TestDb.Fresh();
        Db.SaveProduct(new Product(0, "بروتين بار", 45, 28, 10));
        var p = Db.Products()[0];
        // Selling 3 of a stock of 10 leaves 7, and the sale total is 3 × 45 = 135.
        Db.Sell(p, 3, null);
        Assert.Equal(7, Db.Products()[0].Stock);
        var sale = Assert.Single(Db.SalesBetween(DateTime.Today, DateTime.Today));
        Assert.Equal(("بروتين بار", 3, 135m), (sale.Product, sale.Qty, sale.Total));

        Db.SaveProduct(Db.Products()[0] with { Price = 60, Cost = 40 });
        // Profit uses the price and cost at the time of sale: 3 × (45 − 28) = 51, not 3 × (60 −
        // 40) = 60.
        Assert.Equal(51, Db.SalesProfitBetween(DateTime.Today, DateTime.Today));
        // Deleting the sale puts the 3 units back in stock.
        Db.DeleteSale(sale.Id);
        Assert.Equal(10, Db.Products()[0].Stock);
        Assert.Empty(Db.SalesBetween(DateTime.Today, DateTime.Today));
    }

    [Fact]
    public void DebtsListOnlyWhatIsOwedLargestFirst()
    {
        TestDb.Fresh();
        TestDb.Sub(TestDb.Member("عليه قليل"), -5, 25, price: 450, paid: 350);
        TestDb.Sub(TestDb.Member("عليه كتير"), -5, 25, price: 1200, paid: 900);
        TestDb.Sub(TestDb.Member("خالص"), -5, 25, price: 450, paid: 450);
        // Remaining is price minus paid: 1200 − 900 = 300 and 450 − 350 = 100. The fully paid
        // subscription is left out.
        Assert.Equal([("عليه كتير", 300m), ("عليه قليل", 100m)], Db.Debts().Select(d => (d.Name, d.Remaining)));
    }

    [Fact]
    public void ExpensesRangeIncludesBothEnds()
    {
        TestDb.Fresh();
        // Amounts are 94, 95, 100 and 101. The range −5..0 keeps 95 and 100, and the test expects
        // newest first.
        foreach (var d in new[] { -6, -5, 0, 1 }) Db.AddExpense(DateTime.Today.AddDays(d), "صيانة", 100 + d, "");
        Assert.Equal([100m, 95m], Db.ExpensesBetween(DateTime.Today.AddDays(-5), DateTime.Today).Select(e => e.Amount));
    }

    [Fact]
    public void ReportsGiveEveryDayAndCountVisitorsOnce()
    {
        TestDb.Fresh();
        var a = TestDb.Member("أ");
        var b = TestDb.Member("ب");
        TestDb.Sub(a, 0, 29, price: 450, paid: 300);
        TestDb.Sub(b, 0, 29, price: 450, paid: 450);
        // Today's income is 300 + 450 + 0 = 750. Net is 750 minus the 50 expense, so 700.
        // Yesterday has the 2 × 10 = 20 sale.
        Db.AddSubscription(new Subscription(0, b, "سنة", 0, DateTime.Today, DateTime.Today.AddYears(1), 4000, 0, null, 0));
        Db.SaveProduct(new Product(0, "مية", 10, 6, 50));
        Db.InsertSale(Db.Products()[0], 2, DateTime.Today.AddDays(-1).AddHours(12));
        Db.AddExpense(DateTime.Today, "كهربا", 50, "");
        var ma = Db.GetMemberByCode("1")!;
        // In, out, in again: three scans for one member still count as one attendance for today.
        Db.Scan(ma); Db.Scan(ma); Db.Scan(ma);
        Db.InsertAttendance(b, DateTime.Today.AddDays(-1).AddHours(10), null);

        var days = Db.MoneyByDay(DateTime.Today.AddDays(-2), DateTime.Today);
        // The range covers three days, and the empty day two days back still gets a row of zeros.
        Assert.Equal([(0m, 0m, 0m, 0m), (0m, 20m, 0m, 20m), (750m, 0m, 50m, 700m)],
            days.Select(d => (d.Subscriptions, d.Sales, d.Expenses, d.Net)));
        Assert.Equal([0, 1, 1], Db.AttendanceByDay(DateTime.Today.AddDays(-2), DateTime.Today).Select(x => x.Count));
        Assert.Equal(2, Db.NewMembersBetween(DateTime.Today, DateTime.Today));
        // Type totals sum prices, not payments: the two monthly subscriptions give 450 + 450 =
        // 900.
        Assert.Equal([("شهر", 2, 900m), ("سنة", 1, 4000m)], Db.SubscriptionsByType(DateTime.Today, DateTime.Today));
    }
}
