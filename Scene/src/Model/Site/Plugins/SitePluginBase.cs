/*
 * Serves as the base for site plugins. It holds a required host and forwards dispatch, scheduling,
 * accessor lookup, scan requests and pixnail saving straight to it, leaving subclasses to build
 * accessors for import sources.
 */
using System;
using System.IO;
using System.Threading;
using Zalritia.Common;
using Zalritia.Common.Logging;
using Scene.Model.Core.Site;
using Scene.Model.Values;

namespace Scene.Model.Site.Plugins
{
    public abstract class SitePluginBase : ISitePlugin
    {
        private ISitePluginHost _host;
        private ILogger _log;

        public SitePluginBase(ISitePluginHost host)
        {
            // Rejecting a null host here means none of the forwarding members below need their own
            // null check.
            if (null == host) throw new ArgumentNullException("host");
            _host = host;
        }

        #region Property

        protected ISitePluginHost Host { get { return _host; } }

        // 此处都直接转交给 _host 来做

        public IRxAsyncOperation<T> Dispatch<T>(Func<T> task, string name, TaskPriority priority)
        {
            return _host.Dispatch(task, name, priority);
        }
        
        public IRxAsyncOperation<T> Schedule<T>(Func<T> task, string name, TaskPriority priority, int delayInMillis)
        {
            return _host.Schedule(task, name, priority, delayInMillis);
        }

        public ISiteAccessor GetAccessorByDeviceId(String deviceId)
        {
            return _host.GetAccessorByDeviceId(deviceId);
        }

        public void RequestScan(String deviceId, bool fullScan, TaskPriority priority)
        {
            _host.RequestScan(deviceId, fullScan, priority);
        }
        
        public IRxAsyncOperation SavePixnailAs(IOutputFileRef outFile, Stream image, byte orientation, PhotoImageLevel level, TaskPriority priority)
        {
            return _host.SavePixnailAs(outFile, image, orientation, level, priority);
        }

        #endregion

        #region Implementation

        /// <summary>
        /// Each subclass decides which accessor implementation to build for a given import source.
        /// </summary>
        public abstract ISiteAccessorImpl CreateAccessor(ISiteModelImportSource source);

        #endregion

        #region Helpers

        protected ILogger Log
        {
            get
            {
                // The logger is created lazily on first use. If two threads race, CompareExchange
                // installs only the first logger, and both callers then return that one while the
                // other is discarded.
                if (null == _log)
                {
                    Interlocked.CompareExchange(ref _log, LoggerFactory.GetLogger(GetType()), null);
                }
                return _log;
            }
        }
        #endregion
    }

}
