/*
 * Hands out loggers before any real logging manager exists and redirects them once one is set.
 * Each LazyLogger resolves its target on use and caches it with the manager's version counter;
 * setting Manager bumps that counter, so every cached logger re-resolves on its next call. When no
 * manager is set, or the manager returns null, a LazyLogger falls back to a TraceLogger that drops
 * Debug and reports the other levels as enabled.
 */
using System;
using System.Globalization;
using System.Text;
using System.Threading;

namespace Zalritia.Common.Logging.Impl {
  public class LazyLoggerManager : ILoggerManager {
    /// <summary>
    /// Current delegate target, null until Manager is first set; LazyLogger reads this field
    /// directly.
    /// </summary>
    private ILoggerManager _manager;
    /// <summary>
    /// Bumped on every Manager set; it starts at 0 while a new LazyLogger starts at -1, so a
    /// logger's first use always resolves.
    /// </summary>
    private int _version;

    public ILoggerManager Manager {
      get { return _manager; }
      set {
        // Null is refused, so once set, Manager never goes back to null, which
        // LoggerFactory.IsInitialized relies on.
        if (value == null) {
          throw new ArgumentNullException();
        }
        // The manager is stored before the version is bumped, so a logger that sees the new
        // version also sees the new manager.
        Interlocked.Exchange(ref _manager, value);
        Interlocked.Increment(ref _version);
      }
    }

    public ILogger GetLogger(string name) {
      // A null name becomes the empty string, so the stored name is never null; LazyLogger's Log
      // casts any non-string name to Type.
      return new LazyLogger(this, name ?? String.Empty);
    }

    public ILogger GetLogger(Type type) {
      if (type == null) {
        // A null type is sent to the name overload instead of being stored, keeping the Type cast
        // in LazyLogger.Log from seeing null.
        return GetLogger(String.Empty);
      }
      return new LazyLogger(this, type);
    }

    /// <summary>
    /// Shows how many times Manager has been set, e.g. "2:" followed by the manager after two sets.
    /// </summary>
    public override string ToString() {
      return _version + ":" + _manager;
    }

    protected class TraceLogger : ILogger {
      private string _name;
      public TraceLogger(string name) {
        _name = name;
      }

      /// <summary>
      /// Builds "name: yyyy-MM-dd HH:mm:ss.fff Level message" from local time in invariant culture,
      /// with SafeFormat applying the arguments and any exception appended on its own tab-indented
      /// line.
      /// </summary>
      private void log(string prefix, LogAddition addition, string format, object[] args) {
        StringBuilder buff = new StringBuilder(1024);
        buff.Append(_name).Append(": ")
            .Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)).Append(" ")
            .Append(prefix).Append(" ")
            .Append(Zalritia.Common.Util.RxStringUtil.SafeFormat(format, args));
        if (addition != null && addition.Exception != null) {
          buff.Append("\n\t:").Append(addition.Exception);
        }
      }

      /// <summary>
      /// Debug output is dropped here and IsDebugEnabled is false, so LogUtil.Debug returns before
      /// doing any work.
      /// </summary>
      public void Debug(string format, params object[] args) { }
      public void Debug(LogAddition addition, string format, params object[] args) { }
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
        get { return true; }
      }

      public void Warn(string format, params object[] args) {
        log("Warn", null, format, args);
      }
      public void Warn(LogAddition addition, string format, params object[] args) {
        log("Warn", addition, format, args);
      }
      public bool IsWarnEnabled {
        get { return true; }
      }

      public void Error(string format, params object[] args) {
        log("Error", null, format, args);
      }
      public void Error(LogAddition addition, string format, params object[] args) {
        log("Error", addition, format, args);
      }
      public bool IsErrorEnabled {
        get { return true; }
      }

      public void Fatal(string format, params object[] args) {
        log("Fatal", null, format, args);
      }
      public void Fatal(LogAddition addition, string format, params object[] args) {
        log("Fatal", addition, format, args);
      }
      public bool IsFatalEnabled {
        get { return true; }
      }

      public override string ToString() {
        return "Trace:" + _name;
      }
    }

    protected class LazyLogger : ILogger {
      private readonly LazyLoggerManager _owner;
      /// <summary>
      /// Holds either a string or a Type; Log tells them apart with an "as string" test.
      /// </summary>
      private readonly object _name;

      private ILogger _logger;
      private int _version;

      public LazyLogger(LazyLoggerManager owner, object name) {
        _owner = owner;
        _name = name;
        // -1 never equals the owner's version, which starts at 0, so the first access resolves.
        _version = -1;
      }

      protected ILogger Log {
        get {
          ILogger log = _logger;
          // The version is read before the manager; if Manager is set in between, the logger is
          // cached under the older version and is resolved again on the next call.
          int version = _owner._version;
          // Re-resolves when nothing is cached or Manager has been set since; e.g. after two sets
          // the owner version is 2, so a logger cached at 1 rebuilds.
          if (log == null || version != _version) {
            if (_owner._manager != null) {
              string name = _name as string;
              if (name != null) {
                log = _owner._manager.GetLogger(name);
              } else {
                log = _owner._manager.GetLogger((Type)_name);
              }
            }
            // Reached when no manager is set or the manager returned null; the TraceLogger uses
            // the string name or the Type's FullName.
            if (log == null) {
              log = new TraceLogger(_name as string ?? ((Type)_name).FullName);
            }
            // No lock is taken, so concurrent callers may each resolve; the last exchange wins,
            // and every candidate targets the same name.
            _version = version;
            Interlocked.Exchange(ref _logger, log);
          }
          return log;
        }
      }

      /// <summary>
      /// Every call goes through Log, so a change of manager takes effect on the next log call
      /// without re-fetching the logger.
      /// </summary>
      public void Debug(string format, params object[] args) {
        Log.Debug(format, args);
      }
      public void Debug(LogAddition addition, string format, params object[] args) {
        Log.Debug(addition, format, args);
      }
      public bool IsDebugEnabled {
        get { return Log.IsDebugEnabled; }
      }

      public void Info(string format, params object[] args) {
        Log.Info(format, args);
      }
      public void Info(LogAddition addition, string format, params object[] args) {
        Log.Info(addition, format, args);
      }
      public bool IsInfoEnabled {
        get { return Log.IsInfoEnabled; }
      }

      public void Warn(string format, params object[] args) {
        Log.Warn(format, args);
      }
      public void Warn(LogAddition addition, string format, params object[] args) {
        Log.Warn(addition, format, args);
      }
      public bool IsWarnEnabled {
        get { return Log.IsWarnEnabled; }
      }

      public void Error(string format, params object[] args) {
        Log.Error(format, args);
      }
      public void Error(LogAddition addition, string format, params object[] args) {
        Log.Error(addition, format, args);
      }
      public bool IsErrorEnabled {
        get { return Log.IsErrorEnabled; }
      }

      public void Fatal(string format, params object[] args) {
        Log.Fatal(format, args);
      }
      public void Fatal(LogAddition addition, string format, params object[] args) {
        Log.Fatal(addition, format, args);
      }
      public bool IsFatalEnabled {
        get { return Log.IsFatalEnabled; }
      }

      /// <summary>
      /// Shows the cached version, -1 before first use.
      /// </summary>
      public override string ToString() {
        return _version + ":" + _name;
      }
    }
  }
}
