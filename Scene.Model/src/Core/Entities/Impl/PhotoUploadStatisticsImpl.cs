/*
 * Holds six photo upload counters, one per state, that several threads can change without a lock.
 * Each Set method swaps in a value with Interlocked.Exchange and reports whether it changed. Each
 * Increment method adds a delta in a compare-and-swap loop, and Update copies all six counters
 * from another statistics object. Readers such as IsCompleted read the counters one at a time, so
 * under concurrent writes they do not see a single consistent snapshot.
 */
using System.Threading;
using Scene.Model.Core.Entities;

namespace Scene.Model.Core.Entities.Impl
{
    public class PhotoUploadStatisticsImpl : IPhotoUploadStatistics
    {
        private int _unknown;
        private int _preparing;
        private int _unavailable;
        private int _waitUpload;
        private int _uploading;
        private int _uploaded;


        /// <summary>
        /// Uploaded is left out: the batch counts as complete when nothing remains in any other
        /// state, which is also true of a fresh all-zero instance.
        /// </summary>
        public bool IsCompleted {
            get { return
                _unknown == 0 && _preparing == 0 && _unavailable == 0 &&
                _waitUpload == 0 && _uploading == 0;
            }
        }

        public int Unknown {
            get { return _unknown; }
        }

        /// <summary>
        /// Exchange returns the old value, so the result is true only when the new value differs:
        /// setting 5 over 5 returns false, and 5 over 3 returns true. The other Set methods work
        /// the same way.
        /// </summary>
        internal bool SetUnknown(int value)
        {
            return Interlocked.Exchange(ref _unknown, value) != value;
        }

        public int Preparing {
            get { return _preparing; }
        }

        internal bool SetPreparing(int value)
        {
            return Interlocked.Exchange(ref _preparing, value) != value;
        }

        public int Unavailable {
            get { return _unavailable; }
        }

        internal bool SetUnavailable(int value)
        {
            return Interlocked.Exchange(ref _unavailable, value) != value;
        }

        public int WaitUpload {
            get { return _waitUpload; }
        }

        internal bool SetWaitUpload(int value)
        {
            return Interlocked.Exchange(ref _waitUpload, value) != value;
        }

        public int Uploading {
            get { return _uploading; }
        }

        internal bool SetUploading(int value)
        {
            return Interlocked.Exchange(ref _uploading, value) != value;
        }

        public int Uploaded {
            get { return _uploaded; }
        }

        internal bool SetUploaded(int value)
        {
            return Interlocked.Exchange(ref _uploaded, value) != value;
        }

        /// <summary>
        /// Uses |= rather than || so every setter runs even after one reports a change; the result
        /// is true if any counter changed. The six copies are separate steps, so a reader may see a
        /// mix of old and new values.
        /// </summary>
        internal bool Update(IPhotoUploadStatistics src)
        {
            var updated = false;
            updated |= SetUnknown(src.Unknown);
            updated |= SetPreparing(src.Preparing);
            updated |= SetUnavailable(src.Unavailable);
            updated |= SetWaitUpload(src.WaitUpload);
            updated |= SetUploading(src.Uploading);
            updated |= SetUploaded(src.Uploaded);
            return updated;
        }

        /// <summary>
        /// A zero delta returns false without touching the field. Otherwise the loop rereads and
        /// retries until no other thread has changed the counter between the read and the swap;
        /// with _unknown at 3 and a diff of -1, it stores 2. Negative deltas are allowed, and the
        /// other Increment methods follow the same pattern.
        /// </summary>
        internal bool IncrementUnknown(int diff)
        {
            if (diff == 0)
                return false;

            int prev, next;
            do {
                prev = _unknown;
                next = prev + diff;
            } while (Interlocked.CompareExchange(ref _unknown, next, prev) != prev);

            return true;
        }

        internal bool IncrementPreparing(int diff)
        {
            if (diff == 0)
                return false;

            int prev, next;
            do {
                prev = _preparing;
                next = prev + diff;
            } while (Interlocked.CompareExchange(ref _preparing, next, prev) != prev);

            return true;
        }

        internal bool IncrementUnavailable(int diff)
        {
            if (diff == 0)
                return false;

            int prev, next;
            do {
                prev = _unavailable;
                next = prev + diff;
            } while (Interlocked.CompareExchange(ref _unavailable, next, prev) != prev);

            return true;
        }

        internal bool IncrementWaitUpload(int diff)
        {
            if (diff == 0)
                return false;

            int prev, next;
            do {
                prev = _waitUpload;
                next = prev + diff;
            } while (Interlocked.CompareExchange(ref _waitUpload, next, prev) != prev);

            return true;
        }

        internal bool IncrementUploading(int diff)
        {
            if (diff == 0)
                return false;

            int prev, next;
            do {
                prev = _uploading;
                next = prev + diff;
            } while (Interlocked.CompareExchange(ref _uploading, next, prev) != prev);

            return true;
        }

        internal bool IncrementUploaded(int diff)
        {
            if (diff == 0)
                return false;

            int prev, next;
            do {
                prev = _uploaded;
                next = prev + diff;
            } while (Interlocked.CompareExchange(ref _uploaded, next, prev) != prev);

            return true;
        }

        /// <summary>
        /// Uses plain += instead of Interlocked, so it relies on no other thread writing these
        /// counters during the call. Unlike Update, it adds to the counters rather than replacing
        /// them and reports nothing.
        /// </summary>
        internal void UnsafeAdd(IPhotoUploadStatistics stat)
        {
            _unknown += stat.Unknown;
            _preparing += stat.Preparing;
            _unavailable += stat.Unavailable;
            _waitUpload += stat.WaitUpload;
            _uploading += stat.Uploading;
            _uploaded += stat.Uploaded;
        }

        /// <summary>
        /// Each counter is zeroed separately, so another thread can observe some counters cleared
        /// and others not.
        /// </summary>
        internal void Clear()
        {
            Interlocked.Exchange(ref _unknown, 0);
            Interlocked.Exchange(ref _preparing, 0);
            Interlocked.Exchange(ref _unavailable, 0);
            Interlocked.Exchange(ref _waitUpload, 0);
            Interlocked.Exchange(ref _uploading, 0);
            Interlocked.Exchange(ref _uploaded, 0);
        }

        /// <summary>
        /// All fields are ints, so the shallow copy is independent of the original, although its
        /// fields are read one by one.
        /// </summary>
        public PhotoUploadStatisticsImpl Clone()
        {
            return (PhotoUploadStatisticsImpl) MemberwiseClone();
        }


        /// <summary>
        /// The WaitUpload counter appears under the label Queued.
        /// </summary>
        public override string ToString() {
            return
                "PhotoUploadStatistics[Unknown=" + _unknown +
                    ", Preparing=" + _preparing +
                    ", Unavailable=" + _unavailable +
                    ", Queued=" + _waitUpload +
                    ", Uploading=" + _uploading +
                    ", Uploaded=" + _uploaded +
                    "]";
        }
    }
}
