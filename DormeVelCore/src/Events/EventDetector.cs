using DormeVel.Core.Regions;
using DormeVel.Core.Tracking;

namespace DormeVel.Core.Events;

/// <summary>
/// Holds each feed across the frames that can read it, and emits each line once.
///
/// A screen is not a snapshot: feed and banner text is on screen for seconds,
/// inside a tracked region for most of that time. Every reading that succeeds
/// is considered, and a line survives the readings that lost it. Lines that
/// demonstrably persist refresh the window; otherwise they linger a fixed while
/// — chat for its scrollback, banners for their display. Three things keep that
/// from turning into flicker:
/// <list type="bullet">
///   <item><description>A line is emitted only on a frame that saw it, preserving OCR confidence — a held line from an unread frame is the same line again.</description></item>
///   <item><description>The feeds overlap (the tracker keeps every window the detector reads), and readings are collapsed to their fullest view before counting — one event has one line per copies.</description></item>
///   <item><description>Text is compared after normalisation and joined across a two-line gap, because OCR shifts between renders.</description></item>
/// </list>
/// Clusters are per feed and not shared between feeds: a chat message quoting a
/// banner looks identical, and the two are different facts.
/// </summary>
public sealed class EventDetector
{
    /// <summary>
    /// Chat scrolls: text leaves when the scroll takes it, which on a busy game
    /// is within a minute. Banners and rewards leave only when dismissed, which
    /// is why they were the ones flickering under the old fixed 4 s.
    /// </summary>
    internal static TimeSpan Linger(FeedType feed) => feed switch
    {
        FeedType.Chat => TimeSpan.FromSeconds(30),
        FeedType.Banner => TimeSpan.FromSeconds(6),
        FeedType.Rewards => TimeSpan.FromSeconds(10),
        _ => TimeSpan.FromSeconds(4),
    };

    /// <summary>
    /// How long a cluster is kept for a given first line: banners announced once
    /// per activity and reward cards are kept longer, so their return is not
    /// counted again.
    /// </summary>
    internal static TimeSpan Linger(FeedType feed, ParsedLine line) => feed switch
    {
        FeedType.Banner when BannerNames.IsOncePerActivity(line.Name) => BannerShownAgain,
        FeedType.Rewards => RewardShownAgain,
        _ => Linger(feed),
    };

    /// <summary>
    /// The reward background is continuous game environment that OCR often
    /// reads as a single pickup line. The same loot never appears twice in one
    /// activity (items leave the inventory when extracted, and the chat-owner
    /// filter clears the pickups at the round boundary), so within the linger a
    /// single-line fragment of something already recorded is environment noise.
    /// </summary>
    internal static bool SameLoot(IEnumerable<string> a, IReadOnlyCollection<string> b) =>
        a.Any(x => b.Any(y => x.Contains(y, StringComparison.Ordinal) || y.Contains(x, StringComparison.Ordinal)
            || TextSimilarity.Ratio(x, y) >= SameLine));

    /// <summary>How long a line may go unread before its pending confirmations start over.</summary>
    public static readonly TimeSpan ConfirmWindow = TimeSpan.FromSeconds(3);

    /// <summary>
    /// How long a reward cluster is kept, so a loot card the player returns to
    /// is not counted again.
    /// </summary>
    internal static readonly TimeSpan RewardShownAgain = TimeSpan.FromSeconds(90);

    /// <summary>
    /// How long a once-per-activity banner is kept, so the same announcement
    /// shown again is not counted twice.
    /// </summary>
    internal static readonly TimeSpan BannerShownAgain = TimeSpan.FromSeconds(45);

    /// <summary>
    /// Chat can repeat a valid line exactly — the game itself does (a cleared
    /// zone is announced once in each chat tab) — so identical lines are matched
    /// between frames by count: a frame holding two copies confirms two events.
    ///
    /// Every feed needs its own frames to agree before it surfaces a line — even
    /// banners and rewards, whose pixels are interleaved with the screen behind
    /// them: a single clipped OCR frame reads something like
    /// <c>Sleeping Giant —I</c>, and OCR reads these words straight off the
    /// scene's leaves and carpet on some frames.
    /// </summary>
    public const int ConfirmFrames = 2;

