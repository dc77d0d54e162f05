/*
 * Combines several bound values with a logical AND when the target is bool. If the target is not
 * bool, the values array comes back unchanged. ConvertBack is not supported.
 */
using System;
using System.Windows.Data;
using System.Globalization;
using Zalritia.Common.Util;

namespace Scene.Util.Converters {
    public class BooleanAndConverter : IMultiValueConverter {
        #region IMultiValueConverter メンバー

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) {
            if (targetType == typeof(bool)) {
                // An empty value list gives false rather than the vacuous true.
                if (values.Length == 0) {
                    return false;
                }
                foreach (object obj in values) {
                    // The first value that RxTypeUtil.TryConvert (fallback false) does not turn
                    // into true stops the loop with false.
                    if (!RxTypeUtil.TryConvert<bool>(obj, false)) {
                        return false;
                    }
                }
                return true;
            }
            return values;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) {
            throw new NotSupportedException();
        }

        #endregion
    }
}
