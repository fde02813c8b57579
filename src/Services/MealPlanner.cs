using System.IO;
using System.Text;
using System.Net.Http;
using System.Net.Http.Json;
using System.Diagnostics;
using System.Text.Json;

namespace ValtaLin.Services;

/// <summary>Egyptian food plan generated from simple maths (BMR + TDEE by activity,
/// protein by lean mass) plus an optional local-AI helper that writes short advice
/// for the plan, looking at an attached photo when the model can.</summary>
public static class MealPlanner
{
    // Meals and day-templates per tier. Templates pair a protein food with a carb food
    // and are scaled to hit the targets - so the plan always "covers" and the columns
    // always agree regardless of which foods a tier uses.
    private static readonly Dictionary<Tier, (Food[] P, Food[] C, Food F, string[] Veg, string[] Snack)> Menus = new()
    {
        [Tier.Economy] = (
            new Food[] { new("بيض", 155, 13, 1.1, 11, "بيضة", 50), new("فول مدمس", 110, 7.6, 19.6, .4, null, 100), new("جبنة قريش", 98, 11, 3.4, 4.3, null, 100), new("صدور فراخ", 165, 31, 0, 3.6, null, 100), new("عدس مطبوخ", 116, 9, 20, .4, null, 100) },
            new Food[] { new("عيش بلدي", 250, 9, 50, 1.5, "رغيف", 90), new("رز مطبوخ", 130, 2.7, 28, .3, null, 100), new("بطاطس مسلوقة", 87, 2, 20, .1, null, 100), new("شوفان", 389, 17, 66, 7, null, 100), new("مكرونة مسلوقة", 158, 5.8, 31, .9, null, 100) },
            new Food("زيت زيتون / زيت", 884, 0, 0, 100), new[] { "سلطة خضرا (خيار، طماطم، جرجير)", "خيار وجزر", "سلطة خضرا بالليمون" }, new[] { "موزة", "برتقانة", "زبادي عادي" }),
        [Tier.Medium] = (
            new Food[] { new("بيض", 155, 13, 1.1, 11, "بيضة", 50), new("صدور فراخ مشوية", 165, 31, 0, 3.6, null, 100), new("تونة مصفاة", 116, 26, 0, 1, null, 100), new("زبادي يوناني", 59, 10, 3.6, .4, null, 100), new("لحم بقري قليل الدهن", 217, 26, 0, 12, null, 100) },
            new Food[] { new("شوفان", 389, 17, 66, 7, null, 100), new("رز مطبوخ", 130, 2.7, 28, .3, null, 100), new("بطاطا مشوية", 90, 2, 21, .2, null, 100), new("مكرونة مسلوقة", 158, 5.8, 31, .9, null, 100), new("عيش توست أسمر", 247, 13, 41, 3.4, "شريحة", 30) },
            new Food("زيت زيتون", 884, 0, 0, 100), new[] { "سلطة خضرا بزيت الزيتون", "خضار سوتيه (كوسة، فلفل، بروكلي)", "سلطة جرجير وخيار" }, new[] { "تفاحة + 10 لوزات", "موزة + زبادي", "فاكهة موسمية" }),
        [Tier.Premium] = (
            new Food[] { new("أومليت بياض + بيض كامل", 120, 12, 1, 7, "بيضة", 50), new("سلمون", 208, 20, 0, 13, null, 100), new("ستيك لحم", 217, 26, 0, 12, null, 100), new("واي بروتين", 400, 80, 8, 6, "سكوب", 30), new("جمبري مشوي", 99, 24, .2, .3, null, 100) },
            new Food[] { new("شوفان بالتوت", 389, 17, 66, 7, null, 100), new("كينوا مطبوخة", 120, 4.4, 21, 1.9, null, 100), new("بطاطا مشوية", 90, 2, 21, .2, null, 100), new("رز بسمتي", 130, 2.7, 28, .3, null, 100), new("عيش شوفان", 250, 11, 43, 4.5, "شريحة", 30) },
            new Food("أفوكادو / زيت زيتون بكر", 884, 0, 0, 100), new[] { "سلطة سيزر خفيفة", "خضار مشوية + أسباراجس/بروكلي", "سلطة جرجير وأفوكادو" }, new[] { "زبادي يوناني + توت + عسل", "مكسرات مشكلة 30 جم", "بروتين بار" }),
    };
    /// <summary>
    /// Shares add up to 1.0, so the four meals split each daily target exactly. Pi and Ci index
    /// into a tier's P and C arrays, so every tier needs at least 4 protein foods and 5 carb foods.
    /// </summary>
    private static readonly (string Name, double Share, int Pi, int Ci)[] Day =
    {
        ("الفطار", .25, 0, 0), ("الغدا", .35, 1, 1), ("قبل/بعد التمرين", .15, 3, 2), ("العشا", .25, 2, 4),
    };