    /// <summary>
    /// Chat text is read straight off the screen behind it: through a door it is
    /// <c>·</c> and <c>E</c>, over a wall <c>&gt;</c>. Before another agent's
    /// line was classified as the user's an agent name could only arise from
    /// those frames; now that it is filtered there is nothing to reject one at,
    /// so the frame is not believed until the next agrees with it. A fragment
    /// changes while the game is writing it; a real line does not.
    /// </summary>
    internal static int Confirmations(FeedType feed) => feed == FeedType.Chat ? 3 : ConfirmFrames;

    /// <summary>How closely two reads of the same line must agree.</summary>
    public const double SameLine = 0.8;

    private readonly Dictionary<string, FeedState> _feeds = new(StringComparer.Ordinal);

    public IReadOnlyList<GameEvent> Process(IEnumerable<RegionReading> readings, DateTimeOffset at)
    {
        var events = new List<GameEvent>();
        foreach (var reading in readings)
        {
            // Only feed regions that read without error are processed; other regions and failed
            // reads add nothing.
            if (reading.Region is not { Kind: RegionValueKind.Feed, Feed: { } feed } || reading.Error != null)
            {
                continue;
            }
            if (!_feeds.TryGetValue(reading.Name, out var state))
            {
                // State is keyed by region name, so two regions of the same feed type keep
                // separate clusters.
                _feeds[reading.Name] = state = new FeedState(feed);
            }
            events.AddRange(state.Process(reading.Text, at));
        }
        return events;
    }

    /// <summary>One feed's clusters, carried from frame to frame.</summary>
    private sealed class FeedState(FeedType feed)
    {
        private readonly List<Cluster> _clusters = [];

        private readonly int _confirmations = EventDetector.Confirmations(feed);

        public IEnumerable<GameEvent> Process(string text, DateTimeOffset at)
        {
            var lines = EventParser.ParseLines(feed, text.Split('\n'));

            // A cluster can hold several identical copies (partner names do), so
            // the count seen in a frame is per cluster, not per line.
            var seenIn = new Dictionary<Cluster, (int Count, ParsedLine Line)>();
            foreach (var line in lines)
            {
                // A line joins the first cluster it matches; if none matches, it starts a new
                // cluster kept for the linger of this first line.
                var cluster = _clusters.FirstOrDefault(c => c.Matches(line));
                if (cluster == null)
                {
                    cluster = new Cluster(line, Linger(feed, line));
                    _clusters.Add(cluster);
                }
                var (count, _) = seenIn.GetValueOrDefault(cluster);
                seenIn[cluster] = (count + 1, line);
            }

            var emitted = new List<GameEvent>();
            foreach (var cluster in _clusters)
            {
                if (!seenIn.TryGetValue(cluster, out var frame))
                {
                    // An unread cluster keeps its emitted count and loot, but its partial
                    // confirmation is dropped after ConfirmWindow.
                    if (at - cluster.LastSeen > ConfirmWindow)
                    {
                        cluster.PendingFrames = 0;
                    }
                    continue;
                }
                if (at - cluster.LastSeen > ConfirmWindow)
                {
                    cluster.PendingFrames = 0;
                }
                // A reward card persists while the player lingers on the loot
                // screen; a card that returns after the linger with the same loot
                // is the same event's card repeating, anything else is a new one.
                if (feed == FeedType.Rewards
                    && at - cluster.LastSeen > Linger(feed)
                    && cluster.Emitted > 0
                    && !(frame.Line.Loot is { Count: > 0 } loot
                        && cluster.Loot.Count > 0
                        && SameLoot(loot, cluster.Loot)))
                {
                    cluster.Emitted = 0;
                    cluster.Loot.Clear();
                }
                cluster.Loot.UnionWith(frame.Line.Loot ?? []);
                cluster.LastSeen = at;
                // A frame showing no more copies than were already emitted confirms nothing new
                // and ends any pending confirmation.
                if (frame.Count <= cluster.Emitted)
                {
                    cluster.PendingFrames = 0;
                    // A whole loot-table row is sixteen pixels, which at 120 %
                    // scaling OCR now reads on one frame and misses on the next.
                    // Two consecutive shorts are the picked-item collapse; one
                    // is not.
                    cluster.FewerFrames = frame.Count < cluster.Emitted ? cluster.FewerFrames + 1 : 0;
                    // The emitted count is lowered only after ConfirmFrames frames in a row with
                    // fewer copies, so one missed row cannot cause a re-emit.
                    if (cluster.FewerFrames >= ConfirmFrames)
                    {
                        cluster.Emitted = frame.Count;
                        cluster.FewerFrames = 0;
                    }
                    continue;
                }
                cluster.FewerFrames = 0;
                if (cluster.PendingFrames == 0)
                {
                    cluster.PendingSince = at;
                    // Copies are counted from the first frame of a confirmation run, then reduced
                    // to the smallest count seen across the run.
                    cluster.PendingCopies = frame.Count;
                    cluster.Reads.Clear();
                }
                else
                {
                    cluster.PendingCopies = Math.Min(cluster.PendingCopies, frame.Count);
                }
                cluster.Reads.Add(frame.Line);
                // Chat needs three frames that agree, other feeds two; the frames do not have to
                // be consecutive within ConfirmWindow.
                if (++cluster.PendingFrames < _confirmations)
                {
                    continue;
                }
                var line = frame.Line;
                if (feed == FeedType.Banner)
                {
                    var (best, count) = BestBanner(cluster.Reads);

                    // A name off the list that was read only once, or reads
                    // garbled, waits one agreeing frame more before it is emitted.
                    if (!BannerNames.IsKnown(best.Name) && (count < 2 || BannerNames.Garble(best.Name) > 0) && cluster.PendingFrames <= _confirmations)
                    {
                        continue;
                    }
                    line = best;
                }
                // Emits only copies beyond those already emitted: 1 emitted and 3 pending gives
                // two events, all stamped with the time the run began.
                foreach (var _ in Enumerable.Range(cluster.Emitted, cluster.PendingCopies - cluster.Emitted))
                {
                    emitted.Add(line.At(cluster.PendingSince));
                }
                cluster.Emitted = cluster.PendingCopies;
                cluster.PendingFrames = 0;
            }
            // A cluster is removed once it has gone unseen longer than its own linger; a later
            // read then starts a new cluster and can be emitted again.
            _clusters.RemoveAll(c => at - c.LastSeen > c.Linger);
            return emitted;
        }

