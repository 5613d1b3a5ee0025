using System;

namespace DormeVel.ViewModels;

/// <summary>One drop, as its session listed it, so the page can open that session.</summary>
public sealed record DropTimeViewModel(string When, Guid SessionId);
