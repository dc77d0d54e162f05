using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using log4net;
using log4net.Util;
using Zalritia.Common.Util;
using LogicalThreadContext = log4net.ThreadContext;

namespace Zalritia.Common.Logging.Impl
{
	/// <summary>
	/// Implements log4net based logger.
	/// </summary>
	public class Log4NetLoggerManager : ILoggerManager
	{
	    #region ILoggerManager member

		public ILogger GetLogger( string name )
		{
			return new Logger( LogManager.GetLogger( name ) );
		}

		public ILogger GetLogger( Type type )
		{
			return new Logger( LogManager.GetLogger( type ) );
		}

	    #endregion

		#region instance

		/// <summary>
		/// The property key is the type's full name, so it cannot clash with unrelated context
		/// properties.
		/// </summary>
		static readonly string AdditionKey = typeof(LogAddition).FullName;

		/// <summary>
		/// This value lives in log4net's thread context, so each thread sees only its own addition.
		/// </summary>
		public static LogAddition CurrentAddition
		{
			get { return LogicalThreadContext.Properties[ AdditionKey ] as LogAddition; }
			internal set { LogicalThreadContext.Properties[ AdditionKey ] = value; }
		}

		internal static string SafeFormat( string format, object[] args )
		{
			return RxStringUtil.SafeFormat( typeof(Log4NetLoggerManager), format, args );
		}

		/// <summary>
		/// Gets default manager. First time access of the property, the default settings are applied.
		/// </summary>
		public static Log4NetLoggerManager Instance
		{
			get
			{
				lock ( _instanceLock )
				{
					if ( _instance == null )
					{
						initDefaultSetting();
						_instance = new Log4NetLoggerManager();
					}
					return _instance;
				}
			}
		}

		/// <exception cref="System.ArgumentNullException"/>
		public static void Initialize( string configPath, bool reconfigure )
		{
			if ( configPath == null )
				throw new ArgumentNullException( "configPath" );

			lock ( _instanceLock )
			{
				if ( ! reconfigure && _instance != null )
					throw new InvalidOperationException( "Already initialized." );

				try
				{
					var conf = new System.Xml.XmlDocument();
					conf.Load( configPath );
					log4net.Config.XmlConfigurator.Configure( conf.DocumentElement );
				}
				catch ( Exception e )
				{
					Trace.TraceError( "Log4NetLoggerManager:Failed to initialize log4net by application configuration." + e );
					throw;
				}
				_instance = new Log4NetLoggerManager();
			}
		}

		/// <summary>
		/// Configuration failures are traced and never thrown. Any failure, and a missing config
		/// file, falls back to BasicConfigurator, so logging always gets configured.
		/// </summary>
		private static void initDefaultSetting()
		{
			bool initialized = false;

			// find configFile
			try
			{
				var path = getConfigFilePath();
				if ( path != null )
				{
					var configFile = new FileInfo( path );
					log4net.Config.XmlConfigurator.Configure( configFile );
					initialized = true;
				}
			}
			catch ( Exception e )
			{
				Trace.TraceError( "Log4NetLoggerManager:Failed to initialize log4net by application configuration." + e );
			}

			if ( ! initialized )
			{
				Trace.TraceError( "Log4NetLoggerManager:Using basic configuration." );
				log4net.Config.BasicConfigurator.Configure();
			}
		}

		/// <summary>
		/// Returns null when no config file is found, or when the calling assembly has no file
		/// location, as happens for an assembly loaded from bytes.
		/// </summary>
		private static string getConfigFilePath()
		{
			// When the application directory is named "bin", the config file is looked up in its parent directory first,
			// then in the application directory itself.

			// calling assembly
			string location = Assembly.GetCallingAssembly().Location;
			if ( string.IsNullOrEmpty( location ) )
				return null;
			var appDir = Path.GetDirectoryName( location );

			// check live-env
			if ( "bin".Equals( Path.GetFileName( appDir ), StringComparison.OrdinalIgnoreCase ) )
			{
				// With a "bin" folder, the parent directory's config file takes priority. For
				// example, app\bin\x.dll looks for app\log4net.conf before app\bin\log4net.conf.
				var configPath = Path.Combine( Path.GetDirectoryName(appDir), DefaultFileName );
				if ( File.Exists( configPath ) )
					return configPath;
			}

			var configPath2 = Path.Combine( appDir, DefaultFileName );
			if ( File.Exists( configPath2 ) )
				return configPath2;

			return null;
		}


