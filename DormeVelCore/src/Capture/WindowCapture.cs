using System.Runtime.InteropServices;
using DormeVel.Core.Imaging;

namespace DormeVel.Core.Capture;

/// <summary>
/// Captures a window's client area over and over with GDI's <c>PrintWindow</c> (full-content
/// rendering, so DirectX windows come through) and keeps the latest frame. Each captured frame is
/// one long-lived <see cref="BgraImage"/>, handed out as the same object until the next capture
/// replaces it.
/// </summary>
public sealed class WindowCapture : IDisposable
{
    private const uint PW_CLIENTONLY = 0x1;
    private const uint PW_RENDERFULLCONTENT = 0x2;

    private readonly nint _hwnd;
    private readonly TimeSpan _frameInterval;
    private readonly CancellationTokenSource _stop = new();
    /// <summary>Completes on the first frame, or when the capture closes before one came.</summary>
    private readonly TaskCompletionSource _firstFrame = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private volatile BgraImage? _latest;
    private volatile bool _closed;

    private WindowCapture(nint hwnd, TimeSpan frameInterval)
    {
        _hwnd = hwnd;
        _frameInterval = frameInterval;
    }

    /// <summary>True once the window is gone or the capture has stopped for good.</summary>
    public bool IsClosed => _closed;

    /// <summary>
    /// Starts capturing the window: a frame, then <paramref name="frameInterval"/> of rest, then the
    /// next, so a slow grab never piles up behind itself.
    /// </summary>
    public static Task<WindowCapture> StartAsync(nint hwnd, TimeSpan frameInterval)
    {
        var capture = new WindowCapture(hwnd, frameInterval);
        _ = Task.Run(capture.RunAsync);
        return Task.FromResult(capture);
    }

    /// <summary>
    /// The latest frame, the same object until a newer one is captured; waits up to
    /// <paramref name="timeout"/> for the first one, and null when none comes in time.
    /// </summary>
    public async Task<BgraImage?> GetLatestFrameAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        if (_latest is { } frame)
            return frame;

        try
        {
            await _firstFrame.Task.WaitAsync(timeout, cancellationToken);
        }
        catch (TimeoutException)
        {
            return null;
        }

        return _latest;
    }

    public void Dispose() => _stop.Cancel();

    private async Task RunAsync()
    {
        try
        {
            while (GameWindowLocator.IsAlive(_hwnd))
            {
                if (Grab(_hwnd) is { } frame)
                {
                    _latest = frame;
                    _firstFrame.TrySetResult();
                }

                await Task.Delay(_frameInterval, _stop.Token);
            }
        }
        catch (OperationCanceledException)
        {
            // disposed
        }
        finally
        {
            _closed = true;
            _firstFrame.TrySetResult();
        }
    }

    /// <summary>
    /// The window's client area as it looks now; null when it has no area (minimized) or won't
    /// print.
    /// </summary>
    private static BgraImage? Grab(nint hwnd)
    {
        if (!GetClientRect(hwnd, out var rect) || rect.Right <= 0 || rect.Bottom <= 0)
            return null;

        var width = rect.Right;
        var height = rect.Bottom;
        // A negative height makes the DIB top-down, rows in the same order as BgraImage's.
        var header = new BitmapInfoHeader { Size = 40, Width = width, Height = -height, Planes = 1, BitCount = 32 };
        var dc = CreateCompatibleDC(0);
        var bitmap = CreateDIBSection(dc, ref header, 0, out var bits, 0, 0);
        var old = SelectObject(dc, bitmap);
        try
        {
            // No bits means the DIB couldn't be made (say, out of memory); there is nothing to copy.
            if (bits == 0 || !PrintWindow(hwnd, dc, PW_CLIENTONLY | PW_RENDERFULLCONTENT))
                return null;

            GdiFlush();
            var image = BgraImage.Create(width, height);
            var pixels = image.Pixels;
            Marshal.Copy(bits, pixels, 0, pixels.Length);
            // GDI leaves the alpha byte undefined (mostly 0); a window's picture is opaque.
            for (var i = 3; i < pixels.Length; i += 4)
                pixels[i] = 255;
            return image;
        }
        finally
        {
            SelectObject(dc, old);
            DeleteObject(bitmap);
            DeleteDC(dc);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect
    {
        public int Left, Top, Right, Bottom;
    }

    /// <summary>BITMAPINFOHEADER; for 32-bit BI_RGB it is the whole BITMAPINFO.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfoHeader
    {
        public int Size, Width, Height;
        public short Planes, BitCount;
        public int Compression, SizeImage, XPelsPerMeter, YPelsPerMeter, ClrUsed, ClrImportant;
    }

    [DllImport("user32.dll")]
    private static extern bool GetClientRect(nint hwnd, out Rect rect);

    [DllImport("user32.dll")]
    private static extern bool PrintWindow(nint hwnd, nint hdc, uint flags);

    [DllImport("gdi32.dll")]
    private static extern nint CreateCompatibleDC(nint hdc);

    [DllImport("gdi32.dll")]
    private static extern nint CreateDIBSection(nint hdc, ref BitmapInfoHeader info, uint usage, out nint bits, nint section, uint offset);

    [DllImport("gdi32.dll")]
    private static extern nint SelectObject(nint hdc, nint obj);

    [DllImport("gdi32.dll")]
    private static extern bool GdiFlush();

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint obj);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(nint hdc);
}
