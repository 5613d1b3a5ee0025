using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace DormeVel.Views;

/// <summary>The application resource a key names, such as a rail entry's icon; null when there is none.</summary>
public sealed class ResourceConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is string key ? Application.Current.TryFindResource(key) : null;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
