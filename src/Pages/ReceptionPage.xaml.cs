/*
 * A reception screen. A code typed or scanned into ScanBox and confirmed with Enter is looked up,
 * checked for a block, the member's first listed subscription and its session count, and recorded
 * as a check-in or check-out through Db.Scan. The outcome appears on a colored result card, along
 * with any active personal-training package. _day chooses which date's attendance fills the grid.
 * Refresh reloads the grid, the day summary and the KPI counters after every scan, day change or
 * deletion.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ValtaLin.Data;
using Wpf.Ui.Controls;

namespace ValtaLin.Pages;

public partial class ReceptionPage : UserControl, IPage
{
    /// <summary>
    /// Member from the latest scan, or null when the code was not found; OpenMember_Click navigates
    /// to it.
    /// </summary>
    private Member? _last;
    /// <summary>
    /// Package currently shown in PtBox; PtLog_Click logs a session against it.
    /// </summary>
    private PtPackage? _pt;
    private DateTime _day = DateTime.Today;
    public ReceptionPage()
    {
        InitializeComponent();
        // Updates the clock once a second for the life of the page; the timer is never stopped.
        var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        t.Tick += (_, __) => Clock.Text = DateTime.Now.ToString("dddd  yyyy/MM/dd  —  hh:mm:ss tt");
        t.Start();
        // Admin visibility of the delete button is decided once, at construction.
        BtnDelete.Visibility = Services.Auth.IsAdmin ? Visibility.Visible : Visibility.Collapsed;
        Logo3D.Content = Anim.Dumbbell3D(320);
        Anim.Pulse(ScanBorder, Color.FromRgb(61, 107, 255));
        foreach (var k in KpiRow.Children.OfType<FrameworkElement>()) Anim.HoverLift(k);
    }

    public void OnShow(object? arg)
    {
        Refresh();
        // Focus is queued at Input priority rather than set directly, so it runs after the queued
        // layout and loaded work from showing the page.
        Dispatcher.BeginInvoke(new Func<bool>(() => ScanBox.Focus()),
            System.Windows.Threading.DispatcherPriority.Input);
    }

    private void Refresh()
    {
        var list = Db.AttendanceOn(_day);
        Grid.ItemsSource = list;
        // Counts distinct member ids, so a member who checked both in and out counts once.
        DayInfo.Text = $"{_day:dddd yyyy/MM/dd} — {list.Select(r => r.MemberId).Distinct().Count()} مشترك";
        var (members, activeM, today, debts) = Db.Stats();
        Anim.CountUp(KToday, today, "N0", "");
        Anim.CountUp(KActive, activeM, "N0", "");
        Anim.CountUp(KDebts, debts, "N0", "");
        // The alertDays setting defaults to "3"; int.Parse throws if a non-numeric value is
        // stored.
        Anim.CountUp(KAlerts, Db.ExpiryAlerts(int.Parse(Db.Setting("alertDays", "3")), 7).Count, "N0", "");
        BtnToday.Style = (Style)FindResource(_day == DateTime.Today ? "PrimaryBtn" : "GhostButton");
        BtnYesterday.Style = (Style)FindResource(_day == DateTime.Today.AddDays(-1) ? "PrimaryBtn" : "GhostButton");
    }

    private void ScanBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        var code = ScanBox.Text.Trim();
        // Cleared before the lookup, so the box is empty for the next scan whatever this one
        // yields.
        ScanBox.Clear();
        if (code.Length == 0) return;

        Placeholder.Visibility = Visibility.Collapsed;
        Result.Visibility = Visibility.Visible;
        var m = Db.GetMemberByCode(code);
        _last = m;

        if (m == null)
        {
            Show(null, "كود غير مسجل", code, "", "الكود ده مش موجود في النظام", "Red");
            System.Media.SystemSounds.Hand.Play();
            return;
        }

        var (blocked, reason) = Db.MemberBlock(m.Id);
        if (blocked)
        {
            Show(m, m.Name, m.Code, "⛔ دخول مرفوض",
                $"العضو محظور{(string.IsNullOrWhiteSpace(reason) ? "" : "\nالسبب: " + reason)}", "Red");
            ShowPt(null);
            System.Media.SystemSounds.Hand.Play();
            return;
        }

        // Only whichever subscription GetSubscriptions returns first is judged.
        var sub = Db.GetSubscriptions(m.Id).FirstOrDefault();
        string status, color;
        var access = true;
        if (sub == null)
        {
            status = "مفيش اشتراك مسجل"; color = "Red"; access = false;
        }
        else if (sub.DaysLeft < 0)
        {
            status = $"الاشتراك خلص من {-sub.DaysLeft} يوم ({sub.End:yyyy/MM/dd})"; color = "Red"; access = false;
        }
        else
        {
            var used = Db.SessionsUsed(m.Id, sub.Start, sub.End);
            // Sessions of 0 means no session limit, and left stays null. With Sessions 12 and used
            // 12, left is 0 and the result is red.
            int? left = sub.Sessions > 0 ? sub.Sessions - used : null;
            if (left is <= 0)
            {
                status = $"الحصص خلصت ({sub.Sessions} حصة)"; color = "Red"; access = false;
            }
            else
            {
                status = $"{sub.Type} — متبقي {sub.DaysLeft} يوم" + (left != null ? $" و {left} حصة" : "");
                // Amber warns when little remains: DaysLeft 5 with 2 sessions left gives Amber,
                // and DaysLeft 10 with no limit gives Green.
                color = sub.DaysLeft <= 3 || (left != null && left <= 2) ? "Amber" : "Green";
            }
            // Debt is noted only for subscriptions that have not expired.
            if (sub.Remaining > 0) status += $"\nعليه مديونية {sub.Remaining:N0} جنيه";
        }

        // Attendance is recorded even when access is false; Db.Scan decides whether this is an
        // entry or an exit.
        var (entered, row) = Db.Scan(m);
        var action = entered ? $"تسجيل دخول  {row.CheckIn:hh:mm tt}" : $"تسجيل خروج  {DateTime.Now:hh:mm tt}";
        // The review warning is added only to entries, not exits.
        if (!access && entered) action += "  —  ⚠ راجع الاشتراك";
        Show(m, m.Name, m.Code, action, status, color);
        ShowPt(m);
        if (color == "Red") System.Media.SystemSounds.Hand.Play();
        else System.Media.SystemSounds.Asterisk.Play();
        // Jumps the view back to today so the new scan shows in the grid.
        _day = DateTime.Today;
        Refresh();
    }

    private void ShowPt(Member? m)
    {
        _pt = m == null ? null : Db.ActivePackage(m.Id);
        PtBox.Visibility = _pt == null ? Visibility.Collapsed : Visibility.Visible;
        if (_pt == null) return;
        PtText.Text = $"🏋 تدريب خاص مع {_pt.TrainerName} — باقي {_pt.Left} من {_pt.Sessions} حصة" +
                      (_pt.Remaining > 0 ? $" • عليه {_pt.Remaining:N0}" : "");
        // Re-enabled for each newly shown package, since a successful log disables it.
        BtnPtLog.IsEnabled = true;
    }

    private void PtLog_Click(object s, RoutedEventArgs e)
    {
        if (_pt == null) return;
        var err = Db.LogPtSession(_pt.Id, null);
        if (err != null) { Ui.Info(err); return; }
        // Computed from the cached package rather than reloaded, and the button is then disabled,
        // so only one session is logged per display.
        var left = _pt.Left - 1;
        PtText.Text = $"✔ اتسجلت حصة مع {_pt.TrainerName} — باقي {left} حصة";
        BtnPtLog.IsEnabled = false;
        if (left <= 2) System.Media.SystemSounds.Exclamation.Play();
    }

    private void Show(Member? m, string name, string code, string action, string status, string color)
    {
        // A null member hides the training box here, because ShowPt is not called on the
        // unknown-code path.
        if (m == null) PtBox.Visibility = Visibility.Collapsed;
        Anim.Pop(ResultCard);
        RPhoto.Source = Ui.LoadImage(m?.PhotoPath, 360);
        RName.Text = name;
        RCode.Text = $"#{code}";
        RAction.Text = action;
        RStatus.Text = status;
        // Any color other than Green or Amber falls through to the red styling.
        var (bg, fg) = color switch
        {
            "Green" => ("GreenSoft", "#4ADE80"),
            "Amber" => ("AmberSoft", "#FBBF24"),
            _ => ("RedSoft", "#FF8A98"),
        };
        RStatusBox.Background = (Brush)FindResource(bg);
        var b = (SolidColorBrush)new BrushConverter().ConvertFrom(fg)!;
        RStatus.Foreground = b;
        PhotoRing.BorderBrush = b;
    }

    private void OpenMember_Click(object s, RoutedEventArgs e)
    {
        if (_last != null) MainWindow.Instance.Go("members", _last);
    }

    private void Today_Click(object s, RoutedEventArgs e) { _day = DateTime.Today; Refresh(); }
    private void Yesterday_Click(object s, RoutedEventArgs e) { _day = DateTime.Today.AddDays(-1); Refresh(); }
    private void DayPicker_Changed(object s, SelectionChangedEventArgs e)
    {
        if (DayPicker.SelectedDate is { } d) { _day = d; Refresh(); }
    }

    private void Delete_Click(object s, RoutedEventArgs e)
    {
        // Needs a selected attendance row and a confirmed prompt before deleting.
        if (Grid.SelectedItem is not AttendanceRow r || !Ui.Confirm($"حذف حضور {r.Name}؟")) return;
        Db.DeleteAttendance(r.Id);
        Refresh();
    }
}
