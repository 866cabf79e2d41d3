/*
 * Multi-binding converter that merges every bound value implementing IEnumerable into one
 * CompositeCollection, wrapping each in a CollectionContainer so a single items control can list
 * them together; other values are skipped, and a null array gives an empty collection.
 */
using System.Collections;
using System.Globalization;
using System.Windows.Data;

namespace DaltaZo.Converters;

public class LineElementsConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        var composite = new CompositeCollection();
        if (values != null)
        {
            foreach (var val in values)
            {
                if (val is IEnumerable enumerable)
                {
                    composite.Add(new CollectionContainer { Collection = enumerable });
                }
            }
        }
        return composite;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
