/*
 * Inverted bool-to-Visibility converter: true becomes Collapsed and false becomes Visible. A value
 * that is already a Visibility is passed through, and null or unconvertible values end up
 * Collapsed. ConvertBack maps any state other than Visible back to true.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Data;
using System.Globalization;
using Zalritia.Common.Util;

namespace Scene.Util.Converters {
    public class BooleanToNotVisibilityConverter : IValueConverter {
        #region IValueConverter メンバー

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            if (targetType == typeof(Visibility)) {
                // A value that is already a Visibility is passed through untouched and is not
                // inverted.
                if (value is Visibility) {
                    return (Visibility)value;
                }
                try {
                    var boolValue = RxTypeUtil.Convert(value, typeof(bool));
                    // A null conversion result and any exception from RxTypeUtil.Convert are both
                    // treated as "hide".
                    if (boolValue == null) {
                        return Visibility.Collapsed;
                    }
                    return (bool)boolValue ? Visibility.Collapsed : Visibility.Visible;
                }
                catch {
                    return Visibility.Collapsed;
                }
            }
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            if (targetType == typeof(bool)) {
                if (value == null) {
                    return false;
                }
                if (value is Visibility) {
                    // Both Hidden and Collapsed count as true, which mirrors how Convert collapses
                    // on true.
                    return (Visibility)value != Visibility.Visible;
                }
                return RxTypeUtil.Convert<bool>(value);
            }
            return value;
        }

        #endregion
    }
}
