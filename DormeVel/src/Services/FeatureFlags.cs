using DormeVel.Core.Account;

namespace DormeVel.Services;

/// <summary>
/// The site's switches for the signed-in account: rollout flags that release a feature
/// (<see cref="IsOn"/>) and kill switches that take one back (<see cref="IsTakenBack"/>).
/// <para>
/// The site sends them with the account (GET api/ocr/session's features), so a refresh reads them
/// from the <see cref="AccountInfo"/> already fetched there, by the names the site uses
/// ("buildPlanner", "activeLoadout", "vendorSubmissions"). A flag the site sends as on is on; one it
/// sends as off is taken back; one it doesn't send is neither. Signed out, nothing is sent.
/// </para>
/// </summary>
public sealed class FeatureFlags
{
    private IReadOnlyDictionary<string, bool> _flags = new Dictionary<string, bool>();

    /// <summary>Raised after each refresh; may be raised off the UI thread.</summary>
    public event EventHandler? Changed;

    /// <summary>Whether the site has released <paramref name="flag"/> to this account.</summary>
    public bool IsOn(string flag) => _flags.TryGetValue(flag, out var on) && on;

    /// <summary>Whether the site has switched <paramref name="flag"/> off for this account.</summary>
    public bool IsTakenBack(string flag) => _flags.TryGetValue(flag, out var on) && !on;

    /// <summary>
    /// Takes the flags of <paramref name="account"/> (none when signed out). <paramref name="site"/>
    /// is the site that sent it; callers don't wait for the result.
    /// </summary>
    public Task RefreshAsync(AccountInfo? account, Uri site)
    {
        _flags = account is null
            ? new Dictionary<string, bool>()
            : new Dictionary<string, bool>
            {
                ["buildPlanner"] = account.Features.BuildPlanner,
                ["activeLoadout"] = account.Features.ActiveLoadout,
                ["vendorSubmissions"] = account.Features.VendorSubmissions,
            };
        Changed?.Invoke(this, EventArgs.Empty);

        return Task.CompletedTask;
    }

    /// <summary>Notes a product event (a feature switched, and how) in the app's log.</summary>
    public void Track(string eventName, IReadOnlyDictionary<string, object> properties) =>
        AppLog.Info($"Event: {eventName} ({string.Join(", ", properties.Select(p => $"{p.Key}={p.Value}"))})");
}