    public static PlanResult Build(string name, bool male, int age, double weightKg, double heightCm, double activity, Goal goal, Tier tier, double? bodyFatPct = null, double? overrideKcal = null)
    {
        // Mifflin-St Jeor BMR. For example, a 30-year-old man at 80 kg and 180 cm gets 800 + 1125
        // - 150 + 5 = 1780 kcal.
        double bmr = 10 * weightKg + 6.25 * heightCm - 5 * age + (male ? 5 : -161);
        double tdee = bmr * activity;
        double kcal = goal switch
        {
            Goal.Lose => tdee * 0.75,   // steady 25% deficit while keeping protein high, so it
            Goal.Cut => tdee * 0.80,    // works in reality - too much hunger gets it abandoned
            Goal.Gain => tdee * 1.10,
            _ => tdee,
        };
        // The floor is applied before the override, so a coach-chosen number below it still wins.
        kcal = Math.Max(kcal, male ? 1500 : 1200);
        // A null override, or one of 800 or less, is ignored and the computed intake stands.
        if (overrideKcal is > 800) kcal = overrideKcal.Value;   // coach-chosen number
        double bmi = weightKg / Math.Pow(heightCm / 100, 2);
        // A measured body fat is used only when strictly between 3 and 60. Otherwise a BMI/age
        // estimate is clamped to 8–50, e.g. BMI 24.7, age 30, male gives 29.6 + 6.9 - 10.8 - 5.4 ≈
        // 20%.
        double bf = bodyFatPct is > 3 and < 60 ? bodyFatPct.Value
            : Math.Clamp(1.2 * bmi + 0.23 * age - 10.8 * (male ? 1 : 0) - 5.4, 8, 50);
        double lean = weightKg * (1 - bf / 100);
        double proteinPerLean = goal switch // higher protein preserves muscle while cutting
        {
            Goal.Cut => 2.6,
            Goal.Lose => 2.4,
            Goal.Gain => 2.3,
            _ => 2.0,
        };
        double protein = proteinPerLean * lean;
        // Fat is at least 25% of calories or 0.8 g per kg of lean mass, whichever is higher.
        double fat = Math.Max(kcal * 0.25 / 9, 0.8 * lean);
        // 7700 kcal per kg. Positive means loss: a 690 kcal daily deficit gives 690 × 7 / 7700 ≈
        // 0.63 kg a week. It is negative for Gain, and an override is reflected here.
        double trend = (tdee - kcal) * 7 / 7700;   // kg per week at this intake
        double carb = Math.Max(50, (kcal - protein * 4 - fat * 9) / 4);
        // fat must at least cover the fattiest food the week will ever eat, otherwise
        // the whole-week totals drop below goal on any fat-dense menu (e.g. steak)
        var menu = Menus[tier];
        // Fat carried by each main-day protein food at its target grams. The per-100 g factors
        // cancel, so this is protein × share × F / P.
        double fatNeed = Day.Sum(d => protein * d.Share / menu.P[d.Pi].P * menu.P[d.Pi].F);
        if (fatNeed > fat) fat = fatNeed;
        // Carbs are recomputed after fat may have been raised. The 50 g floor means the targets
        // can add up to more than kcal when protein and fat already fill it.
        carb = Math.Max(50, (kcal - protein * 4 - fat * 9) / 4);

        var sb = new StringBuilder();
        sb.AppendLine($"نظام غذائي — {name}");
        sb.AppendLine($"الهدف: {GoalText(goal)}   |   المستوى: {TierText(tier)}   |   التاريخ: {DateTime.Today:yyyy/MM/dd}");
        sb.AppendLine($"الوزن {weightKg} كجم — الطول {heightCm} سم — السن {age}");
        sb.AppendLine(new string('─', 50));
        sb.AppendLine($"السعرات اليومية: {kcal:0} سعر   (الحرق الأساسي {bmr:0} — الاحتياج {tdee:0})");
        sb.AppendLine($"بروتين {protein:0} جم  |  كارب {carb:0} جم  |  دهون {fat:0} جم");
        // Uses the same range test as the body-fat choice above, so the label always matches the
        // source of bf.
        sb.AppendLine($"نسبة دهون {(bodyFatPct is > 3 and < 60 ? "(InBody)" : "تقديرية")} {bf:0}% — كتلة صافية {lean:0} كجم — BMI {bmi:0.0}");
        // Trends under 0.05 kg would print as 0.0, so the line is left out.
        if (Math.Abs(trend) >= 0.05)
            sb.AppendLine(trend > 0
                ? $"المتوقع: نزول حوالي {trend:0.0} كجم في الأسبوع"
                : $"المتوقع: زيادة حوالي {-trend:0.0} كجم في الأسبوع");
        sb.AppendLine(new string('─', 50));

        // The first element is the detailed per-meal line list. The Picks element holds one
        // summary string per meal, which is what the week section prints.
        var (primary, _, kcalP, protP, carbP, fatP) = BuildDay(Menus[tier], protein, carb, fat, kcal, 0);
        foreach (var line in primary) sb.AppendLine(line);
        sb.AppendLine($"■ سناك (لو جعان): {Menus[tier].Snack[0]} أو {Menus[tier].Snack[1]}");
        sb.AppendLine(new string('─', 50));
        sb.AppendLine($"الإجمالي التقريبي: {kcalP:0} سعر — بروتين {protP:0} — كارب {carbP:0} — دهون {fatP:0}");

        // the rest of the week - same targets, different foods, so a client doesn't eat the same
        // thing every single day (variety is the #1 reason people abandon a plan)
        sb.AppendLine();
        sb.AppendLine("━━ تنويع الأسبوع (نفس السعرات كل يوم) ━━");
        string[] dayNames = { "السبت", "الأحد", "الاتنين", "التلات", "الأربع", "الخميس", "الجمعة" };
        // Starts at 1 because offset 0 is the main plan shown above. With five foods per list,
        // offset 5 wraps back to the main day's protein and carb foods, and only the vegetables
        // change.
        for (int v = 1; v < 7; v++)
        {
            var alt = BuildDay(Menus[tier], protein, carb, fat, kcal, v);
            sb.AppendLine($"• {dayNames[v]}: {string.Join("  |  ", alt.Picks)}");
        }

        // equivalents so the client can swap at the hotel or on a chaotic day without guessing
        sb.AppendLine();
        sb.AppendLine("━━ البدائل (كل سطر يساوي التاني) ━━");
        // Grams giving 30 g protein, e.g. eggs at 13 g/100 g give about 230 g, shown as 4.5 eggs.
        sb.AppendLine("بروتين (= 30 جم بروتين): " + string.Join("، ", Menus[tier].P.Select(p => Portion(p, 30.0 / p.P * 100))));
        sb.AppendLine("كارب (= 40 جم كارب): " + string.Join("، ", Menus[tier].C.Select(c => Portion(c, 40.0 / c.C * 100))));

        sb.AppendLine();
        sb.AppendLine("━━ الكارديو والحركة ━━");
        sb.AppendLine(goal switch
        {
            Goal.Cut => "• 10,000 خطوة يومياً + كارديو هادي 30 دقيقة 4 مرات في الأسبوع بعد الحديد (مشي سريع/مشاية مايلة).",
            Goal.Lose => "• 8,000–10,000 خطوة يومياً + كارديو 30–40 دقيقة 3–4 مرات في الأسبوع.",
            Goal.Gain => "• 6,000–8,000 خطوة يومياً + كارديو خفيف 20 دقيقة مرتين في الأسبوع للقلب.",
            _ => "• 8,000 خطوة يومياً + كارديو 20–30 دقيقة 3 مرات في الأسبوع.",
        });
        // 35 ml per kg, so 80 kg gives 2.8 L.
        sb.AppendLine($"• المية: {Math.Round(weightKg * 0.035, 1)} لتر في اليوم على الأقل (35 مل لكل كيلو).");
        sb.AppendLine($"• النوم: 7–8 ساعات. قلة النوم بتزود الجوع وبتقلل حرق الدهون.");
        if (goal is Goal.Lose or Goal.Cut)
            sb.AppendLine($"• يوم ريفيد مرة في الأسبوع (يوم الجمعة مثلاً): كُل {tdee:0} سعر بزيادة الكارب بس — بيرجّع الطاقة والأداء.");

        sb.AppendLine();
        sb.AppendLine("━━ المكملات (اختياري) ━━");
        sb.AppendLine(tier switch
        {
            Tier.Economy => "• مش محتاج مكملات. الأكل ده كفاية. لو حابب: كرياتين 5 جم يومياً (أرخص مكمل فعّال).",
            Tier.Medium => "• واي بروتين سكوب بعد التمرين لو مقدرتش توصل للبروتين من الأكل + كرياتين 5 جم يومياً.",
            _ => "• واي بروتين بعد التمرين + كرياتين 5 جم يومياً + أوميجا 3 + فيتامين د 2000 وحدة.",
        });

        sb.AppendLine();
        sb.AppendLine("━━ المتابعة ━━");
        sb.AppendLine("• اتوزن 3 مرات في الأسبوع الصبح على الريق وخد المتوسط.");
        sb.AppendLine(goal switch
        {
            Goal.Lose or Goal.Cut => "• لو المتوسط منزلش خلال أسبوعين: قلل 150 سعر من الكارب. لو بتنزل أكتر من 1% من وزنك في الأسبوع: زود 100 سعر.",
            Goal.Gain => "• لو الوزن مزادش خلال أسبوعين: زود 150 سعر كارب. لو بتزيد أكتر من نص كيلو في الأسبوع: قلل 100.",
            _ => "• لو الوزن اتغير أكتر من كيلو في أسبوعين عدّل الكارب 150 سعر.",
        });
        sb.AppendLine("• الأوزان بعد الطبخ. قلل السكر والمقليات والعصاير.");
        sb.AppendLine("• النظام ده إرشادي. لو عندك مرض مزمن (سكر، ضغط، كلى) استشير دكتور.");

        // fat here may be the raised fatNeed value, not the 25% figure.
        return new PlanResult(bmr, tdee, kcal, protein, carb, fat, sb.ToString());
    }

