/*
 * Shows user login/logout sessions for a date range and an optional user, with a session count, a
 * count of open sessions started today, total hours and a CSV export. `OnShow` rebuilds the user
 * filter with an all-users entry first. The `_ready` flag stops filter events from reloading while
 * that list is being filled. `Load` fills `_rows`, and the export writes that same list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ValtaLin.Data;
using Wpf.Ui.Controls;

namespace ValtaLin.Pages;

/// <summary>سجل الدخول والخروج للمستخدمين مع الفلترة والتصدير.</summary>
public partial class SessionsPage : UserControl, IPage
{
    public SessionsPage()
    {
        InitializeComponent();
        From.SelectedDate = DateTime.Today.AddDays(-7);
        To.SelectedDate = DateTime.Today;
    }

    List<SessionRow> _rows = new();
    bool _ready;

    public void OnShow(object? arg)
    {
        // While the filter items and index are being set, `_ready` is false so `Filter_Changed`
        // does nothing. `Load` then runs once at the end.
        _ready = false;
        var names = new List<string> { "كل المستخدمين" };
        names.AddRange(Db.Users().Select(u => u.Username));
        UserFilter.ItemsSource = names;
        UserFilter.SelectedIndex = 0;
        _ready = true;
        Load();
    }

    void Filter_Changed(object? s, EventArgs? e)
    {
        if (_ready && IsLoaded) Load();
    }

    void Load()
    {
        // Index 0 is the all-users entry, which maps to a null user filter.
        var who = UserFilter.SelectedIndex > 0 ? (string?)UserFilter.SelectedItem : null;
        _rows = Db.Sessions(From.SelectedDate ?? DateTime.Today, To.SelectedDate ?? DateTime.Today, who);
        Grid.ItemsSource = _rows;

        Sub.Text = $"من {From.SelectedDate:yyyy/MM/dd} إلى {To.SelectedDate:yyyy/MM/dd}";
        KCount.Text = _rows.Count.ToString();
        KOnline.Text = _rows.Count(r => r.LogoutAt == null && r.LoginAt.Date == DateTime.Today).ToString();
        // An open session from today counts until now, and an open session from an earlier day
        // counts as zero. For example, a login at 09:00 today with the time now 11:30 adds 2.5
        // hours.
        var hours = _rows.Sum(r => ((r.LogoutAt ?? (r.LoginAt.Date == DateTime.Today ? DateTime.Now : r.LoginAt)) - r.LoginAt).TotalHours);
        KHours.Text = hours.ToString("0.#");
    }

    void Export_Click(object s, RoutedEventArgs e)
    {
        // Exports `_rows` from the last `Load`, so the file matches the grid's current filter.
        Ui.ExportCsv(_rows, "سجل_الدخول", ("المستخدم", r => r.Username), ("الصلاحية", r => r.RoleText),
            ("دخول", r => r.LoginAt.ToString("yyyy/MM/dd hh:mm tt")), ("خروج", r => r.LogoutText),
            ("المدة", r => r.Duration), ("الجهاز", r => r.Machine));
    }
}
