using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using DormeVel.Core.Regions;

namespace DormeVel.ViewModels;

/// <summary>
/// One box on the Screen areas page, as the player edits it. What the page doesn't edit (the
/// fraction flag, the other places, the rest of the preprocessing) is kept from the region it came
/// from.
/// </summary>
public sealed partial class EditableRegion : ObservableObject
{
    private OcrRegion _source = new("", RegionValueKind.Integer);

    [ObservableProperty] public partial string Name { get; set; } = "";

    /// <summary>True for a number; false for a feed.</summary>
    [ObservableProperty] public partial bool IsNumber { get; set; }

    /// <summary>The resize factor the crop gets before OCR.</summary>
    [ObservableProperty] public partial double Scale { get; set; } = 1;

    /// <summary>Which feed a feed box shows.</summary>
    [ObservableProperty] public partial FeedType? Feed { get; set; }

    public double X { get; private set; }
    public double Y { get; private set; }
    public double Width { get; private set; }
    public double Height { get; private set; }

    /// <summary>Raised on any change.</summary>
    public event EventHandler? Edited;

    /// <summary>Places the box, in fractions of the screenshot.</summary>
    public void SetBounds(double x, double y, double width, double height)
    {
        (X, Y, Width, Height) = (x, y, width, height);
        OnPropertyChanged(string.Empty);
    }

    public static EditableRegion From(OcrRegion region)
    {
        var editable = new EditableRegion
        {
            _source = region,
            Name = region.Name,
            IsNumber = region.Kind == RegionValueKind.Integer,
            Scale = region.Preprocess.Scale,
            Feed = region.Feed,
        };
        editable.SetBounds(region.Bounds.X, region.Bounds.Y, region.Bounds.Width, region.Bounds.Height);
        return editable;
    }

    public OcrRegion ToRegion() => _source with
    {
        Name = Name,
        Kind = IsNumber ? RegionValueKind.Integer : RegionValueKind.Feed,
        Feed = IsNumber ? null : Feed ?? FeedType.Notifications,
        Bounds = new NormalizedRect(X, Y, Width, Height),
        Preprocess = _source.Preprocess with { Scale = Scale },
    };

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        Edited?.Invoke(this, EventArgs.Empty);
    }
}
