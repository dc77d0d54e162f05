/*
 * Tracks, per thread, how deeply BeginUpdate/EndUpdate calls are nested, keeping the value passed
 * to the outermost BeginUpdate until the matching EndUpdate.
 */
using System;

namespace Scene.Mvvm
{
	static class DifferedPropertyUpdateState
	{
		[ThreadStatic]
		static int _updatingCounter;

		public static bool IsUpdating(bool includeNested)
		{
			int counter = _updatingCounter;
			if (counter <= 0)
				return false;
			if (counter == 1)
				return true;

			// A depth of two or more counts as updating only when nested updates are asked for.
			return includeNested;
		}

		public static object UpdatingValue
		{
			get { return _updatingValue; }
		}
		static volatile object _updatingValue;

		public static void BeginUpdate(object value)
		{
			if (++_updatingCounter == 1)
				_updatingValue = value;
		}

		public static void EndUpdate()
		{
			var endResult = --_updatingCounter;
			if (endResult == 0)
				_updatingValue = null;

			// An unmatched EndUpdate resets the depth to zero.
			if (endResult < 0)
				_updatingCounter = 0;
		}
	}
}
