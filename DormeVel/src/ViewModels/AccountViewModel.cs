using System.Diagnostics;
using System.Net.Http;
using System.Windows;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DormeVel.Core.Account;
using DormeVel.Core.Loadouts;
using DormeVel.Core.Sessions;
using DormeVel.Core.Vendors;
using DormeVel.Services;

namespace DormeVel.ViewModels;

/// <summary>
/// The account state in the sidebar.
/// <para>
/// A token is stored after sign-in, used at startup, revoked on sign-out, and shared
/// between the sessions page, the builds page, and the vendors page through the one
/// <see cref="SessionApi"/>.
/// </para>
/// </summary>
public sealed partial class AccountViewModel : ObservableObject
{
    // The startup account check gives up after this long.
    private static readonly TimeSpan StartupCheckTimeout = TimeSpan.FromSeconds(5);

    private readonly DeviceAuthClient _client;
    private readonly TokenStore _tokens;

    // The token is read and written from more than one thread; the lock makes each
    // change an atomic hand-over.
    private readonly Lock _tokenLock = new();

    private CancellationTokenSource? _signInCts;
    private Uri? _verificationUri;
    private string? _token;

    /// <summary>The site's short note, shown on the sign-in screen.</summary>
    public string SiteNote { get; init; } = "";

    /// <summary>
    /// Which extra site features are turned on for this account.
    /// <para>
    /// One instance for the whole window, handed to every page, so a flag obtained in
    /// one spot can unlock a screen elsewhere. Cleared together with the features when
    /// the account goes away.
    /// </para>
    /// </summary>
    public FeatureFlags Flags { get; } = new();

    public AccountViewModel(DeviceAuthClient client, TokenStore tokens,
        SessionApiClient sessions, BuildApiClient builds, VendorApiClient vendors)
    {
        _client = client;
        _tokens = tokens;
        SessionApi = sessions;
        BuildApi = builds;
        VendorApi = vendors;
    }

    /// <summary>The saved-sessions client, sharing this control's token.</summary>
    public SessionApiClient SessionApi { get; }

    /// <summary>The saved-builds client, sharing this control's token.</summary>
    public BuildApiClient BuildApi { get; }

    /// <summary>The reset-vendors client, sharing this control's token.</summary>
    public VendorApiClient VendorApi { get; }

    /// <summary>Raised once a sign-in succeeds.</summary>
    public event EventHandler? SignedIn;

    /// <summary>The site everything talks to.</summary>
    public Uri Site => _client.Site;

    /// <summary>
    /// Where that site is, for messages: its name when it is the real one, its
    /// host[:port] when it is a local one.
    /// </summary>
    public string SiteName => _client.Site.Host == "ixvizo.gg"
        ? "ixvizo.gg" : _client.Site.Authority;

