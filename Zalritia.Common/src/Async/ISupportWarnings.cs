/*
 * Declares a list of warning strings, exposed through a getter only.
 */
using System.Collections.Generic;

namespace Zalritia.Common.Async {
	public interface ISupportWarnings {
		IList<string> Warnings { get; }
	}
}
