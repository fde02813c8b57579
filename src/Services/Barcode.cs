/*
 * Renders a member code as a Code 128 barcode bitmap and builds a printable right-to-left
 * membership card from a member, an optional photo and the gym name. Card calls Code128 for the
 * barcode strip and Ui.Logo for its header. PrintCard lays out the card, which may never have been
 * shown on screen, before sending it to the chosen printer.
 */
using ValtaLin.Data;
using ValtaLin.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZXing;

namespace ValtaLin.Services;

public static class Barcode
{
    public static BitmapSource Code128(string text, int width = 300, int height = 80)
    {
        // Width and height are only requested sizes, so the bitmap below is built from px.Width
        // and px.Height.
        var writer = new BarcodeWriterPixelData
        {
            Format = BarcodeFormat.CODE_128,
            Options = new ZXing.Common.EncodingOptions { Width = width, Height = height, Margin = 4, PureBarcode = false }
        };
        var px = writer.Write(text);
        // The pixel writer returns four bytes per pixel, so the stride is px.Width * 4; with a
        // 300-wide image that is 1200 bytes per row.
        return BitmapSource.Create(px.Width, px.Height, 96, 96,
            System.Windows.Media.PixelFormats.Bgr32, null, px.Pixels, px.Width * 4);
    }

    /// <summary>كارت العضوية: شعار + اسم الجيم + صورة العميل + الباركود</summary>
    public static FrameworkElement Card(Member m, BitmapSource photo, string gymName)
    {
        const int W = 323, H = 204; // ≈ 3.37×2.13 بوصة بدقة 96
        var blue = new SolidColorBrush(Color.FromRgb(47, 91, 255));
        // Right-to-left flow mirrors the grid, so column 0 with the photo sits on the card's right
        // edge.
        var card = new Border
        {
            Width = W, Height = H, CornerRadius = new CornerRadius(12), ClipToBounds = true,
            Background = new LinearGradientBrush(Color.FromRgb(11, 14, 23), Color.FromRgb(20, 28, 58), 30),
            FlowDirection = System.Windows.FlowDirection.RightToLeft
        };
        var grid = new Grid { Margin = new Thickness(14) };
        // The 86-wide first column holds the 80-wide photo box, and the star column takes the rest
        // of the width.
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(86) });
        grid.ColumnDefinitions.Add(new());
        grid.RowDefinitions.Add(new());
        // The barcode row is sized to its content, and the first row takes whatever height is
        // left.
        grid.RowDefinitions.Add(new() { Height = GridLength.Auto });

        var photoBox = new Border
        {
            Width = 80, Height = 96, CornerRadius = new CornerRadius(8), ClipToBounds = true,
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
            BorderBrush = blue, BorderThickness = new Thickness(2),
            Background = new SolidColorBrush(Color.FromRgb(29, 36, 64))
        };
        // With no photo the box stays empty and shows only its dark background.
        photoBox.Child = photo != null ? new Image { Source = photo, Stretch = System.Windows.Media.Stretch.UniformToFill } : null;
        grid.Children.Add(photoBox);

        var right = new StackPanel { Margin = new Thickness(10, 0, 0, 0) };
        // The header switches back to left-to-right so the logo stays before the gym name.
        var head = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, FlowDirection = System.Windows.FlowDirection.LeftToRight, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        head.Children.Add(Ui.Logo(26, false));
        // ToUpperInvariant uppercases the same way whatever the machine's culture is.
        head.Children.Add(new TextBlock { Text = gymName.ToUpperInvariant(), Foreground = blue, FontWeight = FontWeights.Black, FontSize = 18, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center });
        right.Children.Add(head);
        right.Children.Add(new TextBlock { Text = m.Name, Foreground = Brushes.White, FontWeight = FontWeights.Bold, FontSize = 16, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 2) });
        right.Children.Add(new TextBlock { Text = "رقم العضوية: " + m.Code, Foreground = new SolidColorBrush(Color.FromRgb(169, 179, 217)), FontSize = 12 });
        Grid.SetColumn(right, 1);
        grid.Children.Add(right);

        // The barcode is drawn at 280 by 50, then stretched to 44 high on a white rounded backing.
        var code = new Border
        {
            Background = Brushes.White, CornerRadius = new CornerRadius(6), Padding = new Thickness(4, 2, 4, 2),
            Margin = new Thickness(0, 6, 0, 0),
            Child = new Image { Source = Code128(m.Code, 280, 50), Height = 44, Stretch = System.Windows.Media.Stretch.Fill }
        };
        // Placed in the auto-height bottom row across both columns, below the photo and the text.
        Grid.SetRow(code, 1); Grid.SetColumnSpan(code, 2);
        grid.Children.Add(code);

        card.Child = grid;
        return card;
    }

    /// <summary>طباعة الكارت</summary>
    public static void PrintCard(FrameworkElement card)
    {
        var pd = new PrintDialog();
        // Cancelling the dialog returns without printing.
        if (pd.ShowDialog() != true) return;
        // Measure and Arrange give the card a layout even when it is in no window, so PrintVisual
        // has sized content to print.
        card.Measure(new Size(card.Width, card.Height));
        card.Arrange(new Rect(0, 0, card.Width, card.Height));
        card.UpdateLayout();
        pd.PrintVisual(card, "كارت عضوية");
    }
}
