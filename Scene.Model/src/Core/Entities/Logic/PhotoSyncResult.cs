/*
 * Accumulates the outcome of a photo sync: four change counters for scan and server additions and
 * deletions, plus an upload statistics object. Counters are set with Interlocked.Exchange and
 * raised with compare-and-swap loops, so several threads can update one result. Add folds another
 * result into this one by adding each counter and each statistic.
 */
using System.Threading;

using Scene.Model.Core.Entities.Impl;

namespace Scene.Model.Core.Entities.Logic
{
    public class PhotoSyncResult : IPhotoSyncResult
    {
        /// <summary>
        /// Readonly: the Statistics setter copies values into this instance instead of replacing
        /// it, so a reference handed out earlier keeps seeing the current values.
        /// </summary>
        private readonly PhotoUploadStatisticsImpl _statistics = new PhotoUploadStatisticsImpl();
        private int _scanAdded;
        private int _scanDeleted;
        private int _serverAdded;
        private int _serverDeleted;


        public IPhotoUploadStatistics Statistics
        {
            get { return _statistics; }
            set
            {
                // A null value is ignored and leaves the current statistics unchanged.
                if (value == null)
                    return;

                _statistics.SetUnknown(value.Unknown);
                _statistics.SetPreparing(value.Preparing);
                _statistics.SetUnavailable(value.Unavailable);
                _statistics.SetWaitUpload(value.WaitUpload);
                _statistics.SetUploading(value.Uploading);
                _statistics.SetUploaded(value.Uploaded);
            }
        }

        /// <summary>
        /// Adds each value separately, so the whole sum is not one atomic step and a concurrent
        /// reader can see part of it. Statistics are incremented, not replaced: adding a result
        /// with WaitUpload 2 to one with WaitUpload 3 gives 5.
        /// </summary>
        public void Add(IPhotoSyncResult toAdd)
        {
            IncrementScanAdded(toAdd.ScanAdded);
            IncrementScanDeleted(toAdd.ScanDeleted);
            IncrementServerAdded(toAdd.ServerAdded);
            IncrementServerDeleted(toAdd.ServerDeleted);

            var stats = toAdd.Statistics;
            _statistics.IncrementUnknown(stats.Unknown);
            _statistics.IncrementPreparing(stats.Preparing);
            _statistics.IncrementUnavailable(stats.Unavailable);
            _statistics.IncrementWaitUpload(stats.WaitUpload);
            _statistics.IncrementUploading(stats.Uploading);
            _statistics.IncrementUploaded(stats.Uploaded);
        }

        public int ScanAdded
        {
            get { return _scanAdded; }
            set { Interlocked.Exchange(ref _scanAdded, value); }
        }

        /// <summary>
        /// Returns false for a zero delta without writing. Otherwise it retries the
        /// compare-and-swap until it succeeds, so a concurrent increment is not overwritten. The
        /// other Increment methods here work the same way.
        /// </summary>
        public bool IncrementScanAdded(int diff)
        {
            if (diff == 0)
                return false;

            int prev, next;
            do
            {
                prev = _scanAdded;
                next = prev + diff;
            } while (Interlocked.CompareExchange(ref _scanAdded, next, prev) != prev);

            return true;
        }

        public int ScanDeleted
        {
            get { return _scanDeleted; }
            set { Interlocked.Exchange(ref _scanDeleted, value); }
        }

        public bool IncrementScanDeleted(int diff)
        {
            if (diff == 0)
                return false;

            int prev, next;
            do
            {
                prev = _scanDeleted;
                next = prev + diff;
            } while (Interlocked.CompareExchange(ref _scanDeleted, next, prev) != prev);

            return true;
        }

        public int ServerAdded
        {
            get { return _serverAdded; }
            set { Interlocked.Exchange(ref _serverAdded, value); }
        }

        public bool IncrementServerAdded(int diff)
        {
            if (diff == 0)
                return false;

            int prev, next;
            do
            {
                prev = _serverAdded;
                next = prev + diff;
            } while (Interlocked.CompareExchange(ref _serverAdded, next, prev) != prev);

            return true;
        }

        public int ServerDeleted
        {
            get { return _serverDeleted; }
            set { Interlocked.Exchange(ref _serverDeleted, value); }
        }

        public bool IncrementServerDeleted(int diff)
        {
            if (diff == 0)
                return false;

            int prev, next;
            do
            {
                prev = _serverDeleted;
                next = prev + diff;
            } while (Interlocked.CompareExchange(ref _serverDeleted, next, prev) != prev);

            return true;
        }

        /// <summary>
        /// Looks only at the four change counters; upload statistics alone never mark a result as
        /// modified.
        /// </summary>
        public bool IsModified
        {
            get { return ScanAdded != 0 || ScanDeleted != 0 || ServerAdded != 0 || ServerDeleted != 0; }
        }


        /// <summary>
        /// Statistics is formatted by PhotoUploadStatisticsImpl.ToString, so its waiting count
        /// appears as Queued.
        /// </summary>
        public override string ToString()
        {
            return
                "PhotoSyncResult[ScanAdded=" + ScanAdded +
                    ", ScanDeleted=" + ScanDeleted +
                    ", ServerAdded=" + ServerAdded +
                    ", ServerDeleted=" + ServerDeleted +
                    ", Statistics=" + Statistics +
                    "]";
        }
    }
}