    /// <summary>
    /// Every derived flag below reads State, so each one is listed here to be re-raised when State
    /// changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(IsSignedIn), nameof(IsSignedOut), nameof(IsBusy), nameof(IsWaiting), nameof(IsSigningIn),
        nameof(HasAccount), nameof(Greeting), nameof(OffersSignIn), nameof(IsProceeding))]
    [NotifyCanExecuteChangedFor(nameof(SignInCommand), nameof(SignOutCommand))]
    public partial AccountState State { get; set; }

    partial void OnStateChanged(AccountState value) => AppLog.Info($"Account: {value}");

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AccountLabel), nameof(Greeting), nameof(Initial))]
    public partial string? DisplayName { get; set; }

    [ObservableProperty]
    public partial Uri? AvatarUrl { get; set; }

    /// <summary>The name's first letter, for when no avatar is shown.</summary>
    public string Initial => DormeVel.Core.Account.AvatarUrl.Initial(DisplayName);

    [ObservableProperty]
    public partial string? UserCode { get; set; }

    [ObservableProperty]
    public partial string? Error { get; set; }

    /// <summary>Which extra site features the signed-in account has switched on.</summary>
    [ObservableProperty]
    public partial AccountFeatures Features { get; private set; }

    public bool IsSignedIn => State == AccountState.SignedIn;

    public bool IsSignedOut => State == AccountState.SignedOut;

    public bool IsBusy => State is AccountState.Checking or AccountState.Connecting;

    public bool IsWaiting => State == AccountState.WaitingForApproval;

    public bool IsSigningIn => State is AccountState.Connecting or AccountState.WaitingForApproval;

    /// <summary>True when the account tools can apply.</summary>
    public bool HasAccount => State is AccountState.Checking or AccountState.SignedIn;

    /// <summary>Whether the person has answered the sign-in card.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OffersSignIn), nameof(IsProceeding))]
    public partial bool SignInAnswered { get; set; }

    /// <summary>
    /// Shown only while signed out and before the card has been answered. An account check in
    /// progress never offers it.
    /// </summary>
    public bool OffersSignIn => IsSignedOut && !SignInAnswered;

    /// <summary>True once the app can go past the sign-in card: an account is there, or the card was answered while signed out.</summary>
    public bool IsProceeding => HasAccount || (IsSignedOut && SignInAnswered);

    /// <summary>The sidebar's account button text: the name when signed in.</summary>
    public string AccountLabel => DisplayName ?? "Signed in";

    /// <summary>The token, only while signed in, or null.</summary>
    internal string? Token => State == AccountState.SignedIn ? _token : null;

    /// <summary>
    /// Goes up each time the token is set or cleared, and when a stored one is restored.
    /// </summary>
    internal int SignInId { get; private set; }

    /// <summary>
    /// Writes the store under the same lock as the field. A concurrent OnTokenUpgraded then cannot
    /// save its token between this clear and the delete, so the memory copy and the disk copy
    /// change together. SignInId is bumped outside the lock and always changes, even when the token
    /// is set to the same value.
    /// </summary>
    private void SetToken(string? token)
    {
        using (_tokenLock.EnterScope())
        {
            _token = token;
            if (token is null)
                _tokens.Delete();
            else
                _tokens.Save(token);
        }
        SignInId++;
    }

    private void ShowAccount(AccountInfo? account)
    {
        // With null, the name, picture and features are cleared, and the flags and crash-report
        // user are reset to no account.
        DisplayName = account?.Name;
        AvatarUrl = DormeVel.Core.Account.AvatarUrl.Validate(account?.Image);
        // An account without features, or no account, gets the default value: nothing switched on.
        Features = account?.Features ?? default;

        // Which of the site's optional tools are on for this account.
        Flags.RefreshAsync(account, Site);

        // The crash reports say which account they happened to.
        CrashReporting.SetUser(account, Site);
    }

    /// <summary>Fetches the account's current features, refusing the token when it is revoked.</summary>
    public async Task RefreshFeaturesAsync()
    {
        // Token is already null unless signed in; the state test repeats that so a sign-out during
        // the await is not mistaken for a refusal.
        var token = Token;
        if (token is null || State != AccountState.SignedIn)
            return;

        try
        {
            var account = await _client.GetAccountAsync(token);
            // A null account means the site refused this token. Network failures throw instead and
            // are caught below.
            if (account is null)
            {
                OnTokenRejected(token);
                return;
            }

            // The display is refreshed only when the features differ, so an unchanged answer does
            // not refresh the flags or the crash-report user, and only while the token asked with
            // is still the one signed in.
            if (account.Features != Features && Token == token)
            {
                AppLog.Info($"Site features changed: {account.Features}");
                ShowAccount(account);
            }
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or DeviceAuthException)
        {
            // A flag that cannot be read stays off; the tools fail clearly on their own.
            AppLog.Warn("Checking the site's features failed", e);
        }
    }

    /// <summary>
    /// Signs the app out when the site has refused the token itself.
    /// <para>
    /// A stale token is deleted and the account control asks to sign in again; a
    /// wrong one would have every request fail for no reason an account screen can
    /// name. <paramref name="rejected"/> is the token that was refused; when it is no
    /// longer the current one (several requests can fail at once), nothing happens.
    /// </para>
    /// </summary>
    public void OnTokenRejected(string rejected)
    {
        using (_tokenLock.EnterScope())
        {
            // Only the token that is current right now is dropped. When several requests fail with
            // the same old token, the first one signs out. The rest find a different token, or
            // null, and return here.
            if (_token != rejected)
                return;
        }

        AppLog.Info("The site refused the sign-in token");
        // The token goes first so nothing can reuse it while the rest of the state is being
        // cleared. State goes last so the command guards re-evaluate against the finished state.
        SetToken(null);
        ShowAccount(null);

        // A signed-out state: the account control offers to sign in and a retry of a
        // sign-in is allowed.
        Error = $"You were signed out of {SiteName}. Sign in again to keep saving your sessions there.";
        State = AccountState.SignedOut;
    }

    /// <summary>
    /// Stores the rotated token after a request used <paramref name="sent"/>.
    /// <para>
    /// Only while that same token is still the stored one; a sign-in started since this
    /// request left simply keeps its own token, which would be wrongly replaced
    /// otherwise.
    /// </para>
    /// </summary>
    public void OnTokenUpgraded(string sent, string upgraded)
    {
        try
        {
            using (_tokenLock.EnterScope())
            {
                // When the sent token is no longer current (signed out, or a new sign-in stored
                // its own), the upgrade is dropped.
                if (_token != sent)
                    return;
                // Memory is updated before the disk. If Save throws, the catch below only logs, so
                // the request that brought the upgrade never sees the failure.
                _token = upgraded;
                _tokens.Save(upgraded);
            }

            AppLog.Info("The site upgraded the sign-in token; the new one is stored");
        }
        catch (Exception e)
        {
            AppLog.Warn("Storing the upgraded sign-in token failed", e);
        }
    }

    /// <summary>
    /// "Signed in (offline)" appears when signed in but no account could be read, for example after
    /// a startup check that timed out.
    /// </summary>
    public string Greeting => State switch
    {
        AccountState.Checking => "Checking your sign-in…",
        AccountState.SignedIn => DisplayName is { } name ? $"Signed in as {name}" : "Signed in (offline)",
        _ => "Not signed in"
    };

    /// <summary>Restores a stored token; a no-op if there isn't one.</summary>
    public async Task InitializeAsync()
    {
        var stored = _tokens.Load();
        if (stored is null)
            return;
        // Goes in under the lock so threads already reading the token see it before the check
        // starts.
        using (_tokenLock.EnterScope())
            _token = stored;
        SignInId++;
        State = AccountState.Checking;

        try
        {
            // A check that does not get an answer in time (a slow connection, the
            // site down) must not hold the app on a loading screen, nor sign anybody
            // out.
            using var timeout = new CancellationTokenSource(StartupCheckTimeout);
            // When the timeout fires, GetAccountAsync ends with an OperationCanceledException. The
            // catch below logs it and the app still becomes signed in with the stored token.
            var account = await _client.GetAccountAsync(stored, timeout.Token);
            if (account is null)
            {
                // The token itself is refused: the card shows what happened right
                // away, and the person can sign in again.
                SignInAnswered = false;
                OnTokenRejected(stored);
                return;
            }

            ShowAccount(account);
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or DeviceAuthException)
        {
            AppLog.Warn("Account check failed, staying signed in", e);
        }

        // Reached on success and on a network failure or timeout. In the failure case DisplayName
        // stays null, so Greeting reads "Signed in (offline)".
        State = AccountState.SignedIn;
    }

    [RelayCommand(CanExecute = nameof(IsSignedOut))]
    private async Task SignInAsync()
    {
        Error = null;
        // Replaced on every sign-in. CanExecute on IsSignedOut keeps a second sign-in from
        // starting while one is running.
        _signInCts = new CancellationTokenSource();
        var cancellation = _signInCts.Token;
        State = AccountState.Connecting;

        try
        {
            var code = await _client.RequestCodeAsync(cancellation);
            UserCode = code.DisplayCode;
            _verificationUri = code.VerificationUri;
            State = AccountState.WaitingForApproval;

            OpenBrowser();
            var token = await _client.WaitForTokenAsync(code, cancellation);

            // Stored before the account is read, so a failed read below still leaves a working
            // sign-in.
            SetToken(token);
            try
            {
                ShowAccount(await _client.GetAccountAsync(token, cancellation));
            }
            catch (Exception e) when (e is HttpRequestException or DeviceAuthException)
            {
                // Signed in, but the name and picture show up later.
                AppLog.Warn("Signed in, but reading the account failed", e);
            }
            State = AccountState.SignedIn;
            SignedIn?.Invoke(this, EventArgs.Empty);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // The person cancelled; a token that already came in goes too.
            if (_token is not null)
                SetToken(null);
            State = AccountState.SignedOut;
        }
        catch (DeviceAuthException e)
        {
            // "expired_token" and "access_denied" get their own messages. Any other error code
            // shows the exception's own message.
            Error = e.Error switch
            {
                "expired_token" => "The code expired before it was confirmed. Try again.",
                "access_denied" => $"Sign-in was denied on {SiteName}.",
                _ => e.Message
            };
            State = AccountState.SignedOut;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            Error = $"Couldn't reach {SiteName}. Check your connection and try again.";
            State = AccountState.SignedOut;
        }
        finally
        {
            // Runs on every path, so the code is never left on screen. CancelSignIn becomes a
            // no-op afterwards because the field is null.
            UserCode = null;
            _signInCts.Dispose();
            _signInCts = null;
        }
    }

    [RelayCommand]
    private void CancelSignIn() => _signInCts?.Cancel();

    [RelayCommand]
    private void OpenBrowser()
    {
        // Null before a code is requested, so the command does nothing then.
        if (_verificationUri is null)
            return;
        // UseShellExecute is needed for a URL to open in the default browser; without it
        // Process.Start treats the string as a file to run.
        Process.Start(new ProcessStartInfo(_verificationUri.AbsoluteUri) { UseShellExecute = true });
    }

    [RelayCommand]
    private void CopyCode()
    {
        // Null before a code arrives and after the sign-in ends, so nothing is copied then.
        if (UserCode is not null)
            Clipboard.SetText(UserCode);
    }

    [RelayCommand(CanExecute = nameof(IsSignedIn))]
    private async Task SignOutAsync()
    {
        // Kept before clearing so the site can still be asked to revoke it after the local state
        // is gone.
        var token = _token;
        SetToken(null);
        ShowAccount(null);
        Error = null;
        // The UI shows signed out at once; the network call below cannot bring the account back or
        // delay this.
        State = AccountState.SignedOut;

        if (token is null)
            return;

        // The token is gone locally regardless; a network failure doesn't get it back.
        try
        {
            await _client.SignOutAsync(token);
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or DeviceAuthException)
        {
            AppLog.Warn("Remote sign-out failed; the local token is gone anyway", e);
        }
    }
}

