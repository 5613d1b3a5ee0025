using System.Windows;
using System.Windows.Controls;
using DormeVel.Services;

namespace DormeVel.Views;

/// <summary>
/// The start-up update check, laid over the window while it runs: what it is doing and how far the
/// download has come.
/// </summary>
public sealed class StartScreen : Border
{
    private readonly TextBlock _status = new() { HorizontalAlignment = HorizontalAlignment.Center };
    private readonly ProgressBar _progress = new() { Width = 240, Height = 4, Margin = new Thickness(0, 12, 0, 0), IsIndeterminate = true };

    public StartScreen()
    {
        Visibility = Visibility.Collapsed;
        SetResourceReference(BackgroundProperty, "WindowBackground");
        Child = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Children = { _status, _progress },
        };
    }

    /// <summary>
    /// Looks for an update and, when there is one, downloads and applies it. False when the update
    /// is being applied and the app should shut down; true to carry on.
    /// </summary>
    public async Task<bool> CheckForUpdateAsync(UpdateService updates)
    {
        // An install that just failed is not tried again at this launch.
        if (updates.InstallJustFailed)
        {
            return true;
        }

        Visibility = Visibility.Visible;
        _status.Text = "Checking for updates…";
        try
        {
            if (await updates.CheckAsync() is not { } update)
            {
                return true;
            }

            _status.Text = $"Downloading version {update.Version}…";
            _progress.IsIndeterminate = false;
            await updates.DownloadAsync(update, percent => Dispatcher.BeginInvoke(() => _progress.Value = percent));
            _status.Text = $"Installing version {update.Version}…";
            AppLog.Info($"Installing update {update.Version} at start-up");
            return !updates.ApplyAndRestart(update);
        }
        catch (Exception ex)
        {
            // A feed that can't be reached must not keep the app from starting.
            AppLog.Warn("The start-up update check failed", ex);
            return true;
        }
        finally
        {
            Visibility = Visibility.Collapsed;
        }
    }
}
