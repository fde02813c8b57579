/*
 * Shows a live camera preview in a right-to-left dialog and saves the frame currently on screen as
 * a JPEG at the path given to the constructor. Only devices with at least one known pixel format
 * are listed. Once the window loads, the first device is selected, and that selection runs
 * StartAsync. Each start first stops the running device. The _stops counter lets a start that is
 * overtaken by a close or a newer selection throw away the device it opened. Capture encodes
 * whatever the preview holds and closes the dialog with a result.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using FlashCap;

namespace ValtaLin.Services;

/// <summary>
/// التقاط صورة من الكاميرا المتوصلة. بنعرض المعاينة، وبنقفل الفريم الحالي
/// لما المستخدم يدوس التقاط — فالصورة اللي بتتحفظ هي نفسها اللي شايفها.
/// </summary>
public class CameraWindow : Window
{
    private readonly Image _preview = new() { Stretch = Stretch.Uniform };
    private readonly ComboBox _devices = new() { MinWidth = 260, Margin = new Thickness(4) };
    private readonly TextBlock _status = new() { Margin = new Thickness(8), Foreground = Brushes.White };
    private CaptureDevice? _device;
    private int _stops;
    private byte[]? _last;
    private readonly string _target;

    /// <summary>
    /// Set only after Capture has written the file; it stays null when the dialog is cancelled or
    /// closed.
    /// </summary>
    public string? SavedPath { get; private set; }

    public CameraWindow(string targetPath)
    {
        _target = targetPath;
        Title = "صورة من الكاميرا";
        Width = 720; Height = 600;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FlowDirection = System.Windows.FlowDirection.RightToLeft;
        Background = new SolidColorBrush(Color.FromRgb(11, 14, 23));

        var capture = new Button { Content = "التقاط الصورة", MinWidth = 160, IsDefault = true };
        capture.Click += (_, _) => Capture();
        // FindResource throws if the application resources hold no GhostButton style; IsCancel
        // lets Esc close the dialog without a result.
        var cancel = new Button { Content = "إلغاء", Style = (Style)Application.Current.FindResource("GhostButton"), IsCancel = true };

        var top = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8), HorizontalAlignment = HorizontalAlignment.Center };
        top.Children.Add(_devices);
        top.Children.Add(capture);
        top.Children.Add(cancel);

        var root = new DockPanel();
        DockPanel.SetDock(top, Dock.Bottom);
        root.Children.Add(top);
        DockPanel.SetDock(_status, Dock.Bottom);
        root.Children.Add(_status);
        root.Children.Add(new Border { Margin = new Thickness(12), CornerRadius = new CornerRadius(10), Background = Brushes.Black,
            ClipToBounds = true, Child = _preview });
        Content = root;

        // بس الأجهزة اللي فعلاً بترجع صورة بصيغة معروفة.
        var cams = new CaptureDevices().EnumerateDescriptors()
            .Where(d => d.Characteristics.Any(c => c.PixelFormat != FlashCap.PixelFormats.Unknown))
            .ToList();
        foreach (var d in cams) _devices.Items.Add(new ComboBoxItem { Content = d.Name, Tag = d });

        _devices.SelectionChanged += async (_, _) => await StartAsync();
        // Setting SelectedIndex to 0 raises SelectionChanged, which is what starts the preview;
        // with no devices nothing is selected and only the message shows.
        Loaded += (_, _) => { if (_devices.Items.Count == 0) _status.Text = "مفيش كاميرا متوصلة بالجهاز."; else _devices.SelectedIndex = 0; };
        // Runs on every close, including the one caused by Capture setting DialogResult, so the
        // device is always stopped and released.
        Closed += async (_, _) => await StopAsync();
    }

    private async Task StartAsync()
    {
        // Counted with this start's own stop, so any later stop marks this start as stale.
        var stops = _stops + 1;
        // Example: with _stops at 3, stops is 4 and this StopAsync raises _stops to 4; a Closed or
        // another SelectionChanged during OpenAsync lifts it to 5, so the check below fails.
        await StopAsync();
        if (_devices.SelectedItem is not ComboBoxItem { Tag: CaptureDeviceDescriptor desc }) return;
        var ch = desc.Characteristics.Where(c => c.PixelFormat != FlashCap.PixelFormats.Unknown)
            .OrderBy(c => Math.Abs(c.Width - 640) + Math.Abs(c.Height - 480)).First();
        _status.Text = $"{ch.Width}×{ch.Height}";
        try
        {
            var device = await desc.OpenAsync(ch, scope =>
            {
                // The callback runs off the UI thread, so it keeps its own copy of the frame and
                // hands decoding and display to the Dispatcher.
                var bytes = scope.Buffer.CopyImage();
                _last = bytes;
                Dispatcher.BeginInvoke(() => _preview.Source = Decode(bytes));
            });
            // A close or another selection while opening has already stopped this start, so the
            // device it opened is released instead of kept.
            if (stops != _stops) { device.Dispose(); return; }
            _device = device;
            await _device.StartAsync();
        }
        catch (Exception ex) { _status.Text = "الكاميرا مش شغالة: " + ex.Message; }
    }

    private async Task StopAsync()
    {
        _stops++;
        if (_device is null) return;
        // Stop errors are ignored so closing or switching never throws; the device is disposed and
        // the field cleared either way.
        try { await _device.StopAsync(); } catch { }
        try { _device.Dispose(); } catch { }
        _device = null;
    }

    private static BitmapSource? Decode(byte[] bytes)
    {
        // Bytes that WPF cannot decode yield null, which blanks the preview and turns Capture into
        // a no-op until a decodable frame arrives.
        try
        {
            var img = new BitmapImage();
            // OnLoad reads the whole stream during EndInit, and Freeze makes the bitmap immutable
            // before it is assigned to the preview.
            img.BeginInit(); img.CacheOption = BitmapCacheOption.OnLoad;
            img.StreamSource = new MemoryStream(bytes); img.EndInit(); img.Freeze();
            return img;
        }
        catch { return null; }
    }

    private void Capture()
    {
        // Saves the frame the user sees, not a newer one from the camera; nothing happens while
        // the preview is empty.
        if (_preview.Source is not BitmapSource frame) return;
        var encoder = new JpegBitmapEncoder { QualityLevel = 88 };
        encoder.Frames.Add(BitmapFrame.Create(frame));
        Directory.CreateDirectory(Path.GetDirectoryName(_target)!);
        using var stream = File.Create(_target);
        encoder.Save(stream);
        SavedPath = _target;
        // Closes the dialog; this is valid only when the window was opened with ShowDialog.
        DialogResult = true;
    }
}