/// <summary>
/// One slot of the build, as a row for the Builds table: the slot, the item, and
/// what to double-check when the match isn't certain.
/// </summary>
public sealed class BuildSlotViewModel
{
    private readonly SlotReading _reading;

    public BuildSlotViewModel(SlotReading reading)
    {
        _reading = reading;
        // Converted once here; the row shows the same picture for its whole life.
        Picture = ImageConversions.ToBitmapSource(_reading.Picture);
    }

    /// <summary>
    /// Slots not named here show their enum name.
    /// </summary>
    public string Label => _reading.Slot switch
    {
        LoadoutSlot.Signature => "Signature weapon",
        LoadoutSlot.Primary => "Primary",
        LoadoutSlot.Secondary => "Secondary",
        LoadoutSlot.Sidearm => "Sidearm",
        LoadoutSlot.Skill1 => "Skill 1",
        LoadoutSlot.Skill2 => "Skill 2",
        _ => _reading.Slot.ToString()
    };

    /// <summary>The item's name, or the reason when nothing was read.</summary>
    public string Name => _reading.Best?.Name ?? "Not recognised";

    public bool IsSure => _reading.IsSure;

    /// <summary>
    /// What to look at when the match isn't certain: the note, and the items that
    /// came close. Null when it is sure or nothing matched.
    /// </summary>
    public string? Detail
    {
        get
        {
            // With no match there is nothing to compare against, so Name already says "Not
            // recognised".
            if (_reading.IsSure || _reading.Best is null)
                return null;

            // Leaves out the first match and lists at most three more. With no other matches the
            // text after "Could also be:" is empty.
            string others = string.Join(", ",
                _reading.Matches.Skip(1).Take(3).Select(m => m.Name));
            // The reading's own note replaces the default wording; a space is appended so it runs
            // into the list.
            string note = _reading.Note is { } text ? text + " " : "Not sure. ";
            return $"{note}Could also be: {others}.";
        }
    }

