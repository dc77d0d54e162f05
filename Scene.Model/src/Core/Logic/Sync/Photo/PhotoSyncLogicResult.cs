/*
 * Holds the outcome of one photo sync or scan pass: how many photos were processed and deleted,
 * and the upload statistics gathered. The values are set only by the constructors and read through
 * properties and ToString.
 */
using Scene.Model.Core.Entities;

namespace Scene.Model.Core.Logic.Sync.Photo {
    internal class PhotoSyncLogicResult : IPhotoScanLogicResult, IPhotoSyncLogicResult {
        private int _processed;
        private int _deleted;
        private IPhotoUploadStatistics _statistics;

        /// <summary>
        /// Leaves the deleted count at its default of zero.
        /// </summary>
        public PhotoSyncLogicResult(IPhotoUploadStatistics statistics, int processed) {
            _statistics = statistics;
            _processed = processed;
        }

        /// <summary>
        /// A pass that found nothing to do: no photo processed or deleted.
        /// </summary>
        public PhotoSyncLogicResult(IPhotoUploadStatistics statistics, PhotoUploadResultType type)
            : this(statistics, 0) {
        }

        public PhotoSyncLogicResult(IPhotoUploadStatistics statistics, int processed, int deleted) {
            _statistics = statistics;
            _processed = processed;
            _deleted = deleted;
        }

        public int Processed {
            get { return _processed; }
        }

        public int Deleted {
            get { return _deleted; }
        }

        public IPhotoUploadStatistics Statistics {
            get { return _statistics; }
        }

        /// <summary>
        /// String concatenation turns a null statistics reference into an empty string, so 3
        /// processed, no deletions and null statistics prints PhotoSyncLogicResult[processed=3,
        /// deleted=0, statistics=].
        /// </summary>
        public override string ToString() {
            return "PhotoSyncLogicResult[" +
                   "processed=" + _processed + ", " +
                   "deleted=" + _deleted + ", " +
                   "statistics=" + _statistics +
                   "]";
        }
    }
}
