namespace DormeVel.Core.Sessions;

/// <summary>One source of XP: its label, the XP it gave, and its share of the session's XP (0–1).</summary>
public sealed record XpSource(string Name, long Xp, double Share);
