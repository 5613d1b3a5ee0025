namespace DormeVel.Services;

/// <summary>
/// Decides which site the account, sessions, builds and vendors talk to: the product's site,
/// unless the <see cref="Variable"/> environment variable names another one (a local copy of the
/// site while developing, such as <c>http://localhost:5000</c>).
/// </summary>
public static class SiteResolver
{
    /// <summary>The environment variable that points the app at another site.</summary>
    public const string Variable = "DORMEVEL_SITE";

    public static readonly Uri DefaultSite = new("https://ixvizo.gg/");

    public static Task<SiteChoice> ResolveAsync()
    {
        var value = Environment.GetEnvironmentVariable(Variable);
        if (string.IsNullOrWhiteSpace(value))
        {
            return Task.FromResult(new SiteChoice(DefaultSite, ""));
        }

        // Only an absolute http(s) address is taken; anything else is logged and the usual site is
        // used, so a typo can't leave the app without one.
        if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out var site) || site.Scheme is not ("http" or "https"))
        {
            AppLog.Warn($"{Variable} is not an http(s) address: {value}; using {DefaultSite}");
            return Task.FromResult(new SiteChoice(DefaultSite, ""));
        }

        return Task.FromResult(new SiteChoice(site, $"Signing in to {site.Authority}, not ixvizo.gg ({Variable} is set)."));
    }
}
