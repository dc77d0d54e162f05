/*
 * Backs TimerQueueBase with a DispatcherFixedDelayTimer that calls OnElapsed on the given
 * dispatcher, forwarding the queue's interval and next schedule to that timer.
 */
using System.Threading;
using System.Windows.Threading;

namespace Zalritia.Common.Util
{
    public class DispatcherTimerQueue : TimerQueueBase
    {
        private readonly DispatcherFixedDelayTimer _timer;

        public DispatcherTimerQueue(Dispatcher dispatcher, DispatcherPriority priority)
        {
            // The Infinite interval keeps the timer stopped until IntervalInMillis is set.
            _timer = new DispatcherFixedDelayTimer(
                dispatcher, 
                priority, 
                OnElapsed, 
                Timeout.Infinite);
        }

        protected override int IntervalInMillis
        {
            get { return _timer.IntervalInMillis; }
            set { _timer.IntervalInMillis = value; }
        }

        protected override long NextScheduleInMillis
        {
            get { return _timer.NextScheduleInMillis; }
        }
    }
}
