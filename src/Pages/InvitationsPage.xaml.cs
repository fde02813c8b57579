/*
 * Lists guest invitations and paid visits within a date range, and records new ones. The member
 * code is checked by CheckMember, which stores the match in _member and fills the fee and status
 * line. Add_Click reads the fee, runs that check again, and then records one of two things. With
 * no code it records a paid visit. With a valid code it records a free invitation against the
 * member's subscription. The form then clears and the grid reloads.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ValtaLin.Data;
using ValtaLin.Services;

namespace ValtaLin.Pages;

/// <summary>الدعوات والزوار — الزيارة بأجرة، والدعوة مجانية للمشترك</summary>
public partial class InvitationsPage : UserControl, IPage
{
    /// <summary>
    /// Only CheckMember sets this: null means either no code was typed or the typed code matched no
    /// member, so callers tell the two apart by the code text.
    /// </summary>
    private Member? _member;

    public InvitationsPage()
    {
        InitializeComponent();
        // The list opens on the last 30 days up to today.
        From.SelectedDate = DateTime.Today.AddDays(-30);
        To.SelectedDate = DateTime.Today;
        // Auth.IsAdmin is read once here, so only admins get the delete button.
        BtnDelete.Visibility = Auth.IsAdmin ? Visibility.Visible : Visibility.Collapsed;
    }

    public void OnShow(object? arg)
    {
        // When opened for a member, the code is filled and checked and focus moves to the guest
        // name; the list reloads either way.
        if (arg is Member m)
        {
            MemberCode.Text = m.Code;
            CheckMember();
            Guest.Focus();
        }
        Load();
    }

    private void Load()
    {
        // A cleared date picker counts as today.
        var rows = Db.InvitationsBetween(From.SelectedDate ?? DateTime.Today, To.SelectedDate ?? DateTime.Today);
        Grid.ItemsSource = rows;
        Summary.Text = $"{rows.Count} دعوة/زائر — {rows.Sum(x => x.Fee):N0} جنيه";
    }

    private void Range_Changed(object? s, SelectionChangedEventArgs e)
    {
        // IsLoaded skips the changes fired by the constructor's SelectedDate assignments, before
        // the page is shown.
        if (IsLoaded) Load();
    }

    private void MemberCode_LostFocus(object s, RoutedEventArgs e) => CheckMember();

    /// <summary>بيراجع المشترك: ساري؟ ولسه متبقي دعوات؟</summary>
    private void CheckMember()
    {
        _member = MemberCode.Text.Trim().Length == 0 ? null : Db.GetMemberByCode(MemberCode.Text);
        // An empty code means a walk-in visitor, who pays the configured visitor fee (default 50).
        if (MemberCode.Text.Trim().Length == 0)
        {
            MemberInfo.Text = "زائر (من غير مشترك)";
            Fee.Text = Db.Setting("visitorFee", "50");     // أجرة الزيارة
            return;
        }
        if (_member is null)
        {
            MemberInfo.Text = "الكود مش موجود";
            return;
        }
        // The first subscription with DaysLeft of zero or more counts as current, so a
        // subscription on its last day still allows invites.
        var sub = Db.GetSubscriptions(_member.Id).FirstOrDefault(x => x.DaysLeft >= 0);
        Fee.Text = "0";   // الدعوة للمشترك مجانًا
        if (sub is null)
            MemberInfo.Text = $"⛔ {_member.Name} — ملوش اشتراك ساري، مينفعش يعمل دعوة";
        else if (sub.InvitesLeft <= 0)
            MemberInfo.Text = $"⛔ {_member.Name} — خلص دعواته ({sub.Invites} من {sub.Invites})";
        else
            MemberInfo.Text = $"✔ {_member.Name} — متبقي {sub.InvitesLeft} من {sub.Invites} دعوات";
        // Green only when there is a current subscription with invites left, red otherwise.
        MemberInfo.Foreground = new SolidColorBrush((sub is not null && sub.InvitesLeft > 0) ? Color.FromRgb(74, 222, 128) : Color.FromRgb(255, 138, 152));
    }

    /// <summary>تسجيل دعوة/زيارة</summary>
    private void Add_Click(object s, RoutedEventArgs e)
    {
        // Read before the re-check, which resets a visitor's fee to the default.
        var fee = Ui.Num(Fee.Text);
        CheckMember();
        if (Guest.Text.Trim().Length == 0) { Ui.Info("اكتب اسم الضيف"); return; }
        // A code that matches no member must stop here, or the null _member would fall through and
        // be recorded as a paid visit.
        if (MemberCode.Text.Trim().Length > 0 && _member is null)
        {
            Ui.Info("كود المشترك مش موجود");
            return;
        }

        if (_member is null)
        {
            // زيارة يومية بالأجرة
            Db.AddVisitor(Guest.Text.Trim(), GuestPhone.Text.Trim(), fee);
        }
        else
        {
            // No fee is passed because an invitation is free; a non-null result is the reason it
            // was refused.
            var err = Db.UseInvitation(_member.Id, Guest.Text.Trim(), GuestPhone.Text.Trim());
            if (err is not null) { Ui.Info("مينفعش يعمل دعوة: " + err); return; }
        }
        Guest.Clear(); GuestPhone.Clear();
        // Checking again refreshes the remaining-invites count after one is used.
        CheckMember();
        Load();
    }

    private void Delete_Click(object s, RoutedEventArgs e)
    {
        if (Grid.SelectedItem is not Invitation x) return;
        if (!Ui.Confirm("حذف دعوة " + x.Guest + "؟")) return;
        Db.DeleteInvitation(x.Id);
        Load();
    }
}
