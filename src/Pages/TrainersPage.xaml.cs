/*
 * Shows trainers in a grid and lets staff edit them and manage their private-training packages.
 * Selecting a row runs ShowTrainer, which fills the edit form and titles and then calls
 * LoadPackages to fetch that trainer's packages and period statistics from Db. _trainer holds the
 * current trainer and is null while a new one is being typed. _pkgMember holds the member found
 * from the code box by CheckMember. Each package action reloads the packages so the KPI cards
 * reflect the change.
 */
using ValtaLin.Data;
using ValtaLin.Services;
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;

namespace ValtaLin.Pages;

public partial class TrainersPage : UserControl, IPage
{
    /// <summary>
    /// Current trainer; null means the form describes a new trainer and the package list and KPIs
    /// are blanked.
    /// </summary>
    private Trainer? _trainer;
    /// <summary>
    /// Member resolved from PCode; refreshed on focus loss and again before adding a package.
    /// </summary>
    private Member? _pkgMember;

    public TrainersPage()
    {
        InitializeComponent();
        // Stats period defaults to the first of this month through today.
        From.SelectedDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        To.SelectedDate = DateTime.Today;
        PStart.SelectedDate = DateTime.Today;
        // New package defaults to one month less a day, e.g. 10 Mar to 9 Apr.
        PEnd.SelectedDate = DateTime.Today.AddMonths(1).AddDays(-1);
        // Package deletion is offered only to admins.
        BtnDelPkg.Visibility = Auth.IsAdmin ? Visibility.Visible : Visibility.Collapsed;
        foreach (var card in KpiRow.Children.OfType<FrameworkElement>()) Anim.HoverLift(card);
    }

    public void OnShow(object? arg)
    {
        LoadTrainers();
        // When opened with a Member, prefills and resolves its code so a package can be added for
        // that member straight away.
        if (arg is Member m) { PCode.Text = m.Code; CheckMember(); }
    }

    private void LoadTrainers()
    {
        // Keeps the selected id so the reload reselects the same trainer, falling back to the
        // first row.
        var keep = _trainer?.Id;
        var list = Db.Trainers();
        TrainersGrid.ItemsSource = list;
        TrainersGrid.SelectedItem = list.FirstOrDefault(t => t.Id == keep) ?? list.FirstOrDefault();
        // An empty list raises no selection change, so the form is cleared explicitly.
        if (list.Count == 0) ShowTrainer(null);
    }

    private void Trainers_SelectionChanged(object s, SelectionChangedEventArgs e)
        => ShowTrainer(TrainersGrid.SelectedItem as Trainer);

    private void ShowTrainer(Trainer? t)
    {
        _trainer = t;
        EditTitle.Text = t == null ? "مدرب جديد" : "تعديل: " + t.Name;
        TName.Text = t?.Name ?? "";
        TPhone.Text = t?.Phone ?? "";
        TSpecialty.Text = t?.Specialty ?? "";
        // Without a trainer the form shows defaults of 50% commission and 0 salary.
        TCommission.Text = (t?.CommissionPct ?? 50).ToString("0.#");
        TSalary.Text = (t?.Salary ?? 0m).ToString("0");
        TActive.IsChecked = t?.Active ?? true;
        // Packages can be added only for a saved, active trainer.
        BtnAddPkg.IsEnabled = t != null && t.Active;
        PkgTitle.Text = t == null ? "باقة تدريب خاص جديدة — اختار مدرب الأول" : "باقة تدريب خاص جديدة مع " + t.Name;
        ClientsTitle.Text = t == null ? "عملاء المدرب" : "عملاء " + t.Name;
        LoadPackages();
    }

    private void LoadPackages()
    {
        if (_trainer == null)
        {
            Packages.ItemsSource = null;
            KClients.Text = KSessions.Text = KCommission.Text = KTotal.Text = "—";
            return;
        }
        Packages.ItemsSource = Db.PackagesForTrainer(_trainer.Id);
        // Unset date pickers fall back to today.
        var st = Db.TrainerStatsFor(_trainer.Id, From.SelectedDate ?? DateTime.Today, To.SelectedDate ?? DateTime.Today);
        Anim.CountUp(KClients, st.ActiveClients);
        Anim.CountUp(KSessions, st.SessionsInPeriod);
        Anim.CountUp(KCommission, st.Commission);
        Anim.CountUp(KTotal, st.Total);
    }

    /// <summary>
    /// Ignores date changes raised before the page has loaded, such as the defaults set in the
    /// constructor.
    /// </summary>
    private void Period_Changed(object s, SelectionChangedEventArgs e) { if (IsLoaded) LoadPackages(); }

    private void NewTrainer_Click(object s, RoutedEventArgs e)
    {
        TrainersGrid.SelectedItem = null;
        ShowTrainer(null);
        TName.Focus();
    }

