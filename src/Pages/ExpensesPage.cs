/*
 * Records expenses and lists them for the date range chosen in From and To, which defaults to the
 * first of the current month through today. Load queries Db.ExpensesBetween, binds the grid and
 * builds a grand total plus a per-category breakdown. Adding and deleting write to Db and then
 * call Load, so the grid and the totals reflect the stored data.
 */
using System.Windows.Controls;
using ValtaLin.Data;

namespace ValtaLin.Pages;

public partial class ExpensesPage : UserControl, IPage
{
    private List<Expense> _list = new();
    public ExpensesPage()
    {
        InitializeComponent();
        When.SelectedDate = DateTime.Today;
        From.SelectedDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        To.SelectedDate = DateTime.Today;
        Cat.SelectedIndex = 0;
    }

    public void OnShow(object? arg) => Load();

    private void Load()
    {
        // A cleared date picker falls back to today.
        _list = Db.ExpensesBetween(From.SelectedDate ?? DateTime.Today, To.SelectedDate ?? DateTime.Today);
        Grid.ItemsSource = _list;
        Total.Text = $"{_list.Sum(x => x.Amount):N0} جنيه";
        // Categories are sorted by their total, largest first, for example "Rent: 5,000   •
        // Water: 300".
        ByCat.Text = string.Join("   •   ",
            _list.GroupBy(x => x.Category).OrderByDescending(g => g.Sum(x => x.Amount))
                 .Select(g => $"{g.Key}: {g.Sum(x => x.Amount):N0}"));
    }

    /// <summary>
    /// The constructor sets the dates before the page is loaded, and the IsLoaded check skips any
    /// query that this might trigger.
    /// </summary>
    private void Range_Changed(object s, SelectionChangedEventArgs e) { if (IsLoaded) Load(); }

    private void Add_Click(object s, System.Windows.RoutedEventArgs e)
    {
        decimal a = Ui.Num(Amount.Text);
        // A zero or negative amount, or a blank category, is rejected.
        if (a <= 0 || Cat.Text.Trim().Length == 0) { Ui.Info("اكتب البند والمبلغ"); return; }
        Db.AddExpense(When.SelectedDate ?? DateTime.Today, Cat.Text.Trim(), a, Note.Text.Trim());
        // The date and category are kept for the next entry, and only the amount and note are
        // cleared.
        Amount.Clear();
        Note.Clear();
        Load();
    }

    private void Delete_Click(object s, System.Windows.RoutedEventArgs e)
    {
        if (Grid.SelectedItem is not Expense x) return;
        if (!Ui.Confirm($"حذف مصروف {x.Category} ({x.Amount:N0})؟")) return;
        Db.DeleteExpense(x.Id);
        Load();
    }

    private void Export_Click(object s, System.Windows.RoutedEventArgs e) =>
        Ui.ExportCsv(_list, "مصروفات", ("التاريخ", x => x.Date.ToString("yyyy/MM/dd")), ("البند", x => x.Category),
            ("المبلغ", x => x.Amount), ("ملاحظة", x => x.Note), ("الموظف", x => x.User));
}
