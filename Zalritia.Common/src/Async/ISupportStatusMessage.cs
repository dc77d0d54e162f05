/*
 * Declares a StatusMessage string and a parameterless StatusMessageChanged event.
 */
using System;

namespace Zalritia.Common.Async {
	public interface ISupportStatusMessage {
		string StatusMessage { get; }
		event Action StatusMessageChanged;
	}
}
