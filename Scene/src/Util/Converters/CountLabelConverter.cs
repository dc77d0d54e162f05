/*
 * Formats a numeric value as a grouped count label, e.g. 1234567 gives "1,234,567" under a culture
 * that groups with commas; a binding parameter, when given, replaces the default format.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace Scene.Util.Converters {
    public class CountLabelConverter : IValueConverter {
        /// <summary>
        /// Fixed default format; the setter discards any assigned value.
        /// </summary>
        private static string _format {
            get { return "#,#0"; }
            set { }
        }

        /// <summary>
        /// Parsing and formatting both use the thread's current culture, not the culture argument
        /// passed to Convert.
        /// </summary>
        public static string FormatCountLabel(object value, object parameter = null)
        {
            decimal count;

            count = 0;
            // A value that does not parse leaves count at 0, so any non-numeric input is shown as
            // "0"; a null value is shown as "0" too.
            decimal.TryParse(value != null ? value.ToString() : null, out count);

            var format = parameter != null ? parameter.ToString() : null;
            if( format == null ) {
                format = CountLabelConverter._format;
            }
            return count.ToString(format);
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            return FormatCountLabel(value, parameter);
        }

        /// <summary>
        /// Returns the parsed decimal, or a boxed int 0 when the text does not parse, so the result
        /// type differs between the two cases.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            decimal count;
            if (decimal.TryParse(value != null ? value.ToString() : null, out count))
            {
                return count;
            }
            
            return 0;
        }
    }
}