    // One day scaled toward its share of the targets. Carbs are scaled so the day lands
    // on its calories, and any fat the foods don't bring is topped up with the menu's fat.
    private static (List<string> Lines, List<string> Picks, double Kcal, double P, double C, double F) BuildDay(
        (Food[] P, Food[] C, Food F, string[] Veg, string[] Snack) m, double protein, double carbBudget, double fat, double kcal, int offset)
    {
        // offset picks a different pair of foods for the same targets (variety without
        // changing the macros). offset 0 is the main plan.
        var slots = Day.Select(d => (d.Name, d.Share, Pr: m.P[(d.Pi + offset) % m.P.Length], Cb: m.C[(d.Ci + offset * 2) % m.C.Length])).ToArray();
        // Grams of the protein food that deliver this meal's share of the protein target.
        double[] pG = slots.Select(x => protein * x.Share / x.Pr.P * 100).ToArray();
        // Carb-food grams cover only the carbs the protein food doesn't already bring. This is
        // floored at 0 when the protein food alone exceeds the share.
        double[] cG = slots.Select((x, n) => Math.Max(0, (carbBudget * x.Share - pG[n] * x.Pr.C / 100) / x.Cb.C * 100)).ToArray();

        double baseP = 0, baseCb = 0, baseFat = 0;
        for (int n = 0; n < slots.Length; n++)
        {
            baseP += pG[n] * slots[n].Pr.Kcal / 100;
            baseCb += cG[n] * slots[n].Cb.Kcal / 100;
            baseFat += (pG[n] * slots[n].Pr.F + cG[n] * slots[n].Cb.F) / 100;
        }
        // first, if the foods can't cover the fat target on their own, add their natural
        // fat (olive oil) to make up the difference - otherwise a high-fat food or a big
        // steak charged as protein silently drops the rest of the day's energy
        double needFatKcal = Math.Max(0, fat - baseFat) * 9;
        // whatever fat the foods themselves bring counts against the carb budget, so the
        // day still lands on its calories instead of quietly running ~200 over
        double carbRoom = baseCb > 0 ? Math.Clamp((kcal - baseP - needFatKcal) / baseCb, 0.3, 2) : 1;
        // The clamp to 0.3–2 keeps portions sane, so when it bites the day misses its calories. If
        // no carb grams exist the factor is 1.
        for (int n = 0; n < cG.Length; n++) cG[n] *= carbRoom;

        var lines = new List<string>();
        var summary = new List<string>();
        double dayKcal = 0, dayP = 0, dayC = 0, dayF = 0;
        for (int n = 0; n < slots.Length; n++)
        {
            var (meal, _, pr, cb) = slots[n];
            // Totals are taken after carb scaling, so they describe the portions actually printed.
            dayKcal += (pG[n] * pr.Kcal + cG[n] * cb.Kcal) / 100;
            dayP += (pG[n] * pr.P + cG[n] * cb.P) / 100;
            dayC += (pG[n] * pr.C + cG[n] * cb.C) / 100;
            dayF += (pG[n] * pr.F + cG[n] * cb.F) / 100;
            lines.Add($"■ {meal}");
            lines.Add($"   • {Portion(pr, pG[n])}");
            lines.Add($"   • {Portion(cb, cG[n])}");
            lines.Add($"   • {m.Veg[(n + offset) % m.Veg.Length]} (براحتك)");
            summary.Add($"{meal}: {Portion(pr, pG[n])} + {Portion(cb, cG[n])}");
        }
        // top up whatever fat the foods didn't reach. A gap of 3 g or less isn't worth
        // a separate line of oil, so trivial shortfalls are just left.
        double missing = fat - dayF;
        // Any shortfall over 3 g gets its own oil line and is added to the day's fat and energy (9
        // kcal/g).
        if (missing > 3)
        {
            dayF += missing; dayKcal += missing * 9;
            // About 13 g oil per tablespoon, never fewer than one, e.g. 20 g gives 2.
            lines.Add($"■ دهون صحية على مدار اليوم: {m.F.Name} {missing:0} جم (حوالي {Math.Max(1, Math.Round(missing / 13)):0} معلقة كبيرة)");
        }
        return (lines, summary, dayKcal, dayP, dayC, dayF);
    }

