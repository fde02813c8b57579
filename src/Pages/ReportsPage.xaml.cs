/*
 * Builds a reports page that sums money and attendance for a chosen date range, fills summary text
 * and tables, and draws two bar charts on code-built canvases. Load reads both date pickers,
 * queries Db, and caches the daily money and attendance lists in fields. The draw methods, the
 * chart resize handlers and the CSV export all reuse those cached lists rather than querying
 * again. Preset buttons and picker changes both end in Load, and _busy keeps a programmatic range
 * change from triggering extra loads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using wpf_ui = Wpf.Ui.Controls;
using ValtaLin.Data;

namespace ValtaLin.Pages;

public partial class ReportsPage : UserControl, IPage
{
    /// <summary>
    /// Shared by both charts: blue for subscriptions and attendance, green for sales, red for
    /// expenses, and grid/muted for axis lines and labels.
    /// </summary>
    static readonly Brush BlueB = new SolidColorBrush(Color.FromRgb(47, 91, 255));
    static readonly Brush GreenB = new SolidColorBrush(Color.FromRgb(22, 163, 74));
    static readonly Brush RedB = new SolidColorBrush(Color.FromRgb(229, 36, 59));
    static readonly Brush GridB = new SolidColorBrush(Color.FromRgb(35, 42, 68));
    static readonly Brush MutedB = new SolidColorBrush(Color.FromRgb(154, 164, 199));

    /// <summary>
    /// Set while SetRange assigns both pickers so Range_Changed ignores those edits and a preset
    /// causes a single Load.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Results of the last Load, kept so a resize or export can reuse them without a new query.
    /// </summary>
    private List<DayMoney> _days = new();
    private List<(DateTime Day, int Count)> _att = new();

    public ReportsPage()
    {
        InitializeComponent();
        // الافتراضي: هذا الشهر حتى اليوم
        SetRange(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1), DateTime.Today);
        // Chart layout depends on ActualWidth and ActualHeight, so both charts are rebuilt
        // whenever their host resizes.
        MoneyChart.SizeChanged += (_, _) => DrawMoney();
        AttChart.SizeChanged += (_, _) => DrawAtt();
    }

    public void OnShow(object arg) => Load();

    private void SetRange(DateTime a, DateTime b)
    {
        _busy = true;
        From.SelectedDate = a;
        To.SelectedDate = b;
        _busy = false;
    }

    private void Preset_Click(object s, RoutedEventArgs e)
    {
        var today = DateTime.Today;
        // Tags "0", "7" and "30" give today, the last 7 days and the last 30 days, both ends
        // inclusive. Any other tag gives the month to date.
        switch (((Button)s).Tag as string)
        {
            case "0": SetRange(today, today); break;
            case "7": SetRange(today.AddDays(-6), today); break;
            case "30": SetRange(today.AddDays(-29), today); break;
            default: SetRange(new DateTime(today.Year, today.Month, 1), today); break;
        }
        Load();
    }

    private void Range_Changed(object s, SelectionChangedEventArgs e)
    {
        if (IsLoaded && !_busy) Load();
    }

    private void Load()
    {
        // An empty picker counts as today, and a reversed range is swapped.
        var from = From.SelectedDate ?? DateTime.Today;
        var to = To.SelectedDate ?? DateTime.Today;
        if (to < from) (from, to) = (to, from);
        // Caps the span at 400 days by keeping the end date. A 500-day range becomes to minus 400
        // days through to.
        if ((to - from).TotalDays > 400) from = to.AddDays(-400);   // لا نرسم أكثر من 400 يوم

        RangeText.Text = $"من {from:yyyy/MM/dd} إلى {to:yyyy/MM/dd}";

        _days = Db.MoneyByDay(from, to);
        _att = Db.AttendanceByDay(from, to);

        decimal subs = _days.Sum(d => d.Subscriptions);
        decimal sales = _days.Sum(d => d.Sales);
        decimal exp = _days.Sum(d => d.Expenses);
        KSubs.Text = $"{subs:N0}";
        KSales.Text = $"{sales:N0}";
        KExp.Text = $"{exp:N0}";
        KNet.Text = $"{subs + sales - exp:N0}";
        KProfit.Text = $"ربح المبيعات: {Db.SalesProfitBetween(from, to):N0}";

        KNew.Text = Db.NewMembersBetween(from, to).ToString();
        // An empty list shows "0" instead of calling Average. Otherwise the value has at most one
        // decimal.
        KAvg.Text = _att.Count > 0 ? _att.Average(x => x.Count).ToString("0.#") : "0";
        var peak = _att.OrderByDescending(x => x.Count).FirstOrDefault();
        // When the list is empty, FirstOrDefault returns a default tuple whose Count is 0, so a
        // dash is shown.
        KPeak.Text = peak.Count > 0 ? $"{peak.Count} ({peak.Day:dd/MM})" : "—";
        // Unlike the other figures, the debt total is not limited to the selected range.
        KDebt.Text = $"{Db.Stats().Debts:N0}";

        // أنواع الاشتراكات في الفترة
        ByType.ItemsSource = Db.SubscriptionsByType(from, to)
            .Select(x => new { Name = x.Type, Cnt = x.Count, Amount = x.Revenue }).ToList();
        // The table lists newest days first, while the chart keeps the order of _days.
        Days.ItemsSource = _days.OrderByDescending(d => d.Day).ToList();

        DrawMoney();
        DrawAtt();
    }

    // ======================== رسوم بيانية ========================

    /// <summary>رسم شريط لكل يوم: اشتراكات + مبيعات (أزرق وأخضر فوق بعض) والمصروفات (أحمر) بجانبهما.</summary>
    private void DrawMoney()
    {
        MoneyChart.Children.Clear();
        if (_days.Count == 0 || MoneyChart.ActualWidth < 50) return;
        // Uses the taller of stacked income and expenses so both fit. The floor of 1 avoids
        // division by zero on all-zero days.
        double max = (double)Math.Max(1, _days.Max(d => Math.Max(d.Subscriptions + d.Sales, d.Expenses)));

        Chart(MoneyChart, _days.Count, max, (canvas, i, x, slot, h) =>
        {
            var p = _days[i];
            // Each bar takes 36% of the slot. Income sits left of centre and expenses right of it,
            // with a 1 px gap on each side.
            double bw = Math.Max(2, slot * 0.36);
            double subH = (double)p.Subscriptions / max * h;
            double saleH = (double)p.Sales / max * h;
            double expH = (double)p.Expenses / max * h;
            Bar(canvas, x + slot / 2 - bw - 1, h - subH, bw, subH, BlueB, $"{p.Day:dd/MM} اشتراكات: {p.Subscriptions:N0}");
            // Sales are stacked on top of subscriptions by also subtracting subH from the top.
            Bar(canvas, x + slot / 2 - bw - 1, h - subH - saleH, bw, saleH, GreenB, $"{p.Day:dd/MM} مبيعات: {p.Sales:N0}");
            Bar(canvas, x + slot / 2 + 1, h - expH, bw, expH, RedB, $"{p.Day:dd/MM} مصروفات: {p.Expenses:N0}");
        }, i => _days[i].Day);
    }

    private void DrawAtt()
    {
        AttChart.Children.Clear();
        if (_att.Count == 0 || AttChart.ActualWidth < 50) return;
        double max = Math.Max(1, _att.Max(a => a.Count));

        Chart(AttChart, _att.Count, max, (canvas, i, x, slot, h) =>
        {
            var a = _att[i];
            // Example: Count 15, max 30 and h 200 give a 100 px bar whose top is at y 100.
            double bh = a.Count / max * h;
            double bw = Math.Max(2, slot * 0.6);
            Bar(canvas, x + (slot - bw) / 2, h - bh, bw, bh, BlueB, $"{a.Day:dd/MM}: {a.Count} مشترك");
        }, i => _att[i].Day);
    }

    /// <summary>إطار رسم مشترك فيه محور قيمي وعناوين الأيام. تُرسم الأعمدة عبر <paramref name="drawBar"/>.</summary>
    private static void Chart(Grid host, int n, double max,
        Action<Canvas, int, double, double, double> drawBar, Func<int, DateTime> day)
    {
        // Margins leave 52 px for value labels on the left and 22 px for date labels underneath.
        double leftAxis = 52, bottom = 22;
        double w = host.ActualWidth - leftAxis, h = host.ActualHeight - bottom;
        var canvas = new Canvas();

        // خطوط شبكة قيَم
        for (int i = 0; i <= 4; i++)
        {
            // Five grid lines at 0, 25, 50, 75 and 100% of max. Each label is raised 8 px to
            // centre it on its line.
            double y = h - h * i / 4;
            canvas.Children.Add(new Line { X1 = leftAxis, X2 = leftAxis + w, Y1 = y, Y2 = y, Stroke = GridB, StrokeThickness = 1 });
            var lab = new TextBlock { Text = (max * i / 4).ToString("N0"), Foreground = MutedB, FontSize = 11, Width = leftAxis - 8, TextAlignment = TextAlignment.Right };
            Canvas.SetLeft(lab, 0); Canvas.SetTop(lab, y - 8);
            canvas.Children.Add(lab);
        }

        // مساحة رسم بعرض w
        var plot = new Canvas();
        // Bar x positions start at 0 inside this offset canvas.
        Canvas.SetLeft(plot, leftAxis);
        canvas.Children.Add(plot);

        double slot = w / n;
        // Allows about 46 px per date label. For example, w 460 and n 31 give Ceiling(3.1) = 4, so
        // every fourth day is labelled.
        int labelStep = Math.Max(1, (int)Math.Ceiling(n / (w / 46)));   // كم يوماً بين كل تسمية
        for (int i = 0; i < n; i++)
        {
            drawBar(plot, i, i * slot, slot, h);
            if (i % labelStep == 0)
            {
                var l = new TextBlock { Text = day(i).ToString("dd/MM"), Foreground = MutedB, FontSize = 11 };
                Canvas.SetLeft(l, i * slot + slot / 2 - 14);
                Canvas.SetTop(l, h + 4);
                plot.Children.Add(l);
            }
        }
        host.Children.Add(canvas);
    }

    private static void Bar(Canvas c, double x, double y, double w, double h, Brush fill, string tip)
    {
        // Zero-height bars are skipped, so they add no element and no tooltip.
        if (h <= 0) return;
        var r = new Rectangle { Width = w, Height = h, Fill = fill, RadiusX = 2, RadiusY = 2, ToolTip = tip, Cursor = Cursors.Hand };
        Canvas.SetLeft(r, x); Canvas.SetTop(r, y);
        c.Children.Add(r);
    }

    private void Export_Click(object s, RoutedEventArgs e)
    {
        // One row per cached day. A day with no attendance entry matches the default tuple, so its
        // count exports as 0.
        Ui.ExportCsv(_days, "تقرير",
            ("اليوم", d => d.Day.ToString("yyyy/MM/dd")),
            ("اشتراكات", d => d.Subscriptions),
            ("مبيعات", d => d.Sales),
            ("مصروفات", d => d.Expenses),
            ("الصافي", d => d.Net),
            ("الحضور", d => _att.FirstOrDefault(a => a.Day == d.Day).Count));
    }
}
