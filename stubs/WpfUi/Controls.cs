// Stand-in for the WPF-UI package (not served here): only the controls, properties and the
// accent-colour call that the gym program uses, built on plain WPF controls.
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]
[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Markup")]

namespace Wpf.Ui.Controls;

public enum ControlAppearance { Secondary, Primary, Success, Danger }

public enum Symbol
{
    Home24, People24, Person24, Alert24, PeopleTeam24, Mail24, Heart24, Food24, Cart24,
    Wallet24, Money24, ChartMultiple24, History24, Settings24, Chat24, Delete24,
}

/// <summary>A window drawn in the dark theme the program's pages are written for.</summary>
public class FluentWindow : Window
{
    public FluentWindow()
    {
        Background = new SolidColorBrush(Color.FromRgb(11, 14, 23));
        Foreground = Brushes.White;
    }
}

public class Button : System.Windows.Controls.Button
{
    public static readonly DependencyProperty AppearanceProperty = DependencyProperty.Register(nameof(Appearance),
        typeof(ControlAppearance), typeof(Button), new PropertyMetadata(ControlAppearance.Secondary, (d, _) => ((Button)d).Paint()));
    /// <summary>
    /// Icon is only stored and never drawn in this stub, whereas the WPF-UI button shows its icon
    /// beside the content.
    /// </summary>
    public static readonly DependencyProperty IconProperty = DependencyProperty.Register(nameof(Icon), typeof(object), typeof(Button));

    public ControlAppearance Appearance { get => (ControlAppearance)GetValue(AppearanceProperty); set => SetValue(AppearanceProperty, value); }
    public object? Icon { get => GetValue(IconProperty); set => SetValue(IconProperty, value); }

    void Paint()
    {
        if (Appearance == ControlAppearance.Primary) SetResourceReference(BackgroundProperty, "SystemAccentColorPrimaryBrush");
        else if (Appearance == ControlAppearance.Success) Background = new SolidColorBrush(Color.FromRgb(22, 163, 74));
        else if (Appearance == ControlAppearance.Danger) Background = new SolidColorBrush(Color.FromRgb(229, 36, 59));
        else ClearValue(BackgroundProperty);
        if (Appearance == ControlAppearance.Secondary) ClearValue(ForegroundProperty); else Foreground = Brushes.White;
    }
}

/// <summary>A text box that shows its placeholder while it is empty.</summary>
public class TextBox : System.Windows.Controls.TextBox
{
    public static readonly DependencyProperty PlaceholderTextProperty = DependencyProperty.Register(nameof(PlaceholderText),
        typeof(string), typeof(TextBox), new PropertyMetadata("", (d, _) => ((TextBox)d).ShowPlaceholder()));

    public string PlaceholderText { get => (string)GetValue(PlaceholderTextProperty); set => SetValue(PlaceholderTextProperty, value); }

    public TextBox()
    {
        TextChanged += (_, _) => ShowPlaceholder();
        Loaded += (_, _) =>
        {
            // Loaded comes again each time a cached page is shown, so the hint is added once.
            if (System.Windows.Documents.AdornerLayer.GetAdornerLayer(this) is { } layer && layer.GetAdorners(this) is null)
                layer.Add(new Hint(this) { IsHitTestVisible = false });
        };
    }

    void ShowPlaceholder() => System.Windows.Documents.AdornerLayer.GetAdornerLayer(this)?.Update(this);

    sealed class Hint(TextBox box) : System.Windows.Documents.Adorner(box)
    {
        protected override void OnRender(DrawingContext dc)
        {
            if (box.Text.Length > 0 || box.PlaceholderText.Length == 0) return;
            var text = new FormattedText(box.PlaceholderText, System.Globalization.CultureInfo.CurrentUICulture, box.FlowDirection,
                new Typeface(box.FontFamily.Source), box.FontSize, Brushes.Gray, VisualTreeHelper.GetDpi(box).PixelsPerDip);
            dc.DrawText(text, new Point(box.Padding.Left + 6, (box.ActualHeight - text.Height) / 2));
        }
    }
}

/// <summary>A password box with a placeholder; the typed password is never shown.</summary>
public class PasswordBox : System.Windows.Controls.UserControl
{
    readonly System.Windows.Controls.PasswordBox _box = new();
    readonly System.Windows.Controls.TextBlock _hint = new() { IsHitTestVisible = false, Opacity = 0.5, Margin = new Thickness(6, 2, 6, 2) };

    public static readonly DependencyProperty PlaceholderTextProperty = DependencyProperty.Register(nameof(PlaceholderText),
        typeof(string), typeof(PasswordBox), new PropertyMetadata("", (d, e) => ((PasswordBox)d)._hint.Text = (string)e.NewValue));

    public string PlaceholderText { get => (string)GetValue(PlaceholderTextProperty); set => SetValue(PlaceholderTextProperty, value); }
    /// <summary>
    /// Password is a plain property here, so XAML cannot bind to it, unlike the WPF-UI PasswordBox,
    /// which registers it as a dependency property.
    /// </summary>
    public string Password { get => _box.Password; set => _box.Password = value; }

    public PasswordBox()
    {
        _box.PasswordChanged += (_, _) => _hint.Visibility = _box.Password.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        Content = new System.Windows.Controls.Grid { Children = { _box, _hint } };
    }

    public new bool Focus() => _box.Focus();
}

/// <summary>An icon slot; the icon font is not shipped, so it draws a plain ring.</summary>
public class SymbolIcon : System.Windows.Controls.Control
{
    public static readonly DependencyProperty SymbolProperty = DependencyProperty.Register(nameof(Symbol), typeof(Symbol), typeof(SymbolIcon));

    public Symbol Symbol { get => (Symbol)GetValue(SymbolProperty); set => SetValue(SymbolProperty, value); }

    public SymbolIcon() { Width = 20; Height = 20; }
    public SymbolIcon(Symbol symbol) : this() => Symbol = symbol;

    protected override void OnRender(DrawingContext dc) =>
        dc.DrawEllipse(null, new Pen(Foreground, 1.5), new Point(ActualWidth / 2, ActualHeight / 2), ActualWidth / 2 - 2, ActualHeight / 2 - 2);
}
