/*
 * One setter for each of the seven boolean flags in ICoreModelState. The sync source list has no
 * setter.
 */
namespace Scene.Model.Core {
    public interface IModelDebug {
        void SetNetworkError(bool error);
        void SetClientDeleted(bool clientDeleted);
        void SetClientObsolete(bool obsolete);
        void SetClientUpdateAvailable(bool available);
        void SetUnauthorized(bool unauthorized);
        void SetAccountDeleted(bool deleted);
        void SetQuotaExceeded(bool quotaExceeded);
    }
}
