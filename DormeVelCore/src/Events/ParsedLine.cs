using System.Collections.Generic;

namespace DormeVel.Core.Events;

/// <summary>How a line reads right now, before it is filed in the session.</summary>
public sealed record ParsedLine(
    GameEventKind Kind,
    string Name,
    long? Amount = null,
    bool Junk = false,
    string? Agent = null,
    IReadOnlyList<string>? Loot = null)
{
    /// <summary>What identifies a reading: the kind, the agent and the name (both normalized)
    /// and the amount. Two readings with the same key are the same find.</summary>
    public string Key { get; } = $"{Kind}|{EventParser.Normalize(Agent)}|{EventParser.Normalize(Name)}|{Amount}";

    /// <summary>
    /// The loot list is not carried into the event; only the reading's own fields are copied,
    /// stamped with the given time.
    /// </summary>
    public GameEvent At(DateTimeOffset at) => new(at, Kind, Name, Amount, Junk, Agent);
}
