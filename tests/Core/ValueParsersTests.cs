/*
 * Checks ValueParsers on OCR-style text. It covers fractions read as a value and a total, integers
 * with group separators, and repairs of letters read in place of digits.
 */
using DormeVel.Core.Ocr;

namespace DormeVel.Tests.Core;

public class ValueParsersTests
{
    [Fact]
    public void Fraction_strips_separators_and_repairs_letters_in_the_total()
    {
        Assert.True(ValueParsers.TryParseFraction("XP 1.234 / 5,000", out var value, out var total));
        Assert.Equal((1234, 5000), (value, total));

        // Letters in the total are repaired, so lOO reads as 100.
        Assert.True(ValueParsers.TryParseFraction("12 / lOO", out value, out total));
        Assert.Equal((12, 100), (value, total));
    }

    [Theory]
    [InlineData("600 / 500")]
    [InlineData("")]
    [InlineData("12 / 0")]
    public void Fraction_fails_above_its_total_or_without_one(string text)
    {
        Assert.False(ValueParsers.TryParseFraction(text, out _, out _));
    }

    [Fact]
    public void Integer_repairs_letters_after_the_first_digit_only()
    {
        // The O comes after the first digit, so it is repaired to 0 and the number reads as -1205.
        Assert.True(ValueParsers.TryParseInteger("-1,2O5 XP", out var value));
        Assert.Equal(-1205, value);
        // Ol has no digit before its letters, so nothing is repaired and the parse fails.
        Assert.False(ValueParsers.TryParseInteger("Ol", out _));
        Assert.False(ValueParsers.TryParseInteger(" ", out _));
    }
}
