namespace DormeVel.Core.Events;

/// <summary>
/// The world chat shows everyone's loot ("X Received") alongside a player's
/// own, so either account's deaths, banners and pickups must not count.
///
/// The agent card is not visible during a run, and the left card — "ANOTHER
/// ONE TO ADD" alone at round start — reads (badly) as a received NPC pickup,
/// so "first name seen" is wrong. What they learn instead is itself in the
/// chat: on death they post their loot over their own name, the same loot the
/// death screen then lists in MY MISSION LOOT. The read is taken at the round
/// boundary (<see cref="Learn"/>) and the items are forgotten: a later run's
/// haul shows up in chat too.
/// </summary>
public sealed class ChatOwnerFilter
{
    /// <summary>
    /// Both how long an own pickup is kept and how far apart in time a chat line and a pickup may
    /// be and still pair.
    /// </summary>
    public static readonly TimeSpan MatchWindow = TimeSpan.FromSeconds(90);

    /// <summary>Own pickups seen since the last round boundary.</summary>
    private readonly List<GameEvent> _pickups = [];

    /// <summary>Which names have posted which of those pickups.</summary>
    private readonly Dictionary<string, HashSet<string>> _matches = new(StringComparer.Ordinal);

    /// <param name="agentName">The player's name when already known; blank means it is learned from the chat.</param>
    public ChatOwnerFilter(string? agentName = null)
    {
        AgentName = string.IsNullOrWhiteSpace(agentName) ? null : agentName;
    }

    public string? AgentName { get; private set; }

    public event EventHandler<string>? AgentNameFound;

    /// <summary>Drops other agents' chat lines; everything structural passes through.</summary>
    public IReadOnlyList<GameEvent> Filter(IReadOnlyList<GameEvent> events)
    {
        var kept = new List<GameEvent>();
        foreach (var e in events)
        {
            // Everything that is not a chat loot line passes unfiltered; own pickups are kept for
            // matching only while the name is unknown.
            if (e.Kind != GameEventKind.Received)
            {
                kept.Add(e);
                if (e.Kind == GameEventKind.Item && AgentName == null)
                {
                    _pickups.Add(e);
                }
            }
            else if (AgentName is { } name)
            {
                if (SameAgent(e.Agent, name))
                {
                    kept.Add(e);
                }
            }
            else
            {
                // Chat loot lines wait here until the name is learned or Flush decides on them.
                _pending.Add(e);
            }
        }

        // Until the name is known, every batch is another chance to learn it.
        if (AgentName == null
            && Learn(events.LastOrDefault()?.At) is { } learned)
        {
            AgentName = learned;
            // Held lines from the learned agent are released once, after this batch's own events.
            foreach (var p in _pending.Where(e => SameAgent(e.Agent, learned)))
            {
                kept.Add(p);
            }
            _pending.Clear();
            // Pickups are cleared once the name is known, and no new ones are collected after
            // that.
            _pickups.Clear();
            AgentNameFound?.Invoke(this, learned);
        }
        return kept;
    }

    /// <summary>
    /// Decides whether the held-back world lines were the user's own: they are
    /// released only if they all come from the same agent.
    /// </summary>
    public IReadOnlyList<GameEvent> Flush()
    {
        var flushed = _pending.ToList();
        _pending.Clear();
        // All held lines are released only when every one matches the first line's agent; one line
        // from another name drops the whole batch.
        return flushed.Count == 0 ? flushed
            : flushed.All(e => SameAgent(e.Agent, flushed[0].Agent))
            ? flushed
            : [];
    }

    private readonly List<GameEvent> _pending = [];

    private const int MaxHeld = 500;

    /// <summary>
    /// The left card is a name too — it reads "RE-ACTIVATED" or "ANOTHER ONE TO
    /// ADD" as someone's name, and that pairing with one other pickup used to
    /// win. Every drop makes one match per round, which is what makes agreement
    /// worth counting; both names accumulate matches and the agreed one wins.
    /// </summary>
    public const int MatchesNeeded = 2;

    private string? Learn(DateTimeOffset? now)
    {
        // A pickup older than the match window can no longer pair with a chat line.
        if (now is { } at)
        {
            _pickups.RemoveAll(p => at - p.At > MatchWindow);
        }
        // A loot-less streak must not grow forever.
        if (_pending.Count > MaxHeld)
        {
            // Keeps the newest MaxHeld lines and drops the oldest.
            _pending.RemoveRange(0, _pending.Count - MaxHeld);
        }
        foreach (var received in _pending)
        {
            // Names under three normalised characters cannot pass SameAgent, so they are never
            // counted.
            if (received.Agent is not { } agent || EventParser.Normalize(agent).Length < 3)
            {
                continue;
            }
            if (!_pickups.Any(p => Math.Abs((p.At - received.At).TotalSeconds) <= MatchWindow.TotalSeconds && SameItem(received.Name, p.Name)))
            {
                continue;
            }

            // Similar spellings of a name count toward the first key that matches, so misreads add
            // to one tally instead of splitting it.
            var key = _matches.Keys.FirstOrDefault(k => SameAgent(k, agent)) ?? agent;
            if (!_matches.TryGetValue(key, out var items))
            {
                _matches[key] = items = new(StringComparer.Ordinal);
            }
            // Items are a set, so the same loot posted twice counts as one match.
            items.Add(EventParser.Normalize(received.Name));
        }

        var all = _matches.OrderByDescending(m => m.Value.Count).ToArray();
        // Needs at least MatchesNeeded distinct items and a strict lead; a tie at the top learns
        // nothing.
        return all.Length > 0
            && all[0].Value.Count >= MatchesNeeded
            && (all.Length <= 1 || all[1].Value.Count < all[0].Value.Count)
            ? all[0].Key.Trim('—', '-', ' ')
            : null;
    }

    /// <summary>
    /// Names that lost a letter off the end still match: one chat method posts
    /// <c>Blueprint: Cursed Executionc</c> while the death screen reads
    /// <c>Blueprint: Cursed Execution</c>. Distinct weapon names are an edit
    /// apart, so this stays tight.
    /// </summary>
    private static bool SameItem(string received, string pickup)
    {
        var a = EventParser.Normalize(received);
        var b = EventParser.Normalize(pickup);
        // Names under six normalised characters never match. Containment catches a dropped last
        // letter; otherwise a ratio of 0.85 is needed.
        return a.Length >= 6 && b.Length >= 6
            && (b.Contains(a) || a.Contains(b) || TextSimilarity.Ratio(a, b) >= 0.85);
    }

    /// <summary>The left card truncates names ("Jordan." for "Jordan Vale"), so agreement is by similarity.</summary>
    public static bool SameAgent(string a, string b)
    {
        var x = EventParser.Normalize(a);
        var y = EventParser.Normalize(b);
        return x.Length >= 3 && y.Length >= 3
            && (x == y || (TextSimilarity.Ratio(x, y) >= 0.6 && TextSimilarity.Distance(x, y) <= 2));
    }
}