    private void SaveTrainer_Click(object s, RoutedEventArgs e)
    {
        if (TName.Text.Trim().Length < 2) { Ui.Info("اكتب اسم المدرب"); return; }
        // Id 0 marks a new trainer; commission is clamped, so 120 becomes 100, and the existing
        // photo path is carried over.
        var id = Db.SaveTrainer(new Trainer(_trainer?.Id ?? 0, TName.Text.Trim(), TPhone.Text.Trim(), TSpecialty.Text.Trim(),
            Math.Clamp(Ui.Dbl(TCommission.Text), 0, 100), Ui.Num(TSalary.Text), TActive.IsChecked == true, _trainer?.PhotoPath));
        // Placeholder holding only the saved id so LoadTrainers reselects the saved row.
        _trainer = new Trainer(id, "", "", null, 0, 0, true, null);
        LoadTrainers();
        Ui.Info("تم حفظ المدرب ✔");
    }

    // ===== باقات =====
    private void PCode_LostFocus(object s, RoutedEventArgs e) => CheckMember();

    private void CheckMember()
    {
        // A blank code clears the member without a lookup.
        _pkgMember = PCode.Text.Trim().Length == 0 ? null : Db.GetMemberByCode(PCode.Text);
        PMember.Text = _pkgMember?.Name ?? (PCode.Text.Trim().Length > 0 ? "الكود مش موجود" : "");
    }

    private void AddPackage_Click(object s, RoutedEventArgs e)
    {
        CheckMember();
        if (_trainer == null) { Ui.Info("اختار المدرب"); return; }
        if (_pkgMember == null) { Ui.Info("اكتب كود المشترك"); return; }
        // The cast drops any fraction, so 10.7 sessions becomes 10.
        var sess = (int)Ui.Num(PSessions.Text);
        var price = Ui.Num(PPrice.Text);
        var paid = Ui.Num(PPaid.Text);
        if (sess <= 0) { Ui.Info("عدد الحصص لازم أكبر من صفر"); return; }
        if (paid > price) { Ui.Info("المدفوع أكبر من السعر"); return; }
        var from = PStart.SelectedDate ?? DateTime.Today;
        var to = PEnd.SelectedDate ?? from.AddMonths(1);
        // Reversed dates are swapped rather than rejected.
        if (to < from) (from, to) = (to, from);
        Db.AddPackage(_pkgMember.Id, _trainer.Id, sess, price, paid, from, to, null);
        LoadPackages();
        Ui.Info($"تم إضافة الباقة ✔\n{_pkgMember.Name} مع {_trainer.Name}: {sess} حصة{(price > paid ? $"\nمتبقي {price - paid:N0} جنيه" : "")}");
        // Sessions and price are kept for the next entry; only the member and paid amount reset.
        PCode.Clear(); PMember.Clear(); PPaid.Text = "0";
    }

    private PtPackage? SelPkg() => Packages.SelectedItem as PtPackage;

    private void LogSession_Click(object s, RoutedEventArgs e)
    {
        var p = SelPkg();
        if (p == null) { Ui.Info("اختار المشترك من الجدول"); return; }
        var err = Db.LogPtSession(p.Id);
        if (err != null) { Ui.Info(err); return; }
        LoadPackages();
        // p was read before logging, so Left minus one is the count after this session.
        Ui.Info($"تم تسجيل حصة ✔ — {p.MemberName}\nباقي {p.Left - 1} حصة");
    }

    private void PayPkg_Click(object s, RoutedEventArgs e)
    {
        var p = SelPkg(); if (p == null) return;
        if (p.Remaining <= 0) { Ui.Info("الباقة مدفوعة بالكامل"); return; }
        var v = Ui.Prompt($"{p.MemberName} — الباقي {p.Remaining:N0}. المبلغ المدفوع:", p.Remaining.ToString("0"));
        if (v == null || Ui.Num(v) <= 0) return;
        // Payment is capped at the balance: entering 500 with 300 left records 300.
        Db.PayPackage(p.Id, Math.Min(Ui.Num(v), p.Remaining));
        LoadPackages();
    }

    private void WhatsPkg_Click(object s, RoutedEventArgs e)
    {
        var p = SelPkg(); if (p == null) return;
        // Greets the member by the first word of their name.
        var msg = $"أهلاً كابتن {p.MemberName.Split(' ')[0]} 💪\nباقة التدريب الخاص مع {p.TrainerName}: باقي {p.Left} حصة من {p.Sessions} (لحد {p.End:yyyy/MM/dd}).{(p.Remaining > 0 ? $"\nمتبقي {p.Remaining:N0} جنيه." : "")}";
        // A false result from WhatsApp.Open is reported as an invalid phone number.
        if (!WhatsApp.Open(p.MemberPhone, msg)) Ui.Info("رقم الموبايل مش صحيح");
    }

    private void DeletePkg_Click(object s, RoutedEventArgs e)
    {
        var p = SelPkg();
        // Needs both a selected package and confirmation before deleting.
        if (p == null || !Ui.Confirm("حذف باقة " + p.MemberName + " وكل حصصها؟")) return;
        Db.DeletePackage(p.Id);
        LoadPackages();
    }
}
