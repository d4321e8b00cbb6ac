/*
 * Holds a serializable snapshot of query progress counters: one value each for prepare, sort
 * evaluation and cache load, completed/total pairs for filter conditions, record fetching and
 * cache filling, plus a record count and an overall progress value. Every counter starts at
 * OperationMissing. Clear restores the same start values the constructor sets, so one instance can
 * be reused, and Clone gives a member copy.
 */
using System;

namespace DLib.v2.Filter
{
    [Serializable]
    public class DQueryProgressOperationSummary
    {
        /// <summary>
        /// Sentinel that each stage field holds until a value is stored for that stage.
        /// </summary>
        public const long OperationMissing = -1L;

        public long m_prepare = OperationMissing;

        public long m_filterConditionsCompletedCount = OperationMissing;
        public long m_filterConditionsTotalCount = OperationMissing;

        public long m_evalSort = OperationMissing;

        public long m_fetchRecordsCompletedCount = OperationMissing;
        public long m_fetchRecordsTotalCount = OperationMissing;

        public long m_loadCache = OperationMissing;

        public long m_fillCacheCompletedCount = OperationMissing;
        public long m_fillCacheTotalCount = OperationMissing;

        /// <summary>
        /// Starts at -3 rather than OperationMissing; Clear resets it to the same -3, so the two
        /// places must change together.
        /// </summary>
        public long m_recordsCount = -3L;

        
        
        public double m_overallProgress = 0.0;

        /// <summary>
        /// Repeats the field initializers exactly; the constructor calls it, so a new instance and
        /// a cleared one are in the same state.
        /// </summary>
        public void Clear()
        {
            m_prepare = OperationMissing;

            m_filterConditionsCompletedCount = OperationMissing;
            m_filterConditionsTotalCount = OperationMissing;

            m_evalSort = OperationMissing;

            m_fetchRecordsCompletedCount = OperationMissing;
            m_fetchRecordsTotalCount = OperationMissing;

            m_loadCache = OperationMissing;

            m_fillCacheCompletedCount = OperationMissing;
            m_fillCacheTotalCount = OperationMissing;

            m_recordsCount = -3L;


            m_overallProgress = 0.0;
        }

        public DQueryProgressOperationSummary()
        {
            Clear();
        }

        /// <summary>
        /// MemberwiseClone is enough here because every field is a long or a double, so the copy
        /// shares no state with the original.
        /// </summary>
        public DQueryProgressOperationSummary Clone()
        {
            return (DQueryProgressOperationSummary)MemberwiseClone();
        }
    }
}
