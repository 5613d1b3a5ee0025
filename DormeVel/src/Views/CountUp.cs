using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using DormeVel.Services;

namespace DormeVel.Views;

/// <summary>A number that counts up from zero when replayed, written in full or compact.</summary>
public sealed class CountUp : TextBlock
{
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value), typeof(double), typeof(CountUp), new PropertyMetadata(0d, OnValueChanged));

    public static readonly DependencyProperty FormatProperty = DependencyProperty.Register(
        nameof(Format), typeof(NumberFormat), typeof(CountUp), new PropertyMetadata(NumberFormat.Full, OnValueChanged));

    /// <summary>What is written now: the value, or a step of the count towards it.</summary>
    private static readonly DependencyProperty ShownProperty = DependencyProperty.Register(
        "Shown", typeof(double), typeof(CountUp), new PropertyMetadata(0d, (d, _) => ((CountUp)d).Write()));

    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public NumberFormat Format
    {
        get => (NumberFormat)GetValue(FormatProperty);
        set => SetValue(FormatProperty, value);
    }

    /// <summary>Counts from zero to the value, starting after the delay.</summary>
    public void Replay(double delayMs)
    {
        if (!Motion.Enabled)
        {
            return;
        }
        BeginAnimation(ShownProperty, Motion.FromTo(0, Value, 900, delayMs, Motion.Ease));
    }

    private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var countUp = (CountUp)d;
        countUp.BeginAnimation(ShownProperty, null);
        countUp.SetValue(ShownProperty, countUp.Value);
        countUp.Write();
    }

    private void Write()
    {
        var shown = (double)GetValue(ShownProperty);
        Text = Format == NumberFormat.Compact
            ? Services.Format.Compact(shown)
            : Math.Round(shown).ToString("N0", CultureInfo.CurrentCulture);
    }
}
