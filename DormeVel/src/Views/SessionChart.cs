/*
 * Draws one session's samples as a step curve over a gradient fill. Values are scaled so the
 * lowest and highest fill the plot height, and time runs from zero to the session duration. Every
 * dependency property is registered with AffectsRender, so any change redraws the chart through
 * OnRender. With axes shown, a three-line grid, value labels and start and end clock times frame
 * the plot. Mouse movement then stores a hover point, which OnRender hands to DrawHover for a
 * cursor and tooltip. Reveal clips the curve to a left fraction of the plot, and PlayReveal
 * animates it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using DormeVel.Core.Sessions;
using DormeVel.Services;

namespace DormeVel.Views;

/// <summary>A session value over time: an area+line curve with optional axes, or a bare
/// sparkline when <see cref="ShowAxes"/> is false.</summary>
public sealed class SessionChart : FrameworkElement
{
    /// <summary>
    /// DrawHover's early break and the step path both read this list as ordered by OffsetSeconds,
    /// with the last item as the furthest point.
    /// </summary>
    public static readonly DependencyProperty SamplesProperty =
        DependencyProperty.Register(nameof(Samples), typeof(IReadOnlyList<SessionSample>), typeof(SessionChart),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty DurationSecondsProperty =
        DependencyProperty.Register(nameof(DurationSeconds), typeof(double), typeof(SessionChart),
            new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty StartedAtProperty =
        DependencyProperty.Register(nameof(StartedAt), typeof(DateTimeOffset), typeof(SessionChart),
            new FrameworkPropertyMetadata(default(DateTimeOffset), FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ShowAxesProperty =
        DependencyProperty.Register(nameof(ShowAxes), typeof(bool), typeof(SessionChart),
            new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>0..1: the prefix of each series left visible, with the plot's right edge as
    /// "now" — an open session's chart fills in as it records. Animated on first open only.</summary>
    public static readonly DependencyProperty RevealProperty =
        DependencyProperty.Register(nameof(Reveal), typeof(double), typeof(SessionChart),
            new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>Sweep the reveal from nothing to fully recorded — a brief one-off on opening
    /// the session page, so it never replays for a rebuild or a live refresh.</summary>
    public void PlayReveal(double delayMs = 350)
    {
        // When Motion.Enabled is false, Reveal keeps its current value (1 by default), so the
        // chart shows in full at once.
        if (Motion.Enabled)
            BeginAnimation(RevealProperty, Motion.FromTo(0, 1, 1400, delayMs));
    }

    private const double AxisWidth = 76;  // y labels
    private const double AxisHeight = 18; // x labels

    // The series colour — AccentBrush — without reading the theme per render.
    private static readonly Color AccentColor = Color.FromRgb(0xFF, 0x7A, 0x1A);
    /// <summary>
    /// Pens and brushes are frozen once and shared by every instance, so they cannot be modified
    /// afterwards.
    /// </summary>
    private static readonly Pen LinePen = Frozen(new Pen(Frozen(new SolidColorBrush(AccentColor)), 2) { LineJoin = PenLineJoin.Round });
    private static readonly Pen GridPen = Frozen(new Pen(Frozen(new SolidColorBrush(Color.FromArgb(0x14, 0xFF, 0xFF, 0xFF))), 1));
    private static readonly Pen CursorPen = Frozen(new Pen(Frozen(new SolidColorBrush(Color.FromArgb(0x66, 0xFF, 0xFF, 0xFF))), 1));
    private static readonly Brush AxisText = Frozen(new SolidColorBrush(Color.FromRgb(0x8A, 0x90, 0x99)));
    private static readonly Brush TipBackground = Frozen(new SolidColorBrush(Color.FromRgb(0x1B, 0x1F, 0x26)));
    private static readonly Brush Area = Frozen(new LinearGradientBrush(
        Color.FromArgb(0x55, 0xFF, 0x7A, 0x1A), Color.FromArgb(0x00, 0xFF, 0x7A, 0x1A), 90));

    /// <summary>
    /// Last pointer position in element coordinates, stored only while axes are shown and cleared
    /// when the mouse leaves.
    /// </summary>
    private Point? _hover;

    public SessionChart() => ClipToBounds = true;

    public IReadOnlyList<SessionSample>? Samples
    {
        get => (IReadOnlyList<SessionSample>?)GetValue(SamplesProperty);
        set => SetValue(SamplesProperty, value);
    }

    /// <summary>The session's X extent in seconds — the plot's right edge — so a checkpoint-less
    /// (or cut-short) series still is spread across the whole x axis rather than the time it
    /// logged.</summary>
    public double DurationSeconds
    {
        get => (double)GetValue(DurationSecondsProperty);
        set => SetValue(DurationSecondsProperty, value);
    }

    /// <summary>Wall-clock start for the x axis and the hover time.</summary>
    public DateTimeOffset StartedAt
    {
        get => (DateTimeOffset)GetValue(StartedAtProperty);
        set => SetValue(StartedAtProperty, value);
    }

    public bool ShowAxes
    {
        get => (bool)GetValue(ShowAxesProperty);
        set => SetValue(ShowAxesProperty, value);
    }

    public double Reveal
    {
        get => (double)GetValue(RevealProperty);
        set => SetValue(RevealProperty, value);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // Sparklines ignore the pointer, so no hover point is stored and no redraw is requested.
        if (!ShowAxes)
            return;
        _hover = e.GetPosition(this);
        // _hover is a plain field, not a dependency property, so the redraw has to be requested
        // explicitly.
        InvalidateVisual();
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        _hover = null;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize)); // hit area for hover
        var axes = ShowAxes;
        var samples = Samples;
        // Only the hit area is drawn when there are no samples or the element is too small: with
        // axes the width must exceed 86 and the height 40, without them both must exceed 10.
        if (samples == null || samples.Count < 1 || ActualWidth <= (axes ? AxisWidth : 0) + 10 ||
            ActualHeight <= (axes ? AxisHeight + 12 : 0) + 10)
            return;
        // With axes, the plot leaves 76 on the left for value labels, 6 above, and 30 below the
        // top margin for time labels; a sparkline spans the full width below a 3-unit top margin.
        var plot = axes
            ? new Rect(AxisWidth, 6, ActualWidth - AxisWidth - 6, ActualHeight - AxisHeight - 12)
            : new Rect(0, 3, ActualWidth, ActualHeight - 3);
        // The larger of the set duration and the last offset keeps every sample on the axis: a
        // duration of 3600 with a last sample at 3700 scales to 3700.
        var duration = Math.Max(DurationSeconds, samples[^1].OffsetSeconds);

        var min = samples.Min(s => s.Value);
        var max = samples.Max(s => s.Value);
        // A flat series would make max - min zero inside ToY; widening the range by 1 each way
        // draws it at mid-height, so all-50 values give a range of 49..51.
        if (min == max)
        {
            min -= 1;
            max += 1;
        }

        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;

        // ToX maps 0..duration across the plot width; ToY maps min..max from bottom to top,
        // inverted because WPF's y grows downward.
        double ToX(double seconds) => plot.Left + seconds / duration * plot.Width;
        double ToY(long value) => plot.Bottom - (double)(value - min) / (max - min) * plot.Height;

        if (axes)
        {
            // Labels use Format.Compact when the range is at least 5% of the larger magnitude, and
            // rounded Format.Number otherwise: 1000..1040 gives 40, below 52, so Number is used.
            var fractional = max - min >= 0.05 * Math.Max(Math.Abs(max), Math.Abs(min));
            foreach (var t in new[] { 0.0, 0.5, 1.0 })
            {
                var y = plot.Bottom - t * plot.Height;
                dc.DrawLine(GridPen, new Point(plot.Left, y), new Point(plot.Right, y));
                var value = min + t * (max - min);
                var label = Text(fractional ? Format.Compact(value) : Format.Number((long)Math.Round(value)), dpi);
                dc.DrawText(label, new Point(plot.Left - label.Width - 8, y - label.Height / 2));
            }

            // The x axis labels only its two ends, the local start time and start plus duration,
            // as HH:mm.
            var start = Text(StartedAt.ToLocalTime().ToString("HH:mm", CultureInfo.CurrentCulture), dpi);
            dc.DrawText(start, new Point(plot.Left, plot.Bottom + 4));
            var end = Text((StartedAt.AddSeconds(duration)).ToLocalTime().ToString("HH:mm", CultureInfo.CurrentCulture), dpi);
            dc.DrawText(end, new Point(plot.Right - end.Width, plot.Bottom + 4));
        }

        // At a Reveal of 0 only the axes are drawn.
        var reveal = Math.Clamp(Reveal, 0, 1);
        if (reveal <= 0)
            return;
        // The axes are drawn before this clip, so they are never hidden. With left 76, width 400
        // and reveal 0.5, the clip is 277 wide.
        dc.PushClip(new RectangleGeometry(new Rect(0, 0, plot.Left + plot.Width * reveal + 1, ActualHeight)));

        // Line and area are built in one pass from the same points; the area is a closed, filled
        // figure with unstroked segments, so only LinePen outlines the curve.
        var line = new StreamGeometry();
        var area = new StreamGeometry();
        using (var lc = line.Open())
        using (var ac = area.Open())
        {
            var first = new Point(ToX(samples[0].OffsetSeconds), ToY(samples[0].Value));
            lc.BeginFigure(first, false, false);
            // The area starts at the plot bottom below the first sample, so its fill reaches the
            // baseline.
            ac.BeginFigure(new Point(first.X, plot.Bottom), true, true);
            ac.LineTo(first, false, false);
            // Each value holds until the next sample's time: values 10 at 0 s and 20 at 60 s draw
            // flat at 10 up to 60 s, then rise vertically to 20.
            for (var i = 1; i < samples.Count; i++)
            {
                var px = ToX(samples[i].OffsetSeconds);
                var prev = ToY(samples[i - 1].Value);
                var current = ToY(samples[i].Value);
                lc.LineTo(new Point(px, prev), true, true); // step: hold, then jump
                lc.LineTo(new Point(px, current), true, true);
                ac.LineTo(new Point(px, prev), false, false);
                ac.LineTo(new Point(px, current), false, false);
            }
            // The last value is held out to the right edge, then the area drops to the bottom and
            // closes back to its start.
            var lastY = ToY(samples[^1].Value);
            lc.LineTo(new Point(plot.Right, lastY), true, true);
            ac.LineTo(new Point(plot.Right, lastY), false, false);
            ac.LineTo(new Point(plot.Right, plot.Bottom), false, false);
        }

        line.Freeze();
        area.Freeze();
        dc.DrawGeometry(Area, null, area);
        dc.DrawGeometry(null, LinePen, line);
        // Popping the clip lets the hover overlay draw over the whole plot.
        dc.Pop();

        // The hover shows only with axes, after the reveal completes, while the pointer lies
        // horizontally inside the plot.
        if (axes && reveal >= 1 && _hover is { } hover && hover.X >= plot.Left && hover.X <= plot.Right)
            DrawHover(dc, plot, samples, duration, hover.X, ToY, dpi);
    }

    private void DrawHover(DrawingContext dc, Rect plot, IReadOnlyList<SessionSample> samples, double duration,
        double x, Func<long, double> toY, double dpi)
    {
        var seconds = (x - plot.Left) / plot.Width * duration;
        // The scan keeps the last sample whose offset is not past the pointer's time, matching the
        // held step, and falls back to sample 0 before the first offset: samples at 0, 60 and 120
        // with a hover at 90 s pick the one at 60.
        var sample = samples[0];
        foreach (var s in samples)
        {
            if (s.OffsetSeconds > seconds)
                break;
            sample = s;
        }

        dc.DrawLine(CursorPen, new Point(x, plot.Top), new Point(x, plot.Bottom));
        dc.DrawEllipse(Brushes.White, LinePen, new Point(x, toY(sample.Value)), 3.5, 3.5);

        // The tooltip shows the pointer's own time, not the chosen sample's offset.
        var time = StartedAt.AddSeconds(seconds).ToLocalTime().ToString("HH:mm:ss", CultureInfo.CurrentCulture);
        var text = new FormattedText(Format.Number(sample.Value) + "   " + time,
            CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 11d, Brushes.White, dpi);
        // The box opens 8 right of the cursor but is pulled left so its right edge, text width
        // plus 12 wide, never passes plot.Right.
        var box = new Rect(Math.Min(x + 8, plot.Right - text.Width - 12), plot.Top, text.Width + 12, text.Height + 6);
        dc.DrawRoundedRectangle(TipBackground, GridPen, box, 3, 3);
        dc.DrawText(text, new Point(box.X + 6, box.Y + 3));
    }

    private static FormattedText Text(string text, double dpi) => new(text, CultureInfo.CurrentUICulture,
        FlowDirection.LeftToRight, new Typeface("Segoe UI"), 10.5, AxisText, dpi);

    private static T Frozen<T>(T freezable) where T : Freezable
    {
        freezable.Freeze();
        return freezable;
    }
}
