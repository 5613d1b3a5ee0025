using System.IO;
using System.Collections.Concurrent;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DormeVel.Services;

/// <summary>
/// The game icons of the loot, by the key <c>LootIcons.For</c> gives, from the app's
/// Assets/Loot folder. Null where there is no picture for the key, so the generic glyph stands in.
/// </summary>
public static class LootIconImages
{
    private static readonly ConcurrentDictionary<string, ImageSource?> Cache = new(StringComparer.Ordinal);

    public static ImageSource? Get(string? icon) => icon is null ? null : Cache.GetOrAdd(icon, Load);

    private static ImageSource? Load(string icon)
    {
        try
        {
            var image = new BitmapImage(new Uri($"pack://application:,,,/Assets/Loot/{icon}.png"));
            image.Freeze();
            return image;
        }
        catch (IOException)
        {
            return null;
        }
    }
}
