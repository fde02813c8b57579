// Stand-in for the FlashCap camera package (not served here, and a camera is a device): one
// made-up camera that, once started, hands its callback a generated bitmap frame on a timer.
namespace FlashCap;

public enum PixelFormats { Unknown, RGB24 }

public record CaptureCharacteristics(PixelFormats PixelFormat, int Width, int Height);

public class CaptureDevices
{
    public IEnumerable<CaptureDeviceDescriptor> EnumerateDescriptors() => [new CaptureDeviceDescriptor()];
}

public class CaptureDeviceDescriptor
{
    public string Name => "كاميرا تجريبية";
    /// <summary>
    /// The format list is fixed to one 640×480 RGB24 entry here, whereas FlashCap reports the
    /// formats the opened device actually offers.
    /// </summary>
    public CaptureCharacteristics[] Characteristics { get; } = [new(PixelFormats.RGB24, 640, 480)];

    public Task<CaptureDevice> OpenAsync(CaptureCharacteristics characteristics, Action<PixelBufferScope> pixelBufferArrived) =>
        Task.FromResult(new CaptureDevice(characteristics, pixelBufferArrived));
}

public class CaptureDevice : IDisposable
{
    readonly CaptureCharacteristics _format;
    readonly Action<PixelBufferScope> _arrived;
    Timer? _timer;
    int _frame;

    internal CaptureDevice(CaptureCharacteristics format, Action<PixelBufferScope> arrived) { _format = format; _arrived = arrived; }

    public Task StartAsync()
    {
        _timer = new Timer(_ => _arrived(new PixelBufferScope(new PixelBuffer(Bitmap(_format.Width, _format.Height, _frame++)))), null, 0, 100);
        return Task.CompletedTask;
    }

    public Task StopAsync()
    {
        _timer?.Dispose();
        _timer = null;
        return Task.CompletedTask;
    }

    public void Dispose() => _timer?.Dispose();

    /// <summary>A 24-bit BMP whose colour bands move with the frame number.</summary>
    static byte[] Bitmap(int w, int h, int frame)
    {
        int stride = (w * 3 + 3) & ~3, size = 54 + stride * h;
        var b = new byte[size];
        b[0] = (byte)'B'; b[1] = (byte)'M';
        BitConverter.TryWriteBytes(b.AsSpan(2), size);
        BitConverter.TryWriteBytes(b.AsSpan(10), 54);
        BitConverter.TryWriteBytes(b.AsSpan(14), 40);
        BitConverter.TryWriteBytes(b.AsSpan(18), w);
        BitConverter.TryWriteBytes(b.AsSpan(22), h);
        BitConverter.TryWriteBytes(b.AsSpan(26), (short)1);
        BitConverter.TryWriteBytes(b.AsSpan(28), (short)24);
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int i = 54 + y * stride + x * 3;
                b[i] = (byte)(x + frame * 4); b[i + 1] = (byte)(y + frame * 2); b[i + 2] = (byte)((x + y) / 4);
            }
        return b;
    }
}

public class PixelBufferScope(PixelBuffer buffer)
{
    public PixelBuffer Buffer { get; } = buffer;
}

public class PixelBuffer(byte[] image)
{
    public byte[] CopyImage() => (byte[])image.Clone();
}
