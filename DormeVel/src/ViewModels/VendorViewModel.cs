/*
 * Reads what a game vendor is selling, either captured from the running game or from screenshot
 * files, and sends it with its screenshots to the account's site for review. Each read goes
 * through OCR, its screenshot is kept as JPEG in _frames, and its items are merged into Items,
 * each item holding the index of the frame it came from. Items and _frames are always cleared
 * together, so those indices stay valid. IsBusy gates the read, send and clear commands while work
 * runs. Account changes re-check whether sending is possible and, on the Vendor page, fetch the
 * site's vendor list.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using DormeVel.Core.Capture;
using DormeVel.Core.Imaging;
using DormeVel.Core.Ocr;
using DormeVel.Core.Vendors;
using DormeVel.Services;

namespace DormeVel.ViewModels;

/// <summary>
/// The Vendor page: what a vendor is selling, read off the screen or screenshots, listed with their rolls,
/// and sent to the site for review.
/// </summary>
public sealed partial class VendorViewModel : ObservableObject
{
    /// <summary>Given enough for the game to be open and on its vendor.</summary>
    private static readonly TimeSpan CaptureTimeout = TimeSpan.FromSeconds(3);

    /// <summary>
    /// The countdown runs this many one-second steps before a game capture.
    /// </summary>
    private const int CountdownSeconds = 5;
    private const int JpegQuality = 85;
    /// <summary>
    /// Screenshots over 8 MiB after JPEG encoding are never sent, though their items still are.
    /// </summary>
    private const int MaxScreenshotBytes = 8 * 1024 * 1024;
    private const int MaxItemsPerSubmission = 80;

    /// <summary>
    /// Its null slug is passed as the vendor when the user doesn't pick one.
    /// </summary>
    private static readonly VendorChoice NotSure = new(null, "Not sure which vendor");

    /// <summary>
    /// The vendors an entry can be tagged with. The site keeps the definitive list; this one is used until
    /// it has been read.
    /// </summary>
    private static readonly DormeVel.Core.Vendors.VendorInfo[] KnownVendors =
    [
        new("white-house", "White House", "Base of Operations", false),
        new("theater", "Theater", "Theater Settlement", false),
        new("castle", "Castle", "Castle Settlement", false),
        new("campus", "Campus", "Campus Settlement", false),
        new("haven", "Haven", "Haven Settlement (New York)", false),
        new("cassie-mendoza", "Cassie Mendoza", "Base of Operations", false),
        new("clan-vendor", "Clan Vendor", "Base of Operations", false),
        new("dz-east", "Dark Zone East", "DZ East Checkpoint", true),
        new("dz-south", "Dark Zone South", "DZ South Checkpoint", true),
        new("dz-west", "Dark Zone West", "DZ West Checkpoint", true),
        new("benitez", "Benitez", null, false),
        new("the-bridge", "The Bridge", null, false),
        new("danny", "Danny", null, false),
        new("countdown", "Countdown", null, false),
        new("prometheus-terminal", "Prometheus Terminal", null, false),
    ];

    private readonly MainViewModel main;
    /// <summary>
    /// Turns one captured or loaded image into a vendor reading, or null when no vendor list is
    /// found in it.
    /// </summary>
    private readonly VendorReader _reader = new();

    // The screenshots read so far, as JPEG, indexed by each item's `Frame`.
    private readonly List<byte[]> _frames = [];
    /// <summary>
    /// The account sign-in that the vendor list was last fetched for, or null when it has never
    /// been fetched or the last fetch failed, so the next page visit fetches it again.
    /// </summary>
    private int? _listedFor;

    /// <summary>
    /// Selecting NotSure first means a vendor chosen from the site's list can later be matched by
    /// slug, with NotSure as the fallback.
    /// </summary>
    public VendorViewModel(MainViewModel main)
    {
        this.main = main;
        SelectedVendor = NotSure;
        main.Account.PropertyChanged += OnAccountChanged;

        // Adding, removing or clearing items changes the count-based properties and whether Send
        // and Clear can run, so all of them are re-announced here.
        Items.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasItems));
            OnPropertyChanged(nameof(Summary));
            SendCommand.NotifyCanExecuteChanged();
            ClearCommand.NotifyCanExecuteChanged();
        };
    }

    public ObservableCollection<VendorItemViewModel> Items { get; } = [];

    public bool HasItems => Items.Count > 0;

    /// <summary>
    /// Counts items whose rolls were read, e.g. three items with one detailed gives "3 items · 1
    /// with rolls"; with none detailed it is just "3 items".
    /// </summary>
    public string? Summary
    {
        get
        {
            var scored = Items.Count(i => i.Item.Detailed);
            var total = Items.Count == 1 ? "1 item" : $"{Items.Count} items";
            return scored == 0 ? total : $"{total} · {scored} with rolls";
        }
    }

    /// <summary>The vendors an entry can be tagged with.</summary>
    public ObservableCollection<VendorChoice> Vendors { get; } =
    [
        NotSure,
        .. KnownVendors.Select(Choice),
    ];

    /// <summary>
    /// Dark Zone vendors and vendors without a location show only the name, e.g. "Dark Zone East";
    /// others add the location, e.g. "Castle · Castle Settlement".
    /// </summary>
    private static VendorChoice Choice(DormeVel.Core.Vendors.VendorInfo vendor) =>
        new(vendor.Slug, vendor.IsDarkZone || vendor.Location == null ? vendor.Name : vendor.Name + " · " + vendor.Location);

    [ObservableProperty]
    public partial VendorChoice? SelectedVendor { get; set; }

    [ObservableProperty]
    public partial string? WeekText { get; private set; }

    /// <summary>
    /// Changing this re-evaluates the four commands' CanExecute, so buttons disable while a read or
    /// send runs.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ReadSoonCommand), nameof(OpenScreenshotsCommand), nameof(SendCommand), nameof(ClearCommand))]
    public partial bool IsBusy { get; private set; }

    /// <summary>
    /// Can what has been read be sent: the account is signed in, and the site takes vendor stock from it.
    /// </summary>
    public bool CanSubmit => main.Account.Features.VendorSubmissions && main.Account.Token != null;

    /// <summary>Why something can't be sent, said once: signed out, or waiting on the site.</summary>
    public string? SendNote => main.Account.Token == null
        ? "Sign in to tracker.example (Settings → Account) to send what you read."
        : main.Account.Features.VendorSubmissions
            ? null
            : "tracker.example doesn't take vendor stock from your account yet.";

    [ObservableProperty]
    public partial string? Status { get; private set; }

    [ObservableProperty]
    public partial bool StatusIsError { get; private set; }

    /// <summary>
    /// Without a capture hotkey the user is told to click and switch back during the countdown;
    /// otherwise the hint names the hotkey.
    /// </summary>
    public string Hint => string.IsNullOrWhiteSpace(main.Settings.VendorHotkey)
        ? "Open a vendor in the game, then come back and click Read from the game: you get a few seconds to switch back to it."
        : "Open a vendor in the game and press " + main.Settings.VendorHotkey + ".";

    /// <summary>The capture key the hint shows, sized like the one beside it.</summary>
    public IReadOnlyList<string> ShortcutKeys => MainViewModel.Keys(main.Settings.VendorHotkey);

    public void RefreshHint()
    {
        OnPropertyChanged(nameof(Hint));
        OnPropertyChanged(nameof(ShortcutKeys));
    }

    /// <summary>
    /// Does nothing while signed out. Features are refreshed only while vendor submissions are
    /// still off, and the vendor list is fetched again only when the sign-in has changed since it
    /// was last listed.
    /// </summary>
    public async Task OnShownAsync()
    {
        if (main.Account.Token == null)
            return;

        // The site may have started taking vendor stock from this account since the last look.
        if (!main.Account.Features.VendorSubmissions)
            await main.Account.RefreshFeaturesAsync();
        if (_listedFor != main.Account.SignInId)
            await LoadVendorsAsync();
    }

    /// <summary>
    /// Whether what was read can be sent changes with the account's features and sign-in state; while the
    /// Vendor page is shown, it is checked again then, and the site's vendors are listed.
    /// </summary>
    private void OnAccountChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only feature and sign-in state changes affect sending, so all other account properties
        // are ignored.
        if (e.PropertyName is not (nameof(AccountViewModel.Features) or nameof(AccountViewModel.State)))
            return;

        OnPropertyChanged(nameof(CanSubmit));
        OnPropertyChanged(nameof(SendNote));
        SendCommand.NotifyCanExecuteChanged();

        // The page-dependent work is skipped when another page is shown; OnShownAsync does it when
        // the page is opened.
        if (main.Page == AppPage.Vendor)
            _ = OnShownAsync();
    }

    private async Task LoadVendorsAsync()
    {
        var token = main.Account.Token;
        if (token == null)
            return;
        // Recorded before the request, so later visits with the same sign-in don't fetch again
        // while this one is pending or after it succeeds.
        _listedFor = main.Account.SignInId;

        try
        {
            var directory = await main.Account.VendorApi.GetVendorsAsync(token);
            // An empty list from the site leaves the built-in vendors in place.
            if (directory.Vendors.Count == 0)
                return;

            // The current choice is remembered by slug, since the list is rebuilt with new choice
            // objects; a vendor the site no longer lists falls back to NotSure.
            var selected = SelectedVendor?.Slug;
            Vendors.Clear();
            Vendors.Add(NotSure);
            foreach (var vendor in directory.Vendors)
                Vendors.Add(Choice(vendor));
            SelectedVendor = Vendors.FirstOrDefault(v => v.Slug == selected) ?? NotSure;

            // Shows the week's reset as a local day and short month name; without week data the
            // text is removed.
            WeekText = directory.Week is { } week
                ? $"Week of {week.ResetAt.ToLocalTime():d MMM}"
                : null;
        }
        catch (Exception ex) when (ex is VendorApiException or HttpRequestException or TaskCanceledException)
        {
            // The ones built in still work; the next visit asks again.
            _listedFor = null;
            AppLog.Warn("Listing the vendors failed", ex);
        }
    }

    /// <summary>Read the vendor straight off the game.</summary>
    public async Task<string> ReadFromGameAsync()
    {
        // Checked here as well as by CanRead because this method is public and can be called
        // directly, not only through the commands.
        if (IsBusy)
            return "Still reading the last one.";

        IsBusy = true;
        try
        {
            // The capture runs on a worker thread, and gives up after CaptureTimeout when the game
            // window can't be found or grabbed.
            var frame = await Task.Run(() => FrameGrabber.CaptureAsync(main.Settings.ProcessName, CaptureTimeout));
            if (frame == null)
                return ShowError(main.GameName + " isn't running, or couldn't be seen. It needs to run borderless or in a window.");
            // Returns the same text that is shown in Status, both on success and on error.
            return await ReadAsync(frame, "the game");
        }
        catch (Exception ex)
        {
            AppLog.Error("Reading the vendor from the game failed", ex);
            return ShowError("Couldn't read the vendor. Try again with its list open.");
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanRead))]
    private async Task ReadSoonAsync()
    {
        // Counts down 5, 4, 3, 2, 1 in the status line, one second each, so the user can bring the
        // game forward before the capture.
        for (var left = CountdownSeconds; left > 0; left--)
        {
            ShowStatus($"Switch to the game with the vendor open. Reading in {left}…", false);
            await Task.Delay(1000);
        }

        await ReadFromGameAsync();
    }

    [RelayCommand(CanExecute = nameof(CanRead))]
    private async Task OpenScreenshotsAsync()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Open screenshots of a vendor",
            Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp|All files|*.*",
            Multiselect = true,
        };
        // Cancelling the dialog reads nothing and leaves the busy flag untouched.
        if (dialog.ShowDialog() != true)
            return;

        IsBusy = true;
        try
        {
            // Each file is read and merged in turn, in the dialog's order, and adds its own frame.
            foreach (var file in dialog.FileNames)
            {
                try
                {
                    var image = new BitmapImage();
                    image.BeginInit();
                    // OnLoad decodes the whole image at EndInit, so the file isn't held open after
                    // loading.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.UriSource = new Uri(file);
                    image.EndInit();
                    // A file that fails to load only reports an error for itself; the remaining
                    // files are still read.
                    await ReadAsync(ImageConversions.ToBgraImage(image), Path.GetFileName(file));
                }
                catch (Exception ex) when (ex is IOException or NotSupportedException or ArgumentException or FormatException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException)
                {
                    ShowError("Couldn't open " + Path.GetFileName(file) + ": " + ex.Message);
                }
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool CanRead() => !IsBusy;

    private async Task<string> ReadAsync(BgraImage frame, string source)
    {
        IOcrEngine engine;
        try
        {
            // The OCR engine is created for each read from the current language setting, so a
            // changed setting applies on the next read; a language that can't be used ends the
            // read with its message.
            engine = WindowsOcrEngine.Create(main.Settings.OcrLanguage);
        }
        catch (Exception ex)
        {
            AppLog.Error($"OCR language {main.Settings.OcrLanguage} unavailable", ex);
            return ShowError(ex.Message);
        }

        // A null reading means no vendor list was found; nothing is added to Items or _frames.
        var reading = await _reader.ReadAsync(frame, engine);
        if (reading == null)
        {
            AppLog.Info($"Vendor: no vendor list in {source} ({frame.Width}x{frame.Height})");
            return ShowError("That isn't a vendor. Open a vendor's list in the game (in English for now) and try again.");
        }
        // The log line lists each item with * when it was the highlighted one, its price, and its
        // rolls when they were read.
        AppLog.Info($"Vendor read from {source} ({frame.Width}x{frame.Height}): " +
            string.Join("; ", reading.Items.Select(i => $"{i.Name}{(i.Selected ? "*" : "")} {i.Price}" +
                (i.Detailed ? $" [{i.Rarity} {i.Core} {string.Join(", ", i.Attributes)} {i.Talent}]" : ""))));

        // The new frame's index is taken before it is appended, so it equals the position the JPEG
        // lands at in _frames.
        var index = _frames.Count;
        _frames.Add(await Task.Run(() => Jpeg(frame)));

        var added = 0;
        var merged = new HashSet<VendorItemViewModel>();
        foreach (var read in reading.Items)
        {
            // An existing item merges at most one read per screen, so two identical rows on one
            // screen stay two entries, while a row already listed from an earlier screen gets the
            // new data and frame instead of a duplicate.
            var existing = Items.FirstOrDefault(i => !merged.Contains(i) && i.IsSameAs(read));
            if (existing != null)
            {
                existing.Merge(read, index);
                merged.Add(existing);
            }
            else
            {
                Items.Add(new VendorItemViewModel(this, read, index));
                added++;
            }
        }

        OnPropertyChanged(nameof(Summary));

        // Say how many were added, and whose rolls were read off this screen.
        var detailed = reading.Detailed;
        // For example, 2 new items with one detailed item gives "2 items added, with the rolls of"
        // that item; 0 new items with no detailed item gives "Nothing new on this screen."
        var message = added switch
        {
            0 when detailed == null => "Nothing new on this screen.",
            0 => "Read the rolls of " + detailed!.Name + ".",
            _ when detailed != null => Count(added) + " added, with the rolls of " + detailed.Name + ".",
            _ => Count(added) + " added.",
        };
        // Appended while any listed item still lacks its rolls, whether or not it came from this
        // screen.
        if (Items.Any(i => i.NeedsDetails))
            message += " Highlight each weapon and gear piece and read again to get its rolls.";
        ShowStatus(message, false);
        return message;
    }

    /// <summary>
    /// Shared with the item view models so counts read the same everywhere.
    /// </summary>
    internal static string Count(int n) => n == 1 ? "1 item" : $"{n} items";

    /// <summary>Take one item off the list.</summary>
    public void Remove(VendorItemViewModel item) => Items.Remove(item);

    /// <summary>
    /// Sending needs at least one item, no work running, and an account that is signed in and
    /// allowed to submit.
    /// </summary>
    private bool CanSend() => !IsBusy && Items.Count > 0 && CanSubmit;

    [RelayCommand(CanExecute = nameof(CanSend))]
    private async Task SendAsync()
    {
        var token = main.Account.Token;
        if (token == null)
            return;

        IsBusy = true;
        try
        {
            // Items and screenshots are built from the same list, so each item's screenshot index
            // points into this request's screenshot list.
            var (items, screenshots) = Submission();
            var result = await main.Account.VendorApi.SubmitAsync(SelectedVendor?.Slug, items, screenshots, main.AppVersion, token);
            AppLog.Info($"Vendor stock sent for review: #{result.Id}, {result.Items} items, {result.Matched} recognised, " +
                $"{screenshots.Count} screenshots, vendor {SelectedVendor?.Slug ?? "not sure"}");

            // After a successful send the list and frames are cleared together, so frame indices
            // start again from zero.
            Items.Clear();
            _frames.Clear();
            ShowStatus(result.Matched == result.Items
                ? $"Sent for review, thanks! tracker.example recognised all {result.Items} items."
                : $"Sent for review, thanks! tracker.example recognised {result.Matched} of {result.Items} items; someone will check the rest.",
                false);
        }
        catch (VendorApiException ex) when (ex.IsUnauthorized)
        {
            // The rejected token is passed back so the account can sign out; items and frames are
            // kept so the user can send again after signing in.
            main.Account.OnTokenRejected(token);
            ShowError("You were signed out of " + main.Account.SiteName + ". Sign in again, then send it.");
        }
        catch (VendorApiException ex)
        {
            AppLog.Warn($"Sending vendor stock failed: {ex.Error} {ex.Detail}", null);
            ShowError("It wasn't sent. " + ex.Message);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            AppLog.Warn("Sending vendor stock failed", ex);
            ShowError("It wasn't sent: couldn't reach " + main.Account.SiteName + ". Check your connection and try again.");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// What is sent: up to 80 items read, and up to ten screenshots: those with the most items with rolls,
    /// then the most items, within the size limit, in the order they were read. Each item points at the
    /// screenshot it was read from, if that one is sent.
    /// </summary>
    private (IReadOnlyList<VendorSubmissionItem> Items, IReadOnlyList<VendorScreenshot> Screenshots) Submission()
    {
        // Frames are ranked by how many detailed items they hold, then by item count, and the top
        // ten are taken before oversized or out-of-range ones are dropped, so fewer than ten can
        // be sent. The survivors are sorted back into read order, e.g. frames 0, 1, 2 holding 0, 2
        // and 1 detailed items rank 1, 2, 0 and are sent as 0, 1, 2.
        var kept = Items
            .GroupBy(i => i.Frame)
            .OrderByDescending(g => g.Count(i => i.Item.Detailed))
            .ThenByDescending(g => g.Count())
            .Take(10)
            .Select(g => g.Key)
            .Where(f => f < _frames.Count && _frames[f].Length <= MaxScreenshotBytes)
            .Order()
            .ToList();

        // Only the first 80 items in list order are sent; any others stay unsent.
        var items = Items
            .Take(MaxItemsPerSubmission)
            .Select(i =>
            {
                var item = i.ToItem();
                // An item's screenshot index is its frame's position among the kept frames, e.g.
                // if frames 0 and 3 are kept, an item from frame 3 points at 1, and an item from a
                // dropped frame gets null.
                var keptAt = kept.IndexOf(i.Frame);
                return new VendorSubmissionItem(item, keptAt < 0 ? null : keptAt);
            })
            .ToArray();

        var screenshots = kept.Select(f => new VendorScreenshot(_frames[f], "image/jpeg")).ToArray();
        return (items, screenshots);
    }

    private bool CanClear() => !IsBusy && Items.Count > 0;

    [RelayCommand(CanExecute = nameof(CanClear))]
    private void Clear()
    {
        // _frames is cleared with the items because every item's Frame indexes into it.
        Items.Clear();
        _frames.Clear();
        Status = null;
    }

    /// <summary>
    /// Opens the site's vendors page in the default browser; shell execute is what lets a URL be
    /// started as a process.
    /// </summary>
    [RelayCommand]
    private void OpenVendorsPage() =>
        Process.Start(new ProcessStartInfo(new Uri(main.Account.Site, "vendors").AbsoluteUri) { UseShellExecute = true });

    /// <summary>One read of the screen, encoded for uploading.</summary>
    private static byte[] Jpeg(BgraImage frame)
    {
        // Quality 85 trades some image detail for smaller uploads, which also makes the 8 MiB
        // screenshot limit less likely to be hit.
        var encoder = new JpegBitmapEncoder { QualityLevel = JpegQuality };
        encoder.Frames.Add(BitmapFrame.Create(ImageConversions.ToBitmapSource(frame)));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Returns the message so callers can show an error and return its text in one statement.
    /// </summary>
    private string ShowError(string message)
    {
        ShowStatus(message, true);
        return message;
    }

    /// <summary>
    /// Setting both together keeps the error styling in step with the text shown.
    /// </summary>
    private void ShowStatus(string message, bool isError)
    {
        Status = message;
        StatusIsError = isError;
    }
}
