using DormeVel.Core.Imaging;
using DormeVel.Core.Ocr;
using DormeVel.Core.Vendors;

namespace DormeVel.Core.Rolls;

/// <summary>
/// Reads the vendor's item details panel out of a full game frame and grades it: it finds the panel, reads the
/// details in it, completes them for the item's kind, then grades the rolls.
/// </summary>
public sealed class RollReader
{
    /// <summary>Reports what was found, for the caller's log. Null reports nothing.</summary>
    public Action<string>? Trace { get; init; }

    public async Task<RollCheck?> ReadAsync(BgraImage frame, IOcrEngine ocr, CancellationToken cancellationToken = default)
    {
        var lines = await ocr.RecognizeLinesAsync(frame, cancellationToken);
        // No panel in the frame means nothing to grade, so the read ends before any further text
        // recognition.
        if (ItemPanelLocator.Find(lines, frame.Width, frame.Height) is not (var panel, var scale))
        {
            return null;
        }

        Trace?.Invoke($"panel at {panel}, scale {scale:0.00}");
        var reader = await DetailsPanelReader.ReadAsync(frame, lines, panel, scale, ocr, Trace, cancellationToken);
        var first = reader.Merged;
        var catalog = VendorCatalog.Default;
        var known = first.Name is { } n ? catalog.FindItem(n) : null;
        var itemName = known?.Name ?? first.Name;

        // An item the catalog does not know names no kind, so ask the highlighted vendor row. A row the catalog
        // knows replaces the details' name; an unknown one only fills a name the details could not read.
        if (known is null && await HighlightedRowAsync(frame, lines, ocr, cancellationToken) is { } row)
        {
            // The highlighted row is only consulted when the details name is unknown to the
            // catalog.
            Trace?.Invoke($"highlighted row: {row.Name}{(row.Known ? "" : " (not in the catalog)")}");
            if (row.Known || itemName is null)
            {
                itemName = row.Name;
                known = catalog.FindItem(row.Name);
            }
        }

        // Without a catalog kind, a throwaway grading pass supplies the kind inferred from the
        // core roll's name; its other results are discarded.
        var kind = known?.Kind ?? RollGrader.Grade(first, null, reader.CoreNames, DateTimeOffset.Now).Kind;
        var complete = await reader.CompleteAsync(kind, itemName, cancellationToken);

        // A completed read with neither a core nor any attribute has nothing to grade, so it
        // reports nothing rather than an empty check.
        if (complete.Core is null && complete.Attributes.Count == 0)
        {
            return null;
        }

        // Grade once more, now that the kind is known (the first pass could still be without one).
        return RollGrader.Grade(complete with { Name = itemName }, kind, reader.CoreNames, DateTimeOffset.Now);
    }

    /// <summary>
    /// The vendor list row that is highlighted, read as an item. Only counts when exactly one row is highlighted.
    /// </summary>
    private async Task<VendorRowText?> HighlightedRowAsync(BgraImage frame, IReadOnlyList<OcrTextLine> lines, IOcrEngine ocr, CancellationToken cancellationToken)
    {
        if (VendorLayout.Find(lines, frame.Width, frame.Height) is not { } layout)
        {
            return null;
        }

        var rows = Enumerable.Range(0, layout.RowTops.Count)
            .Where(row => VendorReader.IsHighlighted(frame, HighlightProbe(frame, layout, row)))
            .ToList();
        // Zero rows or several highlighted rows give no single item, so the row is ignored.
        if (rows.Count != 1)
        {
            return null;
        }

        VendorRowText? text = null;

        // Read as is, then flattened, stopping at the first read the catalog knows.
        foreach (var flatten in new[] { false, true })
        {
            var cell = await VendorReader.ReadCellMappedAsync(frame, layout.NameCell(frame, rows[0]), layout.Scale, ocr, cancellationToken, flatten: flatten);
            Trace?.Invoke($"highlighted row{(flatten ? " flat" : "")}: {VendorReader.Describe(cell.Lines)}");

            if (VendorText.ParseRow(cell.Lines) is not { } row)
            {
                continue;
            }

            // A later read replaces an earlier one only when the catalog knows it, so an unknown
            // first read survives if the flattened read fails to parse.
            if (text is null || row.Known)
            {
                text = row;
            }

            if (text.Known)
            {
                break;
            }
        }

        return text;
    }

    /// <summary>The highlight strip checked beside a vendor row, scaled to the frame.</summary>
    private static PixelRect HighlightProbe(BgraImage frame, VendorLayout layout, int row) =>
        VendorReader.Clamp(frame,
            x: layout.LevelX - 150 * layout.Scale,
            y: layout.RowTops[row] - 4 * layout.Scale,
            width: 125 * layout.Scale,
            height: 28 * layout.Scale);
}
