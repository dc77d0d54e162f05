/*
 * Declares a ChangeSchedule call that takes a new DateTime and returns a bool.
 */
using System;

namespace Zalritia.Common.Async {
	public interface ISupportChangeSchedule {
		bool ChangeSchedule(DateTime newShedule);
	}
}
