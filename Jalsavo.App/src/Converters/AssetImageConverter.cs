using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace Jalsavo.App.Converters;

/// <summary>
/// Turns a picked image file or an asset path (avares://Jalsavo.App/Assets/... or /Assets/...) into a bitmap; null when
/// the asset is missing or the file is no bitmap.
/// </summary>
public sealed class AssetImageConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string path || string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        if (File.Exists(path))
        {
            try
            {
                return new Bitmap(path);
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or IOException)
            {
                return null;
            }
        }

        var uri = path.StartsWith("avares://", StringComparison.OrdinalIgnoreCase)
            ? new Uri(path)
            : new Uri("avares://Jalsavo.App/" + path.TrimStart('/'));
        return AssetLoader.Exists(uri) ? new Bitmap(AssetLoader.Open(uri)) : null;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
