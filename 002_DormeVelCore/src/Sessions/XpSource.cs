namespace DormeVel.Core.Sessions;

/// <summary>單一 XP 供應來源：來源 label + 投入總 XP + 佔該 session 總 XP 的比率（0–1）。</summary>
public sealed record XpSource(string Name, long Xp, double Share);
