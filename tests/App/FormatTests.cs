/*
 * Pins the text the Format helpers give for times, durations, spans, compact numbers, rates and
 * signed changes. The invariant culture is set for the test so month names and separators don't
 * depend on the machine running it.
 */
using System.Globalization;
using DormeVel.Services;

namespace DormeVel.Tests.App;

public class FormatTests
{
    [Fact]
    public void Formats_read_as_the_pages_expect()
    {
        var culture = CultureInfo.CurrentCulture;
        // The previous culture is saved and put back in finally, because CurrentCulture is per
        // thread and would otherwise leak into later tests on the same thread.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try
        {
            // A fixed local time in the past shows weekday, day, month and time; the current time
            // shows as Today instead.
            var monday = new DateTimeOffset(new DateTime(2024, 3, 4, 14, 5, 0, DateTimeKind.Local));
            Assert.Equal("Mon 4 Mar, 14:05", Format.When(monday));
            Assert.StartsWith("Today, ", Format.When(DateTimeOffset.Now));

            Assert.Equal("12:34", Format.Duration(new TimeSpan(0, 12, 34)));
            // Durations over a day keep counting hours: one day and two hours gives 26, with no
            // day part.
            Assert.Equal("26:02:03", Format.Duration(new TimeSpan(1, 2, 2, 3)));

            Assert.Equal("2h", Format.Span(TimeSpan.FromHours(2)));
            // Span drops the seconds once hours are shown: 2h 15m 40s reads as 2h 15m.
            Assert.Equal("2h 15m", Format.Span(new TimeSpan(2, 15, 40)));
            Assert.Equal("45m", Format.Span(TimeSpan.FromMinutes(45)));
            Assert.Equal("30s", Format.Span(TimeSpan.FromSeconds(30)));

            Assert.Equal("364", Format.Compact(364));
            Assert.Equal("0.5", Format.Compact(0.5));
            // Compact keeps three significant digits: 12,345 becomes 12.3K, while 123,456 becomes
            // 123K.
            Assert.Equal("12.3K", Format.Compact(12_345));
            Assert.Equal("123K", Format.Compact(123_456));
            Assert.Equal("-1.5M", Format.Compact(-1_500_000L));
            Assert.Equal("2B", Format.Compact(2_000_000_000L));

            Assert.Equal("1,234,567", Format.Number(1_234_567));
            Assert.Equal("12.3K/h", Format.Rate(12_345.6));
            Assert.Equal("+1,234", Format.Change(1234));
            // Negative changes use the Unicode minus sign, positive ones a plus, and zero has no
            // sign.
            Assert.Equal("\u22128", Format.Change(-8));
            Assert.Equal("0", Format.Change(0));

            // A null value shows as an en dash in each of these three.
            Assert.All([Format.Number(null), Format.Rate(null), Format.Change(null)], text => Assert.Equal("–", text));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }
}
