/*
 * Declares a float Progress value and a parameterless ProgressChanged event.
 */
using System;

namespace Zalritia.Common.Async {
	public interface ISupportProgress {
		float Progress { get; }
		event Action ProgressChanged;
	}
}
