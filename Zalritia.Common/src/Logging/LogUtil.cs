/*
 * Extension methods that let callers pass an exception straight to a logger. Each first checks the
 * matching Is*Enabled flag and returns without any work when it is off; otherwise it wraps the
 * exception in a fresh LogAddition and calls the logger's addition overload.
 */
using System;

namespace Zalritia.Common.Logging {
  public static class LogUtil {
    public static void Debug(this ILogger log, Exception exception, string format, params object[] args) {
      // Checking first avoids allocating a LogAddition for a disabled level; a null log throws
      // NullReferenceException here, since this is an extension call.
      if (!log.IsDebugEnabled) {
        return;
      }
      LogAddition addition = new LogAddition();
      // A null exception still yields an empty LogAddition, so the addition overload is used
      // either way.
      if (exception != null) {
        addition.Exception = exception;
      }
      log.Debug(addition, format, args);
    }

    public static void Info(this ILogger log, Exception exception, string format, params object[] args) {
      if (!log.IsInfoEnabled) {
        return;
      }
      LogAddition addition = new LogAddition();
      if (exception != null) {
        addition.Exception = exception;
      }
      log.Info(addition, format, args);
    }

    public static void Warn(this ILogger log, Exception exception, string format, params object[] args) {
      if (!log.IsWarnEnabled) {
        return;
      }
      LogAddition addition = new LogAddition();
      if (exception != null) {
        addition.Exception = exception;
      }
      log.Warn(addition, format, args);
    }

    public static void Error(this ILogger log, Exception exception, string format, params object[] args) {
      if (!log.IsErrorEnabled) {
        return;
      }
      LogAddition addition = new LogAddition();
      if (exception != null) {
        addition.Exception = exception;
      }
      log.Error(addition, format, args);
    }

    public static void Fatal(this ILogger log, Exception exception, string format, params object[] args) {
      if (!log.IsFatalEnabled) {
        return;
      }
      LogAddition addition = new LogAddition();
      if (exception != null) {
        addition.Exception = exception;
      }
      log.Fatal(addition, format, args);
    }
  }
}
