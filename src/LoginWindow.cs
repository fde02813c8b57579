/*
 * Signs the user in, pre-fills the last successful username, and shows the license status.
 * Clicking that status opens the activation dialog in trial mode and then re-reads the status. A
 * successful Data.Db.Login starts the Auth session, saves the username, and closes the dialog with
 * DialogResult true.
 */
using System.Windows;
using System.Windows.Input;
using ValtaLin.Services;

namespace ValtaLin;

public partial class LoginWindow : Wpf.Ui.Controls.FluentWindow
{
    public LoginWindow()
    {
        InitializeComponent();
        LogoHost.Content = Anim.Dumbbell3D(300);
        LoginLogo.Content = Ui.Logo(110, true);
        LicenseText.Text = License.StatusText;
        Loaded += (_, _) =>
        {
            // This runs in Loaded so the focus call lands on a shown window; the stored name
            // defaults to empty, and then the username box gets the focus.
            UserBox.Text = Data.Db.Setting("lastUser", "");
            if (UserBox.Text.Length > 0) PassBox.Focus(); else UserBox.Focus();
        };
    }

    private void License_Click(object s, MouseButtonEventArgs e)
    {
        // Handled first so the window's Drag never sees this press.
        e.Handled = true;
        // Clicking the status text does nothing once the program is licensed.
        if (License.Licensed) return;
        // Passing false gives a continue-trial button, and the status text is read again whatever
        // the dialog returned.
        new LicenseWindow(false) { Owner = this }.ShowDialog();
        LicenseText.Text = License.StatusText;
    }

    private void Login_Click(object s, RoutedEventArgs e)
    {
        var u = Data.Db.Login(UserBox.Text, PassBox.Password);
        if (u == null)
        {
            ErrorText.Text = "اسم المستخدم أو كلمة السر غلط";
            // After a failed attempt only the password is cleared; the username stays for the
            // retry.
            PassBox.Password = "";
            PassBox.Focus();
            return;
        }
        Auth.Begin(u);
        // The username is saved only after a successful login, so a failed attempt never changes
        // the pre-filled name.
        Data.Db.SetSetting("lastUser", u.Username);
        DialogResult = true;
    }

    private void Drag(object s, MouseButtonEventArgs e) => DragMove();
}
