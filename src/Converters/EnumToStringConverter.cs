/*
 * WPF one-way converter that turns Tenon, Groove and FlatCut edge values into localized strings,
 * falls back to ToString for any other value, and returns an empty string for null; ConvertBack
 * throws, so it only works in one-way bindings.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using DaltaZo.Models;

namespace DaltaZo.Converters;

public class EnumToStringConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is EdgeTopology edge)
        {
            return edge switch
            {
                EdgeTopology.Tenon => BaseResources.Converters_EnumToStringConverter_iwk,
                EdgeTopology.Groove => BaseResources.Converters_EnumToStringConverter_iwl,
                EdgeTopology.FlatCut => BaseResources.Converters_EnumToStringConverter_iwm,
                _ => value.ToString() ?? string.Empty
            };
        }

        return value?.ToString() ?? string.Empty;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotImplementedException();
}
