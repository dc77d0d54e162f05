/*
 * Per-flow service resolver: TryResolve looks first in the instances held by a StaticContext, then
 * in the factories registered on this object, then asks the parent context. Factory and
 * RegisterStatic return this so registrations can be chained, and a second factory for the same
 * type replaces the first. Clear and disposal clean up the registered instances but keep the
 * factories.
 */
using System;
using System.Collections.Generic;
using Zalritia.Common;
using Zalritia.Common.Configuration;
using Zalritia.Common.Logging;

namespace Scene.Mvvm.Flow
{
    public class FlowContext: IDisposable, IFlowContext
    {
        #region factory methods
        /// <summary>
        /// インスタンス生成処理を登録します
        /// </summary>
        /// <typeparam name="TInterface">生成したいインスタンスのインターフェース</typeparam>
        /// <typeparam name="TClass">生成したいインスタンスのクラス</typeparam>
        /// <returns></returns>
        public FlowContext Factory<TInterface, TClass>()
            where TClass : TInterface, new()
        {
            // The factory runs on every resolve, so each lookup gets a new TClass and nothing is
            // cached.
            Func<IFlowContext, object> func = c => new TClass();
            lock (_factories)
            {
                _factories[typeof(TInterface)] = func;
            }
            return this;
        }

        /// <summary>
        /// インスタンス生成処理を登録します
        /// </summary>
        /// <typeparam name="TInterface">生成したいインスタンスのインターフェース</typeparam>
        /// <returns></returns>
        public FlowContext Factory<TInterface>(Func<IFlowContext, TInterface> factory)

        {
            Func<IFlowContext, object> func = c => factory(c);
            lock (_factories)
            {
                _factories[typeof(TInterface)] = func;
            }
            return this;
        }

        /// <summary>
        /// Unset a singleton instance
        /// </summary>
        /// <typeparam name="TInterface"></typeparam>
        /// <returns></returns>
        public FlowContext UnregisterStatic<TInterface>()
        {
            _statics.Unregister<TInterface>();
            return this;
        }

        public FlowContext RegisterStatic<TInterface>(TInterface instance)
        {
            _statics.Register(instance);
            return this;
        }
        #endregion
        #region private members
        private static readonly ILogger LOG = LoggerFactory.GetLogger(typeof(FlowContext));
        private readonly IFlowContext _parent;
        
        /// <summary>
        /// このインスタンス上のファクトリを登録する dictionary
        /// </summary>
        private readonly IDictionary<Type, Func<IFlowContext, object>> _factories = new Dictionary<Type, Func<IFlowContext, object>>();
        private readonly StaticContext _statics = new StaticContext();

        /// <summary>
        /// Depth of factory calls on the current thread, used to stop factories that resolve
        /// through the context from recursing without end.
        /// </summary>
        [ThreadStatic]
        private static int _nestedCount = 0;
        #endregion

        #region constructors&destructors
        public FlowContext(IFlowContext parent)
        {
            _parent = parent;
        }

        ~FlowContext()
        {
            Clear();
        }
        void IDisposable.Dispose()
        {
            Clear();
            System.GC.SuppressFinalize(this);
        }
        #endregion
        #region IFlowContext members
        public virtual bool TryResolve(Type type, out object service)
        {
            // Registered instances win over factories, and this context's entries win over the
            // parent's.
            if (_statics.TryResolve(type, out service))
            {
                return true;
            }

            Func<IFlowContext, object> factory;
            lock (_factories)
            {
                if (!_factories.TryGetValue(type, out factory)) factory = null;
            }
            // Checked before a factory runs; e.g. a factory that resolves its own type re-enters
            // here, and the nested call throws once the depth passes 100.
            if (_nestedCount > 100)
            {
                throw new InvalidOperationException("nested > 100. type=" + type.FullName);
            }

            if (factory == null)
            {
                // With no local factory, the parent's answer is returned, or false when there is
                // no parent.
                return _parent != null && _parent.TryResolve(type, out service);
            }
            try
            {
                _nestedCount++;
                service = factory(this);
                return true;
            }
            catch (Exception ex)
            {
                // A throwing factory is logged and reported as not resolved rather than rethrown;
                // service stays null.
                LogUtil.Warn(LOG, ex, "Failed to instatiate {}.", type.FullName);
                return false;
            }
            finally
            {
                // Runs on success and on failure alike, so the depth stays balanced.
                _nestedCount--;
            }
        }
        #endregion
        #region public methods
        /// <summary>
        /// Only the instances are cleared; factories remain and keep working after Clear.
        /// </summary>
        public virtual void Clear()
        {
            _statics.Clear();
        }
        #endregion
    }
}
