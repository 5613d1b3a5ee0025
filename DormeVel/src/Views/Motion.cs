using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace DormeVel.Views;

// The app's whole motion vocabulary, in one place.
//
// One ease-out curve for moves. Nothing bounces or wobbles. Every animation here
// respects SystemParameters.ClientAreaAnimation (the Windows "animations" toggle), and
// snaps to its end state for anyone who has that off.
//
// Motion is transform + opacity only. No layout passes, no bitmap effects.
public static class Motion
{
    // The single shared curve for moves.
    public static readonly IEasingFunction Ease = Frozen(new CubicEase { EasingMode = EasingMode.EaseOut });

    // The one exception to Ease, for the slow breathing loop below.
    public static readonly IEasingFunction EaseInOut = Frozen(new SineEase { EasingMode = EasingMode.EaseInOut });

    // Whether animations run at all. Mirrors the Windows "animations" accessibility switch,
    // read live so toggling it takes effect immediately.
    public static bool Enabled => SystemParameters.ClientAreaAnimation;

    public static Duration Ms(double milliseconds) => new(TimeSpan.FromMilliseconds(milliseconds));

    public static DoubleAnimation To(double to, double milliseconds, double delayMs = 0, IEasingFunction? ease = null) =>
        new(to, Ms(milliseconds)) { EasingFunction = ease ?? Ease, BeginTime = TimeSpan.FromMilliseconds(delayMs) };

    /// <summary>
    /// HoldEnd keeps the final value after the animation ends; a later BeginAnimation with null
    /// drops it back to the local value.
    /// </summary>
    public static DoubleAnimation FromTo(double from, double to, double milliseconds, double delayMs = 0, IEasingFunction? ease = null) =>
        new(from, to, Ms(milliseconds))
        {
            EasingFunction = ease ?? Ease,
            BeginTime = TimeSpan.FromMilliseconds(delayMs),
            FillBehavior = FillBehavior.HoldEnd
        };

    // ---------------------------------------------------------------- rise: the default entrance

    // Opacity 0 to 1 and 12px up to rest over 480ms. Transform + opacity only, so it
    // costs nothing.
    public static void Rise(UIElement element, double delayMs = 0, double distance = 12, double durationMs = 480)
    {
        var translate = Translate(element);

        if (!Enabled)
        {
            // Clearing the running animation first is required: an animated value overrides the
            // local values set next, so without it an element would stay faded or offset.
            element.BeginAnimation(UIElement.OpacityProperty, null);
            translate.BeginAnimation(TranslateTransform.YProperty, null);
            element.Opacity = 1;
            translate.Y = 0;
            return;
        }

        // Opacity completes well inside the transform: the eye needs less time for fade than
        // for travel. Set to 0 first so there is no flash at full opacity during the delay.
        element.Opacity = 0;
        element.BeginAnimation(UIElement.OpacityProperty, FromTo(0, 1, durationMs * 0.7, delayMs));
        translate.BeginAnimation(TranslateTransform.YProperty,
            FromTo(distance, 0, durationMs, delayMs));
    }

    // ----------------------------------------------------- transform plumbing

    // A TranslateTransform on the element, creating one if needed without clobbering whatever
    // RenderTransform the element already has (a ScaleTransform for instance): it is wrapped
    // into a TransformGroup.
    public static TranslateTransform Translate(UIElement element)
    {
        // A frozen transform can't be animated, so frozen ones fall through and get wrapped
        // instead of returned.
        if (element.RenderTransform is TranslateTransform existing && !existing.IsFrozen) return existing;

        if (element.RenderTransform is TransformGroup group && !group.IsFrozen)
        {
            var moving = group.Children.OfType<TranslateTransform>().FirstOrDefault();
            if (moving != null) return moving;
        }
        else if (element.RenderTransform is null or MatrixTransform { Matrix.IsIdentity: true })
        {
            var translate = new TranslateTransform();
            element.RenderTransform = translate;
            return translate;
        }

        // Something already transforms it: wrap, keep that, and append the motion transform.
        var wrapper = new TransformGroup();
        // A frozen group, or a group with no TranslateTransform, also ends up here and is nested
        // whole inside the new group.
        wrapper.Children.Add(element.RenderTransform);
        var motion = new TranslateTransform();
        wrapper.Children.Add(motion);
        element.RenderTransform = wrapper;
        return motion;
    }

