/*
 * Turns an image file name into a pack URI under the constrained rebar shape icon folder, for
 * one-way binding; for example "X.png" becomes the folder prefix followed by "X.png".
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace DalriVio.Views.Converters
{
    public class HandleNameToShapeImgPathConverter : IValueConverter
    {
        private const string path = "pack://application:,,,/DalriVio;component/Resources/Icons/ConstrainedRebarShapes/";
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var imageName = value as string;
            // Null or non-string values yield an empty string rather than a path.
            if (imageName == null) return "";

            return $"{path}{imageName}";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