		public const string DefaultFileName = "log4net.conf";
		static Log4NetLoggerManager _instance;
		static readonly object _instanceLock = new object();
		
		#endregion


		/// <summary>
		/// A log4net specific ILog wrapper.
		/// </summary>
		[ Serializable ]
        protected class Logger : ILogger
        {
            readonly ILog _log;

            public Logger( ILog log )
            {
                _log = log;
            }

            public void Debug( string format, params object[] args )
			{
				Debug( null, format, args );
			}

            /// <summary>
            /// Logs a formatted message string with the <see cref="Level.Debug"/> level.
            /// </summary>
            public void Debug( LogAddition addition, string format, params object[] args )
			{
				// The level check comes first, so a disabled level skips formatting and leaves the
				// thread context untouched.
				if ( ! _log.IsDebugEnabled )
					return;

				// The addition is exposed through CurrentAddition only for the duration of this
				// call. The previous value is restored in finally, so nested or failing log calls
				// do not leak it.
				var oldAdd = CurrentAddition;
				CurrentAddition = addition;
				try
				{
					// The addition's exception is passed to log4net separately, so appenders
					// render it as an exception instead of as text in the message.
					if ( addition != null && addition.Exception != null )
						_log.Debug( SafeFormat( format, args ), addition.Exception );
					else
						_log.Debug( SafeFormat( format, args ) );
				}
				finally
				{
					CurrentAddition = oldAdd;
				}
			}

			/// <summary>
			/// This function is intended to lessen the computational cost of
			/// disabled log debug statements.
			/// </summary>
			public bool IsDebugEnabled
			{
				get { return _log.IsDebugEnabled; }
			}

            public void Info( string format, params object[] args )
			{
				Info( null, format, args );
			}

			/// <summary>
			/// Logs a formatted message string with the <see cref="Level.Info"/> level.
			/// </summary>
			public void Info( LogAddition addition, string format, params object[] args )
			{
				if ( ! _log.IsInfoEnabled )
					return;

				var oldAdd = CurrentAddition;
				CurrentAddition = addition;
				try
				{
					if ( addition != null && addition.Exception != null )
						_log.Info( SafeFormat( format, args ), addition.Exception );
					else
						_log.Info( SafeFormat( format, args ) );
				}
				finally
				{
					CurrentAddition = oldAdd;
				}
			}

			/// <summary>
			/// This function is intended to lessen the computational cost of
			/// disabled log debug statements.
			/// </summary>
			public bool IsInfoEnabled
			{
				get { return _log.IsInfoEnabled; }
			}

			public void Warn( string format, params object[] args )
			{
				Warn( null, format, args );
			}

			/// <summary>
			/// Logs a formatted message string with the <see cref="Level.Warn"/> level.
			/// </summary>
			public void Warn( LogAddition addition, string format, params object[] args )
			{
				if ( ! _log.IsWarnEnabled )
					return;

				var oldAdd = CurrentAddition;
				CurrentAddition = addition;
				try
				{
					if ( addition != null && addition.Exception != null )
						_log.Warn( SafeFormat( format, args ), addition.Exception );
					else
						_log.Warn( SafeFormat( format, args ) );
				}
				finally
				{
					CurrentAddition = oldAdd;
				}
			}