    // --------------------------------------- `Motion.HoverLift`: Y -2px 200ms ease-out, back the same way

    public static bool GetHoverLift(DependencyObject element) => (bool)element.GetValue(HoverLiftProperty);
    public static void SetHoverLift(DependencyObject element, bool value) => element.SetValue(HoverLiftProperty, value);

    public static readonly DependencyProperty HoverLiftProperty =
        DependencyProperty.RegisterAttached("HoverLift", typeof(bool), typeof(Motion), new PropertyMetadata(false, OnHoverLiftChanged));

    private static void OnHoverLiftChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement element) return;
        // Always unsubscribing first keeps handlers from doubling when the property is set to true
        // again.
        element.MouseEnter -= OnLiftEnter;
        element.MouseLeave -= OnLiftLeave;
        if (e.NewValue is bool on && on) { element.MouseEnter += OnLiftEnter; element.MouseLeave += OnLiftLeave; }
    }

    /// <summary>
    /// Uses To, not FromTo, so a lift interrupted midway continues from the current offset instead
    /// of jumping.
    /// </summary>
    private static void OnLiftEnter(object sender, RoutedEventArgs e) => Lift((UIElement)sender, -2);
    private static void OnLiftLeave(object sender, RoutedEventArgs e) => Lift((UIElement)sender, 0);

    private static void Lift(UIElement element, double y)
    {
        var translate = Translate(element);
        if (Enabled) translate.BeginAnimation(TranslateTransform.YProperty, To(y, 200));
        else translate.Y = y;
    }

    // ------------------------------------------- `Motion.Stagger`: siblings of lists/grids, 55ms apart

    public static bool GetStagger(DependencyObject element) => (bool)element.GetValue(StaggerProperty);
    public static void SetStagger(DependencyObject element, bool value) => element.SetValue(StaggerProperty, value);

    public static double GetStaggerDelay(DependencyObject element) => (double)element.GetValue(StaggerDelayProperty);
    public static void SetStaggerDelay(DependencyObject element, double value) => element.SetValue(StaggerDelayProperty, value);

    public static readonly DependencyProperty StaggerProperty =
        DependencyProperty.RegisterAttached("Stagger", typeof(bool), typeof(Motion), new PropertyMetadata(false, OnStaggerChanged));

    // Defaults to zero; it is only an offset added to every delay in the panel.
    public static readonly DependencyProperty StaggerDelayProperty =
        DependencyProperty.RegisterAttached("StaggerDelay", typeof(double), typeof(Motion), new PropertyMetadata(0.0));

    private static void OnStaggerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement element) return;
        element.IsVisibleChanged -= OnStaggerVisible;
        if (e.NewValue is bool on && on) element.IsVisibleChanged += OnStaggerVisible;
    }

    // Plays when brought on screen, not when its children change.
    private static void OnStaggerVisible(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is bool visible && visible && sender is FrameworkElement element) PlayStagger(element);
    }

    // Replays each currently-visible child's entry, the first after 60ms plus StaggerDelay,
    // each next one 55ms after the one before.
    public static void PlayStagger(FrameworkElement panel)
    {
        var elements = panel switch
        {
            Panel p => p.Children.OfType<UIElement>(),
            ItemsControl items => Enumerable.Range(0, items.Items.Count)
                .Select(i => items.ItemContainerGenerator.ContainerFromIndex(i)).OfType<UIElement>(),
            Decorator { Child: UIElement child } => new[] { child },
            _ => Array.Empty<UIElement>()
        };
        var delay = 60 + GetStaggerDelay(panel);
        // Collapsed or hidden children take no delay slot. With StaggerDelay 0, three visible rows
        // start at 60, 115 and 170ms.
        foreach (var element in elements.Where(c => c.Visibility == Visibility.Visible))
        {
            Rise(element, delay);
            delay += 55;
        }
    }

    // ------------------------------------- `Motion.Loop`: None, Breathe, Ping or Ripple

    public static MotionLoop GetLoop(DependencyObject element) => (MotionLoop)element.GetValue(LoopProperty);
    public static void SetLoop(DependencyObject element, MotionLoop value) => element.SetValue(LoopProperty, value);

    public static double GetLoopDelay(DependencyObject element) => (double)element.GetValue(LoopDelayProperty);
    public static void SetLoopDelay(DependencyObject element, double value) => element.SetValue(LoopDelayProperty, value);

    public static double GetLoopPeriod(DependencyObject element) => (double)element.GetValue(LoopPeriodProperty);
    public static void SetLoopPeriod(DependencyObject element, double value) => element.SetValue(LoopPeriodProperty, value);

    // An element can be told to start its own loop the moment it appears. The app's motion is
    // otherwise entrance-only, but a few things want to be *alive*, not animated.
    public static readonly DependencyProperty LoopProperty =
        DependencyProperty.RegisterAttached("Loop", typeof(MotionLoop), typeof(Motion), new PropertyMetadata(MotionLoop.None, OnLoopChanged));

    public static readonly DependencyProperty LoopDelayProperty =
        DependencyProperty.RegisterAttached("LoopDelay", typeof(double), typeof(Motion), new PropertyMetadata(0.0));

    // Overrides the loop's own default period when set above zero.
    public static readonly DependencyProperty LoopPeriodProperty =
        DependencyProperty.RegisterAttached("LoopPeriod", typeof(double), typeof(Motion),
            new PropertyMetadata(0.0, (d, _) => UpdateLoop(d as FrameworkElement, true)));

    // Whether the loop is currently animating this element: the condition `UpdateLoop` checks
    // against every time it runs. A Breathe loop still waiting for its first size (see
    // `OnBreatheSized`) counts as not running.
    private static readonly DependencyProperty LoopRunningProperty =
        DependencyProperty.RegisterAttached("LoopRunning", typeof(bool), typeof(Motion), new PropertyMetadata(false));

    // Weak references, so a loop never keeps its element alive past the view's lifetime.
    private static readonly ConditionalWeakTable<FrameworkElement, object> Loops = new();

    // Stops every loop in the app at once.
    public static bool Paused
    {
        get => _paused;
        set
        {
            if (_paused == value) return;
            _paused = value;
            // The table only holds elements whose Loop is not None, so pausing touches just
            // looping elements; collected elements have already dropped out.
            foreach (var (element, _) in Loops) UpdateLoop(element);
        }
    }
    private static bool _paused;

    private static void OnLoopChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement element) return;
        element.IsVisibleChanged -= OnLoopVisible;
        // Removed before any re-add because ConditionalWeakTable.Add throws on a key that is
        // already present, e.g. when switching Ping to Ripple.
        Loops.Remove(element);
        if ((MotionLoop)e.NewValue != MotionLoop.None)
        {
            element.IsVisibleChanged += OnLoopVisible;
            Loops.Add(element, new object());
            element.RenderTransformOrigin = new Point(0.5, 0.5);
        }
        UpdateLoop(element, restart: true);
    }

    private static void OnLoopVisible(object sender, DependencyPropertyChangedEventArgs e) =>
        UpdateLoop(sender as FrameworkElement);

    // `restart` re-applies the loop even when its running state is unchanged, for when something
    // that feeds its timing or shape changed: the loop kind, `LoopPeriodProperty`, or a first size.
    private static void UpdateLoop(FrameworkElement? element, bool restart = false)
    {
        if (element is null) return;
        var loop = GetLoop(element);
        var shouldRun = loop != MotionLoop.None && element.IsVisible && !Paused && Enabled;
        var running = (bool)element.GetValue(LoopRunningProperty);
        // Skipped when nothing changed, so repeated visibility or pause events don't restart a
        // loop mid-cycle.
        if (shouldRun == running && !restart) return;

        // The loop drives a ScaleTransform set directly as RenderTransform, so any other transform
        // on the element, including a TranslateTransform from Rise or HoverLift, is replaced here;
        // don't combine Loop with those on one element.
        if (element.RenderTransform is not ScaleTransform scale || scale.IsFrozen)
            element.RenderTransform = scale = new ScaleTransform();

        element.SetValue(LoopRunningProperty, shouldRun);
        if (!shouldRun)
        {
            element.BeginAnimation(UIElement.OpacityProperty, null);
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            // A looped element rests invisible when stopped, since its loops all start from or
            // return to zero opacity; only clearing the loop restores full opacity.
            element.Opacity = loop == MotionLoop.None ? 1 : 0;
            return;
        }

        (double period, double from, double to, double opacity, IEasingFunction ease) = loop switch
        {
            MotionLoop.Ping => (2600, 1, 2.8, 0.7, Ease),
            MotionLoop.Ripple => (2700, 0.35, 1.1, 0.7, Ease),
            _ => (2600, 1, 1, 0.6, EaseInOut)
        };
        var customPeriod = GetLoopPeriod(element);
        if (customPeriod > 0) period = customPeriod;
        var begin = TimeSpan.FromMilliseconds(GetLoopDelay(element));
        // Ping finishes its growth and fade at 70% of the period and holds there, leaving a quiet
        // gap before the next pulse; Ripple and Breathe use the whole period.
        var fadeEnd = period * (loop == MotionLoop.Ping ? 0.7 : 1);

        if (loop == MotionLoop.Breathe)
        {
            // The halo grows outward by a fixed 20px whatever the element's size, so small and
            // large dots breathe alike. Until the element has a size, wait for its first
            // `SizeChanged`.
            if (element.ActualWidth <= 0 || element.ActualHeight <= 0)
            {
                // Marked not running so that a later UpdateLoop without restart, such as a
                // visibility change, still gets past the unchanged-state check.
                element.SetValue(LoopRunningProperty, false);
                // Subscribing again on each restart before a size arrives can stack handlers;
                // OnBreatheSized removes only one per call.
                element.SizeChanged += OnBreatheSized;
                return;
            }
            element.Opacity = 0;
            element.BeginAnimation(UIElement.OpacityProperty,
                Animate([(0, 0), (opacity, period * 0.15), (0, period * 0.6), (0, period)], period, ease, begin));
            scale.BeginAnimation(ScaleTransform.ScaleXProperty,
                Animate([(1, 0), (1 + 20 / element.ActualWidth, period * 0.6), (1, period)], period, ease, begin));
            scale.BeginAnimation(ScaleTransform.ScaleYProperty,
                Animate([(1, 0), (1 + 20 / element.ActualHeight, period * 0.6), (1, period)], period, ease, begin));
            return;
        }

        // Set before the animation so there is no flash at full opacity while BeginTime is still
        // counting down the loop delay.
        element.Opacity = 0;
        element.BeginAnimation(UIElement.OpacityProperty,
            Animate([(opacity, 0), (0, fadeEnd), (0, period)], period, ease, begin));
        // One timeline serves both axes, keeping Ping and Ripple uniform in scale.
        var scaleTrack = Animate([(from, 0), (to, fadeEnd), (to, period)], period, ease, begin);
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleTrack);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleTrack);
    }

    private static void OnBreatheSized(object sender, SizeChangedEventArgs e)
    {
        var element = (FrameworkElement)sender;
        // Unsubscribed first so later resizes don't restart the loop; Breathe keeps the scale it
        // computed from the first size.
        element.SizeChanged -= OnBreatheSized;
        UpdateLoop(element, restart: true);
    }

    /// <summary>
    /// Key times are absolute milliseconds within the period, and every frame eases with the same
    /// curve from the frame before it.
    /// </summary>
    private static DoubleAnimationUsingKeyFrames Animate(
        (double value, double atMs)[] frames, double period, IEasingFunction ease, TimeSpan begin)
    {
        var animation = new DoubleAnimationUsingKeyFrames
        {
            Duration = Ms(period),
            RepeatBehavior = RepeatBehavior.Forever,
            BeginTime = begin
        };
        foreach (var (value, atMs) in frames)
            animation.KeyFrames.Add(new EasingDoubleKeyFrame(value, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(atMs)), ease));
        return animation;
    }

    /// <summary>
    /// Frozen easing functions can be shared by every animation across elements and threads without
    /// being copied.
    /// </summary>
    private static T Frozen<T>(T freezable) where T : Freezable
    {
        freezable.Freeze();
        return freezable;
    }
}
