/*
 * Base for boot steps. Execute resets a perf log and runs the subclass's DoExecute. It ends the
 * log with "Success" or "Error" and raises Succeeded only after DoExecute returns without
 * throwing.
 */
using System;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;

namespace Scene.Boot {
    public abstract class BootTaskBase : IBootTask {
        internal const string PerfCategory="Boot";
        IPerfLog _perf;
        ILogger _log;

        public event Action Succeeded;

        protected abstract void DoExecute();

        protected IPerfLog Perf { get {
            // Created on first use, labelled with PerfCategory and Name, so a subclass that
            // overrides Name changes the perf label too.
            if (_perf==null) _perf=PerfLog.Info(BootTaskBase.PerfCategory, Name);
            return _perf;
        } }

        protected ILogger Log { get {
            if (_log==null) _log=LoggerFactory.GetLogger(GetType());
            return _log;
        } }

        public void Execute() {
            Perf.Reset();
            try {
                DoExecute();
                Perf.End("Success");
                Action h=Succeeded;
                if (h!=null) h();
            }
            catch (Exception error) {
                LogUtil.Error(LoggerFactory.GetLogger(GetType()), error, "Unknown");
                Perf.End("Error");
                // After logging and closing the perf entry, the original exception is rethrown so
                // the caller still sees it with its stack.
                throw;
            }
        }

        public virtual String Name { get { return GetType().Name; } }
    }
}
