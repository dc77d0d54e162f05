using System;
using Zalritia.Common.Logging.Impl;

namespace Zalritia.Common.Logging {
  /// <summary>
  /// Loggers handed out here look up the current manager, so Initialize also takes effect for
  /// loggers obtained earlier.
  /// </summary>
  public static class LoggerFactory {
    private static readonly LazyLoggerManager _manager = new LazyLoggerManager();

    /// <summary>
    /// initialize with given log manager. it will change log targets to new one.
    /// </summary>
    /// <param name="manager">logging manager instance</param>
    public static void Initialize(ILoggerManager manager) {
      if (manager == null) {
        throw new ArgumentNullException("manager");
      }
      // not need to update version number. it is maintained by LazyLoggerManager.
      _manager.Manager = manager;
    }

    /// <summary>
    /// False until Initialize runs; loggers still work before that, through a trace logger.
    /// </summary>
    public static bool IsInitialized { get { return _manager.Manager != null; } }

    public static ILogger GetLogger(string name) {
      return _manager.GetLogger(name);
    }

    public static ILogger GetLogger(Type type) {
      return _manager.GetLogger(type);
    }
  }
}
