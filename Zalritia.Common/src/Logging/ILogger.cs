/*
 * Declares a logger with five levels, Debug, Info, Warn, Error and Fatal; each level has a
 * format-and-arguments method, an overload that also takes a LogAddition, and an enabled flag, so
 * every level is three members.
 */
namespace Zalritia.Common.Logging {
	public interface ILogger {
		void Debug(string format, params object[] args);
		void Debug(LogAddition addition, string format, params object[] args);
		bool IsDebugEnabled { get; }

		void Info(string format, params object[] args);
		void Info(LogAddition addition, string format, params object[] args);
		bool IsInfoEnabled { get; }

		void Warn(string format, params object[] args);
		void Warn(LogAddition addition, string format, params object[] args);
		bool IsWarnEnabled { get; }

		void Error(string format, params object[] args);
		void Error(LogAddition addition, string format, params object[] args);
		bool IsErrorEnabled { get; }

		void Fatal(string format, params object[] args);
		void Fatal(LogAddition addition, string format, params object[] args);
		bool IsFatalEnabled { get; }
	}
}
