/*
 * Maps a nullable boolean to one of three configurable doubles: TrueValue, FalseValue or
 * NullValue. All three are dependency properties, so XAML can set or bind them. ConvertBack passes
 * its input through unchanged.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Globalization;

namespace Scene.Util.Converters {
    public class BooleanToDoubleConverter : DependencyObject, IValueConverter {
        /// <summary>
        /// These assignments store local values equal to the registered default 0.0. With
        /// everything left at default, every input maps to 0.0.
        /// </summary>
        public BooleanToDoubleConverter() {
            TrueValue = 0.0;
            FalseValue = 0.0;
            NullValue = 0.0;
        }

        public static readonly DependencyProperty TrueValueProperty = DependencyProperty.Register(
            "TrueValue", typeof(double), typeof(BooleanToDoubleConverter), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));
        public double TrueValue {
            get { return (double)GetValue(TrueValueProperty); }
            set { SetValue(TrueValueProperty, value); }
        }

        public static readonly DependencyProperty FalseValueProperty = DependencyProperty.Register(
            "FalseValue", typeof(double), typeof(BooleanToDoubleConverter), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));
        public double FalseValue {
            get { return (double)GetValue(FalseValueProperty); }
            set { SetValue(FalseValueProperty, value); }
        }

        public static readonly DependencyProperty NullValueProperty = DependencyProperty.Register(
            "NullValue", typeof(double), typeof(BooleanToDoubleConverter), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));
        public double NullValue {
            get { return (double)GetValue(NullValueProperty); }
            set { SetValue(NullValueProperty, value); }
        }

        #region IValueConverter メンバー

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            // Null is checked before the target type, so a null source yields NullValue whatever
            // targetType asks for.
            if (value == null) {
                return this.NullValue;
            }
            if (targetType != typeof(double)) {
                // UnsetValue tells the WPF binding that no value was produced, so it falls back to
                // the property's own value instead of using a double it cannot take.
                return DependencyProperty.UnsetValue;
            }

            // A non-null value that is not a boxed bool makes this cast throw
            // InvalidCastException.
            if ((bool)value) {
                return this.TrueValue;
            }

            return this.FalseValue;
        }

        /// <summary>
        /// Returns the double unchanged; it is not mapped back to a boolean.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            return value;
        }

        #endregion
    }
}