    // Every food has a home measure (egg, slice, loaf, scoop, tin...) so a shortfall can
    // be finished with a whole/half serving instead of telling someone to eat 312g of eggs.
    private static string Portion(Food f, double grams)
    {
        // Rounds to 5 g steps. Math.Round rounds midpoints to even, so 12.5 g becomes 10 g.
        grams = Math.Round(grams / 5) * 5;
        if (f.Unit == null) return $"{f.Name}: {grams:0} جم";
        // Half units, at least one even when grams round to 0, e.g. 230 g / 50 g = 4.6, shown as
        // 4.5.
        double units = Math.Max(1, Math.Round(grams / f.UnitGrams * 2) / 2);
        return $"{f.Name}: {units:0.#} {f.Unit} (~{grams:0} جم)";
    }

    public static string GoalText(Goal g) => g switch
    {
        Goal.Lose => "تخسيس",
        Goal.Gain => "تضخيم",
        Goal.Cut => "تنشيف",
        _ => "ثبات الوزن",
    };
    public static string TierText(Tier t) => t switch
    {
        Tier.Economy => "اقتصادي",
        Tier.Medium => "متوسط",
        _ => "غالي (بريميوم)",
    };
    private static string GoalTip(Goal g) => g switch
    {
        Goal.Lose => "اتوزن مرة في الأسبوع على الريق. المعدل الصحي نص كيلو لكيلو في الأسبوع.",
        Goal.Gain => "لو الوزن مزادش بعد أسبوعين زود 200 سعر (كارب).",
        Goal.Cut => "حافظ على البروتين عالي وزود الكارديو تدريجياً.",
        _ => "حافظ على نفس الكميات وراجع وزنك كل أسبوعين.",
    };

