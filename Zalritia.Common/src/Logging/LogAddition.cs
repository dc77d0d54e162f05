using System;

namespace Zalritia.Common.Logging {
  /// <summary>
  /// Extra data passed to a logger with a message; only the exception is carried.
  /// </summary>
  public class LogAddition {
    /// <summary>
    /// get/set exception to be logged as stack trace.<br/>
    /// if set exception, LogAddition.Exception will be logged with the exception,<br/>
    /// with some loggers like Log4Net which supports {EXCEPTION}. 
    /// </summary>
    public virtual Exception Exception { get; set; }
  }
}
