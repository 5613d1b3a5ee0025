using System;

namespace DormeVel.ViewModels;

/// <summary>One leaderboard entry, with its session so a click can show what that session was.</summary>
public sealed record SessionRecordViewModel(string Label, string Value, string When, Guid SessionId);