    // ---- Local AI (bundled next to the program or installed on this PC) ----
    public static string AiModel { get; set; } = "qwen2.5:7b";
    private static readonly string PortableDir = Path.Combine(AppContext.BaseDirectory, "ai");
    private static readonly string PortableExe = Path.Combine(PortableDir, "ollama", "ollama.exe");
    private static readonly string InstalledExe = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Ollama", "ollama.exe");

    /// <summary>True when the bundled AI (no system install, just this folder) is present.</summary>
    public static bool PortableAi => File.Exists(PortableExe);
    private static string OllamaExe => PortableAi ? PortableExe : InstalledExe;

    /// <summary>True when the AI is bundled here or installed on this PC.</summary>
    public static bool OllamaInstalled => File.Exists(OllamaExe);

    /// <summary>The server we started ourselves - stopped on exit so nothing keeps
    /// running in the background.</summary>
    private static Process? _server;
    public static void StopServer()
    {
        // Only a server this class started is killed, along with its children. Errors are
        // swallowed so shutdown never throws.
        try { if (_server is { HasExited: false }) _server.Kill(entireProcessTree: true); } catch { }
    }

    // Port 11435 only when WE run the bundled copy - so a normal system Ollama install is
    // never mistaken for (and later killed as) our own transient server.
    private static readonly HttpClient Http = new()
    {
        BaseAddress = new Uri(File.Exists(PortableExe) ? "http://127.0.0.1:11435" : "http://localhost:11434"),
        Timeout = TimeSpan.FromMinutes(6)
    };

