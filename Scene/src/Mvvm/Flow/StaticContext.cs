/*
 * Registry holding one instance per type, guarded by a lock on its dictionary. Registering a
 * different instance for a type, unregistering, or clearing hands the displaced instances to
 * CleanUp after the lock is released. TryResolve is a plain lookup, so this class never creates
 * anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalritia.Common;
using Zalritia.Common.Configuration;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;

namespace Scene.Mvvm.Flow
{
    /// <summary>
    /// This is an implementation of IRxConfigurableContainer enlosing a static instance.
    /// </summary>
    public class StaticContext : IDisposable, IFlowContext, IRxConfigurableContainer
    {
        /// <summary>
        /// このインスタンス上に登録した instance を取得します
        /// </summary>
        /// <param name="type">取得予定のインターフェース</param>
        /// <param name="service">取得した instance</param>
        /// <returns>取得できた場合は true</returns>
        public virtual bool TryResolve(Type type, out object service)
        {
            lock (_staticInstances)
            {
                // Dictionary.TryGetValue sets service to null on a miss.
                return _staticInstances.TryGetValue(type, out service);
            }
        }

        public void Unregister<TInterface>()
        {
            UnregisterInstance(typeof(TInterface));
        }

        /// <summary>
        /// The key is the type argument, not the runtime type: Register&lt;IFoo&gt;(impl) stores
        /// impl under IFoo, and a lookup of impl's own class misses.
        /// </summary>
        public void Register<TInterface>(TInterface instance)
        {
            RegisterInstance(typeof(TInterface), instance);
        }
        #region IRxConfigurableContainer members
        /// <summary>
        /// インスタンス登録を行います
        /// </summary>
        /// <param name="type">登録するインスタンスのインターフェース/実装クラス の型</param>
        /// <param name="instance">登録するインスタンス</param>
        public virtual void RegisterInstance(Type type, object instance)
        {
            if (instance == null)
            {
                throw new ArgumentNullException("instance");
            }
            object prevInstance;
            lock (_staticInstances)
            {
                if (_staticInstances.TryGetValue(type, out prevInstance))
                {
                    // Registering the same instance again, compared by reference, returns early so
                    // it is not cleaned up.
                    if(prevInstance==instance)
                    {
                        return;
                    }
                }
                _staticInstances[type] = instance;
            }
            // Cleanup of the displaced instance runs outside the lock.
            prevInstance.CleanUp();
        }

        /// <summary>
        /// instance の登録解除を行います
        /// </summary>
        /// <param name="type">登録解除するインスタンスのインターフェース</param>
        public virtual void UnregisterInstance(Type type)
        {
            object prevInstance;
            lock (_staticInstances)
            {
                // Types that are not registered are ignored.
                if (!_staticInstances.TryGetValue(type, out prevInstance))
                {
                    return;
                }
                _staticInstances.Remove(type);
            }
            prevInstance.CleanUp();
        }
        #endregion

        #region constructors&destructors
        public StaticContext()
        {
        }
        ~StaticContext()
        {
            Clear();
        }
        void IDisposable.Dispose()
        {
            Clear();
            System.GC.SuppressFinalize(this);
        }
        #endregion

        #region public methods
        public virtual void Clear()
        {
            object[] instances;
            lock (_staticInstances)
            {
                // Takes a snapshot and empties the map under the lock, so each instance is cleaned
                // up once, outside the lock, and concurrent lookups see an empty registry at once.
                instances = _staticInstances.Values.ToArray();
                _staticInstances.Clear();
            }
            foreach (var instance in instances)
            {
                instance.CleanUp();
            }
        }
        #endregion
        #region private members
        private static readonly ILogger LOG = LoggerFactory.GetLogger(typeof(StaticContext));

        /// <summary>
        /// このインスタンス上に登録した instance を格納しておく dictionary
        /// </summary>
        private readonly IDictionary<Type, object> _staticInstances = new Dictionary<Type, object>();
        #endregion
    }
}
