/*
 * Records body-composition readings for one member, found from the code typed in Code or from a
 * Member passed to OnShow. Find stores the match in _member and Load shows that member's history.
 * Load also shows the change between the oldest and newest readings and, when H is empty, fills
 * the height in from the newest record. H and W drive a live BMI in Bmi, which Save stores with
 * the other readings.
 */
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ValtaLin.Data;

namespace ValtaLin.Pages;

public partial class InBodyPage : UserControl, IPage
{
    /// <summary>
    /// Null when no code matched; Load and Save both check it.
    /// </summary>
    private Member? _member;
    public InBodyPage()
    {
        InitializeComponent();
        When.SelectedDate = DateTime.Today;
        W.TextChanged += (_, _) => CalcBmi();
        H.TextChanged += (_, _) => CalcBmi();
    }

    public void OnShow(object? arg) { if (arg is Member m) { Code.Text = m.Code; Find(); } }

    private void CalcBmi()
    {
        // H is in centimetres and is converted to metres; a height of 50 cm or less gives no BMI.
        // For example, 80 kg at 180 cm gives 80/(1.8×1.8) ≈ 24.7.
        double w = Ui.Dbl(W.Text), h = Ui.Dbl(H.Text) / 100;
        Bmi.Text = (w > 0 && h > 0.5) ? (w / (h * h)).ToString("0.0") : "";
    }

    private void Code_KeyDown(object s, KeyEventArgs e) { if (e.Key == Key.Enter) Find(); }
    private void Find_Click(object s, System.Windows.RoutedEventArgs e) => Find();

    private void Find()
    {
        _member = Db.GetMemberByCode(Code.Text);
        MemberName.Text = _member?.Name ?? "الكود مش موجود";
        // Cleared so Load fills this member's height, not the previous one's.
        H.Clear();
        Load();
    }

    /// <summary>
    /// Height is recovered from the newest BMI as sqrt(weight/BMI)×100 cm, for example
    /// sqrt(80/24.7) ≈ 1.80, giving 180. This happens only while H is empty, so a typed height is
    /// never overwritten.
    /// </summary>
    private void Load()
    {
        if (_member == null) { Grid.ItemsSource = null; DW.Text = DF.Text = DM.Text = "—"; return; }
        var rows = Db.InBodyFor(_member.Id);        // الأحدث أولاً
        Grid.ItemsSource = rows;
        if (rows.Count >= 2)
        {
            // Deltas are the latest reading minus the oldest.
            var last = rows[0]; var first = rows[^1];
            Delta(DW, last.Weight - first.Weight, "كجم", lowerIsBetter: true);
            Delta(DF, last.FatPct - first.FatPct, "%", lowerIsBetter: true);
            Delta(DM, last.Muscle - first.Muscle, "كجم", lowerIsBetter: false);
        }
        else DW.Text = DF.Text = DM.Text = "—";

        // طولي مرة واحدة للمشترك
        if (rows.Count > 0 && H.Text.Length == 0 && rows[0].Bmi > 0)
            H.Text = Math.Round(Math.Sqrt(rows[0].Weight / rows[0].Bmi) * 100).ToString();
    }

    private static void Delta(TextBlock t, double d, string unit, bool lowerIsBetter)
    {
        // Only positive values get an explicit plus sign; the format already prints the minus.
        t.Text = $"{(d > 0 ? "+" : "")}{d:0.0} {unit}";
        bool good = lowerIsBetter ? d < 0 : d > 0;
        // Zero shows white; otherwise green marks an improvement, for example fat at −2 with
        // lowerIsBetter, and red marks the opposite.
        t.Foreground = new SolidColorBrush(d == 0 ? Colors.White : (good ? Color.FromRgb(74, 222, 128) : Color.FromRgb(255, 138, 152)));
    }

    private void Save_Click(object s, System.Windows.RoutedEventArgs e)
    {
        if (_member == null) { Ui.Info("اختار المشترك الأول"); return; }
        if (Ui.Dbl(W.Text) <= 0) { Ui.Info("اكتب الوزن"); return; }
        Db.AddInBody(_member.Id, When.SelectedDate ?? DateTime.Today, Ui.Dbl(W.Text), Ui.Dbl(Fat.Text),
                     Ui.Dbl(Muscle.Text), Ui.Dbl(Water.Text), Ui.Dbl(Bmi.Text), Notes.Text.Trim());
        // H and the date are left as they are, so the height carries over to the next measurement.
        W.Clear(); Fat.Clear(); Muscle.Clear(); Water.Clear(); Notes.Clear();
        Load();
    }

    private void Delete_Click(object s, System.Windows.RoutedEventArgs e)
    {
        if (Grid.SelectedItem is not InBodyRow r) return;
        if (!Ui.Confirm("حذف القياس ده؟")) return;
        Db.DeleteInBody(r.Id);
        Load();
    }
}
