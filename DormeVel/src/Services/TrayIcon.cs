using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Forms;

namespace DormeVel.Services;

/// <summary>
/// System-tray icon with the app's icon at small-icon size, with a menu to open the app,
/// toggle tracking, restart onto a downloaded update and exit.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    // Tooltip text is limited to 127 characters by the tray API.
    private readonly NotifyIcon _icon;
    private readonly ToolStripMenuItem _toggle;
    private readonly ToolStripMenuItem _update;
    private readonly Icon _appIcon;

    public TrayIcon()
    {
        // The resource must exist in the build; the null-forgiving access throws if it is missing,
        // and the stream is only needed while the icon is built.
        using (var stream = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Assets/app.ico"))!.Stream)
            _appIcon = new Icon(stream, SystemInformation.SmallIconSize);

        // Its text is rewritten by SetTracking, so this initial label only holds until the first
        // call.
        _toggle = new ToolStripMenuItem("Start tracking", null, (_, _) => ToggleRequested?.Invoke(this, EventArgs.Empty!));

        // Dark themed, and every item high-contrast against it.
        var menu = new ContextMenuStrip { Renderer = new DarkMenuRenderer(), ShowImageMargin = false };
        menu.Items.Add(new ToolStripMenuItem("Open IXVIZO.gg Intel", null, (_, _) => OpenRequested?.Invoke(this, EventArgs.Empty!))
        {
            Font = new System.Drawing.Font(menu.Font, System.Drawing.FontStyle.Bold),
        });
        menu.Items.Add(_toggle);
        // Offered once an update has downloaded, so the app can restart onto the new build.
        _update = new ToolStripMenuItem("Restart to update", null, (_, _) => UpdateRequested?.Invoke(this, EventArgs.Empty!))
        {
            Visible = false,
        };
        menu.Items.Add(_update);
        menu.Items.Add(new ToolStripSeparator());
        // Exit sits below the separator, apart from the other actions.
        menu.Items.Add(new ToolStripMenuItem("Exit", null, (_, _) => ExitRequested?.Invoke(this, EventArgs.Empty!)));
        // Give every item an explicit high-contrast foreground.
        foreach (ToolStripItem item in menu.Items)
            item.ForeColor = System.Drawing.Color.FromArgb(0xE6, 0xE6, 0xE6);

        _icon = new NotifyIcon
        {
            Icon = _appIcon,
            Text = "IXVIZO.gg Intel",
            ContextMenuStrip = menu,
            Visible = true,
        };
        // Only the left button opens the app; the right button is left to show the context menu.
        _icon.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left)
                OpenRequested?.Invoke(this, EventArgs.Empty!);
        };
    }

    /// <summary>Left-click on the tray icon: bring the app up.</summary>
    public event EventHandler? OpenRequested;

    public event EventHandler? ToggleRequested;

    public event EventHandler? ExitRequested;
    public event EventHandler? UpdateRequested;

    /// <summary>An update is downloaded and applies on restart — the tray is how the user knows.</summary>
    public void SetUpdate(string? version)
    {
        _update.Visible = version is not null;
        // Text is set even when hidden, so a null version leaves a trailing "to " that is never
        // shown.
        _update.Text = $"Restart to update to {version}";
    }

    public void SetTracking(bool tracking, string status)
    {
        _toggle.Text = tracking ? "Stop tracking" : "Start tracking";
        var tooltip = $"IXVIZO.gg Intel · {status}";
        // Truncates to the 127-character tooltip limit; a longer string would make the assignment
        // throw.
        _icon.Text = tooltip.Length > 127 ? tooltip[..127] : tooltip;
    }

    /// <summary>Only offer tracking when it is available.</summary>
    public void SetTrackingAvailable(bool available) => _toggle.Visible = available;

    /// <summary>
    /// The timeout is 2500 ms, but Windows may show the balloon for its own duration.
    /// </summary>
    public void Notify(string title, string message) => _icon.ShowBalloonTip(2500, title, message, ToolTipIcon.None);

    public void Dispose()
    {
        // Hiding first removes the icon from the tray immediately instead of leaving it until the
        // mouse passes over.
        _icon.Visible = false;
        _icon.Dispose();
        _appIcon.Dispose();
    }

    /// <summary>Tray menu colors.</summary>
    private sealed class DarkMenuRenderer : ToolStripProfessionalRenderer
    {
        public DarkMenuRenderer() : base(new DarkColors()) { }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            // Disabled items get a dimmer grey so they read as unavailable.
            e.TextColor = e.Item.Enabled
                ? System.Drawing.Color.FromArgb(0xE6, 0xE6, 0xE6)
                : System.Drawing.Color.FromArgb(0x8A, 0x90, 0x99);
            base.OnRenderItemText(e);
        }
    }

    /// <summary>
    /// Selection, hover and item borders share one color so a highlighted item shows as a flat
    /// block.
    /// </summary>
    private sealed class DarkColors : ProfessionalColorTable
    {
        private static readonly System.Drawing.Color Background = System.Drawing.Color.FromArgb(0x1F, 0x22, 0x28);
        private static readonly System.Drawing.Color Border = System.Drawing.Color.FromArgb(0x2E, 0x32, 0x3A);
        private static readonly System.Drawing.Color Hover = System.Drawing.Color.FromArgb(0x3A, 0x2A, 0x1E);

        public override System.Drawing.Color ToolStripDropDownBackground => Background;
        public override System.Drawing.Color MenuBorder => Border;
        public override System.Drawing.Color MenuItemBorder => Hover;
        public override System.Drawing.Color MenuItemSelected => Hover;
        public override System.Drawing.Color MenuItemSelectedGradientBegin => Hover;
        public override System.Drawing.Color MenuItemSelectedGradientEnd => Hover;
        public override System.Drawing.Color SeparatorDark => Border;
        public override System.Drawing.Color SeparatorLight => Background;
        public override System.Drawing.Color ImageMarginGradientBegin => Background;
        public override System.Drawing.Color ImageMarginGradientMiddle => Background;
        public override System.Drawing.Color ImageMarginGradientEnd => Background;
    }
}
