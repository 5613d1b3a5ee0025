using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DormeVel.Core.Regions;
using DormeVel.Services;

namespace DormeVel.ViewModels;

/// <summary>The Settings → Help &amp; support view: where to get help (Discord), the version, and a form
/// that sends a message and, optionally, the app log to the IXVIZO.gg team (the same path the crash reports
/// take). Works whether or not you're signed in — you can leave an email instead.</summary>
public sealed partial class FeedbackViewModel : ObservableObject
{
    private readonly AccountViewModel account;
    private readonly string version;
    private readonly System.Action<string> toast;

    public FeedbackViewModel(AccountViewModel account, string version, System.Action<string> toast)
    {
        this.account = account;
        this.version = version;
        this.toast = toast;
    }

    /// <summary>Whether feedback can be sent (crash reporting is off → false).</summary>
    public bool IsAvailable => CrashReporting.IsEnabled;

    /// <summary>The app version shown in the footer.</summary>
    public string Version => version;

    /// <summary>The "send" shortcut, split for the key pills.</summary>
    public IReadOnlyList<string> SendKeys { get; } = new[] { "Ctrl", "Enter" };

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SendCommand))] private string message = "";
    [ObservableProperty] private string email = "";
    [ObservableProperty] private bool includeLog = true;
    [ObservableProperty] public partial string? Error { get; private set; }

    [RelayCommand] private static void OpenDiscord() => AppLinks.OpenDiscord();

    /// <summary>
    /// Only whitespace counts as empty, so a message of just spaces keeps Send disabled. Message is
    /// also bound to SendCommand's CanExecute, so this reruns on every edit.
    /// </summary>
    private bool CanSend() => !string.IsNullOrWhiteSpace(Message);

    [RelayCommand(CanExecute = nameof(CanSend))]
    private async Task SendAsync()
    {
        // A blank or whitespace-only email is sent as null rather than as an empty string.
        var em = Email.Trim();
        // The display name goes along only while signed in. The trimmed message is sent, but the
        // field is cleared only on success, so a failed send keeps the text for a retry.
        var ok = await CrashReporting.SendFeedbackAsync(Message.Trim(), em.Length > 0 ? em : null,
            account.IsSignedIn ? account.DisplayName : null, IncludeLog);
        if (ok)
        {
            Error = null;
            // Clearing Message disables Send again through CanSend. OnMessageChanged sees an empty
            // value here and leaves Error alone.
            Message = "";
            AppLog.Info("Feedback sent");
            toast("Thanks! Your message was sent to the IXVIZO.gg team");
        }
        else Error = "Your message couldn't be sent. Please try again later.";
    }

    partial void OnMessageChanged(string value)
    {
        // Only non-empty text clears the error, so emptying the box keeps a failure message
        // showing.
        if (value.Length > 0) Error = null;   // typing again clears the previous error
    }
}

/// <summary>One feed channel, with a friendly name and a hint for the unified list.</summary>
public sealed record FeedOption(FeedType Value, string Name, string Hint)
{
    public static IReadOnlyList<FeedOption> All { get; } = new[]
    {
        new FeedOption(FeedType.Banner, "Announcements", "The big text across the top of the screen, like \"Moon Cultists Defeated\" or \"Watch Level Up\"."),
        new FeedOption(FeedType.Rewards, "Activity rewards", "The list under an announcement when you finish an activity. The XP from it is counted."),
        new FeedOption(FeedType.Notifications, "Pickups", "The messages on the left when you pick something up, get a key or earn XP for kills."),
        new FeedOption(FeedType.Chat, "Chat", "Counts the \"… received …\" lines when items drop for you."),
    };

    /// <summary>
    /// This throws for a FeedType that has no entry in All, so each channel used must be listed
    /// there.
    /// </summary>
    public static FeedOption Of(FeedType feed) => System.Linq.Enumerable.First(All, o => o.Value == feed);
}
