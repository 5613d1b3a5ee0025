using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Microsoft.Win32;

using DormeVel.Core.Capture;
using DormeVel.Core.Imaging;
using DormeVel.Core.Ocr;
using DormeVel.Core.Rolls;
using DormeVel.Core.Vendors;
using DormeVel.Services;

namespace DormeVel.ViewModels;

/// <summary>One item's rolls, for display.</summary>
public sealed class RollCheckViewModel(RollCheck check)
{
	public RollCheck Check { get; } = check;

	public string Name => Check.Name ?? "Name not on screen";

	public string Kind
	{
		get
		{
			string what = Check.Kind switch
			{
				VendorItemKind.Weapon => "Weapon",
				VendorItemKind.Gear => "Gear",
				VendorItemKind.Mod => "Mod",
				_ => "Item",
			};

			string? rarity = Check.Rarity switch
			{
				"exotic" => "Exotic",
				"named" => "Named",
				"gearset" => "Gear set",
				"high_end" => "High-end",
				"superior" => "Superior",
				"specialized" => "Specialized",
				_ => null,
			};

			// OfType drops the null rarity and the missing Prototype, so no separator is left
			// dangling: a plain gear item reads "Gear" alone.
			return string.Join(" · ", new[] { what, rarity, Check.Prototype ? "Prototype" : null }.OfType<string>());
		}
	}

	/// <summary>The rarity's colour, as the name of a <c>Roll</c> brush in the app's resources.</summary>
	public string Tone => Check.Rarity switch
	{
		"exotic" => "Exotic",
		"named" => "Named",
		"gearset" => "GearSet",
		"high_end" => "HighEnd",
		_ => "None",
	};

	public string QualityText => Check.Quality is { } quality
		? quality.ToString("P0", CultureInfo.CurrentCulture)
		: "–";

	/// <summary>
	/// Built once from the check, so the rows keep the order the rolls were read in.
	/// </summary>
	public IReadOnlyList<RollRowViewModel> Rows { get; } = check.Rolls.Select(r => new RollRowViewModel(r)).ToArray();

	public string? Talent => Check.Talent is { } talent ? "Talent: " + talent : null;

	public string ReadAtText => $"Checked at {Check.ReadAt.ToLocalTime():t}";

	/// <summary>The item's name and overall quality, on one line.</summary>
	public string Summary => Name + " · " + QualityText;
}

/// <summary>One attribute, and how its value sits in the range this item can roll.</summary>
public sealed class RollRowViewModel(GradedRoll graded)
{
	private readonly GradedRoll _graded = graded;

	public string Name => _graded.Roll.Name;

	public string ValueText => "+" + Format(_graded.Roll.Value, _graded.Roll.Percent);

	/// <summary>"of 30%", or why there isn't one.</summary>
	public string MaxText => _graded switch
	{
		{ Perfect: true } => "Perfect attribute",
		{ Max: not null, Quality: not null } g => "of " + Format(g.Max!.Value, _graded.Roll.Percent),
		{ Max: null } => "Not in ixvizo.gg's catalog",
		{ } => "Doesn't roll",
	};

	public string QualityText => _graded.Quality is { } quality
		? quality.ToString("P0", CultureInfo.CurrentCulture)
		: string.Empty;

	/// <summary>The filled and empty parts of the quality bar, as proportions.</summary>
	public GridLength Filled => new(_graded.Quality ?? 0, GridUnitType.Star);
	public GridLength Empty => new(1 - (_graded.Quality ?? 0), GridUnitType.Star);

	/// <summary>Set when this is a core attribute.</summary>
	public string? Tag => _graded.Core ? "Core" : null;

	/// <summary>How good this roll is: low, good or max.</summary>
	public string Level => _graded.Quality is { } quality
		? quality switch
		{
			>= 0.995 => "Max",
			>= 0.8 => "Good",
			_ => "Low",
		}
		: "None";

