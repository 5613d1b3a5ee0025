using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DormeVel.Services;
using DormeVel.ViewModels;

namespace DormeVel.Views;

public partial class HomePage
{
    // The flash badge holds long enough to register, then slides off on its own.
    private static readonly TimeSpan FreshFor = TimeSpan.FromSeconds(5.0);

    private MainViewModel? _viewModel;

    public HomePage()
    {
        InitializeComponent();
        DataContextChanged += (_, e) => Attach(e.NewValue as MainViewModel);
    }

    private void Attach(MainViewModel? viewModel)
    {
        // Unhook the previous view model first, so a replaced DataContext does not keep raising
        // events into this page.
        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged -= OnViewModelChanged;
            _viewModel.Feed.Recent.CollectionChanged -= OnFeedChanged;
            _viewModel.Feed.ExoticFound -= OnExoticFound;
        }
        _viewModel = viewModel;
        if (viewModel is null) return;
        viewModel.PropertyChanged += OnViewModelChanged;
        viewModel.Feed.Recent.CollectionChanged += OnFeedChanged;
        viewModel.Feed.ExoticFound += OnExoticFound;
    }

    private void OnViewModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Count up on arrival, not while the app restores in the background at
        // launch. Dispatched so the cards are laid out when they replay.
        if (e.PropertyName == nameof(MainViewModel.HomeState) &&
            _viewModel?.HomeState == HomeState.Recap)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(PlayRecap));
        }
    }

    /// <summary>Each number counts from zero in turn, chasing the current panel.</summary>
    private void PlayRecap()
    {
        // Each stat starts 80 ms after the previous one: 250, 330, 410 and 490 ms.
        double delay = 250;
        foreach (var stat in new[] { RecapGained, RecapRate, RecapItems, RecapKeys })
        {
            stat.Replay(delay);
            delay += 80;
        }
        // The chart draws after the numbers so the eye reads the stats first.
        RecapChart.PlayReveal(delayMs: delay);
    }

    private void OnFeedChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Only when the feed is scrolled to its head. Scrolled down, inserting
        // a pickup above would yank a row out from under the reader's eye.
        if (e.Action != NotifyCollectionChangedAction.Add || e.NewStartingIndex != 0
            || !Motion.Enabled || !IsVisible || FeedScroll.VerticalOffset > 0)
        {
            return;
        }

        // The rows inserted at the head are indices 0 to added-1, which the loop below measures.
        int added = e.NewItems?.Count ?? 1;
        // Dispatched at Loaded priority so the new rows have containers and an ActualHeight before
        // they are measured.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            // Cards lay out taller than a single line here (Stat-process rows
            // carry detail lines), so measure what was actually inserted rather
            // than assuming a fixed height.
            double height = 0;
            for (int i = 0; i < added; i++)
            {
                if (FeedList.ItemContainerGenerator.ContainerFromIndex(i) is FrameworkElement row)
                {
                    height += row.ActualHeight;
                }
            }
            if (height > 0)
            {
                // The list starts shifted up by exactly the inserted height and settles back to
                // zero, so the old rows appear to slide down into their new places.
                FeedShift.BeginAnimation(TranslateTransform.YProperty, Motion.FromTo(-height, 0, 380));
            }
        }));
    }

    private void OnFeedRowLoaded(object sender, RoutedEventArgs e)
    {
        // Rows older than FreshFor, such as those recycled or restored later, are shown without
        // the entrance animation.
        if (sender is not Border row || row.DataContext is not EventItemViewModel item
            || !Motion.Enabled || DateTimeOffset.Now - item.At > FreshFor)
        {
            return;
        }

        row.Opacity = 0;
        var slide = Motion.Translate(row);
        row.BeginAnimation(OpacityProperty, Motion.FromTo(0, 1, 400));
        slide.BeginAnimation(TranslateTransform.XProperty, Motion.FromTo(-10, 0, 400));

        // A freshly arrived exotic rings warm where an ordinary pickup rings a
        // soft gold. The glow is a tint behind the row, not a stroke on it, so
        // it follows the row's corners without a second set of border maths.
        bool exotic = item.Tone == EventTone.Exotic;
        var tint = exotic
            ? Color.FromArgb(0x24, 0xFF, 0x5A, 0x3C)
            : Color.FromArgb(0x0D, 0xFF, 0xFF, 0xFF);

        var wash = new SolidColorBrush(tint);
        row.Background = wash;
        // Only the alpha fades to zero while the hue stays the same, so the tint dies out without
        // shifting colour. Exotics hold longer and fade more slowly.
        wash.BeginAnimation(SolidColorBrush.ColorProperty, new ColorAnimation(
            new Color { A = 0, R = tint.R, G = tint.G, B = tint.B },
            Motion.Ms(exotic ? 2400 : 1600))
        { BeginTime = TimeSpan.FromMilliseconds(exotic ? 900 : 400) });

        if (!exotic)
        {
            return;
        }

        // The hairline answers too, so the ring reads as a border rather than
        // a square of colour bleeding past the rounded corners.
        var edge = Color.FromArgb(0x80, 0xFF, 0x5A, 0x3C);
        var line = new SolidColorBrush(edge);
        row.BorderBrush = line;
        line.BeginAnimation(SolidColorBrush.ColorProperty, new ColorAnimation(
            new Color { A = 0, R = edge.R, G = edge.G, B = edge.B }, Motion.Ms(2400))
        { BeginTime = TimeSpan.FromMilliseconds(900) });
    }

    private void OnExoticFound(object? sender, EventArgs e)
    {
        if (!Motion.Enabled)
        {
            return;
        }

        // The flash starts fully opaque and eases back to zero, which is the resting opacity it
        // has in the XAML.
        ExoticFlash.BeginAnimation(OpacityProperty,
            Motion.FromTo(1, 0, 1400, ease: Motion.EaseInOut));
    }

    private void OnShareBarLoaded(object sender, RoutedEventArgs e)
    {
        // The bar's width is a fraction of the best day, so a fixed ScaleX
        // target would draw the busiest day as a shorter bar than a quiet one.
        // Grow to each bar's own fraction, so the proportions hold and nothing
        // re-lays-out each tick.
        if (sender is FrameworkElement { RenderTransform: ScaleTransform bar,
            DataContext: RecapHighlight { Share: { } share } } && Motion.Enabled)
        {
            // The bar grows from zero to its own share after a 600 ms delay, once the recap
            // numbers have begun.
            bar.BeginAnimation(ScaleTransform.ScaleXProperty,
                Motion.FromTo(0, share, 1000, delayMs: 600));
        }
    }

    /// <summary>
    /// Copies the recap as a picture, laid out as a post: the recap, the attributed
    /// comparison, the session graph, and a watermark for proof-of-work. The live
    /// buttons are hidden and a quiet footer swapped in while we capture, so
    /// the share image reads as an actioned moment: you did a thing, you can share it.
    /// Failure is a per-share notice, never a setting.
    /// </summary>
    private void OnShareRecap(object sender, RoutedEventArgs e)
    {
        // Hide the live actions and swap in the footer before we measure, so
        // the controls do not survive in the image. The visual tree is the
        // source of truth, so even though RenderTargetBitmap rasterizes it
        // off-window it would otherwise bake the buttons into the copied
        // picture. The try/finally below is what restores the UI and is the
        // only place it flips back.
        RecapActions.Visibility = Visibility.Hidden;
        ShareFooter.Visibility = Visibility.Visible;

        try
        {
            // The visibility swap above has not been laid out yet; measuring without this would
            // size the bitmap for the panel with its buttons still in place.
            RecapCapture.UpdateLayout();

            // The 40 extra units leave a 20-unit margin on every side; the recap is drawn at (20,
            // 20) below, so the margin frames it against the window background.
            var size = new Size(RecapCapture.ActualWidth + 40, RecapCapture.ActualHeight + 40);
            var dpi = VisualTreeHelper.GetDpi(this);
            // Pixel size is the layout size times the display scale, so a 500-wide capture at 150%
            // becomes 780 pixels wide, with the 40-unit margin included, and the picture stays
            // sharp on high-DPI screens.
            var bitmap = new RenderTargetBitmap(
                (int)Math.Ceiling(size.Width * dpi.DpiScaleX),
                (int)Math.Ceiling(size.Height * dpi.DpiScaleY),
                dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);

            var visual = new DrawingVisual();
            using (var context = visual.RenderOpen())
            {
                // The backdrop is painted first so the transparent parts of the recap land on the
                // window colour rather than on transparent pixels.
                context.DrawRectangle(
                    (Brush)FindResource("WindowBackground")!, null, new Rect(size));
                // Stretch.None with top-left alignment keeps the recap at its laid-out size
                // instead of scaling it to fill the rectangle.
                context.DrawRectangle(new VisualBrush(RecapCapture)
                {
                    Stretch = Stretch.None, AlignmentX = AlignmentX.Left,
                    AlignmentY = AlignmentY.Top,
                }, null, new Rect(20, 20, RecapCapture.ActualWidth, RecapCapture.ActualHeight));
            }
            bitmap.Render(visual);
            // Freezing makes the bitmap read-only before it is handed to the clipboard.
            bitmap.Freeze();

            Clipboard.SetImage(bitmap);
            _viewModel?.Toast("Recap copied. Paste it in Discord or anywhere.");
            AppLog.Info("Recap copied as a picture");
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException
            or System.Runtime.InteropServices.ExternalException or InvalidOperationException)
        {
            // Clipboard busy or unavailable: a per-share notice, never a setting.
            AppLog.Warn("Copying the recap failed", ex);
            _viewModel?.Toast("Couldn't copy the recap. Try again in a moment.");
        }
        finally
        {
            // Restore the live UI and hide the share footer.
            RecapActions.Visibility = Visibility.Visible;
            ShareFooter.Visibility = Visibility.Collapsed;
        }
    }
}
