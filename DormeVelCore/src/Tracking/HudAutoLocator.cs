using DormeVel.Core.Imaging;
using DormeVel.Core.Ocr;
using DormeVel.Core.Regions;

namespace DormeVel.Core.Tracking;

/// <summary>The HUD was found on screen: the tracker now watches it in place.</summary>
public sealed class HudLocatedEventArgs(RegionProfile profile, string summary) : EventArgs
{
    public RegionProfile Profile { get; } = profile;
    public string Summary { get; } = summary;
}

/// <summary>
/// Finds the HUD's feeds when the window is not where the preset says it is.
/// Rough OCR over one frame, on a slow timer until all three feeds are seen,
/// then a cheap two-minute check that nothing has moved.
/// <para/>
/// The preset is fitted to the frame's aspect first and kept until that
/// changes: <see cref="HudLocator"/> measures a HUD against its own preset,
/// so it has to start right. The pickup and XP feeds each keep up to
/// <see cref="MaxPlaces"/> boxes they have been seen in.
/// </summary>
public sealed class HudAutoLocator(IOcrEngine ocr, RegionProfile preset, TimeProvider? time = null)
{
    /// <summary>Time between locating steps while any feed is unfound.</summary>
    public static readonly TimeSpan SearchInterval = TimeSpan.FromSeconds(15);

    /// <summary>Time between checks once all three feeds are found.</summary>
    public static readonly TimeSpan CheckInterval = TimeSpan.FromMinutes(2);

    /// <summary>How many different places one feed's box is kept for.</summary>
    public const int MaxPlaces = 3;

    private const int MaxScanWidth = 2560;
    private const int MaxHeights = 30;

    private readonly TimeProvider _time = time ?? TimeProvider.System;
    private readonly IOcrEngine _ocr = ocr;
    private readonly RegionProfile _preset = preset;
    private (int Width, int Height) _size;
    private RegionProfile _fitted = new();
    private RegionProfile? _current;
    private IReadOnlyList<OcrTextLine>? _pickups;
    private IReadOnlyList<OcrTextLine>? _chat;
    private OcrTextLine? _xp;
    private readonly List<NormalizedRect> _pickupPlaces = [];
    private readonly List<NormalizedRect> _xpPlaces = [];
    private readonly Queue<double> _pickupHeights = [];
    private DateTimeOffset _nextScan;

    /// <summary>The profile found so far; null before the first frame.</summary>
    public RegionProfile? Current => _current;