	/// <summary>
	/// Percent values keep one decimal, as in 12.5%; plain numbers get grouping and up to two
	/// decimals, as in 1,234.5.
	/// </summary>
	private static string Format(double value, bool percent)
		=> percent ? value.ToString("0.0", CultureInfo.CurrentCulture) + "%"
				   : value.ToString("#,0.##", CultureInfo.CurrentCulture);
}

/// <summary>
/// Checks the item whose details are on screen: reads its name and rolls from a screenshot of the game
/// or a picture already on disk, and grades each roll against the range ixvizo.gg says it can have.
/// </summary>
public sealed partial class RollsViewModel(MainViewModel main) : ObservableObject
{
	private readonly MainViewModel _main = main;

	/// <summary>Counted down before a read, so the item's details can be opened again after switching to the game.</summary>
	private const int CountdownSeconds = 5;

	/// <summary>How many earlier reads are kept, to put back the one before.</summary>
	private const int HistoryLength = 20;

	private static readonly TimeSpan CaptureTimeout = TimeSpan.FromSeconds(3);

	private readonly RollReader _reader = new();

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(HasCurrent))]
	public partial RollCheckViewModel? Current { get; private set; }

	public bool HasCurrent => Current is not null;

	public ObservableCollection<RollCheckViewModel> History { get; } = [];

	public bool HasHistory => History.Count > 0;

	[ObservableProperty]
	[NotifyCanExecuteChangedFor(nameof(ReadSoonCommand))]
	[NotifyCanExecuteChangedFor(nameof(OpenScreenshotCommand))]
	public partial bool IsBusy { get; private set; }

	[ObservableProperty] public partial string Status { get; private set; } = "Nothing checked yet.";
	[ObservableProperty] public partial bool StatusIsError { get; private set; }

	/// <summary>What to do, with the button's own keys when it has one.</summary>
	public string Hint => string.IsNullOrWhiteSpace(_main.Settings.RollHotkey)
		? "Look at an item's details in the game, then come back and click Read from the game: you get a few "
		+ "seconds to switch back to it."
		: "Look at an item's details in the game and press " + _main.Settings.RollHotkey + ".";

	public IReadOnlyList<string> ShortcutKeys => MainViewModel.Keys(_main.Settings.RollHotkey);

	/// <summary>Called when the keys are changed, so the hint follows them.</summary>
	public void RefreshHint()
	{
		OnPropertyChanged(nameof(Hint));
		OnPropertyChanged(nameof(ShortcutKeys));
	}

	/// <summary>Reads whatever is on screen right now, without going near the keyboard.</summary>
	/// <returns>What to show on the button, or what went wrong (shown to the user too).</returns>
	public async Task<string> ReadFromGameAsync()
	{
		if (IsBusy)
		{
			return "Still checking the last one.";
		}

		// Set here as well as through the commands, since the hotkey path calls this directly and
		// must not start a second read over the first.
		IsBusy = true;

		try
		{
			// Capture runs off the UI thread; a null frame means the process wasn't found or gave
			// no frame within CaptureTimeout.
			BgraImage? frame = await Task.Run(() => FrameGrabber.CaptureAsync(_main.Settings.ProcessName, CaptureTimeout));

			return frame is null
				? ShowError(_main.GameName + " isn't running, or couldn't be seen. It needs to run borderless or in a window.")
				: await ReadAsync(frame, "the game");
		}
		catch (Exception exception)
		{
			AppLog.Error("Checking rolls from the game failed", exception);
			return ShowError("Couldn't check the rolls. Try again with the item's details on screen.");
		}
		finally
		{
			IsBusy = false;
		}
	}

	[RelayCommand(CanExecute = nameof(CanRead))]
	private async Task ReadSoonAsync()
	{
		// Each step updates the status so the user sees the count while switching windows; IsBusy
		// isn't set yet, so the button stays live until the read itself starts.
		for (int left = CountdownSeconds; left > 0; left--)
		{
			ShowStatus($"Switch to the game with the item's details on screen. Reading in {left}…", false);
			await Task.Delay(1000);
		}

		await ReadFromGameAsync();
	}

	[RelayCommand(CanExecute = nameof(CanRead))]
	private async Task OpenScreenshotAsync()
	{
		OpenFileDialog dialog = new()
		{
			Title = "Open a screenshot of an item's details",
			Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp|All files|*.*",
		};

		if (dialog.ShowDialog() is not true)
		{
			return;
		}

		// Set only after the dialog closes, so cancelling leaves the commands enabled.
		IsBusy = true;

		try
		{
			await ReadAsync(Load(dialog.FileName), Path.GetFileName(dialog.FileName));
		}
		catch (Exception exception) when (exception is IOException or NotSupportedException or ArgumentException or FormatException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException)
		{
			ShowError("Couldn't open " + Path.GetFileName(dialog.FileName) + ": " + exception.Message);
		}
		finally
		{
			IsBusy = false;
		}
	}

	private bool CanRead() => !IsBusy;

	/// <summary>Reads one frame, whatever it's from, and shows the result.</summary>
	private async Task<string> ReadAsync(BgraImage frame, string source)
	{
		IOcrEngine ocr;
		RollCheck? check;

		try
		{
			// The engine is made on every read, so a language changed in settings applies to the
			// next one.
			ocr = WindowsOcrEngine.Create(_main.Settings.OcrLanguage);
		}
		catch (Exception exception)
		{
			AppLog.Error("OCR language " + _main.Settings.OcrLanguage + " unavailable", exception);
			return ShowError(exception.Message);
		}

		check = await _reader.ReadAsync(frame, ocr);

		if (check is null)
		{
			AppLog.Info($"Rolls: no item details in {source} ({frame.Width}x{frame.Height})");
			return ShowError(
				"No item's details on screen. Select an item in your inventory or at a vendor (in English for now) "
				+ "so its rolls show, and try again.");
		}

		AppLog.Info($"Rolls read from {source} ({frame.Width}x{frame.Height}): {check}");
		Show(check);

		// Show has just set Current, so it is never null here.
		RollCheckViewModel shown = Current!;
		string message = check.Quality is null
			? "Read " + shown.Name + ", but none of its rolls could be graded."
			: shown.Name + ": " + shown.QualityText + " of max.";
		ShowStatus(message, isError: false);

		return message;
	}

	/// <summary>Reopens one of the earlier checks, keeping whatever was showing now among them.</summary>
	[RelayCommand]
	private void Reopen(RollCheckViewModel earlier)
	{
		// Remove before inserting Current, so the list never holds the same entry twice; this path
		// doesn't trim to HistoryLength, as it only swaps one entry out for another.
		History.Remove(earlier);

		if (Current is not null)
		{
			History.Insert(0, Current);
		}

		Current = earlier;
		// History is a plain collection property, so HasHistory has to be raised by hand after
		// every change.
		OnPropertyChanged(nameof(HasHistory));
	}

	private void Show(RollCheck check)
	{
		if (Current is not null)
		{
			History.Insert(0, Current);

			// Oldest entries sit at the end, so trimming from there keeps the most recent
			// HistoryLength checks.
			while (History.Count > HistoryLength)
			{
				History.RemoveAt(History.Count - 1);
			}
		}

		Current = new RollCheckViewModel(check);
		OnPropertyChanged(nameof(HasHistory));
	}

	private static BgraImage Load(string file)
	{
		BitmapImage bitmap = new();
		bitmap.BeginInit();
		// OnLoad reads the whole file during EndInit, so the file isn't held open afterwards and a
		// bad file throws here rather than later.
		bitmap.CacheOption = BitmapCacheOption.OnLoad;
		bitmap.UriSource = new Uri(file);
		bitmap.EndInit();

		return bitmap.ToBgraImage();
	}

	/// <summary>Shows an error and returns it, for callers that also need to report it.</summary>
	private string ShowError(string message)
	{
		ShowStatus(message, isError: true);
		return message;
	}

	private void ShowStatus(string message, bool isError)
	{
		Status = message;
		StatusIsError = isError;
	}
}
