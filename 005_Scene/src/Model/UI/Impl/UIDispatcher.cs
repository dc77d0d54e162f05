using Zalritia.Common;
using Zalritia.Common.Async;
using Scene.Model.Core;

namespace Scene.Model.UI.Impl {
    public enum UIOperationDispatch {
        /// <summary>
        /// Use default strategy - if the object is in UI thread, synchronously execute. Otherwise, asynchronously execute.
        /// </summary>
        Auto,
        /// <summary>
        /// Always execute asynchronously.
        /// </summary>
        Async,
        /// <summary>
        /// Executes the operation after locking the model object.
        /// </summary>
        ModelLock,
    }

    public interface IUIDispatcher {
        /// <summary>
        /// Returns true when called on the UI thread. Auto mode uses this to choose between
        /// synchronous and asynchronous execution.
        /// </summary>
        bool CheckAccess();
        void Dispatch(IUIOperation op, UIOperationDispatch mode);
        bool IsUpdating { get; }
    }

    public interface IUIOperation {
        void Execute();
        /// <summary>
        /// Called after Execute, as the end of the operation.
        /// </summary>
        void End();
    }
}
