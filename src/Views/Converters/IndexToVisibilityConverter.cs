using System;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace DalriVio.Views.Converters
{
    internal class IndexToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is int i && parameter is string s)
            {
                // The parameter is a mask with one character per index, e.g. "101": index 0 and 2
                // are visible, 1 is collapsed, and so is an index outside the mask.
                return s.Select(c => c == '1').ElementAtOrDefault(i) ? Visibility.Visible : Visibility.Collapsed;
            }
            return DependencyProperty.UnsetValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
