/*
 * Converts a value to Visible or Collapsed for Visibility targets and back to bool for bool
 * targets, passing values through unchanged for any other target type.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Zalritia.Common.Util;

namespace Scene.Util.Converters {

    /// <summary>
    /// booleanをvisibilityに変換します。
    /// </summary>
    public class BooleanToVisibilityConverter : IValueConverter {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A Visibility input passes through. Otherwise the value is converted to bool: true
            // gives Visible, false or null gives Collapsed. If the conversion or the cast throws,
            // e.g. for a value with no bool meaning, any non-null value counts as Visible.
            if (targetType == typeof(Visibility))
            {
                if (value is Visibility)
                {
                    return (Visibility)value;
                }
                else
                {
                    try
                    {
                        var b = (bool?) RxTypeUtil.Convert(value, typeof(bool));
                        if (b == null)
                        {
                            return Visibility.Collapsed;
                        }

                        return (b == true) ? Visibility.Visible : Visibility.Collapsed;
                    }
                    catch (Exception)
                    {
                        return (value != null) ? Visibility.Visible : Visibility.Collapsed;
                    }    
                }
            }

            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (targetType == typeof(bool))
            {
                if (value == null)
                {
                    return false;
                }
                // Visible maps to true; Hidden and Collapsed both map to false. Values of other
                // types go through RxTypeUtil.Convert<bool> without the fallback that Convert
                // uses.
                if (value is Visibility)
                {
                    return ((Visibility)value) == Visibility.Visible ? true : false;
                }
                else
                {
                    return RxTypeUtil.Convert<bool>(value);
                }
            }

            return value;
        }
    }
}
