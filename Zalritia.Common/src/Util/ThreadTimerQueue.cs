/*
 * Runs TimerQueueBase on one FixedDelayTimer that calls OnElapsed, mapping the base interval onto
 * rescheduling it.
 */
namespace Zalritia.Common.Util
{
	public class ThreadTimerQueue : TimerQueueBase
	{
		private readonly FixedDelayTimer _timer;

		public ThreadTimerQueue()
		{
			// Starts at -1, the value TimerQueueBase treats as nothing scheduled.
			_timer = new FixedDelayTimer(OnElapsed, -1);
		}

		protected override int IntervalInMillis
		{
			get { return _timer.IntervalInMillis; }
			set { _timer.Reschedule(value); }
		}

		protected override long NextScheduleInMillis
		{
			get { return _timer.NextScheduleInMillis; }
		}
	}
}
