/*
 * Inverts the usual bool-to-visibility mapping: only a boxed true collapses the element, while
 * false, null or any non-bool shows it; ConvertBack returns true only for Collapsed, so Hidden
 * maps back to false.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Evvitra.UI.WpfApp.Converters;

[ValueConversion(typeof(bool), typeof(Visibility))]
public class InverseBoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is true ? Visibility.Collapsed : Visibility.Visible;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is Visibility visibility && visibility == Visibility.Collapsed;
    }
}
