/*
 * Picks personalised coaching tips for a Profile from a fixed table of tips. Each tip carries a
 * predicate on the Profile and a priority. Tips keeps the tips whose predicate holds, sorts them
 * by priority from high to low, and takes the first count (six by default). TipsText turns that
 * list into numbered lines. Separately, TotalRamGb and CanRunLocalAi compare the memory the
 * runtime reports against a 6 GB threshold. No mutable state is shared, so calls can come in any
 * order.
 */
namespace ValtaLin.Services;

/// <summary>
/// كوتش أكل رقمي — بيولّد نصايح شخصية من بياناتك هو (الوزن وهدفه
/// ومستواه الاقتصادي وسنه). التولّد محلي على طول عشان يفضل شغال لو
/// مفيش إنترنت.
/// </summary>
public static class SmartCoach
{
    /// <summary>
    /// Every field is read by some tip predicate. FatPct is compared with 28 when Male is true and
    /// with 36 otherwise. Activity only matters at or below 1.2. HeightCm and WeightKg feed Bmi.
    /// </summary>
    public record Profile(Goal Goal, Tier Tier, bool Male, int Age, double WeightKg,
        double HeightCm, double FatPct, double Activity);

    /// <summary>
    /// When decides whether the tip applies, and a higher Priority sorts earlier. OrderByDescending
    /// is a stable sort, so tips with equal priority keep their order in Library. Six tips match
    /// every profile, so Tips with the default count always returns six entries.
    /// </summary>
    private record Tip(string Text, Func<Profile, bool> When, int Priority);

    /// <summary>مكتبة النصايح الثابتة — كل نصيحة ليها شرط بيناسب البروفايل.</summary>
    private static readonly Tip[] Library =
    [
        // Hunger control — cut mode
        new("ابدأ كل وجبة بطبق سلطة كبير قبل الأكل — بيملّى المعدة وبيقلل الأكل من غير ما تحس.",
            p => Losing(p), 9),
        new("البروتين في كل وجبة هو اللي بيحافظ على عضلك وانت بتنشف — متفوّتش ولا وجبة من غير بروتين.",
            p => p.Goal == Goal.Cut, 10),
        new("الجوع بالليل؟ زبادي أو جبنة قريش قبل النوم بروتين بطيء الهضم وبيشبّع.",
            p => Losing(p), 7),
        new("قلل الكارب في العشا وخلي معظمه قبل وبعد التمرين — هتحس بطاقة أحسن في الجيم.",
            p => p.Goal == Goal.Cut, 8),
        new("متشربش سعراتك: العصاير والمياه الغازية والشاي بسكر ممكن يضيعوا العجز كله.",
            p => Losing(p), 9),
        new("وزنك هيتذبذب يومياً من المية والملح — احكم بمتوسط الأسبوع مش بالميزان كل يوم.",
            p => Losing(p), 8),

        // BMI-based
        new("وزنك كبير، فالمشي هو أحسن كارديو ليك دلوقتي — أخف على الركبة من الجري وبيحرق كويس.",
            p => Losing(p) && Bmi(p) >= 30, 10),
        new("نسبة الدهون عندك عالية — ركّز على الأكل الأول، التمرين لوحده مش هيعوّض أكل غلط.",
            p => p.FatPct >= 28 && p.Male || p.FatPct >= 36 && !p.Male, 9),

        // Weight-loss plateau
        new("لو وقفت عن النزول أسبوعين متتاليين قلل 150 سعر أو زود 2000 خطوة — متقللش أكتر من كده مرة واحدة.",
            p => Losing(p), 7),

        // Bulk mode
        new("التضخيم مش معناه تاكل أي حاجة — زيادة نص كيلو في الأسبوع كفاية، أكتر من كده دهون.",
            p => p.Goal == Goal.Gain, 10),
        new("لو مش قادر تاكل الكميات، اشرب سعراتك: لبن + شوفان + موز + زبدة فول سوداني في الخلاط.",
            p => p.Goal == Goal.Gain, 9),
        new("زوّد الأوزان تدريجياً كل أسبوع (Progressive Overload) — ده اللي بيبني العضل مش عدد الساعات.",
            p => p.Goal == Goal.Gain, 9),
        new("وجبة كارب وبروتين خلال ساعتين بعد التمرين بتسرّع الاستشفاء والبناء.",
            p => p.Goal == Goal.Gain, 7),
        new("جسمك نحيف — متعملش كارديو كتير، 2-3 مرات خفيف كفاية عشان متحرقش السعرات اللي محتاجها.",
            p => p.Goal == Goal.Gain && Bmi(p) < 21, 8),

        // Maintain
        new("ثبات الوزن فرصة تحسّن أداءك — جرّب ترفع أوزانك في التمارين الأساسية وانت محافظ على نفس الأكل.",
            p => p.Goal == Goal.Maintain, 8),

        // General lifting + habits
        new("التمارين المركّبة (سكوات، ديدليفت، بنش، سحب) هي الأساس — ابدأ بيها في كل تمرينة.",
            _ => true, 6),
        new("سجّل أوزانك في كل تمرينة على الموبايل — اللي مبيتقاسش مبيتحسنش.",
            _ => true, 5),
        new("سنك فوق الأربعين؟ سخّن 10 دقايق كويس قبل الحديد وركّز على الأداء الصح قبل الوزن.",
            p => p.Age >= 40, 9),
        new("انت في سن صغير وجسمك بيستجيب بسرعة — الالتزام 3 شهور هيفرق معاك جداً.",
            p => p.Age <= 22, 6),
        new("نشاطك قليل خارج الجيم — زوّد حركتك اليومية (سلالم بدل الأسانسير، مشي بعد الأكل).",
            p => p.Activity <= 1.2, 8),
        new("النوم 7-8 ساعات مش رفاهية — قلة النوم بتزود الجوع وبتقلل حرق الدهون وبناء العضل.",
            _ => true, 8),
        new("اشرب مية قبل كل وجبة كوباية — بتساعد على الشبع وبتحسن أداءك في التمرين.",
            _ => true, 6),
        new("حضّر أكلك يومين قدام (Meal Prep) — أكتر سبب لكسر النظام إنك تجوع ومتلاقيش أكل جاهز.",
            _ => true, 7),
        new("لو أكلت برا مرة متحسش إنك بوّظت كل حاجة — كمّل النظام في الوجبة اللي بعدها عادي.",
            _ => true, 6),
        new("قلل الملح والأكل المحفوظ لو بتحس بانتفاخ — والمية الكتير بتطلّع المية المحبوسة.",
            p => Losing(p), 5),

        // Budget
        new("البيض والفول والعدس والقريش أرخص مصادر بروتين في مصر — نظامك الاقتصادي كامل بيهم.",
            p => p.Tier == Tier.Economy, 8),
        new("اشتري الفراخ والتونة جملة وقسّمها في الفريزر — هتوفر كتير.",
            p => p.Tier == Tier.Medium, 6),
        new("السلمون مرتين في الأسبوع كفاية للأوميجا 3 — ونوّع باقي الأيام بين اللحمة والجمبري والفراخ.",
            p => p.Tier == Tier.Premium, 6),
    ];

