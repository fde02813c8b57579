/*
 * Shows one of five member alert lists from Db in a grid, picked by the Kind selector, hides the
 * columns that list leaves empty, and opens the selected member on the members page.
 */
using System.Windows;
using System.Windows.Controls;
using ValtaLin.Data;

namespace ValtaLin.Pages;

public partial class AlertsPage : UserControl, IPage
{
    public AlertsPage() => InitializeComponent();

    public void OnShow(object? arg)
    {
        Load();
        // The badge is refreshed after Load so it reflects the same data the page now shows; when
        // no main window exists yet the call is skipped.
        MainWindow.Instance?.RefreshAlertBadge();
    }

    private void Load()
    {
        // Order must match the Kind items.
        var rows = Kind.SelectedIndex switch
        {
            1 => Db.ExpiredBetween(30, 1),
            2 => Db.AtRisk(10),
            3 => Db.Birthdays(0),
            4 => Db.DebtsByMember(),
            _ => Db.ExpiryAlerts(int.Parse(Db.Setting("alertDays", "3")), 7),
        };
        // The absent and birthday lists leave Remaining at 0, and only the absent list fills Absent.
        RemainingColumn.Visibility = Kind.SelectedIndex is 2 or 3 ? Visibility.Collapsed : Visibility.Visible;
        AbsentColumn.Visibility = Kind.SelectedIndex == 2 ? Visibility.Visible : Visibility.Collapsed;
        Grid.ItemsSource = rows;
        CountText.Text = $"{rows.Count} مشترك";
    }

    /// <summary>
    /// SelectionChanged can fire while the XAML is still being built, before the page is loaded;
    /// OnShow does the first Load.
    /// </summary>
    private void Kind_Changed(object s, SelectionChangedEventArgs e) { if (IsLoaded) Load(); }

    private void Open_Click(object s, RoutedEventArgs e)
    {
        // With no row selected nothing happens; the row's code is looked up again so the members
        // page gets a full member record.
        if (Grid.SelectedItem is AlertRow a) MainWindow.Instance.Go("members", Db.GetMemberByCode(a.Code));
    }
}
