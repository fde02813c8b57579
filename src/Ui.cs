/*
 * Shared WPF helpers: borderless styled dialogs for messages, yes/no questions and text prompts,
 * image loading from files and app resources, the logo choice, lenient number parsing and an image
 * file picker. Info, Confirm and Prompt build their content and hand it to MakeWindow, which owns
 * the window to the active one and takes its brushes and styles from application resources, so
 * those resources must exist. When AutoAnswer is set, Info and Confirm record the message and
 * return true without showing anything; Prompt does not check it.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using Microsoft.Data.Sqlite;

namespace ValtaLin;

public static class Ui
{
    /// <summary>
    /// Uses the active window, and falls back to the main window when none is active.
    /// </summary>
    private static Window Owner => Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? Application.Current.MainWindow;

    /// <summary>رسالة تأكيد</summary>
    public static void Info(string msg) => Dialog(msg, false);
    /// <summary>
    /// Returns true only when Yes is clicked; No, Escape or closing the window give false.
    /// </summary>
    public static bool Confirm(string msg) => Dialog(msg, true);

    /// <summary>وضع الاستجواب (للاختبارات): لو مفعّل، الحوارات مش بتظهر — بترجع ردودها هنا</summary>
    public static List<string> AutoAnswer;

    private static bool Dialog(string msg, bool ask)
    {
        // Newlines become " / ", so each recorded message is one entry on one line: "a\nb" is
        // stored as "a / b".
        if (AutoAnswer != null) { AutoAnswer.Add(msg.Replace("\n", " / ")); return true; }
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = msg, TextWrapping = TextWrapping.Wrap, FontSize = 15, LineHeight = 24 });
        var btns = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 18, 0, 0) };
        var ok = new Button { Content = ask ? "نعم" : "تمام", IsDefault = true, MinWidth = 100 };
        btns.Children.Add(ok);
        Button no = null;
        // Only a question gets a No button, and IsCancel lets Escape close the dialog with a false
        // result.
        if (ask) { no = new Button { Content = "لا", IsCancel = true, MinWidth = 90, Style = (Style)Application.Current.FindResource("GhostButton") }; btns.Children.Add(no); }
        panel.Children.Add(btns);
        var w = MakeWindow(panel, 420);
        // Setting DialogResult closes the window and makes ShowDialog return true.
        ok.Click += (_, _) => w.DialogResult = true;
        return w.ShowDialog() == true;
    }

    public static string Prompt(string question, string def = "")
    {
        var box = new TextBox { Text = def, Margin = new Thickness(0, 10, 0, 0) };
        var panel = new StackPanel { Children = { new TextBlock { Text = question, TextWrapping = TextWrapping.Wrap, FontSize = 15 }, box } };
        var btns = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 16, 0, 0) };
        var ok = new Button { Content = "تمام", IsDefault = true, MinWidth = 100 };
        var cancel = new Button { Content = "إلغاء", IsCancel = true, Style = (Style)Application.Current.FindResource("GhostButton") };
        btns.Children.Add(ok); btns.Children.Add(cancel);
        panel.Children.Add(btns);
        var w = MakeWindow(panel, 400);
        ok.Click += (_, _) => w.DialogResult = true;
        // Focus waits for Loaded, and SelectAll lets typing replace the default text at once.
        w.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
        // Returns null on cancel, so a caller can tell it apart from an empty answer.
        return w.ShowDialog() == true ? box.Text : null;
    }

    /// <summary>نافذة بتنسيق برو</summary>
    public static Window MakeWindow(UIElement content, double width)
    {
        // WPF requires WindowStyle.None for AllowsTransparency, and the transparent background
        // lets the rounded border and its shadow show; height follows the content.
        var w = new Window
        {
            Width = width,
            SizeToContent = SizeToContent.Height,
            Owner = Owner,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            FlowDirection = FlowDirection.RightToLeft,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            FontFamily = new FontFamily("Segoe UI"),
            Foreground = Brushes.White
        };
        var border = new Border
        {
            Background = (Brush)Application.Current.FindResource("Surface"),
            BorderBrush = (Brush)Application.Current.FindResource("Line"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(24),
            Child = content,
            Effect = new DropShadowEffect { BlurRadius = 30, ShadowDepth = 0, Opacity = 0.6 },
            Margin = new Thickness(20)
        };
        w.Content = border;
        return w;
    }

    /// <summary>يحمّل صورة من ملف بأمان (يتجاهل لو الملف مش قابل للقراءة)</summary>
    public static BitmapImage LoadImage(string path, int decodeWidth = 360)
    {
        // An empty or missing path returns null instead of throwing.
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
        try
        {
            var img = new BitmapImage();
            img.BeginInit();
            // OnLoad reads the whole file during EndInit, so the file is not held open afterwards,
            // and Freeze lets the bitmap be shared across threads.
            img.CacheOption = BitmapCacheOption.OnLoad;
            // A new logo is copied over the same file, so the cached bitmap for that address is skipped.
            img.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            // Decodes at this pixel width, with the height scaled to keep the aspect ratio.
            img.DecodePixelWidth = decodeWidth;
            img.UriSource = new Uri(path);
            img.EndInit();
            img.Freeze();
            return img;
        }
        catch { return null; }
    }

    /// <summary>الشعار: لو الأدمن رفع شعار بيظهر هو، غير كده الشعار الافتراضي</summary>
    public static FrameworkElement Logo(double size, bool onBlue = false)
    {
        var custom = Data.Db.Setting("logoPath", "");
        // An empty setting and "none" both select the built-in logo, as does a path whose file is
        // gone or unreadable.
        if (custom.Length > 0 && custom != "none" && File.Exists(custom))
        {
            // Decodes at twice the display size, so a 26 size logo is decoded 52 pixels wide.
            var img = LoadImage(custom, (int)(size * 2));
            if (img != null)
                return new Image { Source = img, Height = size, MaxWidth = size * 1.6, Stretch = Stretch.Uniform };
        }
        var res = new Uri("pack://application:,,,/" + (onBlue ? "gym-logo-white.png" : "gym-logo-blue.png"));
        var bmp = new BitmapImage();
        bmp.BeginInit();
        bmp.UriSource = res;
        // At least 64 pixels high: size 26 gives 64, size 40 gives 80.
        bmp.DecodePixelHeight = (int)Math.Max(64, size * 2);
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.EndInit();
        bmp.Freeze();
        var im = new Image { Source = bmp, Width = size, Height = size, Stretch = Stretch.Uniform };
        RenderOptions.SetBitmapScalingMode(im, BitmapScalingMode.HighQuality);
        return im;
    }

    /// <summary>
    /// Trims, then falls back to 0 on text that does not parse in the current culture: " 12.5 "
    /// gives 12.5 and "abc" gives 0; s must not be null.
    /// </summary>
    public static decimal Num(string s) => decimal.TryParse(s.Trim(), out var x) ? x : 0m;
    public static double Dbl(string s) => double.TryParse(s.Trim(), out var x) ? x : 0;

    /// <summary>اختيار صورة من الجهاز</summary>
    public static string PickImage()
    {
        // Returns null when the picker is cancelled.
        var d = new Microsoft.Win32.OpenFileDialog { Filter = "صور|*.jpg;*.jpeg;*.png;*.bmp" };
        return d.ShowDialog() == true ? d.FileName : null;
    }

    /// <summary>تصدير جداول — في نسخة العرض بيتقفل</summary>
    public static void ExportCsv<T>(IEnumerable<T> rows, string name, params (string h, Func<T, object> v)[] cols)
        => Info("الخاصية دي مش متاحة في نسخة العرض.\nكلمنا عشان تاخد النسخة الكاملة ✔");

    public static void WriteXlsx<T>(string path, List<T> data, string name, params (string h, Func<T, object> v)[] cols) { }
}