    /// <summary>
    /// Looks for the feeds in one scan frame: the whole screen, resized, as
    /// cheaply as it will still be read. Returns the args when they have
    /// moved, null when nothing has changed; also null between checks.
    /// </summary>
    public async Task<HudLocatedEventArgs?> UpdateAsync(BgraImage frame, CancellationToken cancellationToken = default)
    {
        var now = _time.GetUtcNow();
        var notes = new List<string>();

        // Any change in frame size refits the preset and drops everything found so far, because
        // feeds located for one aspect do not carry over to another.
        if ((frame.Width, frame.Height) != _size)
        {
            _size = (frame.Width, frame.Height);
            _fitted = HudLocator.FitToAspect(_preset, frame.Width, frame.Height);
            _pickups = _chat = null;
            _xp = null;
            _pickupHeights.Clear();
            Seed(_pickupPlaces, Pickups(_fitted));
            // Also seed the place the pickups take when the chat hides them.
            if (_pickupPlaces.Count > 0)
            {
                // Places[0] is the preset's own pickup box, so the chat-hidden place is derived
                // from it and not from a place added later.
                _pickupPlaces.Add(HudLocator.ChatHiddenPickups(_pickupPlaces[0]));
            }
            Seed(_xpPlaces, Xp(_fitted));
            _current = null;
            _nextScan = now; // a new window: look straight away
            notes.Add($"fitted to {frame.Width}x{frame.Height}");
        }

        if (now >= _nextScan)
        {
            // On a very wide screen a full frame is more pixels than locating
            // needs: scale it down to MaxScanWidth.
            var scan = frame.Width > MaxScanWidth ? ImageOps.Resize(frame, MaxScanWidth / (double)frame.Width) : frame;
            // Each scan reads the scaled frame, but Locate below is given the full frame's size,
            // so the found boxes are taken as relative to the whole screen.
            var found = HudLocator.Find(await _ocr.RecognizeLinesAsync(scan, cancellationToken));
            if (found.Pickups is { } pickups)
            {
                _pickups = pickups;
                foreach (var line in pickups)
                {
                    _pickupHeights.Enqueue(line.Bounds.Height);
                }
                // Keeps only the 30 most recent pickup line heights, so the HUD scale follows what
                // has been seen lately and old windows fade out.
                while (_pickupHeights.Count > MaxHeights)
                {
                    _pickupHeights.Dequeue();
                }
                notes.Add($"pickups ({pickups.Count} line(s))");
            }
            if (found.Chat is { } chat)
            {
                _chat = chat;
                notes.Add($"chat ({chat.Count} line(s))");
            }
            if (found.Xp is { } xp)
            {
                _xp = xp;
                notes.Add("XP");
            }
            // The slow check starts only once all three feeds have been seen at some point since
            // the last refit; a feed not found on a later scan keeps its earlier lines.
            _nextScan = now + (_pickups is not null && _chat is not null && _xp is not null ? CheckInterval : SearchInterval);
            // The size note is added only when this scan found something, so a scan that finds
            // nothing adds no note and returns null below.
            if (found.Pickups is not null || found.Chat is not null || found.Xp is not null)
            {
                notes.Add($"HUD size {HudLocator.Scale(_pickupHeights):0.##}x");
            }
        }

        // No note means neither a refit nor a scan happened this call, so the layout cannot have
        // changed.
        if (notes.Count == 0)
        {
            return null;
        }
        var located = HudLocator.Locate(_fitted, new HudLocator.Found(_pickups, _chat, _xp), HudLocator.Scale(_pickupHeights), frame.Width, frame.Height);
        var profile = Settle(located);
        // Compares the regions in order, so the same boxes listed in another order still count as
        // a change and are reported.
        if (_current is not null && profile.Regions.SequenceEqual(_current.Regions))
        {
            return null;
        }
        _current = profile;
        return new HudLocatedEventArgs(profile, $"Found {string.Join(", ", notes)}: {Describe(profile)}");
    }

    private static OcrRegion? Pickups(RegionProfile profile) => profile.Regions.FirstOrDefault(
        r => r.Kind == RegionValueKind.Feed && r.Feed == FeedType.Notifications);

    private static OcrRegion? Xp(RegionProfile profile) => profile.Regions.FirstOrDefault(
        r => r.Kind == RegionValueKind.Integer && r.Fraction);

    private static void Seed(List<NormalizedRect> places, OcrRegion? region)
    {
        places.Clear();
        if (region is null)
        {
            return;
        }
        places.Add(region.Bounds);
        places.AddRange(region.AlsoAt ?? []);
    }

    private RegionProfile Settle(RegionProfile located) => located with
    {
        Regions = located.Regions.Select(Settle).ToList(),
    };

    /// <summary>
    /// One located region as it goes into the profile: pickups and XP get
    /// their kept places; the chat keeps its previous box while that is about
    /// the same size and still holds the newest line seen.
    /// </summary>
    private OcrRegion Settle(OcrRegion region)
    {
        var previous = _current?.Regions.FirstOrDefault(r => r.Name == region.Name);
        if (region.Kind == RegionValueKind.Feed && region.Feed == FeedType.Notifications)
        {
            return Places(region, _pickups, _pickupPlaces);
        }
        if (region.Kind == RegionValueKind.Integer && region.Fraction)
        {
            // XP is a single line, so it is wrapped in a one-item list and goes through the same
            // place matching as the pickups.
            return Places(region, _xp is not null ? new SingleItemList<OcrTextLine>(_xp) : null, _xpPlaces);
        }
        var lines = region.Kind == RegionValueKind.Feed && region.Feed == FeedType.Chat ? _chat : null;
        // The chat keeps its previous box only when it was seen; with no chat lines the newly
        // located box is used.
        if (previous is null || lines is null || previous.Bounds == region.Bounds)
        {
            return region;
        }
        // Both sides must be within 20% of each other; for example heights of 0.10 and 0.115 give
        // 1.15 and keep the previous box, while 0.10 and 0.13 give 1.3 and take the new one.
        if (Ratio(previous.Bounds.Height, region.Bounds.Height) < 1.2
            && Ratio(previous.Bounds.Width, region.Bounds.Width) < 1.2
            && Contains(previous.Bounds, HudLocator.Newest(lines).Bounds))
        {
            return previous;
        }
        return region;
    }

