using Zalritia.Common;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;
using Scene.Util;
using Scene.Views;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace Scene.Controls
{
     /// <summary>
     /// Grid that, while DefaultTimeout is above 0, measures with DefaultWidth/DefaultHeight in
     /// place of the constraint. This lasts until a measure runs after the timeout has elapsed.
     /// With no timeout, the first arrange ends the default phase.
     /// </summary>
     public class RxGrid : Grid
     {
          #region Public

          public static readonly DependencyProperty DefaultWidthProperty =
               DependencyProperty.Register("DefaultWidth", typeof(double), typeof(RxGrid),
                    new FrameworkPropertyMetadata(0d));
          [System.ComponentModel.TypeConverter(typeof(LengthConverter))]
          public double DefaultWidth
          {
               get { return (double)GetValue(DefaultWidthProperty); }
               set { SetValue(DefaultWidthProperty, value); }
          }

          public static readonly DependencyProperty DefaultHeightProperty =
               DependencyProperty.Register("DefaultHeight", typeof(double), typeof(RxGrid),
                    new FrameworkPropertyMetadata(0d));
          [System.ComponentModel.TypeConverter(typeof(LengthConverter))]
          public double DefaultHeight
          {
               get { return (double)GetValue(DefaultHeightProperty); }
               set { SetValue(DefaultHeightProperty, value); }
          }

          public static readonly DependencyProperty DefaultTimeoutProperty =
               DependencyProperty.Register("DefaultTimeout", typeof(int), typeof(RxGrid),
                    new FrameworkPropertyMetadata(0));
          /// <summary>
          /// DefaultTimeout is used to set the maximum time in milliseconds to
          /// wait until the control will be laid out (measured then arranged).
          /// When lower or equal to 0 (the default), the control can take all
          /// the time it needs to complete laying out.
          /// Otherwise, when the timeout elapses and the control has not been laid out,
          /// the control is arranged. If all the parents are also laid out, it will be
          /// the default size specified by DefaultWidth and DefaultHeight.
          /// If none of this are specified and the timeout elapses, the control will be
          /// sized to zero.
          /// </summary>
          public int DefaultTimeout
          {
               get { return (int)GetValue(DefaultTimeoutProperty); }
               set { SetValue(DefaultTimeoutProperty, value); }
          }

          public RxGrid()
          {
               // Each load restarts the default-size phase. A start older than 20 clock units is
               // cleared so a fresh timer begins, while a quick reload keeps the window already
               // running while its re-measure is pending; if the unload cancelled it, the phase
               // restarts.
               Loaded += (_, __) =>
               {
                    _initialized = false;
                    if (_defaultStart > 0 && RxTypeUtil.JavaTimeNow - _defaultStart > 20)
                    {
                         _defaultStart = 0;
                    }
                    else if (_defaultStart > 0 && _timeoutOp == null)
                    {
                         // The unload cancelled the re-measure, so the next measure starts a new one.
                         _defaultStart = 0;
                         InvalidateMeasure();
                    }
               };
               // Cancels the pending re-measure so it never invalidates a detached element.
               Unloaded += (_, __) =>
               {
                    _timeoutOp = RxTypeUtil.SafeCancel(_timeoutOp);
               };
          }

          protected override Size MeasureOverride(Size constraint)
          {
               if (this.IsInDesignMode())
               {
                    return base.MeasureOverride(constraint);
               }
               var size = constraint;
               if (!_initialized)
               {
                    var timeout = DefaultTimeout;
                    if (timeout > 0)
                    {
                         // The first measure starts the clock and schedules one re-measure after
                         // the timeout. Without it, nothing would measure again to notice the
                         // timeout passing.
                         if (_defaultStart == 0)
                         {
                              _defaultStart = RxTypeUtil.JavaTimeNow;

                              _timeoutOp = RxTypeUtil.SafeCancel(_timeoutOp);
                              _timeoutOp = UIExecutors.Schedule(() =>
                              {
                                   // Skips the callback if the pending operation was cleared after
                                   // it was queued.
                                   if (_timeoutOp == null)
                                   {
                                        return;
                                   }
                                   _timeoutOp = null;
                                   InvalidateMeasure();
                              }, timeout);
                         }
                         else if (RxTypeUtil.JavaTimeNow - _defaultStart > timeout)
                         {
                              _initialized = true;
                              _timeoutOp = RxTypeUtil.SafeCancel(_timeoutOp);
                         }
                    }
                    // Only positive defaults replace the constraint. For example, DefaultWidth 200
                    // on a 500x300 constraint measures at 200x300.
                    if (!_initialized)
                    {
                         if (DefaultWidth > 0)
                         {
                              size.Width = DefaultWidth;
                         }
                         if (DefaultHeight > 0)
                         {
                              size.Height = DefaultHeight;
                         }
                    }
               }
               return base.MeasureOverride(size);
          }

          protected override Size ArrangeOverride(Size arrangeSize)
          {
               if (this.IsInDesignMode())
               {
                    return base.ArrangeOverride(arrangeSize);
               }
               // With no timeout clock running, the first arrange ends the default phase. While it
               // runs, only the timeout ends it.
               if (_defaultStart == 0 && !_initialized)
               {
                    _initialized = true;
               }
               return base.ArrangeOverride(arrangeSize);
          }

          /// <summary>
          /// Calls compile away unless the NONE symbol is defined.
          /// </summary>
          [Conditional("NONE")]
          private void Trace(string message, params object[] args)
          {
               Log.Info(message, args);
          }

          #endregion

          #region Private

          private bool _initialized;
          private long _defaultStart;
          private ICancelable _timeoutOp;

          internal static ILogger Log
          {
               get
               {
                    if (_log == null)
                    {
                         // When threads race, the first stored logger wins and the others are
                         // discarded.
                         Interlocked.CompareExchange(ref _log, LoggerFactory.GetLogger(typeof(RxGrid)), null);
                    }
                    return _log;
               }
          }
          private static ILogger _log;

          #endregion
     }
}
