/*
 * Converts a double by an affine formula and can undo it. First it adds PriorAdd and subtracts
 * PriorSubtract, then multiplies by MultipliedBy and divides by DevidedBy, then adds Add and
 * subtracts Subtract. ConvertBack runs the same steps in reverse order with inverse operations.
 * The parameters are dependency properties, so XAML can set or bind them. Their defaults (1 for
 * the factors, 0 for the offsets) make both directions return the input unchanged.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Globalization;

namespace Scene.Util.Converters {
    /// <summary>
    /// This is a double to double arithmetic converter
    /// </summary>
    public class ArithmeticConverter : DependencyObject, IValueConverter {
        public ArithmeticConverter() {
        }

        /// <summary>
        /// Divisor, default 1.0; AffectsRender marks dependent elements for re-render when it
        /// changes.
        /// </summary>
        public static readonly DependencyProperty DevidedByProperty = DependencyProperty.Register(
            "DevidedBy", typeof(double), typeof(ArithmeticConverter), new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender));
        public double DevidedBy {
            get { return (double)GetValue(DevidedByProperty); }
            set {
                // This check only runs when code assigns through this wrapper. XAML and bindings
                // write the value through SetValue directly, so Convert repeats the check.
                if (value == 0.0) {
                    throw new InvalidOperationException("Can not devide by 0");
                }
                SetValue(DevidedByProperty, value);
            }
        }

        public static readonly DependencyProperty MultipliedByProperty = DependencyProperty.Register(
            "MultipliedBy", typeof(double), typeof(ArithmeticConverter), new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender));
        public double MultipliedBy {
            get { return (double)GetValue(MultipliedByProperty); }
            set { SetValue(MultipliedByProperty, value); }
        }

        public static readonly DependencyProperty AddProperty = DependencyProperty.Register(
            "Add", typeof(double), typeof(ArithmeticConverter), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));
        public double Add {
            get { return (double)GetValue(AddProperty); }
            set { SetValue(AddProperty, value); }
        }

        public static readonly DependencyProperty SubtractProperty = DependencyProperty.Register(
            "Subtract", typeof(double), typeof(ArithmeticConverter), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));
        public double Subtract {
            get { return (double)GetValue(SubtractProperty); }
            set { SetValue(SubtractProperty, value); }
        }

        public static readonly DependencyProperty PriorAddProperty = DependencyProperty.Register(
            "PriorAdd", typeof(double), typeof(ArithmeticConverter), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));
        public double PriorAdd {
            get { return (double)GetValue(PriorAddProperty); }
            set { SetValue(PriorAddProperty, value); }
        }

        public static readonly DependencyProperty PriorSubtractProperty = DependencyProperty.Register(
            "PriorSubtract", typeof(double), typeof(ArithmeticConverter), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));
        public double PriorSubtract {
            get { return (double)GetValue(PriorSubtractProperty); }
            set { SetValue(PriorSubtractProperty, value); }
        }

        #region IValueConverter メンバー

        /// <summary>
        /// The value must be a boxed double, since the cast on the next step throws for any other
        /// type, including boxed int.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            if (DevidedBy == 0.0) {
                throw new InvalidOperationException("Can not devide by 0");
            }
            // Example: value 10, PriorAdd 2, PriorSubtract 0, MultipliedBy 3, DevidedBy 4, Add 1,
            // Subtract 0.5 gives (10 + 2) * 3 / 4 = 9, then 9 + 1 - 0.5 = 9.5.
            return (((double)value + this.PriorAdd - this.PriorSubtract) * MultipliedBy / DevidedBy) + Add - Subtract;
        }

        /// <summary>
        /// The inverse divides by MultipliedBy, so it is the factor that must not be zero in this
        /// direction.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            if (MultipliedBy == 0.0) {
                throw new InvalidOperationException("Can not devide by 0");
            }
            // Traced back from 9.5 with the same settings: (9.5 - 1 + 0.5) / 3 = 3, then 3 * 4 =
            // 12, then 12 - 2 + 0 = 10, which is the original value.
            return (((double)value - Add + Subtract) / MultipliedBy * DevidedBy) - PriorAdd + PriorSubtract;
        }

        #endregion
    }
}
