/*
 * Turns a bound hex colour string into a new SolidColorBrush and works one way only.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Valneren.App.Converters;

/// <summary>Преобразует строку HEX (#RRGGBB или #AARRGGBB) в SolidColorBrush. Для DataBinding к ColorHex.</summary>
public sealed class HexColorToBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is string hex && !string.IsNullOrWhiteSpace(hex))
        {
            try
            {
                return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            }
            catch (System.FormatException)
            {
                // Невалидная строка HEX — fallback ниже.
            }
        }
        // The fixed fallback colour is used for null, blank or non-string values and after a
        // FormatException. A new brush is created on every call.
        return new SolidColorBrush(Color.FromRgb(0x6B, 0x72, 0x80));
    }

    /// <summary>
    /// Converting back is not supported, so bindings that use this converter must be one-way.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new System.NotSupportedException();
}
