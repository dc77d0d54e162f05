/*
 * Logger that reports every level as disabled, so callers that check the Is*Enabled flag first,
 * such as the LogUtil extensions, skip it entirely. The static Instance is one shared object, so
 * code needing a logger can use it without allocating.
 */
using System;
using System.Text;

namespace Zalritia.Common.Logging.Impl {
  public class NullLogger : ILogger {
    public static readonly NullLogger Instance = new NullLogger();

    /// <summary>
    /// Builds "Level:message" text with SafeFormat applying the arguments and any exception on its
    /// own tab-indented line.
    /// </summary>
    private void log(string prefix, LogAddition addition, string format, object[] args) {
      StringBuilder buff = new StringBuilder();
      buff.Append(prefix).Append(':').Append(Zalritia.Common.Util.RxStringUtil.SafeFormat(format, args));
      if (addition != null && addition.Exception != null) {
        buff.Append("\n\t:").Append(addition.Exception);
      }
    }

    public void Debug(string format, params object[] args) {
      log("Debug", null, format, args);
    }
    public void Debug(LogAddition addition, string format, params object[] args) {
      log("Debug", addition, format, args);
    }
    /// <summary>
    /// Returning false here and in the other flags makes LogUtil's methods return before creating a
    /// LogAddition.
    /// </summary>
    public bool IsDebugEnabled {
      get { return false; }
    }

    public void Info(string format, params object[] args) {
      log("Info", null, format, args);
    }
    public void Info(LogAddition addition, string format, params object[] args) {
      log("Info", addition, format, args);
    }
    public bool IsInfoEnabled {
      get { return false; }
    }

    public void Warn(string format, params object[] args) {
      log("Warn", null, format, args);
    }
    public void Warn(LogAddition addition, string format, params object[] args) {
      log("Warn", addition, format, args);
    }
    public bool IsWarnEnabled {
      get { return false; }
    }

    public void Error(string format, params object[] args) {
      log("Error", null, format, args);
    }
    public void Error(LogAddition addition, string format, params object[] args) {
      log("Error", addition, format, args);
    }
    public bool IsErrorEnabled {
      get { return false; }
    }

    public void Fatal(string format, params object[] args) {
      log("Fatal", null, format, args);
    }
    public void Fatal(LogAddition addition, string format, params object[] args) {
      log("Fatal", addition, format, args);
    }
    public bool IsFatalEnabled {
      get { return false; }
    }
  }
}