    /// <summary>
    /// Readings of any other rarity show no rarity text.
    /// </summary>
    public string? Rarity => _reading.Rarity switch
    {
        TileRarity.GearSet => "Gear set",
        TileRarity.HighEnd => "High-end",
        TileRarity.Exotic => "Exotic",
        _ => null
    };

    /// <summary>
    /// The item's rarity tone, for the same colouring as on websites: "Exotic",
    /// "Named", "GearSet", "HighEnd", or "None". The seed data says it for every
    /// item; when it matched before the colour was in the data, the reading's own
    /// swatch still says which of them it is.
    /// </summary>
    public string Tone
        => IsSure && _reading.Best?.Items.FirstOrDefault()?.Rarity is { } rarity
            ? rarity switch
            {
                "exotic" => nameof(LoadoutTone.Exotic),
                "named" => nameof(LoadoutTone.Named),
                "gearset" => nameof(LoadoutTone.GearSet),
                "high_end" => nameof(LoadoutTone.HighEnd),
                _ => nameof(LoadoutTone.None)
            }
            : _reading.Rarity switch
            {
                TileRarity.Exotic => nameof(LoadoutTone.Exotic),
                TileRarity.GearSet => nameof(LoadoutTone.GearSet),
                TileRarity.HighEnd => nameof(LoadoutTone.HighEnd),
                _ => nameof(LoadoutTone.None)
            };

    public BitmapSource? Picture { get; }
}
