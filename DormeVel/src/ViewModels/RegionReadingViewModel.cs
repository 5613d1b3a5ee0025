using System.Windows.Media.Imaging;

using CommunityToolkit.Mvvm.ComponentModel;

namespace DormeVel.ViewModels;

/// <summary>One box on the region calibration screen, and what the current frame reads there.</summary>
public sealed partial class RegionReadingViewModel(string name, bool isNumber) : ObservableObject
{
	public string Name { get; } = name;
	public bool IsNumber { get; } = isNumber;

	/// <summary>
	/// The dash stands for no reading yet, as distinct from a reading of zero or an empty RawText.
	/// </summary>
	[ObservableProperty] public partial string Value { get; set; } = "–";
	[ObservableProperty] public partial string RawText { get; set; } = string.Empty;
	[ObservableProperty] public partial BitmapSource? Preview { get; set; }
	/// <summary>
	/// Empty means the last reading of this region went through; the text shown otherwise.
	/// </summary>
	[ObservableProperty] public partial string Error { get; set; } = string.Empty;

	// When the number changed, so the window can hold it while it's still there.
	[ObservableProperty] public partial System.DateTime? LastChanged { get; set; }

	// How that compares with the previous reading, and the rate if that's what this region is: telling
	// "it's reading 0" apart from "it is 0".
	[ObservableProperty] public partial string Gained { get; set; } = string.Empty;
	[ObservableProperty] public partial string PerHour { get; set; } = string.Empty;
	/// <summary>
	/// The numbers behind Gained and PerHour, null when there is nothing to compare, so a gain of
	/// zero stays distinct from no gain known.
	/// </summary>
	[ObservableProperty] public partial double? GainedValue { get; set; }
	[ObservableProperty] public partial double? PerHourValue { get; set; }
}
