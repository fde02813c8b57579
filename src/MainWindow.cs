/*
 * Runs the signed-in user's shell: a navigation list whose selected item's Tag names the page
 * shown in Host. Pages are built on their first visit and cached by that key, so each page keeps
 * its state between visits. Go lets other code navigate and hand an argument to the page's
 * IPage.OnShow. Role checks hide some navigation items, and demo stamps are laid over the root
 * grid. Closing the window shuts the application down, unless the user is logging out.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using ValtaLin.Pages;
using ValtaLin.Services;

namespace ValtaLin;

public partial class MainWindow : Wpf.Ui.Controls.FluentWindow
{
    /// <summary>
    /// Instance is set by the most recently built window and is not cleared when that window
    /// closes.
    /// </summary>
    public static MainWindow? Instance { get; private set; }

    private readonly Dictionary<string, UserControl> _pages = new();
    /// <summary>
    /// This holds the argument from Go until Show passes it on, then is reset, so an ordinary
    /// navigation click passes null.
    /// </summary>
    private object? _pendingArg;
    private bool _loggingOut;

    public MainWindow()
    {
        InitializeComponent();
        Instance = this;

        var u = Auth.Current;
        UserNameText.Text = u.Username;
        UserRoleText.Text = u.RoleText;
        TodayText.Text = DateTime.Today.ToString("dddd d MMMM");
        RefreshLogo();

        // Sessions is visible only to super users, and Reports and Expenses only to admins; hiding
        // an item does not stop Go from opening it by key.
        if (!Auth.IsSuper) NavSessions.Visibility = Visibility.Collapsed;
        if (!Auth.IsAdmin)
        {
            NavReports.Visibility = Visibility.Collapsed;
            NavExpenses.Visibility = Visibility.Collapsed;
        }
        AddDemoWatermark();

        Loaded += (_, _) =>
        {
            Anim.AnimateNav(Nav);   // القائمة بتطلع من تحت بالتتابع
            Anim.IdleIcons(Nav);    // كل أيقونة ليها حركة بتاعتها وهي واقفة
            // Selecting the reception item raises Nav_SelectionChanged, which shows the first page
            // and places the pill.
            Nav.SelectedItem = NavReception;
            RefreshAlertBadge();
        };
        Closed += (_, _) =>
        {
            // Closing ends the app; only a logout leaves it running to show the login window.
            if (!_loggingOut)
                System.Windows.Application.Current.Shutdown();
        };
    }

    /// <summary>
    /// This assumes the item's content is a StackPanel holding at least one TextBlock; any other
    /// layout makes the cast or First throw.
    /// </summary>
    private static TextBlock Label(ListBoxItem item) => ((StackPanel)item.Content).Children.OfType<TextBlock>().First();

    /// <summary>ختم النسخة التجريبية: كلمة عملاقة مائلة موحّدة + شريط حمرا في الأعلى</summary>
    private void AddDemoWatermark()
    {
        Title = "VALTALIN — نسخة عرض (Demo)";
        // If the content is not a Grid, only the title changes and neither stamp is added.
        if (Content is not Grid root) return;

        var wm = new TextBlock
        {
            Text = "نسخة عرض — VALTALIN DEMO",
            FontSize = 64, FontWeight = FontWeights.Black,
            Opacity = 0.06, Foreground = Brushes.White,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new RotateTransform(-24),
            IsHitTestVisible = false
        };
        // Spanning 9 rows and columns lets the rotated word lie across the grid's cells, and with
        // hit testing off it never blocks clicks.
        Grid.SetRowSpan(wm, 9);
        Grid.SetColumnSpan(wm, 9);
        root.Children.Add(wm);

        var bar = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0xE5, 0x24, 0x3B)),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 4, 10, 4),
            Margin = new Thickness(0, 6, 140, 0),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false,
            Child = new TextBlock
            {
                Text = $"نسخة عرض — حد أقصى {Edition.MaxMembers} مشترك • للنسخة الكاملة كلمنا",
                Foreground = Brushes.White, FontWeight = FontWeights.SemiBold
            }
        };
        Grid.SetColumnSpan(bar, 9);
        root.Children.Add(bar);
    }

    public void RefreshLogo() => SideLogo.Content = Ui.Logo(52, true);

    public void RefreshAlertBadge()
    {
        // Takes the alertDays setting (default "3") through int.Parse, so a non-numeric value
        // throws; with 2 alerts the label reads "التنبيهات (2)", and with none it shows no count.
        var alerts = Data.Db.ExpiryAlerts(int.Parse(Data.Db.Setting("alertDays", "3")), 7).Count;
        Label(NavAlerts).Text = alerts > 0 ? $"التنبيهات ({alerts})" : "التنبيهات";
    }

    public void Go(string key, object? arg = null)
    {
        _pendingArg = arg;
        // First throws if no item has that Tag. If the item is already selected, SelectionChanged
        // will not fire, so Show is called directly to still deliver the argument.
        var item = Nav.Items.OfType<ListBoxItem>().First(i => i.Tag as string == key);
        if (Nav.SelectedItem == item) Show(key);
        else Nav.SelectedItem = item;
    }

    private void Nav_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The guard skips events where the selection was cleared or the item has no string Tag.
        if (Nav.SelectedItem is ListBoxItem item && item.Tag is string key)
        {
            Anim.BounceIcon(item); // أيقونة الصفحة اللي دخلت بتنونن (دَقّة منفصلة)
            MovePill(item);
            Show(key);
        }
    }

    /// <summary>الخلفية الحمرا بتنزلق بتأثير نوابض على خلفية الصفحة</summary>
    private void MovePill(ListBoxItem item)
    {
        // Deferred to Loaded priority so the item has been laid out and ActualWidth and
        // TranslatePoint give real values.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!item.IsLoaded || Nav.Parent is not UIElement panel) return;
            double y = item.TranslatePoint(new Point(0, 0), panel).Y;
            var ease = new System.Windows.Media.Animation.BackEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut, Amplitude = 0.35 };

            // An opacity of 0 means the pill has not been shown yet. The first move jumps in 1 ms
            // and fades in over 600 ms after a 500 ms wait; later moves slide over 420 ms and fade
            // in over 150 ms.
            bool first = NavPill.Opacity == 0;
            NavPill.Width = item.ActualWidth;
            NavPill.Height = item.ActualHeight;

            // الخلفية تنزلق بنوابض على خلفية الصفحة
            NavPill.BeginAnimation(Canvas.TopProperty, new System.Windows.Media.Animation.DoubleAnimation(y, TimeSpan.FromMilliseconds(first ? 1 : 420)) { EasingFunction = ease });

            // الخلفية تظهر تغمق
            NavPill.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(1, TimeSpan.FromMilliseconds(first ? 600 : 150)) { BeginTime = TimeSpan.FromMilliseconds(first ? 500 : 0) });

            // نبضة الفتح: الخلفية تنط شوية وترجع بالنوابض
            var scale = NavPill.RenderTransform as ScaleTransform ?? new ScaleTransform(1, 1);
            NavPill.RenderTransformOrigin = new Point(0.5, 0.5);
            NavPill.RenderTransform = scale;
            // The stretch from 1.25 down to 1 plays only on later moves, not when the pill first
            // appears.
            if (!first)
                scale.BeginAnimation(ScaleTransform.ScaleYProperty,
                    new System.Windows.Media.Animation.DoubleAnimation(1.25, 1, TimeSpan.FromMilliseconds(420))
                    { EasingFunction = new System.Windows.Media.Animation.ElasticEase { Oscillations = 1, Springiness = 4 } });
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void Show(string key)
    {
        if (!_pages.TryGetValue(key, out var page))
        {
            // Any key not listed here opens SettingsPage, which is then cached under that key.
            page = key switch
            {
                "reception" => new ReceptionPage(),
                "members" => new MembersPage(),
                "trainers" => new TrainersPage(),
                "alerts" => new AlertsPage(),
                "bulk" => new BulkPage(),
                "invites" => new InvitationsPage(),
                "inbody" => new InBodyPage(),
                "meal" => new MealPage(),
                "sales" => new SalesPage(),
                "debts" => new DebtsPage(),
                "expenses" => new ExpensesPage(),
                "reports" => new ReportsPage(),
                "sessions" => new SessionsPage(),
                _ => new SettingsPage()
            };
            _pages[key] = page;
        }
        Host.Content = page;
        // كل صفحة جديدة بتطلع من تحت بنعومة مع النوابض
        page.Opacity = 0;
        Dispatcher.BeginInvoke(new Action(() => Anim.PageIn(page)), System.Windows.Threading.DispatcherPriority.Loaded);
        ((IPage)page).OnShow(_pendingArg);
        _pendingArg = null;
    }

    private void Logout_Click(object s, RoutedEventArgs e)
    {
        // Cancelling the prompt keeps the session and the window as they are.
        if (!Ui.Confirm("خروج المستخدم الحالي؟")) return;
        // Set before Close so the Closed handler does not shut the application down.
        _loggingOut = true;
        System.Windows.Application.Current.MainWindow = null;
        Close();
        ((App)System.Windows.Application.Current).ShowLogin();
    }
}
