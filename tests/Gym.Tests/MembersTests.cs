/*
 * Tests member handling against a real database that TestDb.Fresh rebuilds before each test:
 * scanning in and out, blocking, saving and numbering codes, search, the 90-member cap, and
 * deleting a member with everything tied to them. Members are added through TestDb.Member, which
 * takes codes from Db.NextCode, so the first member in a fresh database is found by code "1".
 */
using ValtaLin.Data;

namespace ValtaLin.Tests;

public class MembersTests
{
    [Fact]
    public void ScanChecksInThenOutThenInAgain()
    {
        TestDb.Fresh();
        var id = TestDb.Member("مازن فتحي");
        TestDb.Sub(id, -10, 20);
        // An open check-in from 40 days ago, before the subscription began: the first scan must
        // still check in, and SessionsUsed must not count it.
        Db.InsertAttendance(id, DateTime.Today.AddDays(-40).AddHours(9), null);
        var m = Db.GetMemberByCode("1")!;

        Assert.True(Db.Scan(m).CheckedIn);
        // The second scan closes the open row, returning false with CheckOut filled in.
        var (checkedIn, row) = Db.Scan(m);
        Assert.False(checkedIn);
        Assert.NotNull(row.CheckOut);
        Assert.True(Db.Scan(m).CheckedIn);

        // Today has two rows, and the test expects the open one from the third scan first, before
        // the closed one.
        var day = Db.AttendanceOn(DateTime.Today);
        Assert.Equal(2, day.Count);
        Assert.Null(day[0].CheckOut);
        Assert.NotNull(day[1].CheckOut);
        var s = Db.GetSubscriptions(id)[0];
        // Only today's two check-ins fall between the subscription's start and end.
        Assert.Equal(2, Db.SessionsUsed(id, s.Start, s.End));
    }

    [Fact]
    public void BlockingKeepsTheReasonAndUnblockingClearsIt()
    {
        TestDb.Fresh();
        var id = TestDb.Member("زياد منصور");
        Db.SetMemberBlocked(id, true, "متأخر في الدفع");
        Assert.Equal((true, "متأخر في الدفع"), Db.MemberBlock(id));
        // Unblocking drops the reason even when one is passed.
        Db.SetMemberBlocked(id, false, "أي سبب");
        Assert.Equal((false, (string?)null), Db.MemberBlock(id));
    }

    [Fact]
    public void SaveMemberInsertsUpdatesAndNumbersCodes()
    {
        TestDb.Fresh();
        // "VIP" is not numeric, so the test expects the highest numeric code plus one: max of 7,
        // 12, 105 is 105, giving "106", not the count-based 5.
        foreach (var code in new[] { "7", "12", "105", "VIP" })
            Db.SaveMember(new Member(0, code, "عضو " + code, "", "ذكر", null, null, null));
        Assert.Equal("106", Db.NextCode());
        var m = Db.GetMemberByCode("12")!;
        // A member with a non-zero Id is updated in place, and the same Id comes back.
        Assert.Equal(m.Id, Db.SaveMember(m with { Name = "يوسف شوقي", Phone = "01234567890" }));
        Assert.Equal(("يوسف شوقي", "01234567890"), (Db.GetMemberByCode("12")!.Name, Db.GetMemberByCode("12")!.Phone));
    }

    [Fact]
    public void SearchMatchesCodePhoneOrNameByItsRules()
    {
        TestDb.Fresh();
        Db.SaveMember(new Member(0, "12", "محمد علي", "01099912345", "ذكر", null, null, null));
        Db.SaveMember(new Member(0, "120", "علي حسن", "01012000000", "ذكر", null, null, null));
        string[] Codes(string q) => Db.SearchMembers(q).Select(x => x.Code).ToArray();

        // "12" matches only the exact code. It does not match code "120", nor the phone of "120",
        // which contains "12". Longer digit strings such as "0109991" and "12000" are matched
        // against the phones.
        Assert.Equal(["12"], Codes("12"));
        Assert.Equal(["12"], Codes("0109991"));
        Assert.Equal(["120"], Codes("12000"));
        // A name match and a blank query both list "120" before "12", the member saved later.
        Assert.Equal(["120", "12"], Codes("علي"));
        Assert.Equal(["120", "12"], Codes(" "));
    }

    [Fact]
    public void DemoEditionRefusesThe91stMemberButStillEdits()
    {
        TestDb.Fresh();
        // 90 members save and the 91st throws, while editing an existing member is still allowed
        // and the count stays 90.
        for (int i = 1; i <= 90; i++) TestDb.Member("عضو " + i);
        Assert.Throws<InvalidOperationException>(() => TestDb.Member("الزيادة"));
        var m = Db.GetMemberByCode("90")!;
        Db.SaveMember(m with { Name = "اتعدل" });
        Assert.Equal(("اتعدل", 90), (Db.GetMemberByCode("90")!.Name, Db.Stats().Members));
    }

    [Fact]
    public void DeleteMemberTakesSubscriptionsAttendanceAndReadingsWithIt()
    {
        TestDb.Fresh();
        var id = TestDb.Member("خالد رمضان");
        TestDb.Sub(id, -5, 25);
        // Gives the member an attendance row today and an InBody reading, so the asserts after the
        // delete check that each kind of row went too.
        Db.Scan(Db.GetMemberByCode("1")!);
        Db.AddInBody(id, DateTime.Today, 90, 25, 35, 55, 28, null);
        Db.DeleteMember(id);
        Assert.Empty(Db.GetSubscriptions(id));
        Assert.Empty(Db.AttendanceOn(DateTime.Today));
        Assert.Empty(Db.InBodyFor(id));
        Assert.Equal(0, Db.Stats().Members);
    }
}
