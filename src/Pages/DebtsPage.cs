/*
 * Lists outstanding subscription balances from Db.Debts and shows a search-filtered view of them
 * in the grid. Load refreshes the list, the total and the member count, and a payment calls Load
 * again so all three stay current. The row actions read the grid's selected DebtRow to record a
 * payment, send a WhatsApp reminder or open the member page.
 */
using System.Windows.Controls;
using ValtaLin.Data;
using WhatsAppService = ValtaLin.Services.WhatsApp;

namespace ValtaLin.Pages;

public partial class DebtsPage : UserControl, IPage
{
    /// <summary>
    /// Unfiltered debts from the last Load, used for the totals, the search and the export.
    /// </summary>
    private List<DebtRow> _all = new();
    public DebtsPage() => InitializeComponent();

    public void OnShow(object? arg) => Load();

    private void Load()
    {
        _all = Db.Debts();
        Filter();
        // The total sums the full list, so it ignores the current search text.
        Total.Text = $"{_all.Sum(d => d.Remaining):N0} جنيه";
        // Members are counted once each, even when one member has several unpaid subscriptions.
        Sub.Text = $"{_all.Select(d => d.MemberId).Distinct().Count()} مشترك عليهم فلوس";
    }

    private void Filter()
    {
        var q = SearchBox.Text.Trim();
        // An empty query binds _all directly; otherwise a new list keeps rows whose name, code or
        // phone contains the text as an ordinal, case-sensitive match.
        Grid.ItemsSource = q.Length == 0 ? _all
            : _all.Where(d => d.Name.Contains(q) || d.Code.Contains(q) || d.Phone.Contains(q)).ToList();
    }

    private void Search_Changed(object s, TextChangedEventArgs e) => Filter();

    private void Pay_Click(object s, System.Windows.RoutedEventArgs e)
    {
        if (Grid.SelectedItem is not DebtRow d) { Ui.Info("اختار سطر"); return; }
        var v = Ui.Prompt($"{d.Name} — الباقي {d.Remaining:N0} جنيه. المبلغ المدفوع:", d.Remaining.ToString("0"));
        if (v == null || Ui.Num(v) <= 0) return;
        // The payment is capped at the balance: with 300 remaining, typing 500 records 300.
        Db.PayDebt(d.SubscriptionId, Math.Min(Ui.Num(v), d.Remaining));
        Load();
    }

    private void Whats_Click(object s, System.Windows.RoutedEventArgs e)
    {
        if (Grid.SelectedItem is not DebtRow d) return;
        var msg = $"أهلاً كابتن {d.Name}\nبنفكرك إن متبقي عليك {d.Remaining:N0} جنيه من اشتراك {d.Type} في {Db.Setting("gymName", "VALTALIN")}.\nشكراً ليك.";
        if (!WhatsAppService.Open(d.Phone, msg, false)) Ui.Info("رقم الموبايل مش صحيح");
    }

    private void Open_Click(object s, System.Windows.RoutedEventArgs e)
    {
        // The member is looked up by code and passed as the navigation argument.
        if (Grid.SelectedItem is DebtRow d) MainWindow.Instance.Go("members", Db.GetMemberByCode(d.Code));
    }

    /// <summary>
    /// The export uses _all, so rows hidden by the search are still written.
    /// </summary>
    private void Export_Click(object s, System.Windows.RoutedEventArgs e) =>
        Ui.ExportCsv(_all, "مديونيات", ("الكود", d => d.Code), ("الاسم", d => d.Name), ("الموبايل", d => d.Phone),
            ("الاشتراك", d => d.Type), ("القيمة", d => d.Price), ("المدفوع", d => d.Paid), ("الباقي", d => d.Remaining));
}
