namespace DormeVel.Services;

/// <summary>The site the app talks to, and a note shown at sign-in when it isn't the usual one
/// (empty when it is).</summary>
public sealed record SiteChoice(Uri Site, string Note);