			/// <summary>
			/// This function is intended to lessen the computational cost of
			/// disabled log debug statements.
			/// <para>
			/// For some <c>ILog</c> interface <c>o</c>,
			/// when you write:
			/// <code>o.Debug("This is entry number: " + i )</code>
			/// <para>You incur the cost constructing the message, string construction and concatenation in
			/// this case, regardless of whether the message is logged or not.</para>
			/// <para>If you are worried about speed (who isn't),
			/// then you should write:</para>
			/// <code>
            ///	if (log.IsWarnEnabled()) 
			///	{
			///		log.Warn("This is entry number: " + i );
			///	}
			/// </code>
			/// <para>This way you will not incur the cost of parameter
			/// construction if debugging is disabled for <c>log</c>. On
			/// the other hand, if the <c>log</c> is debug enabled, you
			/// will incur the cost of evaluating whether the logger is debug
			/// enabled twice. Once in <c>IsDebugEnabled</c> and once in
			/// the <c>Debug</c>.  This is an insignificant overhead
			/// since evaluating a logger takes about 1% of the time it
			/// takes to actually log.</para>
			/// </para>
			/// </summary>
			public bool IsWarnEnabled
			{
				get { return _log.IsWarnEnabled; }
			}

			public void Error( string format, params object[] args )
			{
				Error( null, format, args );
			}

			/// <summary>
			/// Logs a formatted message string with the <see cref="Level.Error"/> level.
			/// </summary>
			public void Error( LogAddition addition, string format, params object[] args )
			{
				if ( ! _log.IsErrorEnabled )
					return;

				var oldAdd = CurrentAddition;
				CurrentAddition = addition;
				try
				{
					if ( addition != null && addition.Exception != null )
						_log.Error( SafeFormat( format, args ), addition.Exception );
					else
						_log.Error( SafeFormat( format, args ) );
				}
				finally
				{
					CurrentAddition = oldAdd;
				}
			}

			/// <summary>
			/// This function is intended to lessen the computational cost of
			/// disabled log debug statements.
			/// <para>
			/// For some <c>ILog</c> interface <c>o</c>,
			/// when you write:
			/// <code>o.Debug("This is entry number: " + i )</code>
			/// <para>You incur the cost constructing the message, string construction and concatenation in
			/// this case, regardless of whether the message is logged or not.</para>
			/// <para>If you are worried about speed (who isn't),
			/// then you should write:</para>
			/// <code>
            ///	if (log.IsErrorEnabled()) 
			///	{
			///		log.Error("This is entry number: " + i );
			///	}
			/// </code>
			/// <para>This way you will not incur the cost of parameter
			/// construction if debugging is disabled for <c>log</c>. On
			/// the other hand, if the <c>log</c> is debug enabled, you
			/// will incur the cost of evaluating whether the logger is debug
			/// enabled twice. Once in <c>IsDebugEnabled</c> and once in
			/// the <c>Debug</c>.  This is an insignificant overhead
			/// since evaluating a logger takes about 1% of the time it
			/// takes to actually log.</para>
			/// </para>
			/// </summary>
			public bool IsErrorEnabled
			{
				get { return _log.IsErrorEnabled; }
			}

			public void Fatal( string format, params object[] args )
			{
				Fatal( null, format, args );
			}

			/// <summary>
			/// Logs a formatted message string with the <see cref="Level.Fatal"/> level.
			/// </summary>
			public void Fatal( LogAddition addition, string format, params object[] args )
			{
				if ( ! _log.IsFatalEnabled )
					return;

				var oldAdd = CurrentAddition;
				CurrentAddition = addition;
				try
				{
					if ( addition != null && addition.Exception != null )
						_log.Fatal( SafeFormat( format, args ), addition.Exception );
					else
						_log.Fatal( SafeFormat( format, args ) );
				}
				finally
				{
					CurrentAddition = oldAdd;
				}
			}

			/// <summary>
			/// This function is intended to lessen the computational cost of
			/// disabled log debug statements.
			/// </summary>
			public bool IsFatalEnabled
			{
				get { return _log.IsFatalEnabled; }
			}
		}
	}
}
