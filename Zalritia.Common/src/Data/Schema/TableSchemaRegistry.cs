/*
 * Static entry point that forwards schema lookups to an ITableSchemaRegistry resolved once from
 * the root container. The instance is created lazily with double-checked locking and cached for
 * all later calls. When nothing is registered, every call throws.
 */
using System;
using System.Threading;
using Zalritia.Common.Configuration;
using Zalritia.Common.Data.Impl;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;

namespace Zalritia.Common.Data.Schema {
    public static class TableSchemaRegistry {
        private static readonly object _instanceLock = new object();
        private static ITableSchemaRegistry _instance;

        /// <summary>
        /// The fast path reads the field without locking; only while it is still null does a caller
        /// take the lock.
        /// </summary>
        private static ITableSchemaRegistry Instance {
            get {
                ITableSchemaRegistry instance = _instance;

                if (instance == null) {
                    var log = LoggerFactory.GetLogger(typeof(TableSchemaRegistry));

                    lock (_instanceLock) {
                        // Rechecked under the lock so only the first waiting thread resolves the
                        // registry.
                        if (_instance == null) {
                            instance = RxContainerExtensions.Resolve<ITableSchemaRegistry>(Containers.Root);

                            if (instance == null) {
                                log.Error("Failed to resolve ITableSchemaRegistry");
                                // Nothing is cached on failure, so the next call tries to resolve
                                // again.
                                throw new InvalidOperationException("ITableSchemaRegistry is not registered.");
                            }

                            Interlocked.CompareExchange(ref _instance, instance, null);
                        }

                        instance = _instance;
                        // Logged each time a caller enters the locked path, including threads that
                        // waited while another one resolved.
                        log.Info("ITableSchemaRegistry=>{0}", instance.GetType().Name);
                    }
                }

                return instance;                
            }            
        }

        public static ITableSchema GetTable(Type type) {
            return Instance.GetTable(type);
        }

        public static IPropertyAccessor GetAccessor(Object instance) {
            return Instance.GetAccessor(instance);
        }

        public static ITablePropertyMapper GetPropertyMapper(Type type) {
            return Instance.GetPropertyMapper(type);
        }
    }
}
