/*
 * Declares a disposable log with formatted Step and End calls, plus Skip and Reset.
 */
using System;

namespace Zalritia.Common.Util {
	public interface IPerfLog : IDisposable {
		void Step(string format, params object[] args);
		void End(string format, params object[] args);
		void Skip();
		void Reset();
	}
}