    /// <summary>
    /// The feed's place to use in the profile: a kept place that holds the
    /// newest line seen is used again; otherwise the located box becomes a
    /// new place, up to <see cref="MaxPlaces"/> of them. With nothing seen
    /// this time, the last places stand.
    /// </summary>
    private static OcrRegion Places(OcrRegion region, IReadOnlyList<OcrTextLine>? lines, List<NormalizedRect> places)
    {
        // Stays 0 when nothing was seen, so the first kept place is used, which is the preset's
        // box after a refit.
        var at = 0;
        if (lines is not null && lines.Count > 0)
        {
            var newest = HudLocator.Newest(lines).Bounds;
            at = places.FindIndex(place => Contains(place, newest));
            // The newest line is in none of the kept places, so the located box is added as a new
            // one.
            if (at < 0)
            {
                // The window was resized and restyled elsewhere: everything
                // seen before is a different window now.
                if (places.Count > 0 && Ratio(places[0].Height, region.Bounds.Height) > 1.2)
                {
                    places.Clear();
                }
                places.Add(region.Bounds);
                // At most MaxPlaces are kept; the oldest place is dropped first, which after a
                // refit is the preset's own box.
                if (places.Count > MaxPlaces)
                {
                    places.RemoveAt(0);
                }
                at = places.Count - 1;
            }
        }
        if (places.Count == 0)
        {
            return region;
        }
        // Every other kept place goes into AlsoAt so the feed can still be read there when it
        // moves back.
        var also = places.Where((_, i) => i != at).ToList();
        return region with
        {
            Bounds = places[at],
            AlsoAt = also.Count > 0 ? also : null,
        };
    }

    /// <summary>The ratio between two measurements; large either way round.</summary>
    private static double Ratio(double a, double b) =>
        a <= 0 || b <= 0 ? double.MaxValue : Math.Max(a, b) / Math.Min(a, b);

    /// <summary>Whether <paramref name="inner"/> lies inside <paramref name="outer"/>.</summary>
    private static bool Contains(NormalizedRect outer, NormalizedRect inner) => inner.X >= outer.X && inner.Y >= outer.Y
        && inner.X + inner.Width <= outer.X + outer.Width
        && inner.Y + inner.Height <= outer.Y + outer.Height;

    private static string Describe(RegionProfile profile) => string.Join("; ",
        profile.Regions.Select(r => $"{r.Name} {Box(r.Bounds)}" + (r.AlsoAt is { Count: > 0 } also ? $" (also {string.Join(", ", also.Select(Box))})" : "")));

    private static string Box(NormalizedRect b) =>
        $"{b.X:0.000},{b.Y:0.000} {b.Width:0.000}x{b.Height:0.000}";
}

/// <summary>One region's reading for a screenshot.</summary>
/// <param name="Region">The region that was read.</param>
/// <param name="Text">The recognized text.</param>
/// <param name="Number">The parsed number, or null when unparseable or skipped (see Error).</param>
/// <param name="Processed">The exact image handed to OCR.</param>
/// <param name="Error">Why the number is null, when it should be: a pickup line without a count, for example.</param>
/// <param name="Total">The us/them count, when the region reports one.</param>
public sealed record RegionReading(OcrRegion Region, string Text, long? Number, BgraImage Processed, string? Error = null, long? Total = null)
{
    public string Name => Region.Name;
}
