using DormeVel.Core.Imaging;
using DormeVel.Core.Ocr;
using DormeVel.Core.Regions;

namespace DormeVel.Core.Vendors;

/// <summary>
/// Reads an item's details panel in several OCR passes - the frame's own lines, then the panel cut
/// out and read again larger, as it is and flattened - and agrees them into one reading. Every pass
/// is placed in the panel's fractions, so a line a pass read without its value can be found again in
/// the frame and its value read on its own.
/// </summary>
public sealed class DetailsPanelReader
{
    /// <summary>The re-reads of the cut-out panel after the frame's lines.</summary>
    private static readonly (double Zoom, bool Flatten)[] Passes = [(2, false), (2, true)];

    private readonly BgraImage _frame;
    private readonly PixelRect _panel;
    private readonly double _scale;
    private readonly IOcrEngine _ocr;
    private readonly Action<string>? _trace;
    private readonly List<(List<OcrTextLine> Lines, VendorPanelText Read)> _passes;

    private DetailsPanelReader(BgraImage frame, PixelRect panel, double scale, IOcrEngine ocr, Action<string>? trace,
        List<(List<OcrTextLine> Lines, VendorPanelText Read)> passes)
    {
        (_frame, _panel, _scale, _ocr, _trace, _passes) = (frame, panel, scale, ocr, trace, passes);
        Merged = VendorText.Merge(passes.Select(p => p.Read).ToList());
        // Merged lists the cores after the first among its attributes; these names tell them apart.
        CoreNames = passes
            .SelectMany(p => new[] { p.Read.Core }.OfType<VendorRoll>().Concat(p.Read.MoreCores ?? []).Select(c => c.Name)
                .Concat((p.Read.Unread ?? []).Where(u => u.CoreIndex is not null).Select(u => u.Name)))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Every pass agreed, before the item's kind and name are known.</summary>
    public VendorPanelText Merged { get; }

    /// <summary>The rolls any pass read under the panel's core heading, graded on the core scale.</summary>
    public IReadOnlyCollection<string> CoreNames { get; }

    /// <param name="lines">The whole frame's lines; those inside <paramref name="panel"/> are the first pass.</param>
    public static async Task<DetailsPanelReader> ReadAsync(BgraImage frame, IReadOnlyList<OcrTextLine> lines, PixelRect panel,
        double scale, IOcrEngine ocr, Action<string>? trace, CancellationToken cancellationToken)
    {
        var passes = new List<List<OcrTextLine>> { VendorReader.Within(lines, panel, frame) };
        foreach (var (zoom, flatten) in Passes)
        {
            var cell = await VendorReader.ReadCellMappedAsync(frame, panel, scale, ocr, cancellationToken, zoom, flatten);
            // Mapped back to the frame, then placed in the panel as Within places the frame's lines.
            passes.Add(cell.Lines.Select(l => l with { Bounds = InPanel(cell.ToFrame(l.Bounds), panel) }).ToList());
        }
        for (var i = 0; i < passes.Count; i++)
            trace?.Invoke($"panel pass {i}: {VendorReader.Describe(passes[i])}");

        return new DetailsPanelReader(frame, panel, scale, ocr, trace, passes.Select(p => (p, VendorText.ParsePanel(p))).ToList());
    }

    /// <summary>
    /// The passes agreed again for the item's kind and name, which keeps only what it can roll, with
    /// each roll whose value no pass read read on its own. When the kind's core is still missing, a
    /// core named anywhere on the panel has its value read off the picture.
    /// </summary>
    public async Task<VendorPanelText> CompleteAsync(VendorItemKind? kind, string? item, CancellationToken cancellationToken)
    {
        var reads = _passes.Select(p => p.Read).ToList();
        var merged = VendorText.Merge(reads, kind, item);
        var tried = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (_, read) in _passes)
            foreach (var unread in read.Unread ?? [])
            {
                // Another pass may have read it, and each name is read again only once.
                if (VendorText.Has(merged, unread.Name) || !tried.Add(unread.Name)) continue;
                if (await ReadRollAsync(unread, cancellationToken) is not { } roll) continue;
                reads.Add(VendorText.ReadOfRoll(read, unread, roll));
                merged = VendorText.Merge(reads, kind, item);
            }

        // A core line under no heading the passes read is neither a core nor an unread roll; only
        // the picture is asked, as VendorReader does for a row, since it reads no '+'-less text.
        if (VendorReader.IsMissingRolls(kind, merged)
            && _passes.Select(p => VendorText.CoreLabel(p.Lines)).FirstOrDefault(l => l is not null) is { } label
            && !VendorText.Has(merged, label.Text)
            && FromPicture(label.Bounds, label.Text) is { } core)
        {
            reads.Add(new VendorPanelText(null, null, core, [], null));
            merged = VendorText.Merge(reads, kind, item);
        }
        return merged;
    }

    /// <summary>
    /// The value printed left of an unread roll's name: off its glyphs when they read, else by OCR
    /// of its whole line, larger and flattened. Null when nothing is printed there.
    /// </summary>
    private async Task<VendorRoll?> ReadRollAsync(VendorUnreadRoll unread, CancellationToken cancellationToken)
    {
        if (VendorDigits.Cut(_frame, Strip(unread.Label, withName: false)).Count == 0) return null;
        if (FromPicture(unread.Label, unread.Name) is { } roll) return roll;

        var cell = await VendorReader.ReadCellMappedAsync(_frame, Strip(unread.Label, withName: true), _scale, _ocr,
            cancellationToken, zoom: 3, flatten: true);
        _trace?.Invoke($"{unread.Name} flat: {VendorReader.Describe(cell.Lines)}");
        return VendorText.RollOf(string.Join(" ", cell.Lines.OrderBy(l => l.Bounds.X).Select(l => l.Text))) is { } read
            ? read with { Name = unread.Name }
            : null;
    }

    /// <summary>
    /// The roll of the line at <paramref name="label"/> as its glyphs read: the number its '+' opens,
    /// left of the name, or inside a label OCR read whole.
    /// </summary>
    private VendorRoll? FromPicture(NormalizedRect label, string name)
    {
        var box = Strip(label, withName: true);
        var read = VendorDigits.Default.Read(_frame, box);
        _trace?.Invoke($"{name}: picture {box} says {read}");
        return read is null ? null : new VendorRoll(name, read.Value, read.Percent);
    }

    /// <summary>
    /// The line at <paramref name="label"/> from the panel's left edge to the name, or through it,
    /// with 40% of its height above and below, so its glyphs touch no edge.
    /// </summary>
    private PixelRect Strip(NormalizedRect label, bool withName)
    {
        double left = _panel.X + label.X * _panel.Width, top = _panel.Y + label.Y * _panel.Height;
        double height = label.Height * _panel.Height;
        var right = withName ? left + label.Width * _panel.Width : left;
        return VendorReader.Clamp(_frame, _panel.X, top - height * 0.4, right - _panel.X, height * 1.8);
    }

    /// <summary>A box in frame pixels as fractions of the panel.</summary>
    private static NormalizedRect InPanel((double Left, double Top, double Width, double Height) box, PixelRect panel) =>
        new((box.Left - panel.X) / panel.Width, (box.Top - panel.Y) / panel.Height, box.Width / panel.Width, box.Height / panel.Height);
}
