using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using DormeVel.Core.Capture;
using DormeVel.Core.Imaging;
using DormeVel.Core.Loadouts;
using DormeVel.Core.Ocr;
using DormeVel.Services;

namespace DormeVel.ViewModels;

/// <summary>
/// Works out the player's build from their in-game inventory, shows it for them to check, and
/// opens it in the build planner, or updates their active loadout on the site, signed in.
/// </summary>
public sealed partial class BuildViewModel : ObservableObject
{
    private static readonly TimeSpan CaptureTimeout = TimeSpan.FromSeconds(3);
    private const int CountdownSeconds = 5;

    private readonly MainViewModel main;
    private LoadoutReader? _reader;
    private BuildRequest? _shown;
    /// <summary>
    /// The last build sent, as its JSON and the sign-in it was sent for. ShowsUpdateLoadout
    /// compares both to decide whether there is anything new to send.
    /// </summary>
    private (int Account, string Json)? _sent;
    private Uri? _loadoutUrl;

    public BuildViewModel(MainViewModel main)
    {
        this.main = main;
        main.Account.PropertyChanged += OnAccountChanged;
    }

    public ObservableCollection<BuildSlotViewModel> Weapons { get; } = new();
    public ObservableCollection<BuildSlotViewModel> Gear { get; } = new();
    public ObservableCollection<BuildSlotViewModel> Skills { get; } = new();

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ReadSoonCommand), nameof(OpenScreenshotCommand), nameof(OpenInPlannerCommand), nameof(UpdateLoadoutCommand))]
    public partial bool IsBusy { get; private set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowsSiteCard), nameof(ShowsUpdateLoadout))]
    [NotifyCanExecuteChangedFor(nameof(OpenInPlannerCommand), nameof(UpdateLoadoutCommand))]
    public partial bool HasBuild { get; private set; }

    /// <summary>
    /// Whether the account's site has a build planner to open the build in.
    /// </summary>
    public bool CanOpenInPlanner => main.Account.Features.BuildPlanner;

    /// <summary>
    /// Whether the account can read and write an active loadout on its site.
    /// </summary>
    public bool HasActiveLoadout => main.Account.Features.ActiveLoadout;

    /// <summary>
    /// Whether there is a row to show: the build planner to open the build in, or a signed-in
    /// account to send it with. It sits under the build, so it stays away until there is one.
    /// </summary>
    public bool ShowsSiteCard => HasBuild && (CanOpenInPlanner || HasActiveLoadout);

    /// <summary>
    /// Whether the card carries the one-click "Update my active loadout" button. Only for someone
    /// who can send, with a read to send that hasn't been sent for this account yet.
    /// </summary>
    public bool ShowsUpdateLoadout
    {
        get
        {
            var shown = _shown;
            // Only a build with something in it can be sent; a null or empty read hides the
            // button.
            if (!HasActiveLoadout || !HasBuild || shown is not { IsEmpty: false })
                return false;
            // Copied to a local so the null check and the field reads below use the same value.
            var sent = _sent;
            // Shows the button again when the read has changed since the last send, another
            // account has signed in since, or the sign-in has been lost. The button stays hidden
            // only while that same read was sent for this account and the account still has a
            // token.
            return sent is null
                || sent.Value.Json != shown.ToLoadoutJson()
                || sent.Value.Account != main.Account.SignInId
                || main.Account.Token is null;
        }
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(SiteCardTitle), nameof(SiteCardDetail))]
    public partial string? LoadoutStatus { get; private set; }

    [ObservableProperty]
    public partial bool LoadoutStatusIsError { get; private set; }

    /// <summary>
    /// Whether the player is live, as the site reported when a build was last sent.
    /// </summary>
    [ObservableProperty]
    public partial bool IsLiveOnTwitch { get; private set; }

    /// <summary>
    /// After the loadout has been updated, what the site says about it. Null until then.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SiteCardDetail))]
    public partial string? LoadoutCheck { get; private set; }

    public string SiteCardTitle => LoadoutStatus
        ?? (HasActiveLoadout ? "Not sent to your active loadout" : "Finish this build on ixvizo.gg");

    public string? SiteCardDetail => LoadoutCheck ?? (LoadoutStatus is null ? LoadoutHint : null);

    /// <summary>
    /// Whether there is a link to open the sent loadout on the site.
    /// </summary>
    [ObservableProperty]
    public partial bool CanOpenLoadout { get; private set; }

    /// <summary>
    /// What the card's detail line says about where a build ends up.
    /// </summary>
    public string LoadoutHint => !HasActiveLoadout
        ? "Open it in the build planner to check the marked slots, add talents and attributes, and save it to your builds."
        : main.Settings.LoadoutUpdates == LoadoutUpdates.Automatic
            ? "Reads from the game update it by themselves; a screenshot only when you send it."
            : !string.IsNullOrWhiteSpace(main.Settings.LoadoutHotkey)
                ? $"Reads only show your build here. {main.Settings.LoadoutHotkey} reads it and updates your active loadout."
                : "Reads only show your build here. Send it with Update my active loadout.";

    [ObservableProperty]
    public partial string? Status { get; private set; }

    [ObservableProperty]
    public partial bool StatusIsError { get; private set; }

    [ObservableProperty]
    public partial string? ReadAtText { get; private set; }

    /// <summary>
    /// What to press for a read from the app, and what it needs first.
    /// </summary>
    public string Hint => !string.IsNullOrWhiteSpace(main.Settings.BuildHotkey)
        ? $"Open your inventory in the game and press {main.Settings.BuildHotkey}."
        : "Open your inventory in the game, then come back and click Read from the game: you get a few seconds to switch back to it.";

    /// <summary>The read shortcut's keys, one per keycap.</summary>
    public IReadOnlyList<string> ShortcutKeys => MainViewModel.Keys(main.Settings.BuildHotkey);

    /// <summary>The gear and weapon slots, in one list for the overlay to draw and ring in turn.</summary>
    public IEnumerable<BuildSlotViewModel> AllSlots => Gear.Concat(Weapons);

    /// <summary>The weapons recognised for sure, for the overlay.</summary>
    public string? Summary => HasBuild
        ? string.Join(" · ", Weapons.Where(w => w.IsSure).Select(w => w.Name))
        : null;

    /// <summary>Called after the hotkeys change, so the hints show the new keys.</summary>
    public void RefreshHint()
    {
        OnPropertyChanged(nameof(Hint));
        OnPropertyChanged(nameof(ShortcutKeys));
        // The loadout hint also names the send hotkey, so it and the detail line built from it
        // refresh with the others.
        OnPropertyChanged(nameof(LoadoutHint));
        OnPropertyChanged(nameof(SiteCardDetail));
    }

    private void OnAccountChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only features or sign-in state change what the site card can offer; other account
        // properties are ignored.
        if (e.PropertyName != nameof(AccountViewModel.Features)
            && e.PropertyName != nameof(AccountViewModel.State))
            return;

        OnPropertyChanged(nameof(CanOpenInPlanner));
        OnPropertyChanged(nameof(HasActiveLoadout));
        OnPropertyChanged(nameof(ShowsSiteCard));
        OnPropertyChanged(nameof(ShowsUpdateLoadout));
        OnPropertyChanged(nameof(LoadoutHint));
        OnPropertyChanged(nameof(SiteCardTitle));
        OnPropertyChanged(nameof(SiteCardDetail));
    }

    /// <summary>
    /// Captures the game and works out the build from it. For the overlay's hotkey, with the game
    /// focused, and, after that read, sends it too when the setting says to.
    /// </summary>
    public async Task<string> ReadFromGameAsync(bool toLoadout = false)
    {
        // The hotkey path doesn't go through the commands' CanExecute, so a second press while a
        // read runs is turned away here instead.
        if (IsBusy)
            return "Still reading your last build.";

        IsBusy = true;
        try
        {
            // The capture starts on the thread pool so the frame grab and its timeout don't run on
            // the UI thread.
            var frame = await Task.Run(() =>
                FrameGrabber.CaptureAsync(main.Settings.ProcessName, CaptureTimeout));
            // Null means the process wasn't found or no frame came within CaptureTimeout.
            if (frame is null)
                return ShowError($"{main.GameName} isn't running, or couldn't be seen. It needs to run borderless or in a window.");

            var (summary, sure) = await ReadAsync(frame, "the game");
            // Sends only after a read with recognised slots, for an account with an active
            // loadout, and only when the hotkey asked for it or the setting sends on every read.
            // An unrecognised screen never sends.
            if (!sure || !HasActiveLoadout || !toLoadout && main.Settings.LoadoutUpdates != LoadoutUpdates.Automatic)
                return summary;

            // The flag passes on as force, so a hotkey read can send even when reads don't update
            // the loadout by themselves.
            var sent = await SendLoadoutAsync(toLoadout);
            return sent is null ? summary : $"{summary} {sent}";
        }
        catch (Exception ex)
        {
            AppLog.Error("Reading the build from the game failed", ex);
            return ShowError("Couldn't read your build. Try again with your inventory open.");
        }
        finally
        {
            // Clears in every case, so the read and send commands are enabled again even after a
            // failure.
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanRead))]
    private async Task ReadSoonAsync()
    {
        // Time to switch over to the game before the frame is taken.
        for (var left = CountdownSeconds; left > 0; left--)
        {
            ShowStatus($"Switch to the game with your inventory open. Reading in {left}…", false);
            await Task.Delay(1000);
        }

        await ReadFromGameAsync();
    }

    [RelayCommand(CanExecute = nameof(CanRead))]
    private async Task OpenScreenshotAsync()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Open a screenshot of your inventory",
            Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp|All files|*.*"
        };
        if (dialog.ShowDialog() != true)
            return;

        IsBusy = true;
        try
        {
            var source = new BitmapImage();
            source.BeginInit();
            // OnLoad reads the whole file during EndInit, so the file isn't held open after this.
            source.CacheOption = BitmapCacheOption.OnLoad;
            source.UriSource = new Uri(dialog.FileName);
            source.EndInit();

            await ReadAsync(source.ToBgraImage(), Path.GetFileName(dialog.FileName));
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or ArgumentException or FormatException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException)
        {
            ShowError($"Couldn't open {Path.GetFileName(dialog.FileName)}: {ex.Message}");
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool CanRead() => !IsBusy;

    private async Task<(string Summary, bool Sure)> ReadAsync(BgraImage frame, string source)
    {
        IOcrEngine ocr;
        try
        {
            // Creating the engine throws when the chosen OCR language isn't installed; the message
            // goes straight to the status line.
            ocr = WindowsOcrEngine.Create(main.Settings.OcrLanguage);
        }
        catch (Exception ex)
        {
            AppLog.Error($"OCR language {main.Settings.OcrLanguage} unavailable", ex);
            return (ShowError(ex.Message), false);
        }

        // The reader loads its pictures the first time, so do that off the UI thread.
        _reader ??= await Task.Run(LoadReader);

        var reading = await _reader.ReadAsync(frame, ocr);
        // Null when the frame isn't an inventory screen. The slots already shown are then left as
        // they were.
        if (reading is null)
        {
            AppLog.Info($"Build: no inventory screen in {source} ({frame.Width}x{frame.Height})");
            return (ShowError("That isn't your inventory. Open the Inventory tab in the game (in English for now) and try again."), false);
        }

        Show(reading);
        var sure = reading.Slots.Count(s => s.IsSure);
        AppLog.Info($"Build read from {source} ({frame.Width}x{frame.Height}), {sure}/{reading.Slots.Count} sure: "
            + string.Join("; ", reading.Slots.Select(s => $"{s.Slot}={s.Best?.Name ?? "-"} {s.Best?.Score:0.00}{(s.IsSure ? "" : "?")}")));
        ReadAtText = $"Read at {reading.ReadAt:HH:mm} from {source}";

        // For example, 9 of 12 sure reads "9 of 12 slots recognised for sure". The read counts
        // as sure when at least one slot is recognised for sure.
        var summary = sure == reading.Slots.Count
            ? "Every slot recognised."
            : $"{sure} of {reading.Slots.Count} slots recognised for sure; the others show what they might be.";
        ShowStatus(summary, false);
        // A screen with no sure slot returns false, so the caller never sends it.
        return (summary, sure > 0);
    }

    private void Show(LoadoutReading reading)
    {
        Weapons.Clear();
        Gear.Clear();
        Skills.Clear();
        foreach (var slot in reading.Slots)
        {
            (slot.Slot switch
            {
                LoadoutSlot.Primary or LoadoutSlot.Secondary or LoadoutSlot.Sidearm or LoadoutSlot.Signature => Weapons,
                LoadoutSlot.Skill1 or LoadoutSlot.Skill2 => Skills,
                _ => Gear
            }).Add(new BuildSlotViewModel(slot));
        }

        // What was read, for the loadout updates to send to the site.
        _shown = BuildRequest.FromReading(reading);
        // A new read clears what was said about the last send.
        LoadoutStatus = null;
        LoadoutCheck = null;
        IsLiveOnTwitch = false;
        // Set after _shown, so the ShowsUpdateLoadout and ShowsSiteCard notices it raises already
        // see the new build.
        HasBuild = true;
        OnPropertyChanged(nameof(AllSlots));
        OnPropertyChanged(nameof(Summary));
        OnPropertyChanged(nameof(ShowsUpdateLoadout));
        // Raised by hand, since HasBuild may already be true and then raises nothing, while
        // CanSend depends on _shown.
        OpenInPlannerCommand.NotifyCanExecuteChanged();
        UpdateLoadoutCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Neither IsBusy nor HasBuild covers this alone: a read can give a build with nothing in it to
    /// send.
    /// </summary>
    private bool CanSend() => !IsBusy && _shown is { IsEmpty: false };

    /// <summary>
    /// Opens the read build in the build planner for the signed-in account, and says whether
    /// there are slots to check there.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSend))]
    private async Task OpenInPlannerAsync()
    {
        var request = _shown;
        // CanSend already rules this out; the check is here because the command could run before
        // the notice arrives.
        if (request is null)
            return;
        var token = main.Account.Token;
        // Checked before IsBusy is set, so a signed-out press shows the message without locking
        // the other commands.
        if (token is null)
        {
            ShowError("Sign in to open your build in the planner.");
            return;
        }

        IsBusy = true;
        try
        {
            var preview = await main.Account.BuildApi.PreviewAsync(request, token);
            AppLog.Info($"Build opened in the planner, {preview.Review.Count} to check, {preview.Unresolved.Count} unresolved"
                + (preview.Unresolved.Count > 0 ? ": " + string.Join("; ", preview.Unresolved) : ""));
            OpenInBrowser(preview.PlannerUrl);
            ShowStatus(preview.Review.Count > 0
                ? "Opened in the build planner. Check the marked slots there, then save it."
                : "Opened in the build planner.", false);
        }
        catch (Exception ex) when (ex is BuildApiException or HttpRequestException or TaskCanceledException)
        {
            ShowError(SiteError(ex, token, "Couldn't open the build planner"));
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Sends what was read to the player's active loadout on the site.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSend))]
    private async Task UpdateLoadoutAsync()
    {
        IsBusy = true;
        try
        {
            // Sent here even when reads don't update the loadout by themselves.
            await SendLoadoutAsync(force: true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Sends the shown build to the player's active loadout. Unless forced, a build already sent
    /// for this sign-in isn't sent again. Returns the sentence for the read's summary, or null when
    /// nothing was sent.
    /// </summary>
    private async Task<string?> SendLoadoutAsync(bool force)
    {
        var request = _shown;
        if (request is not { IsEmpty: false })
            return null;
        var token = main.Account.Token;
        if (token is null)
            return ShowLoadout("Sign in to update your active loadout.", true);
        var json = request.ToLoadoutJson();
        if (!force && _sent is { } sent && sent.Json == json && sent.Account == main.Account.SignInId)
            return null;

        try
        {
            var update = await main.Account.BuildApi.UpdateLoadoutAsync(request, token);
            _sent = (main.Account.SignInId, json);
            _loadoutUrl = update.PlannerUrl;
            CanOpenLoadout = update.PlannerUrl is not null;
            IsLiveOnTwitch = update.LiveOnTwitch;
            // The site names slots by their keys; the player reads them as words.
            var unresolved = update.Unresolved.Select(SlotName).ToList();
            var review = update.Review.Select(r => SlotName(r.Slot)).ToList();
            LoadoutCheck = unresolved.Count > 0 ? $"Not recognised on the site: your {JoinWords(unresolved)}."
                : review.Count > 0 ? $"Worth a check on the site: your {JoinWords(review)}."
                : null;
            OnPropertyChanged(nameof(ShowsUpdateLoadout));
            AppLog.Info($"Active loadout sent, version {update.Version}, {(update.Changed ? "changed" : "unchanged")}");
            return ShowLoadout(!update.Changed ? "Your active loadout already matches this build."
                : update.LiveOnTwitch ? "Active loadout updated, and shown on your stream."
                : "Active loadout updated.", false);
        }
        catch (Exception ex) when (ex is BuildApiException or HttpRequestException or TaskCanceledException)
        {
            return ShowLoadout(SiteError(ex, token, "Couldn't update your active loadout"), true);
        }
    }

    /// <summary>
    /// Opens the sent loadout on the site.
    /// </summary>
    [RelayCommand]
    private void OpenLoadout()
    {
        if (_loadoutUrl is not null)
            OpenInBrowser(_loadoutUrl);
    }

    /// <summary>
    /// Shows a message about the loadout in the card's status line. An error also clears what
    /// was said about the last send.
    /// </summary>
    private string ShowLoadout(string message, bool isError)
    {
        LoadoutStatus = message;
        LoadoutStatusIsError = isError;
        if (isError)
        {
            LoadoutCheck = null;
            IsLiveOnTwitch = false;
        }
        return message;
    }

    /// <summary>
    /// Turns a failed site request into something the player can act on, and signs them out if the site
    /// no longer recognises them.
    /// </summary>
    private string SiteError(Exception ex, string token, string what)
    {
        if (ex is BuildApiException loadout)
        {
            // The rejected token goes back to the account so it can sign out only if that is still
            // the current sign-in.
            if (loadout.IsUnauthorized)
            {
                main.Account.OnTokenRejected(token);
                return $"{what}: you were signed out of {main.Account.SiteName}. Sign in again.";
            }
            AppLog.Warn($"{what}: {loadout.Error} {loadout.Detail}");
            return $"{what}. {loadout.Message}";
        }

        // Anything other than a site answer is treated as the site being out of reach.
        AppLog.Warn(what, ex);
        return $"{what}: couldn't reach {main.Account.SiteName}. Check your connection and try again.";
    }

    private static string SlotName(string slot) => slot switch
    {
        "primary" => "primary weapon",
        "secondary" => "secondary weapon",
        "skill1" => "first skill",
        "skill2" => "second skill",
        _ => slot
    };

    private static string JoinWords(IEnumerable<string> words)
    {
        var items = words.ToList();
        // For example, ["a", "b", "c"] gives "a, b and c". A single word comes back as it is, and
        // an empty list gives an empty string.
        return items.Count > 1
            ? string.Join(", ", items[..^1]) + " and " + items[^1]
            : string.Concat(items);
    }

    private static void OpenInBrowser(Uri url)
    {
        // Only the part up to the path goes in the log, so the query string stays out of it.
        AppLog.Info($"Opening {url.GetLeftPart(UriPartial.Path)}");
        // Shell execute hands the link to the default browser; without it, Process.Start would try
        // to run the URL as a program.
        Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true });
    }

    private static LoadoutReader LoadReader()
    {
        // The resource name has to match the embedded file's logical name. When it doesn't, the
        // first read fails with this message.
        var resource = typeof(BuildViewModel).Assembly.GetManifestResourceStream("DormeVel.Loadout.references.zip")
            ?? throw new InvalidOperationException("The build reader's pictures are missing from the app.");
        // The stream is closed once the pack has been loaded.
        using (resource)
            return new LoadoutReader(ReferencePack.Load(resource));
    }

    private string ShowError(string message)
    {
        ShowStatus(message, true);
        return message;
    }

    private void ShowStatus(string message, bool isError)
    {
        Status = message;
        StatusIsError = isError;
    }
}
