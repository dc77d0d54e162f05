/*
 * Value converter that maps a value to one of three configurable strings: NullValue for null or
 * DBNull, FalseValue when the value converts to false, and TrueValue otherwise. It derives from
 * DependencyObject so that the three strings are dependency properties and can be bound or styled
 * in XAML.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Data;
using Zalritia.Common.Util;

namespace Scene.Util.Converters {
    /// <summary>
    /// boolean値を文字に変換します。
    /// </summary>
    public class BooleanToStringConverter : DependencyObject, IValueConverter
    {

        public static readonly DependencyProperty TrueValueProperty =
            DependencyProperty.Register("TrueValue", typeof(string), typeof(BooleanToStringConverter),
                new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty FalseValueProperty =
            DependencyProperty.Register("FalseValue", typeof(string), typeof(BooleanToStringConverter),
                new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty NullValueProperty =
            DependencyProperty.Register("NullValue", typeof(string), typeof(BooleanToStringConverter),
                new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.AffectsRender));


        /// <summary>
        /// Assigns string.Empty to each string as a local value, the same as the registered
        /// defaults.
        /// </summary>
        public BooleanToStringConverter()
        {
            TrueValue = string.Empty;
            FalseValue = string.Empty;
            NullValue = string.Empty;
        }

        public string TrueValue
        {
            get{ return (string)GetValue(TrueValueProperty); }
            set { SetValue(TrueValueProperty, value); }
        }

        public string FalseValue
        {
            get{ return (string)GetValue(FalseValueProperty); }
            set { SetValue(FalseValueProperty, value); }
        }

        public string NullValue
        {
            get{ return (string)GetValue(NullValueProperty); }
            set { SetValue(NullValueProperty, value); }
        }

        /// <summary>
        /// Answers only string targets; any other target type gets DependencyProperty.UnsetValue,
        /// which makes the binding fall back. For a bool source, null gives NullValue, false gives
        /// FalseValue and true gives TrueValue. Failures inside RxTypeUtil.Convert are not caught
        /// here.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            if (targetType != typeof(string)) {
                return DependencyProperty.UnsetValue;
            }

            if (RxTypeUtil.IsNullOrDbNull(value)) {
                return NullValue;
            }

            if (!RxTypeUtil.Convert<bool>(value, culture)) {
                return FalseValue;
            }

            return TrueValue;
        }

        /// <summary>
        /// Returns the displayed string unchanged; it is not mapped back to a bool.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            return value;
        }
    }

}
