namespace Scene.Controls
{
    using Zalritia.Common.Logging;
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Runtime.CompilerServices;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Wraps a grid and extends the sizing features of grid columns/rows.
    /// </summary>
    /// <remarks>
    /// To create multiple grids and share initial sizing, wrap them in a <see cref="RxFlexGrid"/>.
    /// </remarks>
    public class RxFlexGrid : Grid
    {
        /// <summary>
        /// The InitialLength dependency property.
        /// </summary>
        public static readonly DependencyProperty InitialLengthProperty = DependencyProperty.Register("InitialLength", typeof(double), typeof(RxFlexGrid), new FrameworkPropertyMetadata(0.0));
        public static readonly DependencyProperty OrientationProperty = DependencyProperty.Register("Orientation", typeof(System.Windows.Controls.Orientation), typeof(RxFlexGrid), new FrameworkPropertyMetadata(System.Windows.Controls.Orientation.Vertical));
        /// <summary>
        /// False until the first arrange pass. Until then, a positive InitialLength replaces the
        /// constrained dimension in measure.
        /// </summary>
        private bool _initialized;

        private static ILogger _log;

        /// <summary>
        /// Initializes a new instance of the <see cref="RxFlexGrid"/> class.
        /// </summary>
        public RxFlexGrid()
        {
            // Each Loaded event resets the flag, so the next layout pass after the grid is loaded
            // again measures at InitialLength again.
            this.Loaded += delegate(object _, RoutedEventArgs __)
            {
				// when the first time the grid is loaded, 
				// initialize the size of the group.
                _initialized = false;
            };
        }

        /// <summary>
        /// Gets or sets the initial width or height.
        /// </summary>
        [TypeConverter(typeof(LengthConverter))]
        public double InitialLength
        {
            get { return (double)GetValue(InitialLengthProperty); }
            set { SetValue(InitialLengthProperty, value); }
        }

        /// <summary>
        /// Gets the orientation.
        /// </summary>
        public System.Windows.Controls.Orientation Orientation
        {
            get { return (System.Windows.Controls.Orientation)GetValue(OrientationProperty); }
            set { SetValue(OrientationProperty, value); }
        }

        /// <summary>
        /// Overrides the measure pass behavior for vertical groups.
        /// </summary>
        /// <param name="constraint">The constaint size.</param>
        /// <returns>The size on this grid.</returns>
        protected override System.Windows.Size MeasureOverride(System.Windows.Size constraint)
        {
            if (this.Orientation == System.Windows.Controls.Orientation.Vertical)
            {
                return this.MeasureOverrideVertical(constraint);
            }
            else
            {
                return this.MeasureOverrideHorizontal(constraint);
            }
        }

        /// <summary>
        /// Overrides the measure pass behavior for vertical groups.
        /// </summary>
        /// <param name="constraint">The constaint size.</param>
        /// <returns>The size on this grid.</returns>
        protected virtual System.Windows.Size MeasureOverrideVertical(System.Windows.Size constraint)
        {
            // The height is unbounded (int.MaxValue), so rows measure to their content. The width
            // is at least MinWidth. For example, a constraint of 200 with MinWidth 300 measures at
            // 300.
            System.Windows.Size availableSize = new System.Windows.Size(Math.Max(constraint.Width, this.MinWidth), int.MaxValue);
            // Only the first measure uses InitialLength; after an arrange pass, the real
            // constraint applies.
            if (!_initialized && this.InitialLength > 0)
            {
                availableSize.Width = this.InitialLength;
            }

            Trace("TraceGrid:[{0}]availableSize={1}", this.Name, availableSize.Width);
            return base.MeasureOverride(availableSize);
        }

        /// <summary>
        /// Overrides the measure pass behavior for horizontal groups.
        /// </summary>
        /// <param name="constraint">The constaint size.</param>
        /// <returns>The size on this grid.</returns>
        protected virtual System.Windows.Size MeasureOverrideHorizontal(System.Windows.Size constraint)
        {
            // This mirrors the vertical case: the width is unbounded and the height is at least
            // MinHeight, or InitialLength before the first arrange pass.
            System.Windows.Size availableSize = new System.Windows.Size(int.MaxValue, Math.Max(this.MinHeight, constraint.Height));
            if (!_initialized && this.InitialLength > 0)
            {
                availableSize.Height = this.InitialLength;
            }

            Trace("TraceGrid:[{0}]availableSize={1}", this.Name, availableSize.Height);
            return base.MeasureOverride(availableSize);
        }

        /// <summary>
        /// Overrides the arrange pass behavior for vertical groups.
        /// </summary>
        /// <param name="arrangeSize">The final size for arranging the grid.</param>
        /// <returns>The size on this grid.</returns>
        protected override System.Windows.Size ArrangeOverride(System.Windows.Size arrangeSize)
        {
            // The first arrange pass ends the initial sizing, so later measures follow the
            // parent's constraint.
            _initialized = true;
            return base.ArrangeOverride(arrangeSize);
        }
        #region logging
        /// <summary>
        /// "NONE" is not normally defined, so calls to Trace are removed at compile time, along
        /// with the evaluation of their arguments.
        /// </summary>
        [Conditional("NONE")]
        static void Trace(string message, params object[] args) { Log.Info(message, args); }
        internal static ILogger Log { 
            get { 
                if(_log==null)
                {
                    Interlocked.CompareExchange(ref _log, LoggerFactory.GetLogger(typeof(RxFlexGrid)), null);
                }
                return _log;
            }
        }
        #endregion
    }
}
