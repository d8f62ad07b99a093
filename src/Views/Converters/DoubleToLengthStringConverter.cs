/*
 * Converts between a length held as a double and its display text. It hands the work to a bindable
 * LengthStringConverter and formats locally when none is set. A string binding parameter names the
 * spec to use; otherwise the length spec string is used.
 */
using DalriVio.RevitUI;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace DalriVio.Views.Converters
{
    public class DoubleToLengthStringConverter : Freezable, IValueConverter
    {
        public LengthStringConverter Converter 
        {
            get { return (LengthStringConverter)GetValue(ConverterProperty); }
            set { SetValue(ConverterProperty, value); }
        }

        /// <summary>
        /// As a dependency property on a Freezable, Converter can be supplied by a binding and not
        /// only by a fixed value.
        /// </summary>
        public static readonly DependencyProperty ConverterProperty =
            DependencyProperty.Register("Converter", typeof(LengthStringConverter), typeof(DoubleToLengthStringConverter), new FrameworkPropertyMetadata(null));

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (Converter != null)
            {
                if (parameter is string spec)
                {
                    return Converter.Convert((double)value, spec);
                }
                return Converter.Convert((double)value, "autodesk.spec.aec:length-1.0.0");
            }
            else
            {
                // Without a converter, the value is shown as millimetre text with one decimal,
                // e.g. 12.345 becomes "12.3 mm".
                return ((double)value).ToString("0.0") + " mm";
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (Converter != null)
            {
                if (parameter is string spec)
                {
                    return Converter.ConvertBack((string)value, spec);
                }
                return Converter.ConvertBack((string)value, "autodesk.spec.aec:length-1.0.0");
            }
            else
            {
                // The text is parsed as a plain number in the current culture. Text that does not
                // parse, including a suffixed form such as "12.3 mm", gives 0.0.
                if (double.TryParse((string)value, NumberStyles.Any, CultureInfo.CurrentCulture, out double b))
                {
                    return b;
                }
                else
                {
                    return 0.0;
                }
            }
        }

        protected override Freezable CreateInstanceCore()
        {
            return new DoubleToLengthStringConverter();
        }
    }
}
