/*
 * Keeps an editable copy of the profile's screen areas over a screenshot, which is either captured
 * from the game or opened from a file, and shows a live reading of the selected area. Adding,
 * duplicating, deleting or editing a box sets IsDirty, which turns on Save and Revert. Save checks
 * the names and passes a new profile to MainViewModel, while Revert reloads the editor from the
 * current profile. Changing the selection or the frame, or editing the selected box, restarts a
 * short timer. When the timer fires, the area is read with OCR on a worker thread, and the result
 * is shown only if no newer preview has started since.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using DormeVel.Core.Capture;
using DormeVel.Core.Events;
using DormeVel.Core.Imaging;
using DormeVel.Core.Ocr;
using DormeVel.Core.Regions;
using DormeVel.Core.Tracking;
using DormeVel.Services;

namespace DormeVel.ViewModels;

/// <summary>
/// Backs the region editor: a screenshot of the game with movable boxes drawn on it. Each box is
/// one area of the screen the app reads. Changes only land when <see cref="Save"/> is used.
/// </summary>
public sealed partial class RegionEditorViewModel : ObservableObject
{
    /// <summary>
    /// This is the debounce window: a preview runs only after 250 ms pass without another change to
    /// the selection, the frame or the selected box.
    /// </summary>
    private static readonly TimeSpan PreviewDelay = TimeSpan.FromMilliseconds(250);

    private readonly MainViewModel _main;
    private readonly DispatcherTimer _previewTimer;
    /// <summary>
    /// This holds the pixels that previews read from; SetFrame builds FrameBitmap, the copy shown
    /// on screen, from it.
    /// </summary>
    private BgraImage? _frame;
    private IOcrEngine? _ocr;
    private string? _ocrLanguage;
    /// <summary>
    /// Each preview run raises this counter when it starts, so a run that finishes after a newer
    /// one has begun sees a different value and drops its result.
    /// </summary>
    private int _previewVersion;
    /// <summary>
    /// This is set while LoadFromProfile refills Regions, so the collection and Edited events it
    /// causes don't mark the editor dirty.
    /// </summary>
    private bool _loading;

    public ObservableCollection<EditableRegion> Regions { get; } = new();

    public RegionEditorViewModel(MainViewModel main)
    {
        _main = main;

        _previewTimer = new DispatcherTimer { Interval = PreviewDelay };
        // Stopping first makes the timer fire once per restart, so a burst of edits leads to a
        // single preview.
        _previewTimer.Tick += async (_, _) =>
        {
            _previewTimer.Stop();
            await UpdatePreviewAsync();
        };

        // The handler is attached before any box is added, so every box added later gets its
        // Edited handler in OnRegionsChanged.
        Regions.CollectionChanged += OnRegionsChanged;
    }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(DeleteRegionCommand))]
    [NotifyCanExecuteChangedFor(nameof(DuplicateRegionCommand))]
    [NotifyPropertyChangedFor(nameof(HasSelection))]
    private EditableRegion? _selected;

    public bool HasSelection => Selected is not null;

    /// <summary>The screenshot the boxes are drawn over.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFrame))]
    [NotifyCanExecuteChangedFor(nameof(AddRegionCommand))]
    private BitmapSource? _frameBitmap;

    public bool HasFrame => FrameBitmap is not null;

    [ObservableProperty]
    private string? _frameInfo;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    [NotifyCanExecuteChangedFor(nameof(RevertCommand))]
    private bool _isDirty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CaptureFrameCommand))]
    private bool _isCapturing;

    [ObservableProperty]
    private string? _message;

    // --- What the selected area reads ---

    [ObservableProperty]
    private BitmapSource? _previewImage;

    /// <summary>What the app read out of <see cref="PreviewImage"/> for the selected area.</summary>
    [ObservableProperty]
    private string? _previewText;

    /// <summary>Boxes that fail to read say why here.</summary>
    [ObservableProperty]
    private string? _previewError;

    /// <summary>For message areas: what the app makes of the lines it found, so a layout mistake shows up here.</summary>
    [ObservableProperty]
    private string? _previewEvents;

    public IReadOnlyList<FeedOption> FeedTypes => FeedOption.All;

    /// <summary>Loads the profile into the editor. Called when the dialog opens.</summary>
    public async Task OnShownAsync()
    {
        // Unsaved edits left from an earlier opening are kept; only an editor with no unsaved
        // changes is refreshed from the profile.
        if (!IsDirty) LoadFromProfile();

        // A capture happens only when there is no picture yet, so later openings keep the last
        // frame.
        if (_frame is null && !IsCapturing) await CaptureFrameAsync();
    }

    /// <summary>Adds a new box at the given place (fractions of the screenshot) and selects it.</summary>
    public void AddRegionAt(double x, double y, double width, double height)
    {
        // A new box reads a number at scale 3, and UniqueName gives it the first free name of the
        // form "Area n".
        var region = new EditableRegion
        {
            Name = UniqueName("Area"),
            IsNumber = true,
            Scale = 3,
        };
        region.SetBounds(x, y, width, height);

        Regions.Add(region);
        Selected = region;
    }

    [RelayCommand(CanExecute = nameof(CanCapture))]
    private async Task CaptureFrameAsync()
    {
        IsCapturing = true;
        try
        {
            // The main view model's latest frame is reused when it has one; otherwise FrameGrabber
            // is called on a worker thread with the game's process name and a three-second span.
            var frame = _main.LatestFrame
                     ?? await Task.Run(() => FrameGrabber.CaptureAsync(_main.Settings.ProcessName, TimeSpan.FromSeconds(3)));

            if (frame is null)
            {
                // The wording depends on whether an earlier picture is still on screen.
                Message = _frame is null
                    ? $"{_main.GameName} isn't running. Start it in Borderless or Windowed display mode and capture again, or open a screenshot."
                    : $"Couldn't capture {_main.GameName}, so this is still the last picture.";
                return;
            }

            SetFrame(frame, $"captured {DateTime.Now:HH:mm:ss}");
            Message = null;
        }
        catch (Exception ex)
        {
            Message = $"Couldn't take a picture of the game: {ex.Message}";
        }
        finally
        {
            // Clearing the flag in finally turns the capture command back on even when the capture
            // threw.
            IsCapturing = false;
        }
    }

    private bool CanCapture() => !IsCapturing;

    [RelayCommand]
    private void OpenImage()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Open a screenshot of the game",
            Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp|All files|*.*",
            InitialDirectory = Directory.Exists(AppPaths.SnapshotsDirectory) ? AppPaths.SnapshotsDirectory : null,
        };
        if (dialog.ShowDialog() != true) return;

        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad decodes the whole image during EndInit, so the file isn't read later through
            // the URI.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.UriSource = new Uri(dialog.FileName);
            bitmap.EndInit();

            SetFrame(bitmap.ToBgraImage(), Path.GetFileName(dialog.FileName));
            Message = null;
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or ArgumentException or FormatException or UnauthorizedAccessException)
        {
            Message = $"Couldn't open {Path.GetFileName(dialog.FileName)}: {ex.Message}";
        }
    }

    [RelayCommand(CanExecute = nameof(HasFrame))]
    private void AddRegion() => AddRegionAt(0.4, 0.45, 0.2, 0.05);

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void DuplicateRegion()
    {
        if (Selected is null) return;
        // The copy is made by a ToRegion and From round trip, then renamed and moved by 0.01 of
        // the screenshot on each axis so it doesn't sit exactly on top of the original.
        var copy = EditableRegion.From(Selected.ToRegion());
        copy.Name = UniqueName(Selected.Name);
        copy.SetBounds(Selected.X + 0.01, Selected.Y + 0.01, Selected.Width, Selected.Height);

        Regions.Add(copy);
        Selected = copy;
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void DeleteRegion()
    {
        if (Selected is null) return;
        var index = Regions.IndexOf(Selected);
        Regions.Remove(Selected);
        // The selection goes to the box that now holds the deleted index, or to the last box. For
        // example, deleting index 2 of 3 leaves two boxes, and index 1 is selected.
        Selected = Regions.Count == 0 ? null : Regions[Math.Min(index, Regions.Count - 1)];
    }

    [RelayCommand(CanExecute = nameof(IsDirty))]
    private void Save()
    {
        // The trimmed names are used only for these checks.
        var names = Regions.Select(r => r.Name.Trim()).ToArray();
        if (names.Any(string.IsNullOrEmpty)) { Message = "Every area needs a name."; return; }

        // Names are compared ignoring case, so "XP" and "xp " count as the same name.
        var duplicate = names.GroupBy(n => n, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
        if (duplicate is not null) { Message = $"Two areas are called \"{duplicate.Key}\". Give each area its own name."; return; }

        try
        {
            // The new profile copies the current one with only Regions replaced. If ApplyProfile
            // throws an IOException, IsDirty stays true so the user can try Save again.
            _main.ApplyProfile(_main.Profile with
            {
                Regions = Regions.Select(r => r.ToRegion()).ToArray(),
            });
            IsDirty = false;
            Message = null;
        }
        catch (IOException ex)
        {
            Message = $"Couldn't save your screen areas: {ex.Message}";
        }
    }

    [RelayCommand(CanExecute = nameof(IsDirty))]
    private void Revert()
    {
        LoadFromProfile();
        Message = null;
    }

    [RelayCommand]
    private void LoadPreset()
    {
        // The confirmation is shown only when there are existing areas to replace.
        if (Regions.Count > 0 &&
            MessageBox.Show("Replace your screen areas with the Division 2 setup (XP, announcements, activity rewards, pickups and chat)?\n\nNothing changes until you click Save.",
                "Use Division 2 setup", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
        {
            return;
        }

        RegionProfile preset;
        try
        {
            preset = RegionProfile.Load(AppPaths.DefaultRegionsFile);
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            Message = $"Couldn't load the Division 2 setup: {ex.Message}";
            return;
        }

        // The preset only fills the editor, and IsDirty is set so the user must still click Save
        // to keep it.
        Regions.Clear();
        foreach (var region in preset.Regions) Regions.Add(EditableRegion.From(region));
        Selected = Regions.FirstOrDefault();
        IsDirty = true;
        Message = "Division 2 setup loaded. It's made for widescreen (16:9) monitors with the game's default HUD size. " +
                  "Check that the boxes line up with your game, then click Save.";
    }

    private void LoadFromProfile()
    {
        // The selected name is kept so that, after the reload, a box with the same name is
        // selected again, falling back to the first box or to null.
        var selectedName = Selected?.Name;

        _loading = true;
        Regions.Clear();
        foreach (var region in _main.Profile.Regions) Regions.Add(EditableRegion.From(region));
        _loading = false;

        IsDirty = false;
        Selected = Regions.FirstOrDefault(r => r.Name == selectedName) ?? Regions.FirstOrDefault();
    }

    private void SetFrame(BgraImage frame, string source)
    {
        _frame = frame;
        // Setting FrameBitmap also updates HasFrame and the AddRegion command.
        FrameBitmap = frame.ToBitmapSource();
        FrameInfo = $"{frame.Width} × {frame.Height} · {source}";
        SchedulePreview();
    }

    private void OnRegionsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // NewItems or OldItems can be null, for example on a Clear, so an empty array stands in
        // for them.
        foreach (EditableRegion added in e.NewItems ?? Array.Empty<object>()) added.Edited += OnRegionEdited;
        foreach (EditableRegion removed in e.OldItems ?? Array.Empty<object>()) removed.Edited -= OnRegionEdited;

        if (!_loading) IsDirty = true;
    }

    private void OnRegionEdited(object? sender, EventArgs e)
    {
        if (!_loading) IsDirty = true;
        // Only edits to the selected box start a preview; edits to other boxes just mark the
        // editor dirty.
        if (sender == Selected) SchedulePreview();
    }

    /// <summary>
    /// The toolkit calls this when Selected changes, so each new selection gets its own preview.
    /// </summary>
    partial void OnSelectedChanged(EditableRegion? value) => SchedulePreview();

    private void SchedulePreview()
    {
        // Calling Stop and then Start restarts the full countdown rather than keeping a countdown
        // that is already running.
        _previewTimer.Stop();
        _previewTimer.Start();
    }

    private async Task UpdatePreviewAsync()
    {
        // The version, frame and region are taken into locals before the await, so later changes
        // on the UI thread don't change what this run reads.
        var version = ++_previewVersion;
        var frame = _frame;
        var region = Selected is null || frame is null ? null : Selected.ToRegion();

        // With no picture or no selection, all four preview fields are cleared.
        if (frame is null || region is null)
        {
            PreviewImage = null;
            PreviewText = null;
            PreviewError = null;
            PreviewEvents = null;
            return;
        }

        try
        {
            var reader = new RegionReader(Ocr());
            // The read runs on the thread pool. After it resumes, a changed version means a newer
            // preview has started, so this result is dropped.
            var reading = await Task.Run(() => reader.ReadAsync(frame, region));
            if (version != _previewVersion) return;

            // The reader's error is rethrown so that it reaches the catch below and appears as
            // PreviewError.
            if (reading.Error is { } problem) throw new ArgumentException(problem);

            // Show what the reader actually saw.
            PreviewImage = reading.Processed?.ToBitmapSource();
            PreviewError = null;

            var text = reading.Text;
            PreviewEvents = null;
            if (region.Kind == RegionValueKind.Integer)
            {
                // For example, if the reader finds 12345 in the text "12,345", this shows "12,345
                // (shows "12,345")", with the number grouped by the current culture.
                PreviewText = reading.Number is long n
                    ? $"{n:N0}   (shows \"{text}\")"
                    : text.Length == 0 ? "Nothing yet" : $"No number in \"{text}\"";
            }
            else if (region is { Kind: RegionValueKind.Feed, Feed: { } feed })
            {
                PreviewText = text.Length == 0 ? "Nothing yet (maybe there are no messages on screen right now)" : text;
                // The text is split into lines and parsed with the area's feed layout. Each event
                // is stamped with the current time and turned into an item, which supplies the
                // label and text for each line.
                var events = EventParser.ParseLines(feed, text.Split('\n'));
                PreviewEvents = events.Count == 0
                    ? "Nothing the app recognises in these lines."
                    : string.Join("\n", events
                        .Select(e => EventItemViewModel.From(e.At(DateTimeOffset.Now), _main.Catalog))
                        .Select(item => $"{item.KindLabel}: {item.Text}"));
            }
            else
            {
                PreviewText = text.Length == 0 ? "Nothing yet" : text;
            }
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            // An error from a run that is no longer the latest is ignored, just like a stale
            // success.
            if (version != _previewVersion) return;
            PreviewImage = null;
            PreviewText = null;
            PreviewEvents = null;
            PreviewError = ex.Message;
        }
    }

    private IOcrEngine Ocr()
    {
        // The engine is kept and reused, and it is created again only when the OCR language
        // setting differs from the one it was made for.
        if (_ocr is null || _ocrLanguage != _main.Settings.OcrLanguage)
        {
            _ocrLanguage = _main.Settings.OcrLanguage;
            _ocr = WindowsOcrEngine.Create(_ocrLanguage);
        }
        return _ocr;
    }

    private string UniqueName(string baseName)
    {
        // Trailing digits and spaces are stripped, so "XP 2" becomes "XP", and the first free "XP
        // n" is then chosen ignoring case. For example, duplicating "XP 2" when "XP 1" and "XP 2"
        // exist gives "XP 3". A name made only of digits falls back to "Area".
        baseName = baseName.TrimEnd(' ', '0', '1', '2', '3', '4', '5', '6', '7', '8', '9').TrimEnd();
        if (baseName.Length == 0) baseName = "Area";

        var n = 1;
        while (true)
        {
            var candidate = $"{baseName} {n}";
            if (!Regions.Any(r => string.Equals(r.Name, candidate, StringComparison.OrdinalIgnoreCase))) return candidate;
            n++;
        }
    }
}
