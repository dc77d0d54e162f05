/*
 * Declares logger lookup by a string name or by a Type.
 */
using System;

namespace Zalritia.Common.Logging.Impl {
	public interface ILoggerManager {
		ILogger GetLogger(string name);
		ILogger GetLogger(Type type);
	}
}
