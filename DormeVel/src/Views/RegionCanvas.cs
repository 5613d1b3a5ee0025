using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DormeVel.ViewModels;

namespace DormeVel.Views;

/// <summary>
/// The Screen areas editor's picture: the screenshot with each area's box over it. Click a box to
/// select it, drag it to move it, drag a corner of the selected box to resize it, and drag on empty
/// picture to draw a new one. The wheel zooms around the pointer and the right or middle button pans.
/// </summary>
public sealed class RegionCanvas : FrameworkElement
{
    public static readonly DependencyProperty ImageProperty =
        DependencyProperty.Register(nameof(Image), typeof(BitmapSource), typeof(RegionCanvas),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, (d, _) => ((RegionCanvas)d).ResetView()));

    public static readonly DependencyProperty RegionsProperty =
        DependencyProperty.Register(nameof(Regions), typeof(IEnumerable), typeof(RegionCanvas),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, OnRegionsChanged));

    public static readonly DependencyProperty SelectedProperty =
        DependencyProperty.Register(nameof(Selected), typeof(EditableRegion), typeof(RegionCanvas),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    // Handles are this many pixels across on screen, whatever the zoom.
    private const double Handle = 8;
    // A drag shorter than this on screen is a click, and draws nothing.
    private const double MinDrag = 4;

    private static readonly Pen BoxPen = Frozen(new Pen(Frozen(new SolidColorBrush(Color.FromArgb(0xCC, 0xFF, 0xFF, 0xFF))), 1));
    private static readonly Pen SelectedPen = Frozen(new Pen(Frozen(new SolidColorBrush(Color.FromRgb(0xFF, 0x7A, 0x1A))), 2));
    private static readonly Pen DrawPen = Frozen(new Pen(Frozen(new SolidColorBrush(Color.FromRgb(0xFF, 0x7A, 0x1A))), 1) { DashStyle = DashStyles.Dash });
    private static readonly Brush HandleFill = Frozen(new SolidColorBrush(Color.FromRgb(0xFF, 0x7A, 0x1A)));
    private static readonly Brush LabelBackground = Frozen(new SolidColorBrush(Color.FromArgb(0xB0, 0x00, 0x00, 0x00)));

    private readonly List<EditableRegion> _watched = [];

    // The view: screen = picture pixel × _scale + _offset. Until the user zooms or pans, it fits the
    // picture to the control.
    private double _scale = 1;
    private Vector _offset;
    private bool _userView;

    private enum Drag { None, Move, Resize, Draw, Pan }
    private Drag _drag;
    private Point _dragStart;
    private Rect _dragBox;          // the box's fractions when the drag started
    private Point _anchor;          // the corner opposite the one being dragged, in fractions
    private Rect? _drawing;         // the box being drawn, in fractions

    public RegionCanvas() => ClipToBounds = true;

    /// <summary>Raised when a new box has been drawn, in fractions of the screenshot.</summary>
    public event EventHandler<Rect>? RegionDrawn;

    public BitmapSource? Image
    {
        get => (BitmapSource?)GetValue(ImageProperty);
        set => SetValue(ImageProperty, value);
    }

    public IEnumerable? Regions
    {
        get => (IEnumerable?)GetValue(RegionsProperty);
        set => SetValue(RegionsProperty, value);
    }

    public EditableRegion? Selected
    {
        get => (EditableRegion?)GetValue(SelectedProperty);
        set => SetValue(SelectedProperty, value);
    }

    /// <summary>Fits the whole screenshot in view again.</summary>
    public void ResetView()
    {
        _userView = false;
        InvalidateVisual();
    }

    private static void OnRegionsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var canvas = (RegionCanvas)d;
        if (e.OldValue is INotifyCollectionChanged old) old.CollectionChanged -= canvas.OnCollectionChanged;
        if (e.NewValue is INotifyCollectionChanged added) added.CollectionChanged += canvas.OnCollectionChanged;
        canvas.Watch();
    }

    private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        Watch();
        InvalidateVisual();
    }

    /// <summary>Redraws when any box changes, whoever changed it.</summary>
    private void Watch()
    {
        foreach (var region in _watched) region.PropertyChanged -= OnRegionChanged;
        _watched.Clear();
        _watched.AddRange(Boxes());
        foreach (var region in _watched) region.PropertyChanged += OnRegionChanged;
    }

    private void OnRegionChanged(object? sender, PropertyChangedEventArgs e) => InvalidateVisual();

    private IEnumerable<EditableRegion> Boxes() => Regions?.OfType<EditableRegion>() ?? [];

    private void Fit()
    {
        if (_userView || Image is not { } image || image.PixelWidth == 0 || image.PixelHeight == 0) return;
        _scale = Math.Min(ActualWidth / image.PixelWidth, ActualHeight / image.PixelHeight);
        _offset = new Vector((ActualWidth - image.PixelWidth * _scale) / 2, (ActualHeight - image.PixelHeight * _scale) / 2);
    }

    /// <summary>A box in fractions of the screenshot, placed on screen.</summary>
    private Rect ToScreen(Rect fractions)
    {
        var image = Image!;
        return new Rect(
            fractions.X * image.PixelWidth * _scale + _offset.X,
            fractions.Y * image.PixelHeight * _scale + _offset.Y,
            fractions.Width * image.PixelWidth * _scale,
            fractions.Height * image.PixelHeight * _scale);
    }

    /// <summary>A point on screen, in fractions of the screenshot.</summary>
    private Point ToFraction(Point screen)
    {
        var image = Image!;
        return new Point(
            (screen.X - _offset.X) / (image.PixelWidth * _scale),
            (screen.Y - _offset.Y) / (image.PixelHeight * _scale));
    }

    private static Rect Bounds(EditableRegion region) => new(region.X, region.Y, region.Width, region.Height);

    private static Rect Corners(Point a, Point b) =>
        new(Clamp(Math.Min(a.X, b.X)), Clamp(Math.Min(a.Y, b.Y)),
            Clamp(Math.Max(a.X, b.X)) - Clamp(Math.Min(a.X, b.X)), Clamp(Math.Max(a.Y, b.Y)) - Clamp(Math.Min(a.Y, b.Y)));

    private static double Clamp(double value) => Math.Clamp(value, 0, 1);

    private static IEnumerable<Point> CornersOf(Rect box) => [box.TopLeft, box.TopRight, box.BottomLeft, box.BottomRight];

    protected override void OnRender(DrawingContext dc)
    {
        // The background takes the mouse everywhere, picture or not.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        if (Image is not { } image) return;

        Fit();
        dc.DrawImage(image, ToScreen(new Rect(0, 0, 1, 1)));

        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        foreach (var region in Boxes())
        {
            var box = ToScreen(Bounds(region));
            var selected = ReferenceEquals(region, Selected);
            dc.DrawRectangle(null, selected ? SelectedPen : BoxPen, box);

            var label = new FormattedText(region.Name, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI"), 11, Brushes.White, dpi);
            var at = new Point(box.X, Math.Max(0, box.Y - label.Height - 2));
            dc.DrawRectangle(LabelBackground, null, new Rect(at.X, at.Y, label.Width + 6, label.Height));
            dc.DrawText(label, new Point(at.X + 3, at.Y));

            if (selected)
            {
                foreach (var corner in CornersOf(box))
                    dc.DrawRectangle(HandleFill, null, new Rect(corner.X - Handle / 2, corner.Y - Handle / 2, Handle, Handle));
            }
        }

        if (_drawing is { } drawing)
            dc.DrawRectangle(null, DrawPen, ToScreen(drawing));
    }

    /// <summary>The corner of the selected box under the pointer, if any.</summary>
    private Point? CornerAt(Point screen)
    {
        if (Selected is not { } selected) return null;
        var box = Bounds(selected);
        foreach (var corner in CornersOf(box))
        {
            var onScreen = ToScreen(new Rect(corner, corner)).TopLeft;
            if (Math.Abs(onScreen.X - screen.X) <= Handle && Math.Abs(onScreen.Y - screen.Y) <= Handle)
                return corner;
        }
        return null;
    }

    /// <summary>The box under the pointer: the selected one first, then the topmost.</summary>
    private EditableRegion? BoxAt(Point screen)
    {
        if (Selected is { } selected && ToScreen(Bounds(selected)).Contains(screen)) return selected;
        return Boxes().LastOrDefault(r => ToScreen(Bounds(r)).Contains(screen));
    }

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        base.OnMouseDown(e);
        if (Image is null) return;
        var point = e.GetPosition(this);

        if (e.ChangedButton is MouseButton.Right or MouseButton.Middle)
        {
            Fit();
            _userView = true;
            Start(Drag.Pan, point);
        }
        else if (e.ChangedButton == MouseButton.Left)
        {
            if (CornerAt(point) is { } corner)
            {
                var box = Bounds(Selected!);
                // The opposite corner stays put while the dragged one follows the pointer.
                _anchor = new Point(corner.X == box.Left ? box.Right : box.Left, corner.Y == box.Top ? box.Bottom : box.Top);
                Start(Drag.Resize, point);
            }
            else if (BoxAt(point) is { } region)
            {
                Selected = region;
                _dragBox = Bounds(region);
                Start(Drag.Move, point);
            }
            else
            {
                Start(Drag.Draw, point);
            }
        }
        e.Handled = true;
    }

    private void Start(Drag drag, Point point)
    {
        _drag = drag;
        _dragStart = point;
        CaptureMouse();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (Image is null) return;
        var point = e.GetPosition(this);

        switch (_drag)
        {
            case Drag.Pan:
                _offset += point - _dragStart;
                _dragStart = point;
                InvalidateVisual();
                break;
            case Drag.Move when Selected is { } region:
                var moved = ToFraction(point) - ToFraction(_dragStart);
                region.SetBounds(
                    Math.Clamp(_dragBox.X + moved.X, 0, 1 - _dragBox.Width),
                    Math.Clamp(_dragBox.Y + moved.Y, 0, 1 - _dragBox.Height),
                    _dragBox.Width, _dragBox.Height);
                break;
            case Drag.Resize when Selected is { } region:
                var resized = Corners(_anchor, ToFraction(point));
                region.SetBounds(resized.X, resized.Y, resized.Width, resized.Height);
                break;
            case Drag.Draw:
                _drawing = (point - _dragStart).Length < MinDrag ? null : Corners(ToFraction(_dragStart), ToFraction(point));
                InvalidateVisual();
                break;
            default:
                Cursor = CornerAt(point) is { } ? Cursors.SizeNWSE : BoxAt(point) is { } ? Cursors.SizeAll : Cursors.Cross;
                break;
        }
    }

    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        base.OnMouseUp(e);
        var drawn = _drag == Drag.Draw ? _drawing : null;
        _drag = Drag.None;
        _drawing = null;
        ReleaseMouseCapture();
        InvalidateVisual();
        if (drawn is { Width: > 0, Height: > 0 } box)
            RegionDrawn?.Invoke(this, box);
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        base.OnMouseWheel(e);
        if (Image is null) return;
        Fit();
        _userView = true;
        // Zoom around the pointer: the picture pixel under it stays under it.
        var point = e.GetPosition(this);
        var factor = e.Delta > 0 ? 1.2 : 1 / 1.2;
        var scale = Math.Clamp(_scale * factor, 0.05, 40);
        _offset = (Vector)point - ((Vector)point - _offset) * (scale / _scale);
        _scale = scale;
        InvalidateVisual();
        e.Handled = true;
    }

    /// <summary>
    /// Frozen brushes and pens can be shared as statics across instances and threads.
    /// </summary>
    private static T Frozen<T>(T freezable) where T : Freezable
    {
        freezable.Freeze();
        return freezable;
    }
}
