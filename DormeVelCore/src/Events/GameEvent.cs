namespace DormeVel.Core.Events;

public enum GameEventKind
{
    /// <summary>An item or resource landed in the bag.</summary>
    Item,

    /// <summary>A key earned - from a stash mission.</summary>
    Key,

    /// <summary>Hunt credit - used for the reward XP.</summary>
    Xp,

    /// <summary>Something received to the bag - a quest reward, or a hand-off from another player.</summary>
    Received,

    /// <summary>A resource banked - DZC or quest PP.</summary>
    Resource,

    /// <summary>An objective's progress: "X 3/5".</summary>
    Goal,

    /// <summary>A centre announcement.</summary>
    Banner,
}

/// <param name="Junk">True when the name isn't in the catalog - salvage, a key, or something new.</param>
/// <param name="Amount">Hunt XP for an Xp event; a resource's matched value when gained; otherwise null.</param>
public sealed record GameEvent(
    DateTimeOffset At,
    GameEventKind Kind,
    string Name,
    long? Amount = null,
    bool Junk = false,
    string? Agent = null)
{
    // One line per event
    public string Describe() => Kind switch
    {
        GameEventKind.Item => Junk ? $"{Name} (junk)" : Name,
        GameEventKind.Key or GameEventKind.Resource => $"+{Amount ?? 1} {Name}",
        GameEventKind.Xp => $"{Name}: +{Amount:N0} XP",
        GameEventKind.Received => Agent is null ? Name : $"{Agent} received {Name}",
        _ => Name,
    };
}