    /// <summary>
    /// Converts the height to metres before squaring it. For example, 90 kg at 175 cm gives 90 /
    /// 1.75² = 90 / 3.0625 ≈ 29.4, which is just below the 30 threshold for the walking tip. A zero
    /// height gives positive infinity for a positive weight, which passes the &gt;= 30 check and
    /// fails the &lt; 21 check.
    /// </summary>
    private static double Bmi(Profile p) => p.WeightKg / Math.Pow(p.HeightCm / 100, 2);
    /// <summary>
    /// Treats both Lose and Cut as losing. Tips gated on Losing therefore reach both goals, while
    /// tips that test Goal == Cut reach Cut only.
    /// </summary>
    private static bool Losing(Profile p) => p.Goal is Goal.Lose or Goal.Cut;

    /// <summary>إجمالي الرام المتاح للجهاز بالجيجا.</summary>
    public static double TotalRamGb =>
        GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1024.0 / 1024 / 1024;

    /// <summary>الـ AI المحلي محتاج 6 جيجا رام على الأقل — تحت كده
    /// الأفضل نقول لليوزر يستخدم النصايح المحلية.</summary>
    public static bool CanRunLocalAi => TotalRamGb >= 6;

    /// <summary>رجّع أهم النصايح مرتّبة حسب الأولوية.</summary>
    public static List<string> Tips(Profile p, int count = 6) => Library
        .Where(t => t.When(p))
        .OrderByDescending(t => t.Priority)
        .Select(t => t.Text)
        .Take(count)
        .ToList();

    /// <summary>
    /// Always uses the default count, so the text has six lines numbered from 1, joined by "\n",
    /// for example "1. …\n2. …".
    /// </summary>
    public static string TipsText(Profile p) =>
        string.Join("\n", Tips(p).Select((t, i) => $"{i + 1}. {t}"));
}