    private static async Task<bool> PingAsync()
    {
        try
        {
            // The model list endpoint doubles as a health check. Any exception or non-success
            // status counts as down.
            using var res = await Http.GetAsync("/api/tags");
            return res.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>True if the local AI is running. If it's installed but not running,
    /// start it and wait for it to come up.</summary>
    public static async Task<bool> AiAvailableAsync()
    {
        // An already running server is reused and _server stays unset, so StopServer leaves it
        // alone.
        if (await PingAsync()) return true;
        if (!OllamaInstalled) return false;
        try
        {
            var psi = new ProcessStartInfo(OllamaExe, "serve") { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden };
            if (PortableAi)
            {
                // the bundled copy uses its own port + its own model folder, next to the
                // program, so it works the same on every computer with nothing installed
                psi.Environment["OLLAMA_HOST"] = "127.0.0.1:11435";
                // Models are read from the folder next to the program, not the user profile.
                psi.Environment["OLLAMA_MODELS"] = Path.Combine(PortableDir, "models");
                // Keeps the model loaded for 10 minutes between requests so repeated notes don't
                // reload it.
                psi.Environment["OLLAMA_KEEP_ALIVE"] = "10m";
                psi.WorkingDirectory = Path.GetDirectoryName(PortableExe)!;
            }
            // A server from an earlier call that is still coming up is waited for again, not
            // started twice over the handle StopServer needs.
            if (_server is not { HasExited: false }) _server = Process.Start(psi); // keep the handle so we can stop it on exit
        }
        catch { return false; }
        // Waits at most 20 × 750 ms = 15 s. On timeout the started process is left running until
        // StopServer.
        for (int i = 0; i < 20; i++) { await Task.Delay(750); if (await PingAsync()) return true; }
        return false;
    }

    /// <summary>Names of installed models, best first.</summary>
    public static async Task<List<string>> InstalledModelsAsync()
    {
        try
        {
            using var doc = JsonDocument.Parse(await Http.GetStringAsync("/api/tags"));
            // Ranks by size tag in the name (7b, then 3b, then 1.5b). The sort is stable, so ties
            // keep the server's order. Any failure yields an empty list.
            return doc.RootElement.GetProperty("models").EnumerateArray()
                .Select(m => m.GetProperty("name").GetString()!)
                .OrderByDescending(n => n.Contains("7b") ? 3 : n.Contains("3b") ? 2 : n.Contains("1.5b") ? 1 : 0)
                .ToList();
        }
        catch { return new List<string>(); }
    }

    // Small models drift when the context gets heavy. Only lines written entirely in
    // Arabic letters are kept, and fewer than three usable lines counts as a failure.
    public static string? Clean(string text)
    {
        // Strips leading numbering and bullets, then keeps lines over 8 chars whose letters all
        // fall in U+0600–U+06FF, deduplicated, at most six.
        var lines = text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(l => l.TrimStart('0','1','2','3','4','5','6','7','8','9','.','-',')',' ','•'))
            .Where(l => l.Length > 8 && l.Where(char.IsLetter).All(ch => ch is >= '\u0600' and <= '\u06FF'))
            .Distinct().Take(6).ToList();
        if (lines.Count < 3) return null;
        // Renumbers 1..n because the model's own numbering was stripped.
        var joined = string.Join("\n", lines.Select((l, i) => $"{i + 1}. {l}"));
        return LooksGood(joined) ? joined : null;
    }

    public static bool LooksGood(string text)
    {
        if (text.Length < 60) return false;
        // Chinese (CJK ideographs or kana) is malformed output - reject it
        // outright rather than inserting mixed-language nonsense into a client plan.
        if (text.Any(ch => (ch >= '\u4E00' && ch <= '\u9FFF') ||
                           (ch >= '\u3040' && ch <= '\u30FF')))
            return false;
        // mostly Arabic letters, not a block of Latin letters in disguise
        var letters = text.Where(char.IsLetter).ToList();
        // At least 80% of letters must be Arabic. Text with no letters at all is rejected.
        if (letters.Count == 0 || letters.Count(ch => ch is >= '\u0600' and <= '\u06FF') / (double)letters.Count < 0.8)
            return false;
        // the failure everyone sees: the same five words over and over
        var rows = text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                       .Where(l => l.Length > 3).ToList();
        // Compares the first 12 chars after any numbering. With 6 rows, at least 5 distinct
        // openings are needed (6 × 0.7 = 4.2).
        if (rows.Count >= 3 && rows.Select(l => new string(l.SkipWhile(ch => char.IsDigit(ch) || ch is ' ' or '.' or ')' or '-').Take(12).ToArray())).Distinct().Count() < rows.Count * 0.7)
            return false;
        return true;
    }

    /// <summary>Asks the local model to write short, specific advice for this client.
    /// When a photo is attached and the model is a vision model, the photo is sent
    /// along with the request. Returns null if no model is there or the reply is unusable.</summary>
    public static async Task<string?> AiNotesAsync(string plan, string goal, string? photoPath, CancellationToken ct)
    {
        var models = await InstalledModelsAsync();
        // The configured model is used if installed, otherwise the best-ranked one.
        var model = models.Contains(AiModel) ? AiModel : models.FirstOrDefault();
        if (model is null) return null;

        // The first 8 lines are the header with name, targets and body data, not the meals. This
        // keeps the prompt well inside num_ctx 2048.
        var digest = string.Join("\n", plan.Split('\n').Take(8));
        var body = new Dictionary<string, object?>
        {
            ["model"] = model,
            ["stream"] = false,
            ["system"] = "You are an Egyptian fitness and nutrition coach. ALWAYS reply in Arabic (Egyptian dialect) only. Never use Chinese or English. Never change any numbers. Short, clear, practical lines.",
            ["prompt"] = $"ده ملخص نظام مشترك هدفه {goal}:\n{digest}\n\nاكتب بالعربي المصري بس 6 نصايح عملية مرقمة تناسب هدفه (أكل، نوم، تمرين، التزام). كل نصيحة سطر واحد.\nالرد بالعربي فقط:",
            ["options"] = new Dictionary<string, object?> { ["temperature"] = 0.3, ["num_predict"] = 380, ["num_ctx"] = 2048, ["repeat_penalty"] = 1.2 }
        };
        // The photo is sent only for models whose name contains "vl", read whole and
        // base64-encoded.
        if (photoPath is not null && File.Exists(photoPath) && model.Contains("vl", StringComparison.OrdinalIgnoreCase))
            body["images"] = new[] { Convert.ToBase64String(await File.ReadAllBytesAsync(photoPath, ct)) };

        // With stream false the server returns one JSON object whose "response" holds the full
        // text.
        using var res = await Http.PostAsJsonAsync("/api/generate", body, ct);
        // A non-success status throws to the caller instead of returning null.
        res.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync(ct));
        return Clean((doc.RootElement.GetProperty("response").GetString() ?? "").Trim());
    }
}
