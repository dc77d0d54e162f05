/*
 * Declares TryResolve, which looks up a service by Type through an out parameter.
 */
using System;

namespace Zalritia.Common.Configuration {
	public interface IRxContainer {
		bool TryResolve(Type type, out object service);
	}
}
