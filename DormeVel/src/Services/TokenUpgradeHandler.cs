namespace DormeVel.Services;

/// <summary>
/// Sits in front of the site's HttpClient and watches for the site rotating a token: a response to
/// a request that carried <c>Authorization: Bearer &lt;sent&gt;</c> and that answers with
/// <see cref="HeaderName"/> raises <see cref="TokenUpgraded"/>(sent, new). The response itself goes
/// back to the caller unchanged.
/// </summary>
public sealed class TokenUpgradeHandler(Uri site) : DelegatingHandler
{
    /// <summary>The response header that carries the replacement token.</summary>
    public const string HeaderName = "X-Upgraded-Token";

    /// <summary>The token the request was sent with, and the one the site gave in its place.</summary>
    public event Action<string, string>? TokenUpgraded;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var response = await base.SendAsync(request, cancellationToken);

        // Only the site's own answer counts: after a redirect to another host the header means
        // nothing to this app.
        var answered = response.RequestMessage?.RequestUri ?? request.RequestUri;
        if (request.Headers.Authorization is { Scheme: "Bearer", Parameter: { } sent }
            && answered is not null
            && Uri.Compare(answered, site, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0
            && response.Headers.TryGetValues(HeaderName, out var values)
            && values.FirstOrDefault() is { Length: > 0 } upgraded
            && upgraded != sent)
        {
            TokenUpgraded?.Invoke(sent, upgraded);
        }

        return response;
    }
}
