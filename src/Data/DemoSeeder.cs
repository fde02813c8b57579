/*
 * Fills an empty database with generated demo data in one pass: settings, a user, three trainers,
 * 60 members with one subscription each, then attendance, private packages, products and sales,
 * expenses, body readings, one invitation and one visitor. One fixed-seed Random drives every
 * choice, so runs on the same day give the same data. Later sections pick members by index from
 * the list built in the member loop, so that loop must run first. It returns a status message
 * either way.
 */
using ValtaLin.Services;

namespace ValtaLin.Data;

/// نسخة العرض — بيعبّي قاعدة البيانات ببيانات واقعية تريح العين، وبيشتغل بس لو القاعدة فاضية.
public static class DemoSeeder
{
    static readonly string[] First =
        "محمد|أحمد|محمود|عمر|يوسف|كريم|مصطفى|علي|حسن|خالد|إبراهيم|طارق|زياد|مازن|عبدالله|سارة|نور|مريم|هبة|ياسمين|منة|فاطمة|رنا|دينا".Split('|');
    static readonly string[] Last = "عبدالرحمن|السيد|حسين|فتحي|جمال|رمضان|شوقي|عادل|سمير|منصور|الشريف|صلاح".Split('|');

    public static string Seed()
    {
        // Returns without writing anything if even one member exists.
        if (Db.Stats().Members > 0) return "قاعدة البيانات فيها بيانات بالفعل — الديمو بيتعمل على فولدر فاضي بس.";
        var rnd = new Random(42);
        var today = DateTime.Today;

        // ===== إعدادات + باقات + خطة + مستخدمين =====
        Db.SetSetting("gymName", "VALTALIN");
        // Each package stores its price and invite count; the yearly package gets 10 invites and
        // the rest get 2. Subscriptions below read both values back.
        foreach (var (t, v) in new[] { ("شهر", "450"), ("3 شهور", "1200"), ("6 شهور", "2200"), ("سنة", "4000"), ("12 حصة", "350"), ("برايفت", "1500") })
        {
            Db.SetSetting($"price:{t}", v);
            Db.SetSetting($"invites:{t}", t == "سنة" ? "10" : "2");
        }
        Db.AddUser("reception", "1234", "reception");

        // ===== المدربين =====
        var t1 = Db.SaveTrainer(new Trainer(0, "كابتن وليد", "01001234567", "تضخيم", 50, 3000, true, null));
        var t2 = Db.SaveTrainer(new Trainer(0, "كابتن هشام", "01112345678", "تخسيس وكارديو", 40, 2500, true, null));
        var t3 = Db.SaveTrainer(new Trainer(0, "كابتن نهى", "01223456789", "لياقة سيدات", 45, 2500, true, null));

        // ===== المشتركين + اشتراكاتهم (سيناريوهات للتجديد والمتأخرات والمشارفين) =====
        var members = new List<Member>();
        // Member codes are the strings "1" to "60".
        for (int i = 1; i <= 60; i++)
        {
            // Every fifth member is female and draws from First indices 15 to 23; males draw from
            // indices 0 to 14.
            bool female = i % 5 == 0;
            string name = female ? First[15 + rnd.Next(9)] : First[rnd.Next(15)];
            // التليفون: 01 + (0/1/2/5) + 8 أرقام
            string phone = "01" + new[] { "0", "1", "2", "5" }[rnd.Next(4)] + rnd.Next(10000000, 99999999);

            // Age is 17 to 44 years, minus up to 364 extra days.
            var birth = today.AddYears(-rnd.Next(17, 45)).AddDays(-rnd.Next(365));
            // Members 1 and 2 are born exactly 26 and 27 years before today, so their birthday
            // falls today.
            if (i <= 2) birth = today.AddYears(-25 - i);

            var memberId = Db.SaveMember(new Member(0, i.ToString(), name + " " + Last[rnd.Next(Last.Length)], phone, female ? "أنثى" : "ذكر",
                birth.ToString("yyyy-MM-dd"), null, null));
            // Reloads the member by code and stamps it with the returned id.
            members.Add(Db.GetMemberByCode(i.ToString())! with { Id = memberId });

            // الهدف: نسبة عالية منتهية/متأخرة + مشارفين + نشطين محدودين
            int scenario = rnd.Next(100);
            // The weights are 50% one month, 20% three months, 20% six months and 10% one year.
            var (type, months) = rnd.Next(10) switch { < 5 => ("شهر", 1), < 7 => ("3 شهور", 3), < 9 => ("6 شهور", 6), _ => ("سنة", 12) };

            DateTime end;
            // There are four buckets: 60% end 4 or more days ahead, 12% end within 0 to 3 days,
            // 13% ended 1 to 7 days ago, and 15% ended 15 to 89 days ago.
            if (scenario < 60) end = today.AddDays(rnd.Next(4, months * 30));            // نشط — متبقي أيام كتير
            else if (scenario < 72) end = today.AddDays(rnd.Next(0, 4));                  // مشارف — لسه بدأ/على وشك ينتهي
            else if (scenario < 85) end = today.AddDays(-rnd.Next(1, 8));                 // متأخر شوية — ينفع يجدد/يسترجع
            else end = today.AddDays(-rnd.Next(15, 90));                                  // منتهي من فترة

            // Start is counted back from the end. For example, a one-month plan ending on the 10th
            // starts on the 11th of the month before.
            var start = end.AddDays(1).AddMonths(-months);
            decimal price = decimal.Parse(Db.Setting($"price:{type}", "450"));
            // One in five pays 40 to 89% of the price, rounded to a multiple of 50. For example,
            // 1200 × 0.55 = 660, which becomes 650.
            decimal paid = rnd.Next(100) < 20 ? Math.Round(price * (rnd.Next(40, 90) / 100m) / 50) * 50 : price; // 20% باقي حساب
            Db.AddSubscription(new Subscription(0, memberId, type, 0, start, end, price, paid,
                rnd.Next(4) == 0 ? "كابتن وليد" : null, 0, int.Parse(Db.Setting($"invites:{type}", "2"))));
        }

        // ===== حضور آخر 45 يوم (كل مشترك بنمط مختلف — بعضهم نشيط وبعضهم اختفى) =====
        foreach (var m in members)
        {
            // Each member has exactly one subscription at this point.
            var sub = Db.GetSubscriptions(m.Id).First();
            // نسبة الترددية لكل مشترك (لبعضهم 0 عشان يظهر في "غاب 10+ أيام")
            double freq = int.Parse(m.Code) % 7 == 0 ? 0 : 0.35 + rnd.NextDouble() * 0.45;
            for (int d = 45; d >= 0; d--)
            {
                var day = today.AddDays(-d);
                // A day is skipped if it falls outside the subscription or the random draw exceeds
                // the member's frequency.
                if (day < sub.Start || day > sub.End || rnd.NextDouble() > freq) continue;
                var inTime = day.AddHours(rnd.Next(6, 22)).AddMinutes(rnd.Next(60));
                // About half of today's visits get no checkout time.
                Db.InsertAttendance(m.Id, inTime, d == 0 && rnd.Next(2) == 0 ? null : inTime.AddMinutes(rnd.Next(50, 120)));
            }
        }

        // ===== برايفت =====
        foreach (var (m, trainer, total, done) in new[] { (members[2], t1, 12, 7), (members[5], t1, 8, 2), (members[9], t2, 12, 11),
                                                          (members[14], t3, 16, 5), (members[20], t2, 8, 8), (members[24], t1, 12, 3) })
        {
            decimal amt = total * 150m;
            // Only the package with 3 sessions done is half paid.
            long pkg = Db.AddPackage(m.Id, trainer, total, amt, done == 3 ? amt / 2 : amt, today.AddDays(-25), today.AddDays(35), null);
            // Sessions are spaced 3 days apart at 18:00, starting 24 days ago.
            for (int s = 0; s < done; s++) Db.InsertPtSession(pkg, today.AddDays(-24 + s * 3).AddHours(18));
        }

        // ===== منتجات + مبيعات =====
        foreach (var (nm, price, cost, stock) in new[] { ("مية 600 مل", 10m, 6m, 120), ("واي بروتين سكوب", 60m, 35m, 40), ("بروتين بار", 45m, 28m, 3),
                                                         ("مشروب طاقة", 35m, 22m, 30), ("كرياتين سكوب", 25m, 12m, 50), ("فوطة جيم", 120m, 70m, 15) })
            Db.SaveProduct(new Product(0, nm, price, cost, stock));
        // Products are reloaded so each sale gets a product record that is already stored.
        var prods = Db.Products();
        // Covers 31 days with 3 to 11 sales a day, each of quantity 1 or 2.
        for (int d = 30; d >= 0; d--)
            for (int n = rnd.Next(3, 12); n > 0; n--)
            {
                var p = prods[rnd.Next(prods.Count)];
                Db.InsertSale(p, rnd.Next(1, 3), today.AddDays(-d).AddHours(rnd.Next(8, 22)));
            }

        // ===== مصروفات شهر الحالي والماضي =====
        foreach (var offset in new[] { 0, 1 })
        {
            // Offset 0 gives the first day of the current month and offset 1 the month before.
            var monthStart = new DateTime(today.Year, today.Month, 1).AddMonths(-offset);
            Db.AddExpense(monthStart, "إيجار", 6000, "إيجار الشهر");
            Db.AddExpense(monthStart.AddDays(1), "مرتبات", 6500, "استقبال + نظافة");
            Db.AddExpense(monthStart.AddDays(5), "كهربا ومية", 1800, null);
            Db.AddExpense(monthStart.AddDays(12), "صيانة أجهزة", rnd.Next(300, 900), "صيانة مشاية");
            Db.AddExpense(monthStart.AddDays(15), "بضاعة للمخزن", 2500, "مكملات ومية");
        }

        // ===== قياسات جسم لبعض المشتركين =====
        foreach (var m in members.Take(8))
        {
            double w = rnd.Next(75, 110), bf = rnd.Next(20, 32), muscle = rnd.Next(30, 40);
            // Four readings are taken 63, 42, 21 and 0 days ago. After each one, weight falls 1 to
            // 2, fat falls 0 to 1, and muscle rises by under 1.
            for (int k = 3; k >= 0; k--)
            {
                Db.AddInBody(m.Id, today.AddDays(-k * 21), w, bf, muscle, 55, w / 3.1, null);
                w -= rnd.Next(1, 3); bf -= rnd.Next(0, 2); muscle += rnd.NextDouble();
            }
        }

        // ===== دعوة صاحب + زائر + تسكين تواريخ الحضور =====
        Db.UseInvitation(members[3].Id, "صاحب أحمد", "01099998888");
        Db.AddVisitor("زائر يوم", "01088887777", 50);
        Db.Backdate();

        return "تم تجهيز بيانات الديمو ✔ — 60 مشترك، 3 مدربين، مبيعات ومصروفات وحضور آخر 45 يوم.";
    }
}
