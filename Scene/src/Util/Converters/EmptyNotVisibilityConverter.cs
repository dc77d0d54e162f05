/*
 * Maps emptiness to visibility for Visibility targets: null, an empty string or an ICollection
 * with Count 0 give Collapsed, a Visibility value passes through, and anything else gives Visible.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Data;

namespace Scene.Util.Converters
{
    /// <summary>
    /// 空であればVisibility.Collapsed。それ以外はVisibility.Visible。
    /// </summary>
    public class EmptyNotVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (targetType == typeof(Visibility))
            {
                if (value is Visibility)
                {
                    return (Visibility)value;
                }

                if (value == null) {
                    return Visibility.Collapsed;
                }

                if (value is string) {
                    return string.IsNullOrEmpty((string) value) ? Visibility.Collapsed : Visibility.Visible;
                }

                // Only ICollection is counted; a value that is merely IEnumerable, even an empty
                // one, is shown as Visible.
                if (value is ICollection) {
                    return (((ICollection)value).Count == 0) ? Visibility.Collapsed : Visibility.Visible;
                }

                return Visibility.Visible;
            }

            // Targets other than Visibility receive the value unchanged.
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // 二方向書き戻しの場合は、値を上書きしない。
            if (targetType == typeof(Visibility))
            {
                return null;
            }

            return value;
        }
    }
}
