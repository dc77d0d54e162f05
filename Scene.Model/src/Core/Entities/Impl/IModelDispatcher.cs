/*
 * An access check and dispatch of operations that each have execute, rollback and commit steps,
 * with a flag forcing asynchronous dispatch.
 */
namespace Scene.Model.Core.Entities.Impl {
    public interface IModelDispatcher {
        bool CheckAccess();

        void Dispatch(IModelOperation op, bool alwaysAsync);
    }

    public interface IModelOperation {
        void Execute();

        void Rollback();

        void Commit();
    }
}
