/*
 * Builds a diet plan for one person and shares it. OnShow fills the form from a Member and the
 * first InBody record returned for them, then checks whether the local AI can be used. Build_Click
 * checks the inputs and calls MealPlanner.Build for the numbers and plan text. It adds SmartCoach
 * tips and, when chosen, AI notes, then saves the result. Copy, WhatsApp and Print all work on
 * PlanText. _memberId, _phone and _photo come from OnShow, though Photo_Click can replace the
 * photo.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using ValtaLin.Data;
using ValtaLin.Services;

namespace ValtaLin.Pages;

/// <summary>النظام الغذائي — حسابات دقيقة + كوتش ذكي مدمج (شغال على أي جهاز)</summary>
public partial class MealPage : UserControl, IPage
{
    /// <summary>
    /// Stays null when the page opens without a member, and SaveMealPlan then receives null.
    /// </summary>
    private long? _memberId;
    private string? _phone;
    /// <summary>
    /// Passed to the AI notes call and saved with the plan.
    /// </summary>
    private string? _photo;

    public MealPage()
    {
        InitializeComponent();
    }

    public async void OnShow(object? arg)
    {
        if (arg is Member m)
        {
            _memberId = m.Id;
            _phone = m.Phone;
            _photo = m.PhotoPath;
            PName.Text = m.Name;
            PGender.SelectedIndex = m.Gender == "أنثى" ? 1 : 0;
            // السن من تاريخ الميلاد لو متسجل
            if (DateTime.TryParse(m.BirthDate, out var bd))
                PAge.Text = ((int)((DateTime.Today - bd).TotalDays / 365.25)).ToString();
            var last = Db.InBodyFor(m.Id).FirstOrDefault();
            if (last is not null)
            {
                PWeight.Text = last.Weight.ToString("0.#");
                if (last.FatPct > 0) PFat.Text = last.FatPct.ToString("0.#");
                // Height is derived from BMI = weight / height² in metres. For example, 80 kg at
                // BMI 25 gives sqrt(3.2) = 1.789 m, shown as 179.
                if (last.Bmi > 0) PHeight.Text = Math.Round(Math.Sqrt(last.Weight / last.Bmi) * 100).ToString();
            }
            PPhotoName.Text = _photo is null ? "لا توجد صورة" : Path.GetFileName(_photo);
            PWeight.Focus();
        }

        // The configured model name is stored on MealPlanner before probing, so later AI calls use
        // it.
        MealPlanner.AiModel = Db.Setting("aiModel", "qwen2.5:7b");
        // On machines that can't run the local AI, the checkbox is locked off and no probe is
        // made.
        if (!SmartCoach.CanRunLocalAi)
        {
            AiStatus.Text = $"✔ الكوتش الذكي المدمج شغال (الجهاز {SmartCoach.TotalRamGb:0.#} جيجا رام — مناسب للأجهزة الضعيفة)";
            PUseAi.IsChecked = false;
            PUseAi.IsEnabled = false;
            return;
        }
        AiStatus.Text = "بيدور على الـ AI...";
        var ok = await MealPlanner.AiAvailableAsync();
        var installed = ok ? await MealPlanner.InstalledModelsAsync() : new List<string>();
        // The configured model is preferred if installed, otherwise the first installed one. With
        // none installed, model is null and ok becomes false.
        var model = installed.Contains(MealPlanner.AiModel) ? MealPlanner.AiModel : installed.FirstOrDefault();
        ok = ok && model != null;
        AiStatus.Text = ok
            ? "✔ الـ AI الأوفلاين شغال (" + model + ")"
            : (MealPlanner.OllamaInstalled ? "Ollama متثبت بس مفيش موديل. شغّل: ollama pull qwen2.5:3b"
                                           : "الـ AI مش متثبت — النظام بيتعمل بالحسابات الدقيقة عادي.");
        PUseAi.IsEnabled = ok;
        if (!ok) PUseAi.IsChecked = false;   // النظام بيتعمل بالحسابات + الكوتش عادي
    }

    private void Photo_Click(object s, RoutedEventArgs e)
    {
        var p = Ui.PickImage();
        if (p is null) return;
        _photo = p;
        PPhotoName.Text = Path.GetFileName(p);
    }

    private async void Build_Click(object s, RoutedEventArgs e)
    {
        // Accepted ranges: weight 30–300 kg, height 120–230 cm, age 12–90.
        if (!double.TryParse(PWeight.Text, out var w) || w < 30 || w > 300
            || !double.TryParse(PHeight.Text, out var h) || h < 120 || h > 230
            || !int.TryParse(PAge.Text, out var age) || age < 12 || age > 90)
        { Ui.Info("اكتب وزن وطول وسن صحيحين"); return; }

        // The array order must match the items of PGoal, since SelectedIndex indexes it directly.
        var goals = new[] { Goal.Lose, Goal.Maintain, Goal.Gain, Goal.Cut };
        // Medium is the fallback when neither T0 nor T2 is checked.
        var tier = T0.IsChecked == true ? Tier.Economy : (T2.IsChecked == true ? Tier.Premium : Tier.Medium);
        // The activity factor is parsed from the item Tag with the invariant culture, so a value
        // like "1.55" reads the same on any locale.
        var act = double.Parse((string)((ComboBoxItem)PActivity.SelectedItem).Tag, System.Globalization.CultureInfo.InvariantCulture);
        var goal = goals[PGoal.SelectedIndex];
        var name = PName.Text.Trim().Length > 0 ? PName.Text.Trim() : "المشترك";

        // Blank or unparsable entries become null, leaving those values to MealPlanner.
        double? fat = double.TryParse(PFat.Text, out var f) ? f : null;
        double? kcal = double.TryParse(PKcal.Text, out var k) ? k : null;

        var res = MealPlanner.Build(name, PGender.SelectedIndex == 0, age, w, h, act, goal, tier, fat, kcal);
        KCal.Text = res.Calories.ToString("0");
        KP.Text = $"{res.Protein:0}g";
        KC.Text = $"{res.Carbs:0}g";
        KF.Text = $"{res.Fat:0}g";

        // نصايح الكوتش (حتمية + علمية)
        var bf = fat ?? 0;
        // Without a measured fat %, it is estimated from BMI, age and sex, clamped to 8–50.
        // Example: male, 80 kg, 180 cm, age 30 gives BMI 24.69, so 29.63 + 6.9 − 10.8 − 5.4 ≈
        // 20.3%.
        if (bf <= 0) bf = Math.Clamp(1.2 * (w / Math.Pow(h / 100, 2)) + 0.23 * age - 10.8 * (PGender.SelectedIndex == 0 ? 1 : 0) - 5.4, 8, 50);
        var tips = SmartCoach.TipsText(new SmartCoach.Profile(goal, tier, PGender.SelectedIndex == 0, age, w, h, bf, act));
        var text = res.Text + "\n\n━━ نصايح الكوتش ━━\n" + tips;
        PlanText.Text = text;

        if (PUseAi.IsChecked == true)
        {
            // The button stays disabled during the AI call, so a second build can't start; finally
            // re-enables it even on failure.
            BtnBuild.IsEnabled = false;
            PlanText.Text = text + "\n\n⏳ الـ AI بيكتب النصايح... (ممكن ياخد دقيقة أو اتنين على الجهاز ده)";
            try
            {
                // The token limits the AI wait to five minutes.
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromMinutes(5));
                var notes = await MealPlanner.AiNotesAsync(text, MealPlanner.GoalText(goal), _photo, cts.Token);
                if (notes != null) text += "\n\n━━ نصايح إضافية من الـ AI ━━\n" + notes;
            }
            catch (Exception ex)
            {
                // Any failure is written into the plan text instead of being thrown.
                text += "\n\n(الـ AI مردش: " + ex.Message + ")";
            }
            finally
            {
                BtnBuild.IsEnabled = true;
            }
            PlanText.Text = text;
        }

        // Saved whether or not AI was used, with the final text including any AI notes or error
        // line.
        Db.SaveMealPlan(_memberId, w, h, age, MealPlanner.GoalText(goal), MealPlanner.TierText(tier), _photo, text);
    }

    private void Copy_Click(object s, RoutedEventArgs e)
    {
        if (PlanText.Text.Length > 0) Clipboard.SetText(PlanText.Text);
    }

    private void Whats_Click(object s, RoutedEventArgs e)
    {
        if (PlanText.Text.Length == 0) return;
        // Uses the member's phone if known, otherwise asks; a cancelled prompt or a number
        // WhatsApp.Open rejects shows the error.
        var num = _phone ?? Ui.Prompt("رقم الواتساب:", "");
        if (num is null || !WhatsApp.Open(num, PlanText.Text, false))
            Ui.Info("رقم الموبايل مش صحيح");
    }

    private void Print_Click(object s, RoutedEventArgs e)
    {
        if (PlanText.Text.Length == 0) return;
        var pd = new System.Windows.Controls.PrintDialog();
        if (pd.ShowDialog() != true) return;
        // Right-to-left layout suits the Arabic text, and infinite column width keeps the page to
        // a single column.
        var fd = new FlowDocument(new Paragraph(new Run(PlanText.Text)))
        {
            FlowDirection = FlowDirection.RightToLeft,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 14,
            PagePadding = new Thickness(50),
            ColumnWidth = double.PositiveInfinity
        };
        pd.PrintDocument(((IDocumentPaginatorSource)fd).DocumentPaginator, "نظام غذائي");
    }
}
