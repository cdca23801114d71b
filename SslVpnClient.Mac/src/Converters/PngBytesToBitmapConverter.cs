/*
 * One-way binding converter that decodes a byte array into a Bitmap. Null, empty or non-byte-array
 * input yields null so the bound image shows nothing, and converting back always throws.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;

namespace SslVpnClient.Mac.Converters;

/// <summary>PNG bytes → Bitmap, for the QR window.</summary>
public sealed class PngBytesToBitmapConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is byte[] { Length: > 0 } png ? new Bitmap(new MemoryStream(png)) : null;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
