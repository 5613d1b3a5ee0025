/*
 * Runs two frames through the chain the app uses, RegionReader then EventDetector, ChatOwnerFilter
 * and SessionRecorder, with a colour-keyed OCR. It then checks the SessionRecap and the feed view
 * models built against the test item pack. A second test checks which region
 * SessionRecap.MainRegion picks from a list that has no XP region.
 */
using DormeVel.Core.Events;
using DormeVel.Core.Imaging;
using DormeVel.Core.Loadouts;
using DormeVel.Core.Ocr;
using DormeVel.Core.Regions;
using DormeVel.Core.Sessions;
using DormeVel.Core.Tracking;
using DormeVel.ViewModels;

namespace DormeVel.Tests.Core;

public class TrackingJobTests
{
    private static readonly DateTimeOffset Start = new(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>Windows OCR stands in: each region is painted its own red, and a crop reads the text set for its colour.</summary>
    private sealed class ColourOcr : IOcrEngine
    {
        /// <summary>
        /// The key is the red byte of a crop's first pixel.
        /// </summary>
        public Dictionary<byte, string> Text { get; } = [];

        /// <summary>
        /// Pixels[2] is the red byte of the first pixel in BGRA order, so each crop reads the text
        /// set for the region it was cut from. A colour with no entry throws from the indexer.
        /// </summary>
        public Task<string> RecognizeAsync(BgraImage image, CancellationToken cancellationToken = default)
            => Task.FromResult(Text[image.Pixels[2]]);
    }

    [Fact]
    public async Task Frames_read_detected_and_recorded_recap_the_xp_gained_and_the_pickups_once_with_the_packs_rarities()
    {
        const byte XpRed = 200, PickupsRed = 100;
        var xp = new OcrRegion("XP", RegionValueKind.Integer, Fraction: true) { Bounds = new(0, 0, 1, 0.5) };
        var pickups = new OcrRegion("Pickups", RegionValueKind.Feed, FeedType.Notifications) { Bounds = new(0, 0.5, 1, 0.5) };
        var frame = BgraImage.Create(40, 20);
        // Rows are contiguous, so the first half of the buffer is the top half of the frame; it is
        // painted XpRed and the bottom half PickupsRed, matching the two regions' bounds.
        for (var i = 0; i < frame.Pixels.Length; i += 4) frame.Pixels[i + 2] = i < frame.Pixels.Length / 2 ? XpRed : PickupsRed;
        // The pickups text stays the same in both frames, and only the XP text is set per frame.
        var ocr = new ColourOcr { Text = { [PickupsRed] = "Picked up Old Faithful\nPicked up Seven Suns" } };
        var reader = new RegionReader(ocr);
        var detector = new EventDetector();
        var filter = new ChatOwnerFilter();
        var recorder = new SessionRecorder(Guid.NewGuid(), Start, "1.0");
        var catalog = ItemCatalog.Load(BuildTests.Pack());
        var feed = new List<EventItemViewModel>();

        // The pickups stay on screen for both frames, which is what confirms it (ConfirmFrames).
        foreach (var (seconds, xpText) in new[] { (1, "1,000 / 5,000"), (2, "1,250 / 5,000") })
        {
            ocr.Text[XpRed] = xpText;
            var at = Start.AddSeconds(seconds);
            var readings = await reader.ReadAsync(frame, [xp, pickups]);
            // Joined as the capture pipeline joins a read frame, and recorded as the app records it.
            var all = detector.Process(readings, at);
            // The filter runs only when the detector returned events.
            var published = all.Count > 0 ? filter.Filter(all) : all;
            recorder.Record(readings, at);
            recorder.RecordEvents(published);
            feed.AddRange(published.Select(e => EventItemViewModel.From(e, catalog)));
        }

        var recap = SessionRecap.From(recorder.Snapshot(Start.AddMinutes(10)), catalog);

        // XP rose from 1,000 to 1,250, a gain of 250.
        Assert.Equal(("XP", 250L), (recap.Main!.Name, recap.Gained!.Value));
        // The pickup lines are read in both frames, yet the recap counts two items, one of them
        // named.
        Assert.Equal((2, 1), (recap.Items, recap.Named));
        Assert.Equal(new SessionDrop("Seven Suns", ItemRarity.Exotic), recap.BestDrop);
        // The feed shows each pickup once, with Old Faithful toned as named and Seven Suns as
        // exotic, and the exotic is the best drop.
        Assert.Equal([("Old Faithful", EventTone.Named), ("Seven Suns", EventTone.Exotic)],
            feed.Where(f => f.Kind == GameEventKind.Item).Select(f => (f.Title, f.Tone)));
    }

    [Fact]
    public void Without_an_xp_report_the_recap_takes_the_region_that_moved_most()
    {
        // Region(name, gained) builds integer regions that differ only in name and gain.
        RegionSessionStats Region(string name, long? gained) => new(name, RegionValueKind.Integer, 0, gained, 0, 0, 1, [], Gained: gained);

        // Credits has no gain, and Scrap's -500 outweighs Marks' 200, so the pick follows the size
        // of the move whatever its sign.
        Assert.Equal("Scrap", SessionRecap.MainRegion([Region("Credits", null), Region("Scrap", -500), Region("Marks", 200)])!.Name);
    }
}
