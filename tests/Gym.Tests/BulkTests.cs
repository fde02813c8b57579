/*
 * Checks bulk messaging end to end: Db.Recipients sorts members into the five filter lists,
 * WhatsApp.Fill replaces the placeholders for one member, and WaCloud.SendAsync posts through a
 * local Cloud API server that records what it accepted. A second test covers the daily message
 * count kept in settings.
 */
using LocalApis;
using ValtaLin.Data;
using ValtaLin.Services;

namespace ValtaLin.Tests;

public class BulkTests
{
    static string[] Names(List<AlertRow> rows) => rows.Select(r => r.Name).OrderBy(n => n).ToArray();

    [Fact]
    public async Task RecipientsAreFilteredFilledAndSentThroughTheCloudApi()
    {
        TestDb.Fresh();
        var active = TestDb.Member("أحمد السيد", "01011111111");
        TestDb.Sub(active, -10, 20, price: 450, paid: 300);
        TestDb.Sub(TestDb.Member("بسمة سمير", "01022222222"), -28, 2);
        TestDb.Sub(TestDb.Member("تامر عادل", "01033333333"), -40, -10);
        TestDb.Member("ثروت جمال", "01044444444");
        var blocked = TestDb.Member("جمال محظور", "01055555555");
        TestDb.Sub(blocked, -1, 29);
        Db.SetMemberBlocked(blocked, true, "مشاكل");
        TestDb.Member("حسن رقمه ناقص", "0123");

        // Filter 0 leaves out the blocked member and the one whose phone number is too short.
        Assert.Equal(["أحمد السيد", "بسمة سمير", "تامر عادل", "ثروت جمال"], Names(Db.Recipients(0, 3)));
        Assert.Equal(["أحمد السيد", "بسمة سمير"], Names(Db.Recipients(1, 3)));
        // Only Basma's subscription ends within the 3 days passed as the second argument.
        Assert.Equal(["بسمة سمير"], Names(Db.Recipients(2, 3)));
        // The expired list also takes Tharwat, who has no subscription at all.
        Assert.Equal(["تامر عادل", "ثروت جمال"], Names(Db.Recipients(3, 3)));
        // Ahmed is the only one owing: 450 minus 300 paid leaves the 150 used in the filled text.
        var row = Assert.Single(Db.Recipients(4, 3));

        Db.SetSetting("gymName", "باور");
        // Both choices in the brackets are the same, so the result is fixed; {الاسم} gives the
        // first name only and the code is 1 for the first member.
        var text = WhatsApp.Fill("[أهلاً|أهلاً] {الاسم} ({الاسم_كامل} #{الكود}): باقي {الأيام} يوم لحد {الانتهاء} وعليك {المديونية} — {الجيم}", row);
        Assert.Equal($"أهلاً أحمد (أحمد السيد #1): باقي 20 يوم لحد {DateTime.Today.AddDays(20):yyyy/MM/dd} وعليك 150 — باور", text);

        using var api = new CloudApiServer(TestDb.FreePort(), "token-for-the-local-stand-in");
        Db.SetSetting("waApiUrl", api.Url);
        Db.SetSetting("waApiToken", "token-for-the-local-stand-in");
        Db.SetSetting("waApiPhoneId", "1098765432");
        Assert.True(WaCloud.Configured);
        Assert.Null(await WaCloud.SendAsync(row.Phone, text, CancellationToken.None));
        Assert.True(api.Messages.TryDequeue(out var sent));
        // The local number 01011111111 goes out as 201011111111: the leading zero gives way to the
        // country code 20.
        Assert.Equal(new SentMessage("1098765432", "201011111111", "text", text), sent);
        // With a template set, the text goes as its one body parameter, on one line.
        Db.SetSetting("waApiTemplate", "reminder");
        Assert.Null(await WaCloud.SendAsync(row.Phone, "سطر\nسطر", CancellationToken.None));
        Assert.True(api.Messages.TryDequeue(out sent));
        Assert.Equal(("template", "سطر سطر"), (sent.Type, sent.Text));

        Db.SetSetting("waApiToken", "a-wrong-token-of-enough-length");
        // The server's error.message comes back as the returned text, and nothing is queued.
        Assert.Equal("Invalid access token", await WaCloud.SendAsync(row.Phone, text, CancellationToken.None));
        Assert.Empty(api.Messages);
    }

    [Fact]
    public void DailyCountStopsAtTheLimitAndResetsEachDay()
    {
        TestDb.Fresh();
        Db.SetSetting("waDailyLimit", "2");
        Assert.Equal(0, WhatsApp.SentToday());
        WhatsApp.BumpSent();
        WhatsApp.BumpSent();
        Assert.Equal(WhatsApp.DailyLimit, WhatsApp.SentToday());
        Assert.Equal("اتبعت النهارده: 2 / 2", WhatsApp.QuotaText);
        // The count is stored as date|count; a count under another date reads as zero today.
        Db.SetSetting("waCount", "2000-01-01|5");
        Assert.Equal(0, WhatsApp.SentToday());
        // A limit of 0 means no daily limit.
        Db.SetSetting("waDailyLimit", "0");
        Assert.True(WhatsApp.Unlimited);
    }
}
