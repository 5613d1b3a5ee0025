using DormeVel.Core.Imaging;

namespace DormeVel.Core.Capture;

/// <summary>Takes a single frame of the game's window.</summary>
public static class FrameGrabber
{
    /// <summary>How soon the capture tries again when a grab yields nothing (say, a minimized window).</summary>
    private static readonly TimeSpan RetryInterval = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// One frame of the game's window; null when the process has no window or no frame comes
    /// within the timeout.
    /// </summary>
    public static async Task<BgraImage?> CaptureAsync(string processName, TimeSpan timeout)
    {
        var hwnd = GameWindowLocator.Find(processName);
        if (hwnd == 0)
            return null;

        using var capture = await WindowCapture.StartAsync(hwnd, RetryInterval);
        return await capture.GetLatestFrameAsync(timeout, CancellationToken.None);
    }
}
