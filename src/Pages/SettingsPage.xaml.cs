/*
 * Runs the settings screen. The constructor builds one price box and one invite box per plan in
 * MembersPage.Plans and hides cards by role. OnShow fills every field from Db settings each time
 * the page is shown, and Save_Click writes them back with numeric fallbacks. Settings are string
 * key/value pairs, and per-plan keys are "price:" or "invites:" plus the plan name. The
 * user-management handlers act on Users.SelectedItem and reload Users.ItemsSource from Db.Users()
 * after each change, so the list matches the database.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using ValtaLin.Data;
using ValtaLin.Services;

namespace ValtaLin.Pages;

public partial class SettingsPage : UserControl, IPage
{
    /// <summary>
    /// Keyed by plan name and filled once in the constructor. OnShow and Save_Click walk both
    /// dictionaries to build the "price:" and "invites:" setting keys.
    /// </summary>
    private readonly Dictionary<string, TextBox> _prices = [];
    private readonly Dictionary<string, TextBox> _invites = [];

    public SettingsPage()
    {
        InitializeComponent();
        // Only the plan name is used from each tuple. If two plans share a name, the later boxes
        // replace the earlier ones in both dictionaries.
        foreach (var (name, _, _) in MembersPage.Plans)
        {
            var box = new TextBox { ToolTip = "السعر" };
            var invBox = new TextBox { ToolTip = "عدد الدعوات", Width = 56, Margin = new Thickness(6, 0, 0, 0) };
            _prices[name] = box;
            _invites[name] = invBox;
            var row = new DockPanel();
            // The invite box is docked right and added first, so the price box, added last, fills
            // the remaining width.
            DockPanel.SetDock(invBox, Dock.Right);
            row.Children.Add(invBox);
            row.Children.Add(box);
            Prices.Items.Add(new StackPanel
            {
                Margin = new Thickness(0, 0, 8, 0),
                Children =
                {
                    new TextBlock { Text = name + "  (سعر | دعوات)", Style = (Style)FindResource("Label") },
                    row,
                },
            });
        }
        // Non-admins lose every editable card and the save button. The super check runs
        // separately, so an admin who isn't super still loses only the users card.
        if (!Auth.IsAdmin)
        {
            GymCard.Visibility = PricesCard.Visibility = UsersCard.Visibility = BtnSave.Visibility = ApiCard.Visibility = Visibility.Collapsed;
            DataCard.Visibility = Visibility.Collapsed;
        }
        if (!Auth.IsSuper) UsersCard.Visibility = Visibility.Collapsed;
    }

    private void SaveApi_Click(object s, RoutedEventArgs e)
    {
        // OnShow always clears the token box, so an empty box keeps the stored token. The other
        // fields are overwritten even when empty, and the language falls back to "ar".
        if (ApiToken.Password.Length > 0) Db.SetSetting("waApiToken", ApiToken.Password.Trim());
        Db.SetSetting("waApiPhoneId", ApiPhoneId.Text.Trim());
        Db.SetSetting("waApiTemplate", ApiTemplate.Text.Trim());
        Db.SetSetting("waApiLang", ApiLang.Text.Trim().Length > 0 ? ApiLang.Text.Trim() : "ar");
        Ui.Info(WaCloud.Configured ? "اتحفظ ✔ — الإرسال الأوتوماتيك الرسمي جاهز" : "اتحفظ، بس لسه ناقص Token أو Phone Number ID");
    }

    private async void TestApi_Click(object s, RoutedEventArgs e)
    {
        // Saves first so the test uses what is on screen. It stops if the configuration is still
        // incomplete or the prompted number is blank.
        SaveApi_Click(s, e);
        if (!WaCloud.Configured) return;
        var num = Ui.Prompt("رقم تبعتله رسالة تجربة:", "");
        if (string.IsNullOrWhiteSpace(num)) return;
        var err = await WaCloud.SendAsync(num, "رسالة تجربة من " + Db.Setting("gymName", "POWER FITNESS") + " ✔", CancellationToken.None);
        Ui.Info(err == null ? "اتبعتت ✔ — شوف الموبايل" : "فشل: " + err);
    }

    private void PickLogo_Click(object s, RoutedEventArgs e)
    {
        var file = Ui.PickImage();
        if (file == null) return;
        // Copies the image into Db.Folder as "logo" plus its lowercased extension, overwriting any
        // existing file; for example, Pic.PNG becomes logo.png.
        var dest = Path.Combine(Db.Folder, "logo" + Path.GetExtension(file).ToLowerInvariant());
        File.Copy(file, dest, true);
        Db.SetSetting("logoPath", dest);
        LogoPreview.Content = Ui.Logo(52, true);
        MainWindow.Instance?.RefreshLogo();
    }

    private void ResetLogo_Click(object s, RoutedEventArgs e)
    {
        // Stores a marker instead of a path. Like PickLogo_Click, it refreshes both the local
        // preview and the main window so the change shows at once.
        Db.SetSetting("logoPath", "none");
        LogoPreview.Content = Ui.Logo(52, true);
        MainWindow.Instance?.RefreshLogo();
    }

    /// <summary>
    /// The array order is the cycle ChangeRole_Click steps through. AddUser_Click indexes it by
    /// NewRole.SelectedIndex, so the combo box order must match it.
    /// </summary>
    private static readonly string[] Roles = ["reception", "admin", "superadmin"];

    private void ChangeRole_Click(object s, RoutedEventArgs e)
    {
        if (Users.SelectedItem is not User u) return;
        if (u.Id == Auth.Current!.Id) { Ui.Info("مينفعش تغير صلاحيتك بنفسك"); return; }
        // Moves to the next role, wrapping around. An unknown role gives IndexOf -1, so (-1+1)%3 =
        // 0, which is reception.
        var nr = Roles[(Array.IndexOf(Roles, u.Role) + 1) % Roles.Length];
        // Builds a throwaway User only to read the display text of the new role.
        var nt = new User(0, "", nr, true).RoleText;
        if (!Ui.Confirm($"تغيير صلاحية {u.Username} من {u.RoleText} إلى {nt}؟")) return;
        Db.SetRole(u.Id, nr);
        Users.ItemsSource = Db.Users();
    }

    private void DeleteUser_Click(object s, RoutedEventArgs e)
    {
        if (Users.SelectedItem is not User u) return;
        if (u.Id == Auth.Current!.Id) { Ui.Info("مينفعش تحذف نفسك"); return; }
        if (!Ui.Confirm("حذف المستخدم " + u.Username + " نهائياً؟")) return;
        // A false result means the delete was refused, and the list is left as it was.
        if (!Db.DeleteUser(u.Id)) { Ui.Info("لازم يفضل سوبر أدمن واحد على الأقل"); return; }
        Users.ItemsSource = Db.Users();
    }

    public void OnShow(object? arg)
    {
        GymName.Text = Db.Setting("gymName", "POWER FITNESS");
        ApiPhoneId.Text = Db.Setting("waApiPhoneId", "");
        ApiTemplate.Text = Db.Setting("waApiTemplate", "");
        ApiLang.Text = Db.Setting("waApiLang", "ar");
        // The stored token is never shown. The tooltip only says whether a configuration is saved.
        ApiToken.Password = "";
        ApiToken.ToolTip = WaCloud.Configured ? "محفوظ ✔ (اكتب جديد لو عايز تغيره)" : "مش محفوظ";
        LogoPreview.Content = Ui.Logo(52, true);
        AlertDays.Text = Db.Setting("alertDays", "3");
        Invites.Text = Db.Setting("invitesPerSub", "2");
        VisitorFee.Text = Db.Setting("visitorFee", "50");
        LowStock.Text = Db.Setting("lowStock", "5");
        WaLimit.Text = Db.Setting("waDailyLimit", "0");
        WaBreakEvery.Text = Db.Setting("waBreakEvery", "20");
        WaBreakMin.Text = Db.Setting("waBreakMinutes", "5");
        WaGap.Text = Db.Setting("waGapSeconds", "20");
        AiModel.Text = Db.Setting("aiModel", "qwen2.5:7b");
        foreach (var (plan, box) in _prices) box.Text = Db.Setting("price:" + plan, "0");
        // A plan with no saved invite count shows the global invitesPerSub value.
        foreach (var (plan, box) in _invites) box.Text = Db.Setting("invites:" + plan, Db.Setting("invitesPerSub", "2"));
        Users.ItemsSource = Db.Users();
        DataInfo.Text = $"مكان البيانات: {Db.Folder}\nآخر نسخة احتياطية: {Db.LastBackup() ?? "لا يوجد"} — بيتعمل نسخة تلقائي كل ما البرنامج يتقفل (آخر 30 نسخة).";
    }

    /// <summary>
    /// Gives back a non-negative integer in canonical form, or the default: " 07 " becomes "7",
    /// while "-1" or "abc" fall back to the default.
    /// </summary>
    private static string IntOr(string s, string def) => int.TryParse(s.Trim(), out var x) && x >= 0 ? x.ToString() : def;

    private void Save_Click(object s, RoutedEventArgs e)
    {
        Db.SetSetting("gymName", GymName.Text.Trim().Length > 0 ? GymName.Text.Trim() : "POWER FITNESS");
        Db.SetSetting("alertDays", IntOr(AlertDays.Text, "3"));
        Db.SetSetting("invitesPerSub", IntOr(Invites.Text, "2"));
        Db.SetSetting("visitorFee", IntOr(VisitorFee.Text, "50"));
        Db.SetSetting("lowStock", IntOr(LowStock.Text, "5"));
        Db.SetSetting("waDailyLimit", IntOr(WaLimit.Text, "0"));
        Db.SetSetting("waBreakEvery", IntOr(WaBreakEvery.Text, "20"));
        Db.SetSetting("waBreakMinutes", IntOr(WaBreakMin.Text, "5"));
        Db.SetSetting("waGapSeconds", IntOr(WaGap.Text, "20"));
        Db.SetSetting("aiModel", AiModel.Text.Trim().Length > 0 ? AiModel.Text.Trim() : "qwen2.5:7b");
        // Prices are parsed by Ui.Num and written with at most two decimals, so 200 is saved as
        // "200" and 150.5 as "150.5". Unparsable per-plan invites save as "0", not the global
        // default used when loading.
        foreach (var (plan, box) in _prices) Db.SetSetting("price:" + plan, Ui.Num(box.Text).ToString("0.##"));
        foreach (var (plan, box) in _invites) Db.SetSetting("invites:" + plan, IntOr(box.Text, "0"));
        // alertDays may have changed, so the main window's alert badge is recomputed.
        MainWindow.Instance?.RefreshAlertBadge();
        Ui.Info("تم حفظ الإعدادات ✔");
    }

    private void ChangePw_Click(object s, RoutedEventArgs e)
    {
        // Checks the old password by attempting a login as the current user before the length rule
        // is applied.
        if (Db.Login(Auth.UserName, OldPw.Password) == null) { Ui.Info("كلمة السر الحالية غلط"); return; }
        if (NewPw.Password.Length < 4) { Ui.Info("كلمة السر الجديدة لازم 4 حروف على الأقل"); return; }
        Db.SetPassword(Auth.Current!.Id, NewPw.Password);
        OldPw.Clear(); NewPw.Clear();
        Ui.Info("تم تغيير كلمة السر ✔");
    }

    private void AddUser_Click(object s, RoutedEventArgs e)
    {
        // The name is trimmed for the length check and for the case-insensitive duplicate check.
        // An unselected role index (-1) is clamped to 0, which is reception.
        if (NewUser.Text.Trim().Length < 2 || NewUserPw.Password.Length < 4) { Ui.Info("اسم مستخدم وكلمة سر (4 حروف على الأقل)"); return; }
        if (Db.Users().Any(u => u.Username.Equals(NewUser.Text.Trim(), StringComparison.OrdinalIgnoreCase))) { Ui.Info("الاسم ده موجود"); return; }
        Db.AddUser(NewUser.Text, NewUserPw.Password, Roles[Math.Max(0, NewRole.SelectedIndex)]);
        NewUser.Clear(); NewUserPw.Clear();
        Users.ItemsSource = Db.Users();
    }

    private void ToggleUser_Click(object s, RoutedEventArgs e)
    {
        if (Users.SelectedItem is not User u) return;
        if (u.Id == Auth.Current!.Id) { Ui.Info("مينفعش تعمل بلوك لنفسك"); return; }
        // Refuses only when the selected user is the single active superadmin. Inactive
        // superadmins and other roles toggle freely.
        if (u.Active && u.Role == "superadmin" && Db.Users().Count(x => x.Role == "superadmin" && x.Active) == 1)
        {
            Ui.Info("لازم يفضل سوبر أدمن واحد شغال");
            return;
        }
        Db.ToggleUser(u.Id);
        Users.ItemsSource = Db.Users();
    }

    private void ResetPw_Click(object s, RoutedEventArgs e)
    {
        if (Users.SelectedItem is not User u) return;
        var p = Ui.Prompt("كلمة سر جديدة لـ " + u.Username + ":", "");
        // A null result means the prompt was cancelled, while an empty string fails the length
        // check.
        if (p == null) return;
        if (p.Length < 4) { Ui.Info("4 حروف على الأقل"); return; }
        Db.SetPassword(u.Id, p);
        Ui.Info("تم ✔");
    }

    /// <summary>
    /// Calls OnShow again to refresh the last-backup line in DataInfo. This also reloads every
    /// other field, discarding unsaved edits.
    /// </summary>
    private void Backup_Click(object s, RoutedEventArgs e) { Db.Backup(); OnShow(null); Ui.Info("تم عمل نسخة احتياطية ✔"); }
    private void BackupTo_Click(object s, RoutedEventArgs e) => Ui.Info("الخاصية دي مش متاحة في نسخة العرض.\nكلمنا عشان تاخد النسخة الكاملة ✔");
    private void Restore_Click(object s, RoutedEventArgs e) => Ui.Info("الخاصية دي مش متاحة في نسخة العرض.\nكلمنا عشان تاخد النسخة الكاملة ✔");

    /// <summary>
    /// With UseShellExecute set, the shell opens the folder path in its default viewer.
    /// </summary>
    private void OpenFolder_Click(object s, RoutedEventArgs e)
        => Process.Start(new ProcessStartInfo(Db.Folder) { UseShellExecute = true });
}
