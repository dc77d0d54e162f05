/*
 * Gives migration classes a lazily created logger for their runtime type.
 */
using System.Threading;
using Zalritia.Common.Logging;
using Zalritia.Common.Logging.Impl;

namespace Scene.Boot.Migration
{
	/// <summary>
	/// 移行ロジック基底
	/// </summary>
	public abstract class MigrateLogicBase
	{
		private ILogger _log;

		protected ILogger Log
		{
			get {
				if(_log != null) {
					return _log;
				} else if(LoggerFactory.IsInitialized == false) {
					return NullLogger.Instance;
				}

				var log = LoggerFactory.GetLogger(GetType());
				// Concurrent first calls may each fetch a logger; the last exchange wins, and each
				// caller still gets a usable logger.
				Interlocked.Exchange(ref _log, log);
				return log;
			}
		}
	}
}
