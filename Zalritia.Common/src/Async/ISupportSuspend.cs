/*
 * Declares Suspend and Resume calls returning SuspendStatus, the current status and its change
 * event.
 */
using System;

namespace Zalritia.Common.Async {
	public interface ISupportSuspend {
		SuspendStatus Suspend();
		SuspendStatus Resume();
		SuspendStatus SuspendStatus { get; }
		event Action SuspendStatusChanged;
	}
}
