/*
 * Shows the device code, lets the user copy it, and activates the program with the key they paste
 * back in. A successful License.Activate call closes the dialog with DialogResult true. The second
 * button sets DialogResult to false when expired is true and to true otherwise. The expired flag
 * also picks the heading and whether that button says exit or continue the trial. The caller reads
 * DialogResult to decide whether the program may go on.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ValtaLin.Services;

namespace ValtaLin;

/// <summary>
/// شاشة التفعيل: كود الجهاز بيتبعت للمورّد وبيرجع مفتاح التفعيل.
/// </summary>
public class LicenseWindow : Window
{
    public LicenseWindow(bool expired)
    {
        Title = "VALTALIN — التفعيل";
        Width = 560;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ResizeMode = ResizeMode.NoResize;
        FlowDirection = FlowDirection.RightToLeft;
        // FindResource throws if no "Surface" resource can be found, so the application resources
        // must define that key before this window is built.
        Background = (Brush)System.Windows.Application.Current.FindResource("Surface");
        Foreground = Brushes.White;
        FontFamily = new FontFamily("Segoe UI");
        try
        {
            // Any failure while loading the icon is swallowed, so a missing or unreadable icon
            // leaves the default one and the window still opens.
            Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/app.ico"));
        }
        catch { }

        // ---------- كود الجهاز ----------
        var code = License.MachineCode;
        // The box is read-only so the code can be selected but not edited, and it flows left to
        // right inside the right-to-left window so its characters keep their order.
        var codeBox = new TextBox
        {
            Text = code, IsReadOnly = true, FontSize = 20, FontWeight = FontWeights.Bold,
            FlowDirection = FlowDirection.LeftToRight, TextAlignment = TextAlignment.Center
        };

        var copyBtn = new Button { Content = "نسخ الكود", Margin = new Thickness(0, 8, 0, 0) };
        copyBtn.Click += (_, _) =>
        {
            // This copies the captured code string rather than codeBox.Text, and the button
            // caption stays changed for the rest of the window's life.
            System.Windows.Clipboard.SetText(code);
            copyBtn.Content = "اتنسخ ✔";
        };

        // ---------- مفتاح التفعيل ----------
        var keyBox = new TextBox
        {
            FlowDirection = FlowDirection.LeftToRight, MinHeight = 70,
            TextWrapping = TextWrapping.Wrap, AcceptsReturn = false, FontSize = 12
        };
        var msg = new TextBlock { Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };

        // ---------- زراير ----------
        var activateBtn = new Button { Content = "تفعيل", MinWidth = 140, Margin = new Thickness(0, 12, 0, 0) };
        activateBtn.Click += (_, _) =>
        {
            // Setting DialogResult closes a dialog opened with ShowDialog; on failure the window
            // stays open with the key still in the box, and the message below explains why.
            if (License.Activate(keyBox.Text)) { DialogResult = true; return; }
            msg.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x8A, 0x98));
            msg.Text = "المفتاح غلط أو مش للجهاز ده أو انتهى.";
        };

        // The remaining trial days are read once, when the window is built, and do not update
        // while it is open.
        var contBtn = new Button
        {
            Content = expired ? "خروج" : $"كمّل التجربة ({License.TrialDaysLeft} يوم)",
            Margin = new Thickness(8, 12, 0, 0)
        };
        // When expired is true this is the exit button and reports false; otherwise it continues
        // the trial and reports true, just like a successful activation.
        contBtn.Click += (_, _) => { DialogResult = !expired; };

        Content = new StackPanel
        {
            Margin = new Thickness(28),
            Children =
            {
                new TextBlock { Text = expired ? "انتهت الفترة التجريبية" : "تفعيل البرنامج", FontSize = 24, FontWeight = FontWeights.Bold },
                new TextBlock
                {
                    Text = "ابعت كود الجهاز ده للمورّد عشان يبعتلك مفتاح التفعيل:",
                    Margin = new Thickness(0, 8, 0, 8), TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Gainsboro
                },
                codeBox,
                copyBtn,
                new TextBlock { Text = "مفتاح التفعيل:", Margin = new Thickness(0, 18, 0, 6) },
                keyBox,
                msg,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children = { activateBtn, contBtn }
                }
            }
        };
    }
}
