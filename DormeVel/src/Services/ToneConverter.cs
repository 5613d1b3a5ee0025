/*
 * Maps an event tone to a brush or icon for WPF bindings, looking each key up in the application's
 * resources on every call. The converter parameter picks the icon, a faded colour or the full
 * colour, and the faded one is built from the full colour's brush.
 */
namespace DormeVel.Services;

using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using DormeVel.ViewModels;

/// <summary>Colours and icons for an event's tone, read from the application's resources.</summary>
public sealed class ToneConverter : IValueConverter
{
    /// <param name="parameter">"icon" -> the tone's icon geometry; "soft" -> the colour at a low opacity.</param>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A null or non-tone value becomes the enum's default value instead of failing.
        var tone = (value as EventTone?).GetValueOrDefault();
        // Icons use TryFindResource, so a missing key yields null, while colours use FindResource,
        // which throws on a missing key; any other parameter gives the full colour.
        return (parameter as string) switch
        {
            "icon" => Application.Current.TryFindResource(tone switch
            {
                EventTone.Xp => "IconXp",
                EventTone.Key => "IconKey",
                EventTone.Loot => "IconLoot",
                EventTone.Banner => "IconBanner",
                EventTone.Goal => "IconGoal",
                EventTone.Chat => "IconChat",
                _ => "IconItem",
            }),
            "soft" => Soft(Color(tone)),
            _ => Color(tone),
        };
    }

    static Brush Color(EventTone tone)
    {
        return (Brush)Application.Current.FindResource(tone switch
        {
            EventTone.Exotic => "ExoticBrush",
            EventTone.Named => "NamedBrush",
            EventTone.Junk => "DimTextBrush",
            EventTone.Xp => "AccentBrush",
            EventTone.Key => "KeyBrush",
            EventTone.Loot => "LootBrush",
            EventTone.Banner => "BannerBrush",
            EventTone.Goal => "WarningBrush",
            EventTone.Chat => "MutedTextBrush",
            _ => "TextBrush",
        });
    }

    static Brush Soft(Brush brush)
    {
        // A brush that isn't a solid colour fades from white.
        var color = (brush as SolidColorBrush)?.Color ?? System.Windows.Media.Colors.White;
        // Alpha 34 of 255 is about 13% opacity, keeping the source's RGB.
        var result = new SolidColorBrush(System.Windows.Media.Color.FromArgb(34, color.R, color.G, color.B));
        // Frozen, so the new brush is immutable and usable across threads.
        result.Freeze();
        return result;
    }

    /// <summary>
    /// Conversion is one-way only.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
