using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using DormeVel.Services;
using DormeVel.ViewModels;

namespace DormeVel.Views;

/// <summary>
/// The in-game overlay: the overlay's recent notices and the last build, drawn topmost over the
/// game on the primary screen. It never takes focus or clicks, and can be kept out of captures.
/// </summary>
public partial class OverlayWindow : Window
{
    private const int GwlExStyle = -20;
    private const int WsExTransparent = 0x20;
    private const int WsExToolWindow = 0x80;
    private const int WsExLayered = 0x80000;
    private const int WsExNoActivate = 0x8000000;
    private const uint WdaNone = 0;
    private const uint WdaExcludeFromCapture = 0x11;

    /// <summary>The gap between the overlay and the screen's edge, in device-independent pixels.</summary>
    private const double EdgeGap = 16;

    private AppSettings _settings;

    public OverlayWindow(OverlayViewModel overlay, AppSettings settings)
    {
        DataContext = overlay;
        _settings = settings;
        InitializeComponent();
        SourceInitialized += (_, _) =>
        {
            // Clicks pass through to the game, and the window never becomes the active one.
            var handle = new WindowInteropHelper(this).Handle;
            SetWindowLong(handle, GwlExStyle,
                GetWindowLong(handle, GwlExStyle) | WsExTransparent | WsExLayered | WsExToolWindow | WsExNoActivate);
            Apply(_settings);
        };
        // It grows and shrinks with its notices, so it is placed again each time.
        SizeChanged += (_, _) => Place();
    }

    /// <summary>Takes the overlay's position, size and capture choice from the settings.</summary>
    public void Apply(AppSettings settings)
    {
        _settings = settings;
        Scale.ScaleX = Scale.ScaleY = settings.OverlayScale;
        Place();
        var handle = new WindowInteropHelper(this).Handle;
        if (handle != IntPtr.Zero)
        {
            SetWindowDisplayAffinity(handle, settings.OverlayHideFromCapture ? WdaExcludeFromCapture : WdaNone);
        }
    }

    private void Place()
    {
        var width = SystemParameters.PrimaryScreenWidth;
        var height = SystemParameters.PrimaryScreenHeight;
        var position = _settings.OverlayPosition;
        Left = position is OverlayPosition.TopLeft or OverlayPosition.Left or OverlayPosition.BottomLeft
            ? EdgeGap
            : width - ActualWidth - EdgeGap;
        Top = position switch
        {
            OverlayPosition.TopLeft or OverlayPosition.TopRight => EdgeGap,
            OverlayPosition.Left or OverlayPosition.Right => (height - ActualHeight) / 2,
            _ => height - ActualHeight - EdgeGap,
        };
    }

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

    [DllImport("user32.dll")]
    private static extern bool SetWindowDisplayAffinity(IntPtr hWnd, uint dwAffinity);
}
