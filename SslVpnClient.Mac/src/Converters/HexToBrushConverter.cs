/*
 * One-way binding converter from a color string to a brush. Anything that is not a string, or that
 * Color.TryParse rejects, becomes a transparent brush rather than null, and converting back always
 * throws.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace SslVpnClient.Mac.Converters;

/// <summary>"#RRGGBB" → SolidColorBrush; anything else → transparent.</summary>
public sealed class HexToBrushConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is string hex && Color.TryParse(hex, out var color) ? new SolidColorBrush(color) : Brushes.Transparent;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
