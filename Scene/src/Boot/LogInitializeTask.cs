/*
 * Sets up logging at boot from a log4net configuration file in the application directory,
 * restoring the file from an embedded resource when it is missing or fails to load. Once log4net
 * has loaded, its manager is handed to LoggerFactory. The static members switch between the normal
 * and the development configuration at run time, and check whether the live setup writes debug
 * output to its file appender.
 */
using System;
using System.IO;
using System.Reflection;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Repository.Hierarchy;
using Zalritia.Common;
using Zalritia.Common.Logging;
using Zalritia.Common.Logging.Impl;
using Zalritia.Common.Util;

namespace Scene.Boot
{
	/// <summary>
	/// ログの初期化
	/// </summary>
	public class LogInitializeTask : BootTaskBase
	{
		#region Constants

		private const string LogConfigFile = "log4net.conf";
		private const string LogConfigDevFile = "log4net.dev.conf";

		#endregion // Constants

		#region Fields

		private string _applicationDirectory;

		#endregion // Fields

		#region Constructors

		public LogInitializeTask(string applicationDirectory)
		{
			_applicationDirectory = applicationDirectory;
		}

		#endregion // Constructors

		#region BootTaskBase Members

		protected override void DoExecute()
		{
			var logConfigPath = Path.Combine(_applicationDirectory, LogConfigFile);

			// ログ設定ファイルが見つからない場合、リソースからコピーを試みる
			if(File.Exists(logConfigPath) == false) {
				copyLogConfig(logConfigPath, false, LogConfigFile);
			}

			// Any exception from the first load triggers one forced re-copy and a reload with
			// reconfigure set; if that second load also throws, the exception leaves DoExecute.
			try {
				Log4NetLoggerManager.Initialize(logConfigPath, reconfigure: false);
			} catch {
				// ログ設定ファイルの読み込みに失敗した場合、リソースからコピーを行い再度初期化する
				copyLogConfig(logConfigPath, force: true, resName: LogConfigFile);

				Log4NetLoggerManager.Initialize(logConfigPath, reconfigure: true);
			}

			LoggerFactory.Initialize(Log4NetLoggerManager.Instance);
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// Writes the embedded resource resName to configPath, with the resource name resolved
		/// relative to this type's namespace. FileMode.CreateNew throws if the file already exists,
		/// so callers that replace a file pass force to delete it first.
		/// </summary>
		private static void copyLogConfig(string configPath, bool force, string resName)
		{
			if(force) {
				RxIOUtil.ForceDeleteFile(configPath);
			}

			using(var stream = typeof(LogInitializeTask).Assembly.GetManifestResourceStream(typeof(LogInitializeTask), resName)) {
				using(var dstStream = new FileStream(configPath, FileMode.CreateNew, FileAccess.Write, FileShare.Read)) {
					RxIOUtil.CopyTo(stream, dstStream);
				}
			}
		}
	
		#endregion

		#region Static Methods

		/// <summary>
		/// Overwrites the config file with the dev or normal resource, then reloads log4net and
		/// LoggerFactory. Any failure is only logged as a warning, so the caller is not told
		/// whether the switch took effect.
		/// </summary>
		public static void SetDevConfigurationEnabled(string applicationDirectory, bool enabled)
		{
			try {
				var logConfigPath = Path.Combine(applicationDirectory, LogConfigFile);

				copyLogConfig(logConfigPath, force: true, resName: enabled ? LogConfigDevFile : LogConfigFile);

				Log4NetLoggerManager.Initialize(logConfigPath, reconfigure: true);

				LoggerFactory.Initialize(Log4NetLoggerManager.Instance);

				LoggerFactory.GetLogger("Logging").Info("Logging Configuration updated. dev={0}", enabled);
			} catch(Exception ex) {
				LoggerFactory.GetLogger("Logging").Warn(ex, "Failed to update Logging Configuration. dev={0}", enabled);
			}
		}

		/// <summary>
		/// Any exception from the check is logged at debug level and reported as false.
		/// </summary>
		public static bool IsDevConfigurationEnabled()
		{
			try {
				return isDevConfigurationEnabled();
			} catch(Exception ex) {
				LoggerFactory.GetLogger("Logging").Debug(ex, "IsDevConfigurationEnabled failed");
				return false;
			}
		}

		/// <summary>
		/// Returns true only when the root logger's level is unset or at most Debug, and its
		/// appender named "File" is a FileAppender whose threshold is unset or at most Debug; a
		/// root level of Info, for example, gives false.
		/// </summary>
		private static bool isDevConfigurationEnabled()
		{
			var log = LogManager.GetLogger(typeof(LogInitializeTask));
			if(log == null || log.Logger == null) {
				// log4net 未初期化
				return false;
			}

			var hierarchy = log.Logger.Repository as Hierarchy;
			if(hierarchy == null) {
				// log4net ロガーが Hierarchy ではない
				return false;
			}

			var logger = hierarchy.Root;
			if(logger == null) {
				// ルートロガーがない
				return false;
			}

			if(logger.Level != null && logger.Level > Level.Debug) {
				// 出力レベルがDebug以外なら無効
				return false;
			}

			var appender = logger.GetAppender("File") as FileAppender;
			if(appender == null) {
				// ファイル追加がされていない
				return false;
			}
			if(appender.Threshold != null && appender.Threshold > Level.Debug) {
				// ファイルの出力スレッショルドがDebug以外なら無効
				return false;
			}

			return true;
		}

		#endregion
	}
}
