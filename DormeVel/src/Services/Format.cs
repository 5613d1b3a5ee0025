using System.Globalization;

namespace DormeVel.Services;

/// <summary>
/// How numbers, times and durations read across the app, in the user's culture. A missing value
/// reads "–" (an en dash), as elsewhere in the app.
/// </summary>
public static class Format
{
    private const string None = "–";

    /// <summary>A moment, in local time: "Today, 14:05", "Yesterday, 20:30", "Mon 3 Mar, 14:05".</summary>
    public static string When(DateTimeOffset at)
    {
        var local = at.ToLocalTime();
        var day = local.Date == DateTime.Today ? "Today"
            : local.Date == DateTime.Today.AddDays(-1) ? "Yesterday"
            : local.ToString("ddd d MMM", CultureInfo.CurrentCulture);
        return $"{day}, {local.ToString("HH:mm", CultureInfo.CurrentCulture)}";
    }

    /// <summary>A running clock: "12:34" under an hour, "1:02:03" from then on.</summary>
    public static string Duration(TimeSpan span) => span.TotalHours >= 1
        ? $"{(int)span.TotalHours}:{span.Minutes:00}:{span.Seconds:00}"
        : $"{span.Minutes}:{span.Seconds:00}";

    /// <summary>A length in words, to the minute: "2h", "2h 15m", "45m"; under a minute "30s".</summary>
    public static string Span(TimeSpan span)
    {
        var hours = (int)span.TotalHours;
        return hours > 0 ? (span.Minutes > 0 ? $"{hours}h {span.Minutes}m" : $"{hours}h")
            : span.Minutes > 0 ? $"{span.Minutes}m"
            : $"{span.Seconds}s";
    }

    /// <summary>A short number: "364", "12.3K", "456K", "1.2M", "3B"; below a thousand to one decimal ("0.5").</summary>
    public static string Compact(double value)
    {
        var size = Math.Abs(value);
        return size >= 1e9 ? Scaled(value / 1e9, "B")
            : size >= 1e6 ? Scaled(value / 1e6, "M")
            : size >= 1e3 ? Scaled(value / 1e3, "K")
            : value.ToString("0.#", CultureInfo.CurrentCulture);
    }

    // Three figures at most: 12.3K, but 123K.
    private static string Scaled(double value, string unit) =>
        value.ToString(Math.Abs(value) >= 100 ? "0" : "0.#", CultureInfo.CurrentCulture) + unit;

    /// <summary>A whole number with separators: "1,234,567".</summary>
    public static string Number(long? value) => value?.ToString("N0", CultureInfo.CurrentCulture) ?? None;

    /// <summary>An hourly rate: "12.3K/h".</summary>
    public static string Rate(double? perHour) => perHour is { } value ? Compact(value) + "/h" : None;

    /// <summary>A signed change: "+1,234", "−8" (a true minus sign), "0".</summary>
    public static string Change(long? change) => change switch
    {
        null => None,
        > 0 => "+" + Number(change),
        < 0 => "\u2212" + Number(-change),
        _ => "0",
    };
}
