/*
 * Starts the desktop app. It installs a handler that logs unhandled UI exceptions and shows at
 * most one error box at a time, then initializes the database and the accent theme. The
 * command-line arguments choose one of three paths. "--seed-demo" writes seed output to a file and
 * exits. "--selftest [dir]" drives the windows off-screen, captures screenshots, exercises the
 * member subscription form and writes a log. Otherwise a license prompt may come before the login
 * dialog and main window; on exit a backup is attempted, the meal planner server is stopped and
 * the session is ended.
 */
using System.IO;
using System.Windows;
using ValtaLin.Data;
using ValtaLin.Services;
using Wpf.Ui.Appearance;

namespace ValtaLin;

public partial class App : Application
{
    /// <summary>
    /// Stops exceptions raised while the error box is open from stacking more boxes, since the box
    /// keeps dispatching messages while it waits. It is cleared once the box is dismissed.
    /// </summary>
    static bool _errorShown;

    /// <summary>
    /// Sets an explicit taskbar identity for the process; OnStartup calls it before any window
    /// exists.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("shell32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);

    protected override void OnStartup(StartupEventArgs e)
    {
        SetCurrentProcessExplicitAppUserModelID("ValtaLin.Desktop.Logo");
        base.OnStartup(e);
        // Read before the handler is attached so the lambda captures it. In self-test mode, errors
        // are collected instead of blocking the unattended run with a message box.
        bool selfTest = e.Args.Contains("--selftest");
        DispatcherUnhandledException += (_, ex) =>
        {
            // Marking every dispatcher exception handled keeps the app running; the exception is
            // always logged before any other branch.
            ex.Handled = true;
            LogError(ex.Exception);
            if (selfTest) { SelfTestErrors.Add(ex.Exception.Message); return; }
            // لو اتفتح صندوق خطأ بالفعل، نتجاهل الأخطاء اللاحقة
            if (_errorShown) return;
            _errorShown = true;
            MessageBox.Show(ex.Exception.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            _errorShown = false;
        };
        // Initialized before every branch below, since they all work through Db or Db.Folder.
        Db.Init();
        ApplicationAccentColorManager.Apply(System.Windows.Media.Color.FromRgb(0x3D, 0x6B, 0xFF), System.Windows.Media.Color.FromRgb(0x3D, 0x6B, 0xFF), System.Windows.Media.Color.FromRgb(0x2F, 0x5B, 0xF0), System.Windows.Media.Color.FromRgb(0x24, 0x4B, 0xD8));
        // أزرار التمييز (أزرق) نصها أبيض — وإلا تظهر بالألوان الافتراضية
        foreach (var k in new[] { "TextOnAccentFillColorPrimary", "TextOnAccentFillColorSecondary", "TextOnAccentFillColorSelectedText" })
        {
            // Each key is set both as a Color and as a brush under the same name plus "Brush", so
            // lookups of either form resolve to white.
            Resources[k] = System.Windows.Media.Colors.White;
            Resources[k + "Brush"] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
        }
        foreach (var k in new[] { "AccentButtonForeground", "AccentButtonForegroundPointerOver", "AccentButtonForegroundPressed" })
            Resources[k] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
        if (e.Args.Contains("--seed-demo"))
        {
            System.IO.File.WriteAllText(System.IO.Path.Combine(Db.Folder, "demo-seed.txt"), DemoSeeder.Seed());
            // Shutdown does not stop this method, so the return is what keeps the license check
            // and login from running.
            Shutdown(); return;
        }
        // The argument after "--selftest" names the output folder. For example, "--selftest out"
        // writes to "out", while a trailing "--selftest" falls back to "selftest".
        int ti = Array.IndexOf(e.Args, "--selftest");
        if (ti >= 0)
        {
            SelfTest(e.Args.Length > ti + 1 ? e.Args[ti + 1] : "selftest");
            return;
        }
        // التحذير بيظهر بس في آخر 3 أيام التجربة ولو منتهية.
        // ومش بيظهر خالص لو متفعّلة (بتتحدد قبل تسجيل الدخول).
        if (!License.Licensed && License.TrialDaysLeft <= 3)
        {
            // The flag is true only when no trial days remain. Any dialog result other than true
            // exits before login.
            var w = new LicenseWindow(License.TrialDaysLeft == 0);
            if (w.ShowDialog() != true) { Shutdown(); return; }
        }
        ShowLogin();
    }

    public static readonly List<string> SelfTestErrors = new();

    /// <summary>
    /// As async void, it is started by OnStartup without being awaited, so the dispatcher keeps
    /// rendering during the delays. Page and probe failures are logged and the run continues;
    /// anything else is logged as FATAL. In every case the log is written and the app shuts down.
    /// </summary>
    async void SelfTest(string dir)
    {
        // لازم الشباك يترسم فعلاً عشان FindName و RenderTargetBitmap يشتغلوا
        // — نحط الشاشة في (-20000,-20000) عشان متظهرش على سطح المكتب أصلاً
        Directory.CreateDirectory(dir);
        var log = new System.Text.StringBuilder();
        try
        {
            var login = new LoginWindow { WindowStartupLocation = WindowStartupLocation.Manual, Left = -20000, Top = -20000, ShowActivated = false, ShowInTaskbar = false };
            login.Show();
            await Task.Delay(1500);
            Shot(login, "00_login", dir);
            login.Close();
            log.AppendLine("login: ok");
            log.AppendLine($"license: {License.StatusText} (machine {License.MachineCode})");
            // Signs in directly as the first superadmin instead of through the login window; if
            // none exists, First throws into the FATAL catch.
            Auth.Current = Db.Users().First(u => u.Role == "superadmin");
            var main = new MainWindow { WindowState = WindowState.Normal, Width = 1440, Height = 860, Left = -20000, Top = -20000, ShowActivated = false, ShowInTaskbar = false };
            MainWindow = main;
            main.Show();
            await Task.Delay(1000);
            // Screenshots are numbered from 01 in this order, so "reception" becomes
            // "01_reception.png"; 00 is used by the login shot.
            string[] pages = { "reception", "members", "trainers", "alerts", "bulk", "invites", "inbody", "meal", "sales", "debts", "expenses", "reports", "settings", "sessions" };
            for (int i = 0; i < pages.Length; i++)
            {
                try
                {
                    main.Go(pages[i]);
                    await Task.Delay(1500);
                    Shot(main, $"{i + 1:00}_{pages[i]}", dir);
                    log.AppendLine($"{pages[i]}: ok");
                }
                catch (Exception ex) { log.AppendLine($"{pages[i]}: FAIL {ex}"); }
            }
            // اختبار إضافة عضو ثم إضافة الاشتراك وتعديله من صفحة الأعضاء
            try
            {
                string code = Db.NextCode();
                Db.SaveMember(new Member(0, code, "probe", "01000000000", "ذكر", null, null, null));
                main.Go("members", Db.GetMemberByCode(code));
                await Task.Delay(800);
                // The page and its controls are found by their XAML names. A renamed control makes
                // a lookup return null or a cast fail, which lands in the probe catch.
                var page = (FrameworkElement)((System.Windows.Controls.ContentControl)main.FindName("Host")).Content;
                var st = (System.Windows.Controls.DatePicker)page.FindName("SStart");
                var se = (System.Windows.Controls.DatePicker)page.FindName("SEnd");
                log.AppendLine($"probe dates: start={st.SelectedDate:yyyy-MM-dd} text='{st.Text}' end={se.SelectedDate:yyyy-MM-dd} text='{se.Text}'");
                // اختبار حد الاشتراكات القديمة: الانتهاء قبل البدء → لا تظهر بالتنبيهات
                Ui.AutoAnswer = new List<string>();
                se.SelectedDate = DateTime.Today.AddDays(-1); // قبل بداية الاشتراك
                await Task.Delay(300);
                // Save_Click is private, so it is called through reflection with a null sender, as
                // a button click would call it.
                page.GetType().GetMethod("Save_Click", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                    .Invoke(page, new object[] { null, new RoutedEventArgs() });
                await Task.Delay(300);
                // نعيد قراءة العضو من القاعدة ونتأكد من الاشتراك اللي اتضاف وظهوره في التنبيهات
                var probe = Db.GetMemberByCode(code);
                var subsA = Db.GetSubscriptions(probe.Id);
                log.AppendLine($"probe add: subs={subsA.Count} end={subsA.FirstOrDefault()?.End:yyyy-MM-dd} inAlerts={Db.ExpiryAlerts(3, 7).Any(a => a.MemberId == probe.Id)} dialogs=[{string.Join(" | ", Ui.AutoAnswer)}]");
                Shot(main, "99_member_after_add", dir);
                // نختار الاشتراك الأول في الجدول ونعدّل — نتأكد إن الفترة والمبلغ اتحفظوا والمتبقي يطابق المدفوع
                ((System.Windows.Controls.DataGrid)page.FindName("Subs")).SelectedIndex = 0;
                await Task.Delay(300);
                se.SelectedDate = DateTime.Today.AddDays(10);
                ((System.Windows.Controls.TextBox)page.FindName("SPrice")).Text = "2000";
                ((System.Windows.Controls.TextBox)page.FindName("SPaid")).Text = "1000";
                page.GetType().GetMethod("Save_Click", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                    .Invoke(page, new object[] { null, new RoutedEventArgs() });
                await Task.Delay(300);
                var subsB = Db.GetSubscriptions(probe.Id);
                log.AppendLine($"probe edit: subs={subsB.Count} end={subsB[0].End:yyyy-MM-dd} remaining={subsB[0].Remaining} (expect 1 / {DateTime.Today.AddDays(10):yyyy-MM-dd} / 1000)");
                // نحط النهاية قبل تاريخ البدء بيوم ونشوف الشاشة بتتعامل إزاي مع الاشتراك القديم
                se.SelectedDate = st.SelectedDate!.Value.AddDays(-1);
                await Task.Delay(400);
                log.AppendLine($"probe old-sub: start={st.SelectedDate:yyyy-MM-dd} end={se.SelectedDate:yyyy-MM-dd} ({(se.SelectedDate == DateTime.Today.AddDays(-1) && st.SelectedDate < se.SelectedDate ? "ok" : "BAD")})");
            }
            catch (Exception ex) { log.AppendLine("probe FAIL " + ex.Message); }
        }
        catch (Exception ex) { log.AppendLine("FATAL " + ex); }
        // Distinct collapses repeats, such as the same error thrown on every render.
        foreach (var e in SelfTestErrors.Distinct()) log.AppendLine("UI ERROR: " + e);
        File.WriteAllText(Path.Combine(dir, "log.txt"), log.ToString());
        Shutdown();
    }

    /// <summary>
    /// UpdateLayout runs first so the actual sizes are current. Sizes below 1 are raised to 1
    /// because a zero-size bitmap cannot be created. The bitmap is rendered at 96 DPI and saved as
    /// name.png in dir.
    /// </summary>
    static void Shot(FrameworkElement el, string name, string dir)
    {
        el.UpdateLayout();
        int w = (int)Math.Max(1, el.ActualWidth), h = (int)Math.Max(1, el.ActualHeight);
        var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(w, h, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        rtb.Render(el);
        var png = new System.Windows.Media.Imaging.PngBitmapEncoder();
        png.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rtb));
        using var fs = File.Create(Path.Combine(dir, name + ".png"));
        png.Save(fs);
    }

    /// <summary>
    /// Any failure while writing is swallowed, so logging inside the exception handler cannot throw
    /// again.
    /// </summary>
    static void LogError(Exception ex)
    {
        try
        {
            File.AppendAllText(
                Path.Combine(Db.Folder, "errors.log"),
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {ex}\n\n");
        }
        catch { }
    }

    public void ShowLogin()
    {
        Auth.End(); // وقت جلسة الموظف يخلص عند الخروج، مش بيفضل عدّاد شغال
        var login = new LoginWindow();
        // Cancelling or closing the login dialog shuts the app down without a main window.
        if (login.ShowDialog() != true) { Shutdown(); return; }
        var win = new MainWindow();
        MainWindow = win;
        win.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Backup and session-end failures are swallowed so the rest of shutdown still runs.
        try { Db.Backup(); } catch { }
        MealPlanner.StopServer();
        try { Auth.End(); } catch { }
        base.OnExit(e);
    }
}
