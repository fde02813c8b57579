// Stand-in for the WPF-UI package: keeps the accent colours as application resources.
using System.Windows;
using System.Windows.Media;

namespace Wpf.Ui.Appearance;

public static class ApplicationAccentColorManager
{
    public static void Apply(Color systemAccent, Color primaryAccent, Color secondaryAccent, Color tertiaryAccent)
    {
        var res = Application.Current.Resources;
        foreach (var (key, color) in new[] { ("SystemAccentColor", systemAccent), ("SystemAccentColorPrimary", primaryAccent),
                                             ("SystemAccentColorSecondary", secondaryAccent), ("SystemAccentColorTertiary", tertiaryAccent) })
        {
            res[key] = color;
            res[key + "Brush"] = new SolidColorBrush(color);
        }
    }
}
