/*
 * Shows an element only when every bound value converts to true. Otherwise the result is
 * Collapsed. Targets other than Visibility get the input array back, and ConvertBack is not
 * supported.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Globalization;
using Zalritia.Common.Util;

namespace Scene.Util.Converters {
    public class BooleanAndToVisibilityConverter : IMultiValueConverter {
        #region IMultiValueConverter メンバー

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) {
            if (targetType == typeof(Visibility)) {
                // With no inputs there is nothing to AND together, so the element is collapsed.
                if (values.Length == 0) {
                    return Visibility.Collapsed;
                }

                foreach (object obj in values) {
                    if (!RxTypeUtil.TryConvert<bool>(obj, false)) {
                        return Visibility.Collapsed;
                    }
                }
                return Visibility.Visible;
            }
            return values;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) {
            throw new NotSupportedException();
        }

        #endregion
    }
}