        /// <summary>
        /// The best of the reads of a banner, with how often it was read: names
        /// on the list first, then the most-read, the least garbled and the latest.
        /// </summary>
        private static (ParsedLine Line, int Count) BestBanner(List<ParsedLine> reads)
        {
            // Reads are grouped by key; each group keeps its latest read and its position, so
            // among equals the most recent wins.
            return reads.Select((line, index) => (Line: line, Index: index))
                .GroupBy(read => read.Line.Key)
                .Select(g => (Line: g.Last().Line, Count: g.Count(), Index: g.Last().Index))
                .OrderByDescending(g => BannerNames.IsKnown(g.Line.Name)).ThenByDescending(g => g.Count).ThenBy(g => BannerNames.Garble(g.Line.Name)).ThenByDescending(g => g.Index).Select(g => (g.Line, g.Count)).First();
        }
    }

    /// <summary>One event, as it survives the frames it appears in.</summary>
    private sealed class Cluster(ParsedLine first, TimeSpan linger)
    {
        private readonly ParsedLine _first = first;

        public TimeSpan Linger { get; } = linger;
        public HashSet<string> Loot { get; } = new(StringComparer.Ordinal);
        public int Emitted { get; set; }
        public int PendingFrames { get; set; }
        public int PendingCopies { get; set; }
        public int FewerFrames { get; set; }
        public DateTimeOffset PendingSince { get; set; }
        public DateTimeOffset LastSeen { get; set; }
        public List<ParsedLine> Reads { get; } = [];

        public bool Matches(ParsedLine line)
        {
            // Kind and amount must be equal; only the text is compared by similarity.
            return line.Kind == _first.Kind && line.Amount == _first.Amount && TextSimilarity.Ratio(line.Key, _first.Key) >= EventDetector.SameLine;
        }
    }
}
