/*
 * Scales a double by MultipliedBy in Convert and divides by it in ConvertBack, e.g. with
 * MultipliedBy 2, 3 converts to 6 and 6 converts back to 3. Each direction remembers its last
 * input and result and returns the stored result when the same input arrives again.
 */
using System;
using System.Windows;
using System.Windows.Data;
using Zalritia.Common.Util;

namespace Scene.Util.Converters {
    /// <summary>
    /// N倍と1/N倍
    /// </summary>
    public class SimpleScaleConverter : DependencyObject, IValueConverter {
        public static readonly DependencyProperty MultipliedByProperty =
            DependencyProperty.Register("MultipliedBy", typeof(double), typeof(SimpleScaleConverter),
                new FrameworkPropertyMetadata(1d, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Last input and result for Convert; _cbValue and _cbCache hold the same for ConvertBack.
        /// </summary>
        private double? _value;
        private double _cache;
        private double? _cbValue;
        private double _cbCache;

        public double MultipliedBy {
            get { return (double)GetValue(MultipliedByProperty); }
            set { SetValue(MultipliedByProperty, value); }
        }


        /// <summary>
        /// The value must be a boxed double; the casts throw InvalidCastException for any other
        /// type, including a boxed int.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            if (_value != null && _value == (double)value) {
                return this._cache;
            }
            _value = (double)value;
            _cache = (double)value * MultipliedBy;
            return _cache;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            // A zero factor cannot be inverted, so ConvertBack throws instead of returning
            // infinity or NaN.
            if (MultipliedBy == 0 ) {
                // Warning: Comparing double by '=' is not safe.
                throw new InvalidOperationException("Can not devide by 0");
            }

            if (_cbValue != null && _cbValue == (double)value) {
                return this._cbCache;
            }

            _cbValue = (double)value;
            _cbCache = (double)value / MultipliedBy;
            return _cbCache;
        }
    }
}
