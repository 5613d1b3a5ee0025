/*
 * Feeds SessionRecorder frames of two regions, an integer Credits and a chat feed, each stamped
 * some seconds after a fixed start. The tests then check the TrackingSession that Snapshot builds
 * from those frames. The cases cover per-region summaries and samples, event offsets from the
 * start, thinning of a region that passes MaxSamples, and a resumed session that keeps its id and
 * start time.
 */
using DormeVel.Core.Events;
using DormeVel.Core.Regions;
using DormeVel.Core.Sessions;
using DormeVel.Core.Tracking;

namespace DormeVel.Tests.Core;

public class SessionRecorderTests
{
    private static readonly DateTimeOffset Start = new(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);
    private static readonly OcrRegion Credits = new("Credits", RegionValueKind.Integer);
    private static readonly OcrRegion Chat = new("Chat", RegionValueKind.Feed, FeedType.Chat);

    /// <summary>
    /// A null credit reads as empty text with no number, like an unreadable frame. The last
    /// RegionReading argument is passed as null.
    /// </summary>
    private static void Frame(SessionRecorder recorder, double seconds, long? credits, string chat = "")
        => recorder.Record(
            [new RegionReading(Credits, credits?.ToString() ?? "", credits, null!), new RegionReading(Chat, chat, null, null!)],
            Start.AddSeconds(seconds));

    [Fact]
    public void Snapshot_sums_up_each_region_and_places_events_from_the_start()
    {
        var recorder = new SessionRecorder(Guid.NewGuid(), Start, "1.0");
        Frame(recorder, 1, null);
        // With only an unreadable credit frame recorded, Credits is left out of the snapshot while
        // Chat is listed.
        Assert.Equal(["Chat"], recorder.Snapshot(Start.AddSeconds(1)).Regions.Select(r => r.Name));

        Frame(recorder, 2, 100, "A received Mask");
        Frame(recorder, 3, 100, "A received Mask");
        Frame(recorder, 4, 150, "");
        Frame(recorder, 5, null, "B received Gloves");
        Frame(recorder, 6, 120);
        recorder.RecordEvents([new GameEvent(Start.AddSeconds(2.5), GameEventKind.Received, "Mask", Agent: "A")]);

        var session = recorder.Snapshot(Start.AddMinutes(2));

        Assert.Equal(TimeSpan.FromMinutes(2), session.Duration);
        var credits = session.Regions.Single(r => r.Name == "Credits");
        // Credits reads 100, 100, 150, nothing, 120. That gives first 100, last 120, min 100 and
        // max 150. Only the moves to 150 and to 120 count as changes, and Gained is 120 less 100,
        // which is 20.
        Assert.Equal((100L, 120L, 100L, 150L, 2, 20L, false),
            (credits.First!.Value, credits.Last!.Value, credits.Min!.Value, credits.Max!.Value, credits.Changes, credits.Gained!.Value, credits.Capped));
        // A repeated value adds no sample, and neither does the unreadable frame at second 5.
        Assert.Equal([new(2, 100), new(4, 150), new(6, 120)], credits.Samples);
        var chat = session.Regions.Single(r => r.Name == "Chat");
        // Chat ends with 2 changes, as many as the distinct messages shown, and with a null
        // Gained.
        Assert.Equal((2, (long?)null), (chat.Changes, chat.Gained));
        // The event stamped 2.5 seconds after Start is stored as offset 2.5.
        Assert.Equal([new SessionEvent(2.5, GameEventKind.Received, "Mask", Agent: "A")], session.Events);
    }

    [Fact]
    public void A_region_past_the_sample_cap_is_thinned_but_keeps_both_ends_and_its_gain()
    {
        var recorder = new SessionRecorder(Guid.NewGuid(), Start, "1.0");
        // MaxSamples + 1 frames hold the values 0 to MaxSamples, each one a change, which pushes
        // Credits one past the cap.
        for (var i = 0; i <= SessionRecorder.MaxSamples; i++) Frame(recorder, i, i);

        var credits = recorder.Snapshot(Start.AddHours(2)).Regions.Single(r => r.Name == "Credits");

        Assert.True(credits.Capped);
        // Thinning leaves at most half the cap plus one sample.
        Assert.True(credits.Samples.Count <= SessionRecorder.MaxSamples / 2 + 1);
        Assert.Equal((0L, (long)SessionRecorder.MaxSamples), (credits.Samples[0].Value, credits.Samples[^1].Value));
        // Changes and Gained still count every frame, not only the thinned samples: there are
        // MaxSamples changes and the gain is MaxSamples less 0.
        Assert.Equal((SessionRecorder.MaxSamples, (long)SessionRecorder.MaxSamples), (credits.Changes, credits.Gained!.Value));
    }

    [Fact]
    public void A_resumed_session_carries_on_its_regions_and_events()
    {
        var first = new SessionRecorder(Guid.NewGuid(), Start, "1.0");
        Frame(first, 1, 100);
        first.RecordEvents([new GameEvent(Start.AddSeconds(1), GameEventKind.Key, "Key")]);
        var paused = first.Snapshot(Start.AddMinutes(1));

        // Resume starts from the paused snapshot and takes a new app version.
        var resumed = SessionRecorder.Resume(paused, "1.1");
        Frame(resumed, 300, 250);
        resumed.RecordEvents([new GameEvent(Start.AddSeconds(301), GameEventKind.Key, "Key")]);
        var session = resumed.Snapshot(Start.AddMinutes(6));

        // The id and start time carry over, while AppVersion becomes the one given to Resume.
        Assert.Equal((paused.Id, Start, "1.1"), (session.Id, session.StartedAt, session.AppVersion));
        var credits = session.Regions.Single(r => r.Name == "Credits");
        // Across the pause, Credits goes from 100 to 250 as one change with a gain of 150.
        Assert.Equal((100L, 250L, 1, 150L), (credits.First!.Value, credits.Last!.Value, credits.Changes, credits.Gained!.Value));
        // Event offsets stay measured from the original Start, so the second key lands at 301.
        Assert.Equal([1.0, 301.0], session.Events.Select(e => e.OffsetSeconds));
    }
}
