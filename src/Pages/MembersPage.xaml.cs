/*
 * A WPF page for looking up gym members and editing one member's profile and subscriptions. The
 * left list comes from Search, narrowed by the status filter. Picking a row calls Load, which
 * fills the member form, resets the subscription form and suggests a renewal. The page tracks its
 * state in fields: _member (null while unsaved), _photo (pending picture), _editingSubId (new or
 * existing subscription), _subTouched (edits by the user), _autoPaid (paid follows price) and
 * _syncingDates (blocks the date handlers while code sets dates). Save_Click first persists the
 * member through SaveCore, then may add or update the subscription through AddSubCore.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ValtaLin.Data;
using ValtaLin.Services;

namespace ValtaLin.Pages;

public partial class MembersPage : UserControl, IPage
{
    // الباقات: (الاسم، الشهور، الحصص)
    public static readonly (string Name, int Months, int Sessions)[] Plans =
        { ("شهر", 1, 0), ("3 شهور", 3, 0), ("6 شهور", 6, 0), ("سنة", 12, 0),
          ("12 حصة", 1, 12), ("برايفت", 1, 0), ("اشتراك إضافي", 1, 0) };

    /// <summary>
    /// Null until a member is loaded or saved. Once SaveCore runs it holds the stored record with
    /// its database id, which the subscription actions need.
    /// </summary>
    Member? _member;
    /// <summary>
    /// Can point to a file outside Db.PhotosFolder. StorePhoto copies it into that folder only when
    /// the member is saved.
    /// </summary>
    string? _photo;
    long _editingSubId;          // 0 = اشتراك جديد ، وإلا بنعدل الاشتراك ده

    public MembersPage()
    {
        InitializeComponent();
        // Items are added in Plans order, so SType's index matches the Plans index, and index 0 is
        // the first plan.
        foreach (var p in Plans) SType.Items.Add(new ComboBoxItem { Content = p.Name });
        // زر الحذف المباشر للسوبر أدمن بس
        BtnDeleteMember.Visibility = Auth.IsSuper ? Visibility.Visible : Visibility.Collapsed;
        // The chained assignment gives all three buttons the same admin-only visibility.
        BtnDeleteSub.Visibility = BtnBlock.Visibility = BtnAddInvites.Visibility = Auth.IsAdmin ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Refreshes the list first. When another page passes a Member, a fresh copy is reloaded by
    /// code, falling back to the passed object if that lookup returns null. Otherwise the open
    /// editor is kept, and a blank form is opened only if nothing is loaded.
    /// </summary>
    public void OnShow(object? arg)
    {
        Search();
        if (arg is Member m) { Load(Db.GetMemberByCode(m.Code) ?? m); return; }
        if (_member == null) New();
    }

    void Search()
    {
        var q = SearchBox.Text.Trim();
        SearchHint.Visibility = q.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        var list = Db.SearchMembers(q);
        // Filter index 0 means no filter. Index 1 passes true to MemberIdsByStatus and any higher
        // index passes false.
        if (Filter.SelectedIndex > 0)
        {
            var ids = Db.MemberIdsByStatus(Filter.SelectedIndex == 1);
            list = list.Where(m => ids.Contains(m.Id)).ToList();
        }
        List.ItemsSource = list;
        // The first number is the total from Db.Stats, so it differs from the shown count whenever
        // a search or filter applies.
        CountText.Text = $"{Db.Stats().Members} مشترك مسجل — بيظهر {list.Count}";
    }

    /// <summary>
    /// The search and filter events can fire during InitializeComponent, before the page is loaded.
    /// </summary>
    private void Search_Changed(object s, RoutedEventArgs e) { if (IsLoaded) Search(); }

    private void List_SelectionChanged(object s, SelectionChangedEventArgs e)
    {
        // When the selection is cleared (null), nothing is reloaded and the editor keeps its
        // contents.
        if (List.SelectedItem is Member m) Load(m);
    }

    void New()
    {
        _member = null; _photo = null;
        EditorTitle.Text = "مشترك جديد";
        BtnBlock.Content = "حظر";
        // The code is only a suggestion and can be edited. SaveCore rejects it if another member
        // already uses it.
        FCode.Text = Db.NextCode();
        FName.Clear(); FPhone.Clear(); FNotes.Clear();
        FGender.SelectedIndex = 0; FBirth.SelectedDate = null;
        Photo.Source = null;
        Subs.ItemsSource = null;
        ResetSubForm();
    }

    void ResetSubForm()
    {
        // The current paid text becomes the "auto" value. SuggestPlan then sets the price, and
        // SPrice_Changed sees paid still equal to _autoPaid, so paid follows the plan price.
        _autoPaid = SPaid.Text;
        _subTouched = false;
        SetEditMode(null);
        // Changing the index raises SType_Changed, but if the index was already 0 no event fires,
        // so SuggestPlan is also called explicitly at the end.
        SType.SelectedIndex = 0;
        SStart.SelectedDate = DateTime.Today;
        SSessions.Text = "0";
        STrainer.Clear();
        SuggestPlan();
    }

    void Load(Member m)
    {
        _member = m; _photo = m.PhotoPath;
        EditorTitle.Text = "ملف: " + m.Name;
        FCode.Text = m.Code;
        FName.Text = m.Name;
        FPhone.Text = m.Phone;
        FNotes.Text = m.Notes;
        FGender.SelectedIndex = m.Gender == "أنثى" ? 1 : 0;
        // The birth date is stored as text (SaveCore writes yyyy-MM-dd). Text that does not parse
        // leaves the picker empty.
        FBirth.SelectedDate = DateTime.TryParse(m.BirthDate, out var bd) ? bd : null;
        Photo.Source = Ui.LoadImage(m.PhotoPath, 360);
        // The grid and the renewal suggestion below both treat the first subscription returned as
        // the current one.
        Subs.ItemsSource = Db.GetSubscriptions(m.Id);
        ResetSubForm();

        // اقتراح تجديد يبدأ بعد آخر يوم في الاشتراك الحالي — ما بيتحفظش إلا لما تدوس حفظ
        var last = Db.GetSubscriptions(m.Id).FirstOrDefault();
        // Only a subscription still running today moves the suggested start; an expired one leaves
        // it at today. For example, a current end on day 14 gives a start on day 15, and setting
        // it raises SuggestPlan, which recomputes the end.
        if (last != null && last.End >= DateTime.Today) SStart.SelectedDate = last.End.AddDays(1);
        UpdateBlockButton();
    }

    void New_Click(object s, RoutedEventArgs e) { List.SelectedItem = null; New(); FName.Focus(); }

    private void Camera_Click(object s, RoutedEventArgs e)
    {
        // The file is named after the member code plus a timestamp. The photo is taken only if the
        // dialog returns true, using the path the window reports as saved.
        var path = Path.Combine(Db.PhotosFolder, $"{FCode.Text.Trim()}_{DateTime.Now:yyyyMMddHHmmss}.jpg");
        var w = new CameraWindow(path) { Owner = Window.GetWindow(this) };
        if (w.ShowDialog() == true) { _photo = w.SavedPath; Photo.Source = Ui.LoadImage(_photo, 360); }
    }

    private void File_Click(object s, RoutedEventArgs e)
    {
        // A null path means the picker was cancelled, so the current photo stays.
        var path = Ui.PickImage();
        if (path == null) return;
        _photo = path;
        Photo.Source = Ui.LoadImage(path, 360);
    }

    /// <summary>
    /// Saving after this stores the member with no photo path.
    /// </summary>
    private void ClearPhoto_Click(object s, RoutedEventArgs e) { _photo = null; Photo.Source = null; }

    /// <summary>نسخ الصورة جنب قاعدة البيانات (نظيف ومحمول)</summary>
    static string? StorePhoto(string? path, string code)
    {
        // Empty paths and files already inside PhotosFolder are returned unchanged, so saving
        // twice does not copy twice. Any other file gets a new code_timestamp name that keeps its
        // original extension.
        if (string.IsNullOrEmpty(path) || path.StartsWith(Db.PhotosFolder, StringComparison.OrdinalIgnoreCase)) return path;
        var dest = Path.Combine(Db.PhotosFolder, $"{code}_{DateTime.Now:yyyyMMddHHmmss}{Path.GetExtension(path)}");
        File.Copy(path, dest, overwrite: true);
        return dest;
    }

    bool SaveCore()
    {
        var code = FCode.Text.Trim();
        if (FName.Text.Trim().Length == 0 || code.Length == 0) { Ui.Info("اكتب الاسم والكود"); return false; }
        var dup = Db.GetMemberByCode(code);
        // A code that is already taken is accepted only when it belongs to the member being
        // edited. An unsaved member compares against id 0.
        if (dup != null && dup.Id != (_member?.Id ?? 0)) { Ui.Info($"الكود {code} مستخدم لـ {dup.Name}"); return false; }
        // Gender index 1 maps to the female label and every other index to the male label,
        // matching the reverse check in Load.
        var m = new Member(_member?.Id ?? 0, code, FName.Text.Trim(), FPhone.Text.Trim(),
            FGender.SelectedIndex == 1 ? "أنثى" : "ذكر",
            FBirth.SelectedDate?.ToString("yyyy-MM-dd"), StorePhoto(_photo, code), FNotes.Text.Trim());
        // SaveMember returns the row id, which a new member needs before any subscription can
        // reference it.
        var id = Db.SaveMember(m);
        _member = m with { Id = id };
        // _photo now holds the stored path, so later saves skip the copy in StorePhoto.
        _photo = _member.PhotoPath;
        EditorTitle.Text = "ملف: " + m.Name;
        Search();
        return true;
    }

    // إحنا اللي لمسنها ولا الفورم جت من ملف قائم
    bool _subTouched;
    /// <summary>
    /// Save_Click uses this flag to decide whether to ask about adding the form as a new
    /// subscription.
    /// </summary>
    void SubCard_Touched(object s, RoutedEventArgs e) => _subTouched = true;

    // وضع التعديل: null = اشتراك جديد ، وإلا اسم الاشتراك اللي بنعدله — مع بيان التجديد/العادي والفترة
    void SetEditMode(Subscription? sub)
    {
        // The id is set before the null check, so edit mode is correct even while XAML is still
        // building the controls.
        _editingSubId = sub?.Id ?? 0;
        if (SubTitle == null) return;
        // An unsaved member has no current subscription, so the title shows "new".
        var cur = _member is { Id: > 0 } ? Db.GetSubscriptions(_member.Id).FirstOrDefault() : null;
        // There are three titles: editing a chosen subscription, a first subscription, or a
        // renewal that has not been saved yet.
        SubTitle.Text = sub != null ? $"✏ تعديل اشتراك: {sub.Type} ({sub.Start:yyyy/MM/dd} ← {sub.End:yyyy/MM/dd})"
                       : cur == null ? "اشتراك جديد" : "تجديد مقترح — لسه ما اتحفظش (دوس حفظ للتجديد)";
        ShowCurrent(cur);
        BtnAddSub.Content = sub == null ? "إضافة الاشتراك" : "حفظ التعديل";
        BtnNewSub.Visibility = sub == null ? Visibility.Collapsed : Visibility.Visible;
    }

    // بيان جنب نموذج الاشتراك: الاشتراك الحالي وفترته وأيامه اللي باقية
    void ShowCurrent(Subscription? cur)
    {
        if (CurrentSubBox == null) return;
        if (cur == null) { CurrentSubBox.Visibility = Visibility.Collapsed; return; }
        var dl = cur.DaysLeft;
        // A negative value reads as days since the end. For example, DaysLeft -2 shows "ended 2
        // days ago", 0 shows "ends today" and 5 shows "5 days left".
        var rem = dl < 0 ? $"خلص من {-dl} يوم" : dl == 0 ? "بينتهي النهارده" : $"باقي {dl} يوم";
        CurrentSubText.Text = $"الاشتراك الحالي: {cur.Type} — من {cur.Start:yyyy/MM/dd} إلى {cur.End:yyyy/MM/dd} ({rem})"
                        + (cur.Remaining > 0 ? $" — عليه {cur.Remaining:N0} جنيه" : "");
        // There are three colour tiers: expired (below 0), ending within 3 days (0 to 3), and
        // otherwise.
        var (bg, fg) = dl < 0 ? ("#3A1620", "#FF8A98") : dl <= 3 ? ("#372A0F", "#FBBF24") : ("#12301F", "#4ADE80");
        CurrentSubBox.Background = (Brush)new BrushConverter().ConvertFrom(bg)!;
        CurrentSubText.Foreground = (Brush)new BrushConverter().ConvertFrom(fg)!;
        CurrentSubBox.Visibility = Visibility.Visible;
    }

    // اختيار اشتراك في الشبكة = ورجّع صورته في النموذج للتعديل بدل إضافة من صفر
    bool _syncingDates;
    private void Subs_SelectionChanged(object s, SelectionChangedEventArgs e)
    {
        // A reload or deletion drops the selection; the form then leaves edit mode so old values
        // are never saved back.
        if (Subs.SelectedItem is not Subscription sub) { if (_editingSubId > 0) ResetSubForm(); return; }
        // The guard makes SuggestPlan and SEnd_Changed return early while the stored type and
        // dates are copied in. Without it, plan defaults would overwrite the saved dates and
        // price.
        _syncingDates = true;
        SType.Text = sub.Type;
        SStart.SelectedDate = sub.Start; SEnd.SelectedDate = sub.End;
        _syncingDates = false;
        SSessions.Text = sub.Sessions.ToString();
        // The sentinel never equals any trimmed user text, so later price edits leave this stored
        // paid amount alone unless the paid box is emptied.
        SPrice.Text = sub.Price.ToString("0.##"); SPaid.Text = sub.Paid.ToString("0.##"); _autoPaid = "\0";
        STrainer.Text = sub.Trainer ?? "";
        SInvites.Text = sub.Invites.ToString();
        SetEditMode(sub);
        // Filling the form from code must not count as a user edit.
        _subTouched = false;
    }

    /// <summary>
    /// Clearing the selection already resets the form when in edit mode. The second reset covers
    /// the case where nothing was being edited.
    /// </summary>
    private void NewSub_Click(object s, RoutedEventArgs e) { Subs.SelectedItem = null; ResetSubForm(); }

    private void Save_Click(object s, RoutedEventArgs e)
    {
        // The member is saved first so _member has an id for the subscription.
        if (!SaveCore()) return;
        // A member with no subscriptions gets the form's subscription automatically. A member with
        // existing ones gets a new one only after an edit and a confirmation.
        if (_editingSubId > 0) AddSubCore(alsoSavedMember: true); // إحنا كنا بنعدل اشتراك ودوسنا حفظ
        else if (Db.GetSubscriptions(_member!.Id).Count == 0 || (_subTouched && Ui.Confirm("تضيف الاشتراك اللي في الفورم كاشتراك جديد؟")))
            AddSubCore(alsoSavedMember: true); // مشترك من غير اشتراكات = بنضيف اللي في الفورم ، وإلا بس لو عدلنا فيه ووافقنا
        else Ui.Info("تم حفظ بيانات المشترك ✔");
    }

    private void Delete_Click(object s, RoutedEventArgs e)
    {
        // An unsaved member has nothing to delete.
        if (_member == null || _member.Id == 0) return;
        if (!Ui.Confirm($"حذف {_member.Name} وكل اشتراكاته وحضوره؟ مفيش رجوع.")) return;
        Db.DeleteMember(_member.Id);
        New(); Search();
        MainWindow.Instance?.RefreshAlertBadge();
    }

    // حظر المشترك: محظور = مش بيدخل الباب لحد ما تفك الحظر.
    void UpdateBlockButton()
    {
        // An unsaved member always shows as not blocked.
        bool blocked = _member is { Id: > 0 } && Db.MemberBlock(_member.Id).Blocked;
        BtnBlock.Content = blocked ? "فك الحظر" : "حظر";
        // A blocked member's title overrides the normal one set by Load.
        if (blocked) EditorTitle.Text = "⛔ محظور: " + _member!.Name;
    }

    private void Block_Click(object s, RoutedEventArgs e)
    {
        if (_member is not { Id: > 0 }) return;
        if (Db.MemberBlock(_member.Id).Blocked)
        {
            if (!Ui.Confirm($"فك الحظر عن {_member.Name}؟")) return;
            Db.SetMemberBlocked(_member.Id, false, null);
            EditorTitle.Text = "ملف: " + _member.Name;
        }
        else
        {
            var why = Ui.Prompt($"سبب حظر {_member.Name} (هيتمنع من الدخول):", "");
            // A cancelled prompt returns null and blocks nothing. An empty reason is still
            // accepted.
            if (why == null) return;
            Db.SetMemberBlocked(_member.Id, true, why.Trim());
        }
        UpdateBlockButton();
    }

    /// <summary>لو المشترك جديد ومش محفوظ — بنحفظه الأول تلقائي عشان الأزرار دي تشتغل</summary>
    bool EnsureSaved() => _member is { Id: > 0 } || SaveCore();

    private void PrintCard_Click(object s, RoutedEventArgs e)
    {
        // This may save the member first, and stops if validation fails.
        if (!EnsureSaved()) return;
        // معاينة الكارت قبل الطباعة
        var card = Barcode.Card(_member!, Ui.LoadImage(_member!.PhotoPath, 300),
            Db.Setting("gymName", "VALTALIN"));
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = "معاينة الكارت", Style = (Style)FindResource("SectionTitle") });
        stack.Children.Add(new Border { Child = card, HorizontalAlignment = HorizontalAlignment.Center });
        // The cast below assumes MakeWindow's content is a Border whose child is a StackPanel.
        var preview = Ui.MakeWindow(stack, 420);
        var print = new Button { Content = "طباعة", IsDefault = true };
        var close = new Button { Content = "إغلاق", IsCancel = true, Style = (Style)FindResource("GhostButton") };
        ((StackPanel)((Border)preview.Content!).Child!).Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal, Margin = new Thickness(0, 14, 0, 0),
            Children = { print, close }
        });
        // A WPF element can have only one parent, so the card is detached from the preview Border
        // before it is handed to PrintCard.
        print.Click += (_, _) =>
        {
            // فصل الكارت من المعاينة قبل الطباعة
            ((Border)card.Parent!).Child = null;
            Barcode.PrintCard(card);
            preview.Close();
        };
        preview.ShowDialog();
    }

    private void Whats_Click(object s, RoutedEventArgs e)
    {
        if (_member == null) return;
        var last = Db.GetSubscriptions(_member.Id).FirstOrDefault();
        var text = last == null ? $"أهلاً كابتن {_member.Name}"
                                : WhatsApp.ExpiryMessage(_member.Name, last.End, last.DaysLeft, last.Remaining);
        // Open returning false is reported as an invalid phone number.
        if (!WhatsApp.Open(_member.Phone, text)) Ui.Info("رقم الموبايل مش صحيح");
    }

    /// <summary>
    /// Each navigation passes the member, saving it first if it is new.
    /// </summary>
    private void Pt_Click(object s, RoutedEventArgs e)     { if (EnsureSaved()) MainWindow.Instance.Go("trainers", _member); }
    private void InBody_Click(object s, RoutedEventArgs e) { if (EnsureSaved()) MainWindow.Instance.Go("inbody", _member); }
    private void Meal_Click(object s, RoutedEventArgs e)   { if (EnsureSaved()) MainWindow.Instance.Go("meal", _member); }
    private void Invite_Click(object s, RoutedEventArgs e) { if (EnsureSaved()) MainWindow.Instance.Go("invites", _member); }

    // ----- الاشتراك (الباقة تحسب التواريخ تلقائياً واقدر تبدأ إمتى ماشيت) -----
    private void SType_Changed(object s, SelectionChangedEventArgs e) => SuggestPlan();
    /// <summary>
    /// Dates set by code do not trigger a new plan suggestion.
    /// </summary>
    private void SStart_Changed(object s, SelectionChangedEventArgs e)
    { if (!_syncingDates) SuggestPlan(); } // تعديل من الكود = ما بنمسحش اللي اختاره بإيدينا
    private void SEnd_Changed(object s, SelectionChangedEventArgs e)
    {
        // The start is worked back from a hand-picked end as end + 1 day − plan months. For
        // example, a 1-month plan ending on day 14 gets a start on day 15 of the previous month.
        if (_syncingDates || SStart?.SelectedDate is not { } st || SEnd.SelectedDate is not { } en) return;
        var plan = (SType.SelectedItem as ComboBoxItem)?.Content as string ?? SType.Text;
        // A name not in Plans yields a default tuple with Months 0, so at least one month is used.
        var months = Math.Max(1, Plans.FirstOrDefault(p => p.Name == plan).Months);
        _syncingDates = true; SStart.SelectedDate = en.AddDays(1).AddMonths(-months); _syncingDates = false;
    }

    // المدفوع بيتحدّث مع السعر لحد ما تعدله بإيدك (بيفضل متزامن طالما الاتنين متساويين)
    string _autoPaid = "0";
    private void SPrice_Changed(object s, TextChangedEventArgs e)
    {
        // SPaid can still be null while the XAML is loading.
        if (SPaid == null) return;
        // Paid follows price while it still equals the last auto value or is empty. For example,
        // price 500 with paid 500, then price 600, gives paid 600; a typed paid of 300 stays.
        if (SPaid.Text.Trim() == _autoPaid.Trim() || SPaid.Text.Trim().Length == 0)
        { SPaid.Text = SPrice.Text; _autoPaid = SPrice.Text; }
    }
    void SuggestPlan()
    {
        if (SStart == null || SEnd == null || SType == null) return;
        if (_syncingDates) return; // شغلنا بنفسنا: مايمسحش السعر اللي المستخدم كتبه بإيده
        var start = SStart.SelectedDate ?? DateTime.Today;
        var name = (SType.SelectedItem as ComboBoxItem)?.Content as string ?? SType.Text;
        var p = Plans.FirstOrDefault(x => x.Name == name);
        // Text typed by hand that matches no plan returns the default tuple with a null Name, so
        // nothing is suggested.
        if (p.Name == null) return;
        // The end is inclusive: a one-month plan starting on the 1st ends on the last day of that
        // month.
        // Guarded so SEnd_Changed doesn't move the start back when the end month is shorter.
        _syncingDates = true; SEnd.SelectedDate = start.AddMonths(p.Months).AddDays(-1); _syncingDates = false;
        // Only the 12-session plan sets a session count; the other plans give 0.
        SSessions.Text = p.Sessions.ToString();
        // السعر والدعوات من الإعدادات حسب الباقة لو متضبوطين
        SPrice.Text = Db.Setting("price:" + name, "0");
        SInvites.Text = Db.Setting("invites:" + name, Db.Setting("invitesPerSub", "2"));
    }

    private void AddSub_Click(object s, RoutedEventArgs e)
    {
        if (!EnsureSaved()) return;
        AddSubCore(alsoSavedMember: false);
    }

    void AddSubCore(bool alsoSavedMember)
    {
        if (SStart.SelectedDate == null) SStart.SelectedDate = DateTime.Today;
        if (SEnd.SelectedDate == null) SuggestPlan();   // لو لسه ما فيش تواريخ، اقترحها من الباقة
        // Reversed dates are swapped under the guard, so the handlers do not recompute either
        // date.
        if (SEnd.SelectedDate is { } en0 && SStart.SelectedDate is { } st0 && en0 < st0)
        { _syncingDates = true; (SStart.SelectedDate, SEnd.SelectedDate) = (SEnd.SelectedDate, SStart.SelectedDate); _syncingDates = false; } // من-إلى معكوسين → نصححهم
        var start = SStart.SelectedDate!.Value;
        var end = SEnd.SelectedDate!.Value;
        var price = Ui.Num(SPrice.Text);
        var paid = Ui.Num(SPaid.Text);
        // The member may already have been saved at this point. Only the subscription is rejected.
        if (paid > price) { Ui.Info("المدفوع أكبر من قيمة الاشتراك"); return; }
        // A blank type falls back to the first plan's name.
        var type = SType.Text.Trim().Length > 0 ? SType.Text.Trim() : "شهر";
        if (_editingSubId > 0)
        {
            Db.UpdateSubscription(new Subscription(_editingSubId, _member!.Id, type, (int)Ui.Num(SSessions.Text),
                start, end, price, paid, STrainer.Text.Trim(), 0, (int)Ui.Num(SInvites.Text)));
            // Replacing ItemsSource drops the grid selection, which also sends
            // Subs_SelectionChanged through its reset path.
            Subs.ItemsSource = Db.GetSubscriptions(_member.Id);
            ResetSubForm();
            MainWindow.Instance?.RefreshAlertBadge();
            Ui.Info($"تم حفظ التعديل ✔\n{type}: من {start:yyyy/MM/dd} إلى {end:yyyy/MM/dd}" + (price > paid ? $"\nمتبقي عليه {price - paid:N0} جنيه" : ""));
            return;
        }
        var sub = new Subscription(0, _member!.Id, type, (int)Ui.Num(SSessions.Text),
            start, end, price, paid, STrainer.Text.Trim(), 0, (int)Ui.Num(SInvites.Text));
        Db.AddSubscription(sub);
        Subs.ItemsSource = Db.GetSubscriptions(_member.Id);
        ResetSubForm();
        // Setting this raises SuggestPlan, which fills the end date and price for the suggested
        // renewal.
        SStart.SelectedDate = end.AddDays(1);   // التجديد مقترح يبدأ بعد آخر يوم
        MainWindow.Instance?.RefreshAlertBadge();
        _subTouched = false;
        var head = alsoSavedMember ? "تم حفظ المشترك والاشتراك ✔" : "تم إضافة الاشتراك ✔";
        Ui.Info($"{head}\n{type}: من {start:yyyy/MM/dd} إلى {end:yyyy/MM/dd}" + (price > paid ? $"\nمتبقي عليه {price - paid:N0} جنيه" : ""));
    }

    /// <summary>
    /// With nothing selected, payment, invites and freeze act on the first row. Deleting requires
    /// an explicit selection.
    /// </summary>
    Subscription? Sel()
        => Subs.SelectedItem as Subscription ?? (Subs.Items.Count > 0 ? Subs.Items[0] as Subscription : null);

    private void Pay_Click(object s, RoutedEventArgs e)
    {
        if (Sel() is not { } sub) return;
        if (sub.Remaining <= 0) { Ui.Info("الاشتراك ده مدفوع بالكامل"); return; }
        var v = Ui.Prompt($"المتبقي {sub.Remaining:N0} جنيه. المبلغ المدفوع:", sub.Remaining.ToString("0"));
        if (v == null || Ui.Num(v) <= 0) return;
        // The amount is capped at the debt. For example, a remaining 300 with 500 entered records
        // 300.
        Db.PayDebt(sub.Id, Math.Min(Ui.Num(v), sub.Remaining));
        Subs.ItemsSource = Db.GetSubscriptions(sub.MemberId);
    }

    private void AddInvites_Click(object s, RoutedEventArgs e)
    {
        if (Sel() is not { } sub) return;
        var v = Ui.Prompt($"متبقي {sub.InvitesLeft} من {sub.Invites} دعوات. عدد الدعوات الإضافية:", "1");
        // A cancelled prompt or a value that truncates to 0 does nothing.
        if (v == null || (int)Ui.Num(v) == 0) return;
        Db.AddInvites(sub.Id, (int)Ui.Num(v));
        Subs.ItemsSource = Db.GetSubscriptions(sub.MemberId);
    }

    private void Freeze_Click(object s, RoutedEventArgs e)
    {
        if (Sel() is not { } sub) return;
        var v = Ui.Prompt("عدد أيام الفريز (هتتضاف لتاريخ الانتهاء):", "7");
        // Only a positive whole number of days is applied.
        if (v == null || (int)Ui.Num(v) <= 0) return;
        Db.Freeze(sub.Id, (int)Ui.Num(v));
        Subs.ItemsSource = Db.GetSubscriptions(sub.MemberId);
        MainWindow.Instance?.RefreshAlertBadge();
    }

    private void DeleteSub_Click(object s, RoutedEventArgs e)
    {
        // Both an explicit selection and a confirmation are required before anything is deleted.
        if (Subs.SelectedItem is not Subscription sub || !Ui.Confirm($"حذف اشتراك {sub.Type}؟")) return;
        Db.DeleteSubscription(sub.Id);
        Subs.ItemsSource = Db.GetSubscriptions(sub.MemberId);
        MainWindow.Instance?.RefreshAlertBadge();
    }
}
