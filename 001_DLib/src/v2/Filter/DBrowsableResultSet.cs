/*
 * Manages the result set of one DQuery. It sorts the query into a ResultSetType, then either
 * rebuilds the result from on-disk and in-memory caches or evaluates the query afresh. When the
 * table has grown, it extends those caches with rows added since they were last built, and it
 * hands out record IDs by position. Init must run first: it calls DetermineQueryType and then
 * EvaluateQuery. EvaluateQuery tries LoadFromCache, which itself uses
 * LoadCacheStructuresByQueryType, ReevaluateSort and AppendToCache, before falling back to full
 * evaluation. Refresh only repeats EvaluateQuery. Count and GetRecordIDs read whichever structure
 * the current type filled. After Reset or ClearCache, m_count and m_tableRecordCountWhenLastCached
 * hold negative error codes rather than real counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using Logger;

namespace DLib.v2.Filter
{
    /// <summary>
    /// Holds the evaluated state of one query. The ResultSetType chosen in DetermineQueryType
    /// decides which of the cache fields below are in use. Several of those objects are locked on
    /// themselves whenever they are read or changed.
    /// </summary>
    [Serializable]
    public class DBrowsableResultSet
    {
        /// <summary>
        /// Used as the Index3File dictionary size when no key count for the sort column is known
        /// (minKeysCount of zero or less).
        /// </summary>
        const int CONST_DEFAULT_DICTIONARY_SIZE = 1500;
        /// <summary>
        /// Key value that PseudoRow.GetMultipliedKeyForColumn yields for rows with no usable key;
        /// such rows are not inserted into the filter-and-sort cache.
        /// </summary>
        const uint CONST_UINT_INVALID = uint.MaxValue;
        /// <summary>
        /// Record-count limit for sorted, filtered results. At or below it the result is sorted in
        /// memory via MemorySortToIndex3Cache; above it ToIndex3Stream is used.
        /// </summary>
        const long CONST_MINRECORDSTRESHOLD = 4096;
        /// <summary>
        /// Column number given to result sets that come from a cached base query, where no single
        /// filter column applies.
        /// </summary>
        const int CONST_COLUMN_INVALID = -32768;
        /// <summary>
        /// One less than CONST_UINT_INVALID. Appended as a final key to the copy of m_sortedIDsList
        /// used to read the filter-and-sort cache.
        /// </summary>
        const uint CONST_LAST_KEY = 4294967294u;

        /// <summary>
        /// Null means the object holds no usable query; Empty reports exactly this, and Reset is
        /// the only place that clears it.
        /// </summary>
        DQuery m_query;
        DQueryProgressNode m_queryProgress;
        /// <summary>
        /// Selects which of the cache structures below are filled and read. Invalid disables
        /// evaluation in Init and Refresh.
        /// </summary>
        ResultSetType m_resultSetType;
        /// <summary>
        /// True only once a file-backed cache (record-ID stream or Index3File) is open or fully
        /// written for the filtered types.
        /// </summary>
        bool m_serializedResults;

        /// <summary>
        /// For FilteredNotSorted only: the file of matching record IDs, each written as
        /// Const.REC_ID_SIZE bytes. Record n starts at byte n * REC_ID_SIZE.
        /// </summary>
        FastSeekStream recIDsStream;
        /// <summary>
        /// Non-null only while ToLinearStream is writing recIDsStream. Meanwhile
        /// GetRecordIDsFromFilterNotSortedCache answers from this bitfield instead of the
        /// incomplete stream.
        /// </summary>
        BitFieldEx m_tempResWhileFillingStream;

        /// <summary>
        /// For FilteredAndSorted only: an on-disk index of (sort key, record ID) pairs, read back
        /// in the key order held in m_sortedIDsList.
        /// </summary>
        Index3File m_filterAndSortCache;
        /// <summary>
        /// Sort-column keys in the order the sort produces them. Record lookups walk the keys in
        /// this order to return rows sorted.
        /// </summary>
        List<uint> m_sortedIDsList;
        /// <summary>
        /// Records that have no key in the index; the sort or key extraction fills it through an
        /// out parameter. Count and the key-list lookups add these to the indexed records.
        /// </summary>
        BitFieldEx m_unindexedRecordIDs;
        /// <summary>
        /// Number of result records for the filtered types. Negative values are error codes: -1
        /// means not evaluated, -2 means evaluation failed, -9 means the filter gave no evaluation
        /// data.
        /// </summary>
        long m_count;
        /// <summary>
        /// Table row count that the cached results cover. Rows at or beyond this index are the ones
        /// AppendToCache still has to evaluate.
        /// </summary>
        long m_tableRecordCountWhenLastCached;

        /// <summary>
        /// For SingleColumnQuery: the index keys whose records form the result. Count and
        /// GetRecordIDs expand them through the table's IndexFile.
        /// </summary>
        List<uint> m_cachedMultipliedIDsList;
        /// <summary>
        /// For SingleFlatColumn: a bitfield with one bit per table row. Bit k set means the record
        /// with ID k * PseudoRowSize matches.
        /// </summary>
        BitFieldEx m_cachedSingleFlatColumnQueryIDs;

        /// <summary>
        /// Drops every reference to query, streams and caches without closing files, and stores
        /// errorCode in both counters. Callers pass -2 or -9 to record why evaluation stopped.
        /// m_queryProgress is deliberately left as it is.
        /// </summary>
        void Reset(int errorCode = -1)
        {
            m_query = null;
            m_resultSetType = ResultSetType.Invalid;
            m_serializedResults = false;
            recIDsStream = null;
            m_tempResWhileFillingStream = null;
            m_filterAndSortCache = null;
            m_sortedIDsList = null;
            m_unindexedRecordIDs = null;
            m_count = errorCode;
            m_tableRecordCountWhenLastCached = errorCode;
            m_cachedMultipliedIDsList = null;
            m_cachedSingleFlatColumnQueryIDs = null;
        }

        /// <summary>
        /// A new instance is Empty and has ResultSetType.Invalid until Init is called.
        /// </summary>
        public DBrowsableResultSet()
        {
            Reset(-1);
        }

        public bool Empty
        {
            get { return (null == m_query); }
        }

        /// <summary>
        /// Starts from a clean state, classifies the query and, unless the classification fails,
        /// evaluates it. The filter is put in evaluation-preparation mode only while
        /// DetermineQueryType runs, and is switched back to NonePreparation before evaluation.
        /// </summary>
        public void Init(DQuery query, DQueryProgressNode queryProgress)
        {
            Reset(-1);
            m_query = query;
            m_queryProgress = queryProgress;

            // Two progress nodes are built from m_queryProgress: one for type determination, one
            // for the evaluation itself. The outer node stays started until all the work below is
            // done.
            DQueryProgressNode queryTypeDetermination, queryEvaluation;
            queryTypeDetermination = new DQueryProgressNode(DQueryOperationType.QueryTypeDetermination, 1, m_queryProgress);
            queryEvaluation = new DQueryProgressNode(DQueryOperationType.QueryEvaluation, 100000, m_queryProgress);
            m_queryProgress.Start();
            
            queryTypeDetermination.Start();
            queryTypeDetermination.SetPrepareOperation(FilterPreparation.PrepareFilterForEvaluation);
            // DetermineQueryType sets m_resultSetType as a side effect; the same value is also
            // stored on the query. If it calls Reset(-9), m_resultSetType ends up Invalid and the
            // evaluation below is skipped.
            m_query.m_resultSetType = DetermineQueryType(queryTypeDetermination);
            queryTypeDetermination.SetPrepareOperation(FilterPreparation.NonePreparation);
            queryTypeDetermination.Stop();

            if (ResultSetType.Invalid != m_resultSetType)
            {
                EvaluateQuery(queryEvaluation);
            }

            m_queryProgress.Stop();
        }

        /// <summary>
        /// Re-runs EvaluateQuery for the type found by Init. EvaluateQuery first tries the caches,
        /// so a refresh normally only appends rows added since the last cache.
        /// </summary>
        public void Refresh(DQueryProgressNode queryProgress)
        {
            m_queryProgress = queryProgress;
            DQueryProgressNode queryEvaluation;
            queryEvaluation = new DQueryProgressNode(DQueryOperationType.QueryEvaluation, 1, m_queryProgress);
            m_queryProgress.Start();

            // Any error code from an earlier failure (-2, -9) is brought back to -1, so a failed
            // state before the refresh is not mistaken for a different error afterwards.
            if (m_count < 0)
            {
                m_count = -1;
            }

            if (m_tableRecordCountWhenLastCached < 0)
            {
                m_tableRecordCountWhenLastCached = -1;
            }

            if (ResultSetType.Invalid != m_resultSetType)
            {
                EvaluateQuery(queryEvaluation);
            }

            m_queryProgress.Stop();
        }

        /// <summary>
        /// Closes the open caches, deletes the query's cache meta file and data files from disk,
        /// and puts errorCode into the counters. If there is no query or the type is Invalid, it
        /// falls back to a plain Reset(-1).
        /// </summary>
        public void ClearCache(int errorCode = -1)
        {
            if ((m_query == null) || (ResultSetType.Invalid == m_resultSetType))
            {
                Reset(-1);
                return;
            }

            // mark that the cache is not available
            m_serializedResults = false;

            // close all opened caches/streams and release memory resources
            if (recIDsStream != null)
            {
                // Closing happens under the stream's own lock, so a concurrent
                // GetRecordIDsFromFilterNotSortedCache read cannot run on a stream being closed.
                lock (recIDsStream)
                {
                    recIDsStream.Close();
                }
                recIDsStream = null;
                // The temporary bitfield only mirrors recIDsStream while the stream is filling, so
                // it is dropped together with the stream.
                m_tempResWhileFillingStream = null;
            }

            if (m_filterAndSortCache != null)
            {
                m_filterAndSortCache.CloseFile();
                m_filterAndSortCache = null;
            }

            m_sortedIDsList = null;
            m_unindexedRecordIDs = null;
            
            // delete all files on hard drive
            string queryMetaFileName;
            List<string> queryDataFileNames;
            // File names come from the table and the query ID. A failed delete is only logged, and
            // the in-memory state is still reset below.
            queryMetaFileName = m_query.Table.GetQueryCacheMetaFileName(m_query.ID);
            queryDataFileNames = m_query.GetQueryCacheDataFileNames();

            try
            {
                if (File.Exists(queryMetaFileName))
                {
                    File.Delete(queryMetaFileName);
                }

                foreach (string dataFile in queryDataFileNames)
                {
                    if (File.Exists(dataFile))
                    {
                        File.Delete(dataFile);
                    }
                }
            }
            catch (Exception e)
            {
                LANDETROLog.LogError("Error when deleting files to clear query cache - description: {0}", e.ToString());
            }

            // reset count
            m_count = errorCode;
            m_tableRecordCountWhenLastCached = errorCode;
            // The in-memory single-column caches are dropped too. The next LoadFromCache for
            // SingleFlatColumn must then reload the bitfield file, or clear and re-evaluate if
            // that file is gone.
            m_cachedMultipliedIDsList = null;
            m_cachedSingleFlatColumnQueryIDs = null;
        }

        /// <summary>
        /// Opens (createNew false) or creates (createNew true) the file-backed cache for
        /// FilteredNotSorted or FilteredAndSorted. On success it sets m_count, m_serializedResults
        /// and m_tableRecordCountWhenLastCached. minRecCount and minKeysCount size a new
        /// Index3File; LoadFromCache passes -1 for both, which selects the defaults. If the
        /// structure is already open, it returns true without touching it. For any other type it
        /// returns false.
        /// </summary>
        private bool LoadCacheStructuresByQueryType(
            bool createNew,
            long minRecCount,
            int minKeysCount,
            DQueryProgressNode loadPreviousDataProgress)
        {
            if (loadPreviousDataProgress != null)
            {
                loadPreviousDataProgress.Start();
            }

            bool cacheLoaded = false;

            // ResultSetType.FilteredNotSorted
            if (m_resultSetType == ResultSetType.FilteredNotSorted)
            {
                // If recIDsStream is already open, the existing stream is kept and only reported
                // as loaded.
                if (recIDsStream == null)
                {
                    m_tempResWhileFillingStream = null;

                    List<string> queryDataFileNames = m_query.GetQueryCacheDataFileNames();
                    if (queryDataFileNames.Count >= 1)
                    {
                        string cacheFile = queryDataFileNames[0];

                        bool exists = File.Exists(cacheFile);
                        // Creating requires the file to be absent, and opening requires it to
                        // exist. Any other combination leaves cacheLoaded false and no file is
                        // touched.
                        if (exists != createNew)
                        {
                            FileStream fileStream = null;

                            try
                            {
                                fileStream = new FileStream(cacheFile, (createNew) ? (FileMode.CreateNew) : (FileMode.Open));

                                if (fileStream != null)
                                {
                                    /* define max stream size (5 bytes of data per record) :
                                            max 1M records x 5 bytes
                                     */
                                    const long CONST_MAX_RECS_INCACHE = 1024 * 1024;
                                    long maxStreamSize = CONST_MAX_RECS_INCACHE * Const.REC_ID_SIZE;
                                    long fileSize = fileStream.Length;

                                    if (createNew) Math.Min(minRecCount * Const.REC_ID_SIZE, maxStreamSize);
                                    else Math.Min(fileSize, maxStreamSize);

                                    // create the streams
                                    recIDsStream = new FastSeekStream(fileStream);

                                    // The record count comes straight from the file length. For
                                    // example, a file of 50 * REC_ID_SIZE bytes holds 50 IDs. A
                                    // newly created file has length 0, so m_count starts at 0
                                    // until EvaluateQuery sets it.
                                    m_count = fileSize / Const.REC_ID_SIZE;
                                    m_serializedResults = true;

                                    // The covered row count is taken from the query's stored
                                    // metadata, so later appends start where the saved file ends.
                                    m_tableRecordCountWhenLastCached = m_query.m_lastTableCountWhenCached;
                                    cacheLoaded = true;
                                }
                            }
                            catch (System.Threading.ThreadAbortException)
                            {
                                if (fileStream != null) fileStream.Close();
                            }
                            catch (Exception e)
                            {
                                LANDETROLog.LogError("Error when loading query cache file (filtered not sorted) - {0}", e.ToString());
                                fileStream = null;
                            }
                        }
                    }
                }
                else
                {
                    cacheLoaded = true;
                }
            }

            // ResultSetType.FilteredAndSorted
            if (m_resultSetType == ResultSetType.FilteredAndSorted)
            {
                if (m_filterAndSortCache == null)
                {
                    bool filterAncSortFilesDontExist = true;
                    // Only when creating is the absence of all three Index3File files (n, v and p
                    // names) checked; an existing file blocks creation. When opening,
                    // Index3File.Open alone decides success.
                    if (createNew)
                    {
                        string nFileName, vFileName, pFileName;
                        Index3File.GetFileNames(m_query.Table.QueryCacheDir, m_query.ID, out nFileName, out vFileName, out pFileName);
                        filterAncSortFilesDontExist = ((!File.Exists(nFileName))
                            && (!File.Exists(vFileName))
                            && (!File.Exists(pFileName)));
                    }

                    if (filterAncSortFilesDontExist)
                    {
                        // Sizes for a new Index3File. With minKeysCount 200 and minRecCount 10000
                        // this gives n = 400 and p = 30000. With -1 for both it gives n = 1500 and
                        // p = 500000.
                        int n = (minKeysCount > 0) ? (2 * minKeysCount) : CONST_DEFAULT_DICTIONARY_SIZE;
                        int p = ((minRecCount > 0) ? ((int)(3 * minRecCount)) : (500 * 1000));
                        m_filterAndSortCache = new Index3File(n, p);


                        lock (m_filterAndSortCache)
                        {
                            if (m_filterAndSortCache.Open(m_query.Table.QueryCacheDir, m_query.ID))
                            {
                                m_count = m_filterAndSortCache.GetTotalIDEntriesCount();
                                m_serializedResults = true;

                                m_tableRecordCountWhenLastCached = m_query.m_lastTableCountWhenCached;
                                cacheLoaded = true;
                            }
                            else
                            {
                                // A failed open leaves the field null, so later calls try again
                                // instead of using a half-open cache.
                                m_filterAndSortCache = null;
                            }
                        }
                    }
                }
                else
                {
                    cacheLoaded = true;
                }
            }

            if (loadPreviousDataProgress != null)
            {
                loadPreviousDataProgress.Stop();
            }

            return cacheLoaded;
        }

        /// <summary>
        /// Decides whether the records added since the cache was saved are too many to be appended to it.
        /// With L = log10(cached table count) + 1, the limit of new records is 4^L * (L - 1) / 2.
        /// Below 1000 cached records the query is always re-evaluated.
        /// </summary>
        /// <returns>true if the query must be re-evaluated, otherwise the cache can be loaded</returns>
        private bool LoadFromCacheLimitExceeded(long crtTableCount)
        {
            // Const.MIN_TOTAL_RECORDS_TO_APPLY_CACHE_FILL sets this lower bound. It also keeps
            // Math.Log10 away from zero or negative error-code values.
            if (m_tableRecordCountWhenLastCached < Const.MIN_TOTAL_RECORDS_TO_APPLY_CACHE_FILL)
                return true;

            double logCount = Math.Log10(m_tableRecordCountWhenLastCached) + 1;
            long limit = (long)(Math.Pow(4, logCount) * (logCount - 1) / 2);
            bool bReevaluate = (crtTableCount - m_tableRecordCountWhenLastCached) > limit;

            LANDETROLog.LogInfo("Current exceed limit = {0}, current record difference = {1}, will reevaluate = {2}",
                limit, crtTableCount - m_tableRecordCountWhenLastCached, bReevaluate);

            return bReevaluate;
        }

        /// <summary>
        /// Tries to rebuild the result from what earlier evaluations left on disk or in memory,
        /// then evaluates only the rows added since. It returns false, usually after ClearCache,
        /// whenever the type has no cache, the cache is stale or missing, or loading fails;
        /// EvaluateQuery then evaluates from scratch. FullTable and Invalid never reach the checks
        /// below.
        /// </summary>
        private bool LoadFromCache(DQueryProgressNode queryEvaluation)
        {
            if ( ( m_resultSetType != ResultSetType.FilteredNotSorted )
                && ( m_resultSetType != ResultSetType.FilteredAndSorted )
                && ( m_resultSetType != ResultSetType.SortedNotFiltered )
                && ( m_resultSetType != ResultSetType.SingleFlatColumn )
                && ( m_resultSetType != ResultSetType.SingleColumnQuery ) )
            {
                return false;
            }

            string cacheBitfieldFile = m_query.Table.GetQueryCacheBitFieldFileName(m_query.ID);
            bool loadSingleFlatColumnCache = false;
            // SingleFlatColumn needs either the in-memory bitfield or its file. If both are
            // missing, nothing can be appended to, so the cache is cleared.
            if ( (ResultSetType.SingleFlatColumn == m_resultSetType) && (m_cachedSingleFlatColumnQueryIDs == null))
            {
                if (File.Exists(cacheBitfieldFile))
                {
                    loadSingleFlatColumnCache = true;
                }
                else
                {
                    ClearCache();
                    return false;
                }
            }

            // The covered row count always comes from the query's stored metadata, not from this
            // object. Zero or a negative value means no valid cache was ever saved.
            m_tableRecordCountWhenLastCached = m_query.m_lastTableCountWhenCached;
            if (m_tableRecordCountWhenLastCached <= 0)
            {
                ClearCache();
                return false;
            }

            long crtDBTableRecordCount = m_query.Table.RowCount;

            // If the table has fewer rows than the cache covers, the cached IDs can no longer be
            // trusted, so the cache is dropped.
            if (crtDBTableRecordCount < m_tableRecordCountWhenLastCached)
            {
                ClearCache();
                return false;
            }

            if (LoadFromCacheLimitExceeded(crtDBTableRecordCount))
            {
                ClearCache();
                return false;
            }

            DQueryProgressNode loadPreviousDataProgress, appendNewDataProgress;
            loadPreviousDataProgress = new DQueryProgressNode(DQueryOperationType.CacheFileFilterNotSortedLoad, 1, queryEvaluation);
            appendNewDataProgress = new DQueryProgressNode(DQueryOperationType.AppendToFilterNotSortedCache, 10, queryEvaluation);

            // Only when the table has grown is the evaluation progress switched to counting the
            // rows to append. For example, 150000 current rows against 100000 cached rows means
            // 50000 rows to fill.
            if (crtDBTableRecordCount > m_tableRecordCountWhenLastCached)
            {
                if ((m_resultSetType == ResultSetType.FilteredNotSorted)
                || (m_resultSetType == ResultSetType.FilteredAndSorted)
                || (m_resultSetType == ResultSetType.SingleFlatColumn)
                || (m_resultSetType == ResultSetType.SingleColumnQuery))
                {
                    queryEvaluation.SetLoadCache(0);
                    queryEvaluation.ResetFillCacheTotalCount((int)(crtDBTableRecordCount - m_tableRecordCountWhenLastCached));
                }

                // SortedNotFiltered has no filter cache to extend. Its append step is tracked as a
                // key transform instead, and AppendToCache returns at once for this type.
                if (m_resultSetType == ResultSetType.SortedNotFiltered)
                {
                    appendNewDataProgress = new DQueryProgressNode(DQueryOperationType.ResultKeysTransform, 1, queryEvaluation);
                }

                if ((m_resultSetType == ResultSetType.FilteredAndSorted) || (m_resultSetType == ResultSetType.SortedNotFiltered))
                {
                    queryEvaluation.SetSortColumnEvaluation(ColumnEvaluationOperation.IntervalDetermination);
                }
            }

            queryEvaluation.Start();

            try
            {
                // load 1st phase (filter) - 1) filterNotSorted - no sort operations at all; 2) filterAndSorted - save cached filter information; used to append chunks
                bool cacheIsLoaded = true;
                if ((m_resultSetType == ResultSetType.FilteredNotSorted) || (m_resultSetType == ResultSetType.FilteredAndSorted))
                {
                    // Opens the existing files for the two filtered types. The -1 sizes do not
                    // matter here, because an existing Index3File is opened rather than created.
                    cacheIsLoaded = LoadCacheStructuresByQueryType(false, -1, -1, loadPreviousDataProgress);
                }

                // SingleColumnQuery keeps no file cache of its own. Its filter is evaluated again,
                // and the matching index keys are taken from the result, which also refills
                // m_unindexedRecordIDs.
                if (ResultSetType.SingleColumnQuery == m_resultSetType)
                {
                    /* Evaluate filters */
                    m_query.m_filter.Evaluate(loadPreviousDataProgress, null);

                    /* Filter evaluation */
                    FilterExpressionEvaluation filterEvaluationData = m_query.m_filter.GetFilterEvaluationData();
                    cacheIsLoaded = (filterEvaluationData != null);
                    if (cacheIsLoaded)
                    {
                        /* Multiplied keys list from filter evaluation */
                        DOperationalResultSet resultSet = filterEvaluationData.evaluationResult;
                        m_cachedMultipliedIDsList = resultSet.GetMultipliedKeys(m_query.m_sort, (uint)filterEvaluationData.columnNo, out m_unindexedRecordIDs);
                    }
                }
                if (ResultSetType.SingleFlatColumn == m_resultSetType)
                {
                    loadPreviousDataProgress.Start();
                    if (loadSingleFlatColumnCache)
                    {
                        // The bitfield starts at length zero and takes its size from the file. A
                        // failed load falls through to the cleanup below.
                        m_cachedSingleFlatColumnQueryIDs = new BitFieldEx(0, false);
                        cacheIsLoaded = m_cachedSingleFlatColumnQueryIDs.LoadFromFile(cacheBitfieldFile);
                    }
                    loadPreviousDataProgress.Stop();
                }

                // Any failed load resets the progress node and clears the cache, so EvaluateQuery
                // starts over with a clean state.
                if (!cacheIsLoaded)
                {
                    queryEvaluation.ResetNode("Cache not loaded, reevaluating.");
                    queryEvaluation.SetLoadCache(-1);
                    ClearCache();
                    queryEvaluation.Stop();
                    return false;
                }

                queryEvaluation.SetLoadCache(1);
            }
            catch (System.Threading.ThreadAbortException)
            {
                ClearCache();
                queryEvaluation.Stop();
                return false;
            }


            /* load 2nd phase (sort) */
            // ResultSetType.FilteredAndSorted
            if ((m_resultSetType == ResultSetType.FilteredAndSorted) || (m_resultSetType == ResultSetType.SortedNotFiltered))
            {
                if (m_query.m_sort != null)
                {
                    if (m_sortedIDsList == null)
                    {
                        m_sortedIDsList = m_query.m_sort.Evaluate(m_resultSetType, out m_unindexedRecordIDs, true);
                    }
                    else
                    {
                        lock (m_sortedIDsList)
                        {
                            if (ReevaluateSort())
                            {
                                m_sortedIDsList = m_query.m_sort.Evaluate(m_resultSetType, out m_unindexedRecordIDs, true);
                            }
                        }
                    }
                }
                else
                {
                    ClearCache();
                    queryEvaluation.Stop();
                    return false;
                }

                queryEvaluation.SetSortColumnEvaluation(ColumnEvaluationOperation.SortNumericalAscending);
            }

            // append evaluation of all new records to cached results / files
            if (crtDBTableRecordCount > m_tableRecordCountWhenLastCached)
            {
                AppendToCache(appendNewDataProgress);
            }

            if (m_cachedSingleFlatColumnQueryIDs != null)
                LANDETROLog.LogInfo("Memory single flat column cache after append - length = {0}, count = {1}",
                    m_cachedSingleFlatColumnQueryIDs.Length, m_cachedSingleFlatColumnQueryIDs.Count);

            queryEvaluation.Stop();

            return true;
        }

        /// <summary>
        /// Reports whether m_sortedIDsList no longer matches the sort column. That is the case if
        /// the number of keys differs from the sort's ColumnKeysCount. For SortedNotFiltered it is
        /// also the case if more rows lack a key than m_unindexedRecordIDs holds. Callers must
        /// ensure m_sortedIDsList and m_query.m_sort are non-null.
        /// </summary>
        private bool ReevaluateSort()
        {
            if ((ResultSetType.FilteredAndSorted != m_resultSetType)
                && (ResultSetType.SortedNotFiltered != m_resultSetType))
            {
                return false;
            }

            // check differences in sorted keys list
            if (m_sortedIDsList.Count != m_query.m_sort.ColumnKeysCount())
            {
                return true;
            }

            if (ResultSetType.SortedNotFiltered == m_resultSetType)
            {
                // check the count of unindexed records
                long unindexedRecordsCount = ((m_unindexedRecordIDs != null) ? (m_unindexedRecordIDs.Count) : (0));
                long indexedRecordsCount = 0;
                long crtCount;
                // Adds up the index's record count for every sorted key. With 1000 rows, 950 of
                // them indexed and 40 known unindexed, 50 > 40, so the sort is re-evaluated.
                foreach (uint crtKey in m_sortedIDsList)
                {
                    m_query.Table.IndexFile.GetRecordsCountForKey(crtKey, out crtCount);
                    indexedRecordsCount += crtCount;
                }

                if ((m_query.Table.RowCount - indexedRecordsCount) > unindexedRecordsCount)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Runs the query's filter lines row by row over every row past
        /// m_tableRecordCountWhenLastCached. It adds the matches to the cache structure of the
        /// current type, then advances the counters so the cache covers the whole table. For types
        /// other than FilteredAndSorted it also appends one bit per new row to the bitfield file.
        /// </summary>
        private void AppendToCache(DQueryProgressNode appendNewDataProgress)
        {
            appendNewDataProgress.Start();

            if ((m_resultSetType != ResultSetType.FilteredNotSorted)
                && (m_resultSetType != ResultSetType.FilteredAndSorted)
                && (ResultSetType.SingleFlatColumn != m_resultSetType)
                && (ResultSetType.SingleColumnQuery != m_resultSetType))
            {
                appendNewDataProgress.Stop();
                return;
            }

            long crtDBTableRecordCount = m_query.Table.RowCount;
            // Evaluates the raw filter lines directly on each row instead of through
            // m_query.m_filter. The rows are fetched one by one from the table.
            Filtering.FilterEvaluator filterIterator = Filtering.FilterApi.InitFilterEvaluator(m_query.m_filterLines, m_query.Table);
            appendNewDataProgress.SetProgress(0, "Fetching extra rows to complete query cache started...");

            const long CONST_MAX_RECS_GET_AT_ONCE = 32 * 1024;
            long addedRecordsCount = 0;

            // Reused for each chunk: cleared before the chunk is filtered, and its IDs are handed
            // to the type-specific append method.
            List<long> matchingNewIds = new List<long>((int)CONST_MAX_RECS_GET_AT_ONCE);

            if (ResultSetType.SingleFlatColumn == m_resultSetType)
            {
                lock (m_cachedSingleFlatColumnQueryIDs)
                {
                    // Grows the in-memory bitfield by one bit per new row before any bit past its
                    // old end is set.
                    m_cachedSingleFlatColumnQueryIDs.IncreaseSize(crtDBTableRecordCount - m_tableRecordCountWhenLastCached, false);
                }
            }

            long remaining = crtDBTableRecordCount - m_tableRecordCountWhenLastCached;
            // Bit positions here count only the new rows, starting at zero. This bitfield is what
            // gets appended to the end of the bitfield file below.
            BitField matchingRecords = new BitField(remaining, false);
            long progress = 0;
            long matchIndex = 0;
            long ps = m_query.Table.PseudoRowSize;
            // Chunks of 32768 rows. From 100000 to 150000 rows the ranges are 100000..132767 and
            // 132768..149999; the last chunk is cut off at the final row.
            for (long i = m_tableRecordCountWhenLastCached; i < crtDBTableRecordCount; i += CONST_MAX_RECS_GET_AT_ONCE)
            {
                long max = i + CONST_MAX_RECS_GET_AT_ONCE - 1;
                if (max >= crtDBTableRecordCount)
                {
                    max = crtDBTableRecordCount - 1;
                }

                List<DRow> rows = m_query.Table.GetRows(i, max);
                matchingNewIds.Clear();

                foreach (DRow row in rows)
                {
                    if (filterIterator.IsMatch(row.GetDataRowForEval()))
                    {
                        matchingNewIds.Add(row.Id);
                        matchingRecords.Set(matchIndex, true);
                    }
                    // matchIndex grows for every returned row, matching or not. It lines up with
                    // the new rows only if GetRows returns each requested row once and in order.
                    matchIndex++;
                }
                addedRecordsCount += matchingNewIds.Count;

                if (matchingNewIds.Count > 0)
                {
                    if (m_resultSetType == ResultSetType.FilteredNotSorted)
                    {
                        AppendChunkToFilterNotSortedQueryCache(matchingNewIds);
                    }

                    if (m_resultSetType == ResultSetType.FilteredAndSorted)
                    {
                        AppendChunkToFilterAndSortedQueryCache(matchingNewIds);
                    }

                    if (ResultSetType.SingleFlatColumn == m_resultSetType)
                    {
                        LANDETROLog.LogInfo("Adding to single flat cache. Crt len {0}, crt count {1}. Adding {2} ids, from {3} to {4}.",
                            m_cachedSingleFlatColumnQueryIDs.Length, m_cachedSingleFlatColumnQueryIDs.Count,
                            matchingNewIds.Count, matchingNewIds[0] / ps, matchingNewIds[matchingNewIds.Count - 1] / ps);
                        AppendChunkToSingleFlatColumnCache(matchingNewIds);
                        LANDETROLog.LogInfo("After add to flat cache. Crt len {0}, crt count {1}.",
                            m_cachedSingleFlatColumnQueryIDs.Length, m_cachedSingleFlatColumnQueryIDs.Count);
                    }
                }

                // Progress counts rows examined, not matches. It is given as a fraction of all new
                // rows.
                appendNewDataProgress.IncrementFillCacheCompletedCount((uint)(max - i + 1));
                progress += max - i + 1;
                appendNewDataProgress.SetProgress((double)progress / remaining, "");

                Logger.LANDETROLog.LogInfo("Current progress of cache filling: {0}", appendNewDataProgress.GetProgress());
            }

            // FilteredAndSorted keeps only its Index3File. For the other types, a failed append
            // deletes the bitfield file, so a later LoadFromCache or GetBitFieldFromCache finds no
            // file instead of one that is out of step.
            if (m_resultSetType != ResultSetType.FilteredAndSorted)
            {
                // save bitfield cache
                string cacheBitfieldFile = m_query.Table.GetQueryCacheBitFieldFileName(m_query.ID);
                if (!BitFieldEx.AppendToBitfieldFile(cacheBitfieldFile, matchingRecords))
                {
                    if (File.Exists(cacheBitfieldFile))
                    {
                        try
                        {
                            File.Delete(cacheBitfieldFile);
                        }
                        catch (Exception ex)
                        {
                            LANDETROLog.LogWarning("Tried to delete cache file {0} on error, but failed: {1}", cacheBitfieldFile, ex.ToString());
                        }
                    }
                }
            }

            // m_count grows for every type, but Count reads it only for the two filtered types.
            // The cache is now treated as covering the whole current table.
            m_count += addedRecordsCount;
            m_tableRecordCountWhenLastCached = crtDBTableRecordCount;
            m_serializedResults = (m_resultSetType == ResultSetType.FilteredNotSorted) || (m_resultSetType == ResultSetType.FilteredAndSorted);

            appendNewDataProgress.Stop();
        }

        /// <summary>
        /// Packs each matching ID into Const.REC_ID_SIZE bytes, taking the first bytes from
        /// BitConverter, which are the low-order bytes on little-endian platforms. It then writes
        /// the whole chunk to the end of recIDsStream in one call.
        /// GetRecordIDsFromFilterNotSortedCache reverses this layout.
        /// </summary>
        private void AppendChunkToFilterNotSortedQueryCache(List<long> matchingNewIds)
        {
            int totalBytes = matchingNewIds.Count * Const.REC_ID_SIZE;
            byte[] appendBuff = new byte[totalBytes];

            int k = 0;
            foreach (long matchedRecID in matchingNewIds)
            {
                byte[] tmpBytes = BitConverter.GetBytes(matchedRecID);

                for (int i = 0; i < Const.REC_ID_SIZE; i++)
                {
                    appendBuff[k++] = tmpBytes[i];
                }
            }

            // Seeking to the end under the lock keeps appends from mixing with the seek-and-read
            // in GetRecordIDsFromFilterNotSortedCache.
            lock (recIDsStream)
            {
                recIDsStream.Seek(0, SeekOrigin.End);
                recIDsStream.Write(appendBuff, 0, totalBytes);
            }
        }

        /// <summary>
        /// Looks up each new matching row's key for the sort column and inserts (key, record ID)
        /// pairs into the Index3File. Rows whose key is CONST_UINT_INVALID are left out of the
        /// sorted cache.
        /// </summary>
        private void AppendChunkToFilterAndSortedQueryCache(List<long> matchingNewIds)
        {
            List<PseudoRow> matchingNewPseudoRows = m_query.Table.GetPseudoRowsByIds(matchingNewIds);
            List<KeyValuePair<uint, long>> dictPairs = new List<KeyValuePair<uint, long>>(matchingNewPseudoRows.Count);

            uint key;
            foreach (PseudoRow crtPr in matchingNewPseudoRows)
            {
                key = crtPr.GetMultipliedKeyForColumn((uint)m_query.m_sort.ColumnNo);
                if (key != CONST_UINT_INVALID)
                {
                    dictPairs.Add(new KeyValuePair<uint, long>(key, crtPr.Id));
                }
            }

            lock (m_filterAndSortCache)
            {
                m_filterAndSortCache.InsertValues(dictPairs);
            }
        }

        /// <summary>
        /// Sets one bit per matching record. The bit index is the ID divided by PseudoRowSize; for
        /// example, with PseudoRowSize 8, ID 80 sets bit 10. The bitfield must already have been
        /// grown by AppendToCache.
        /// </summary>
        private void AppendChunkToSingleFlatColumnCache(List<long> matchingNewIds)
        {
            int pseudoRowSize = m_query.Table.PseudoRowSize;

            lock (m_cachedSingleFlatColumnQueryIDs)
            {
                foreach (long examined in matchingNewIds)
                {
                    m_cachedSingleFlatColumnQueryIDs.Set(examined / pseudoRowSize, true);
                }
            }
        }

        /// <summary>
        /// Loads this query's bitfield file into a new BitFieldEx. The result is null, with a
        /// warning logged, if the file is missing or cannot be loaded. SubqueryCacheLoad calls it
        /// on the base query's result set.
        /// </summary>
        internal void GetBitFieldFromCache(out BitFieldEx cachedBitField)
        {
            cachedBitField = null;

            // load bitfield cache
            string cacheBitfieldFile = m_query.Table.GetQueryCacheBitFieldFileName(m_query.ID);
            if (File.Exists(cacheBitfieldFile))
            {
                BitFieldEx biToCheck = new BitFieldEx(0, false);
                if (biToCheck.LoadFromFile(cacheBitfieldFile))
                {
                    cachedBitField = biToCheck;
                }
                else
                {
                    LANDETROLog.LogWarning("Failed to load query's {0} bitfield cache file.", m_query.ID);
                }
            }
            else
            {
                LANDETROLog.LogWarning("Query {0} was expected to have a bitfield cache file, but it does not.", m_query.ID);
            }
        }

        // loads the cached base query data that will be combined with the result of evaluating the derived condition
        private bool SubqueryCacheLoad(DQueryProgressNode queryEvaluation, out DOperationalResultSet cachedBaseResSet)
        {
            cachedBaseResSet = null;

            if ((ResultSetType.FilteredNotSorted != m_resultSetType)
                && (ResultSetType.FilteredAndSorted != m_resultSetType))// no need (for now) to use cache on another type of main queries
            {
                return false;
            }

            // Requires a base query that also has its own result-set object. Without either, the
            // caller falls back to regular filter evaluation.
            if (!m_query.HasBaseQuery) return false;

            DBrowsableResultSet baseQueryCache = null;
            DQuery baseQuery = m_query.BaseQuery;
            if (baseQuery != null)
            {
                baseQueryCache = m_query.BaseQueryBrowsableResultSet;
            }
            else
            {
                return false;
            }

            if (baseQueryCache == null)
            {
                return false;
            }

            /* Evaluate or get from cache the sub-query evaluation */
            bool baseQueryCacheLoaded = baseQueryCache.LoadFromCache(queryEvaluation);
            baseQuery.SaveMeta();

            if (!baseQueryCacheLoaded)
            {
                return false;
            }

            BitFieldEx cachedBaseResult = null;
            baseQueryCache.GetBitFieldFromCache(out cachedBaseResult);
            if(cachedBaseResult == null) {
                return false; // continue with the regular evaluation strategy
            }


            /* eliminate records satisfying the sub-expression which are not satisfying the combined expression
             * Usual uses:
             * 1) PatternMather operator with external binarysearch (second argument is a query) is
             * converted in this way (to eliminate the patterns that don't match the query result)
             */

            cachedBaseResSet = new DOperationalResultSet(m_query.Table,
                CONST_COLUMN_INVALID, cachedBaseResult);

            return true;
        }

        /// <summary>
        /// Produces the result from cache when possible, otherwise by full evaluation, which also
        /// creates the caches for later calls. Each failure path calls Reset(-2) and returns early,
        /// leaving the object Empty. Only the success path, including SortedNotFiltered, records
        /// the current row count as covered.
        /// </summary>
        private void EvaluateQuery(DQueryProgressNode queryEvaluation)
        {
            LANDETROLog.LogInfo("EVALUATE PHASE 0");
            // FullTable needs no evaluation: its IDs are worked out from positions in
            // GetRecordIDsForFullTable.
            if ((ResultSetType.Invalid == m_resultSetType) || (ResultSetType.FullTable == m_resultSetType))
            {
                queryEvaluation.SetProgressSummaryComplete();
                LANDETROLog.LogInfo("EVALUATE PHASE 1");
                return;
            }

            LANDETROLog.LogInfo("EVALUATE PHASE 2");
            if (LoadFromCache(queryEvaluation))
            {
                queryEvaluation.SetProgressSummaryComplete();
                LANDETROLog.LogInfo("EVALUATE PHASE 3");
                return;
            }

            LANDETROLog.LogInfo("EVALUATE PHASE 4");
            // cache was not loaded, we need to make the structures to save the result for the current refresh operation
            DQueryProgressNode filterEvaluation = new DQueryProgressNode(DQueryOperationType.FilterEvaluation, 100, queryEvaluation);
            DQueryProgressNode keysTransform = null;
            DQueryProgressNode sortEvaluation = null;
            DQueryProgressNode cacheSaving = null;
            // Progress nodes are made only for the stages this type will run. The sizes grow when
            // a sort is involved.
            if (ResultSetType.SingleColumnQuery == m_resultSetType)
            {
                int count = ((m_query.m_sort != null) ? (50) : (10));
                keysTransform = new DQueryProgressNode(DQueryOperationType.ResultKeysTransform, count, queryEvaluation);
            }

            if (ResultSetType.SortedNotFiltered == m_resultSetType)
            {
                sortEvaluation = new DQueryProgressNode(DQueryOperationType.SortOperation, 50, queryEvaluation);
            }

            if ((ResultSetType.FilteredNotSorted == m_resultSetType) || (ResultSetType.FilteredAndSorted == m_resultSetType))
            {
                int count = ((m_query.m_sort != null) ? (1000) : (100));
                cacheSaving = new DQueryProgressNode(DQueryOperationType.CacheFileSaving, count, queryEvaluation);
            }

            LANDETROLog.LogInfo("EVALUATE PHASE 5");
            queryEvaluation.Start();
            LANDETROLog.LogInfo("EVALUATE PHASE 6");

            if (ResultSetType.SortedNotFiltered == m_resultSetType)
            {// full table sort - set up query data
                LANDETROLog.LogInfo("EVALUATE PHASE 7");
                sortEvaluation.Start();
                LANDETROLog.LogInfo("EVALUATE PHASE 8");
                // A full-table sort only needs the ordered key list and the unindexed records.
                // GetRecordIDsForSortedUnfiltered expands both through the index file.
                m_sortedIDsList = m_query.m_sort.Evaluate(m_resultSetType, out m_unindexedRecordIDs, true);
                LANDETROLog.LogInfo("EVALUATE PHASE 9");
                sortEvaluation.Stop();
                LANDETROLog.LogInfo("EVALUATE PHASE A");
            }
            else
            {// query result is both filtered and maybe sorted
                LANDETROLog.LogInfo("EVALUATE PHASE B");
                // filter evaluation
                FilterExpressionEvaluation filterEvaluationData = null;

                /* Load sub - query */
                if ((ResultSetType.FilteredNotSorted == m_resultSetType)
                    || (ResultSetType.FilteredAndSorted == m_resultSetType))
                {
                    LANDETROLog.LogInfo("EVALUATE PHASE C");
                    DOperationalResultSet cachedQueryResult = null;
                    // The return value is ignored; whether the base query's cached bitfield was
                    // found is judged only by cachedQueryResult.
                    SubqueryCacheLoad(filterEvaluation, out cachedQueryResult);
                    LANDETROLog.LogInfo("EVALUATE PHASE D");
                    if (cachedQueryResult != null)
                    {
                        if (ResultSetType.FilteredNotSorted == m_resultSetType)
                        {
                            LANDETROLog.LogInfo("EVALUATE PHASE E");
                            // For FilteredNotSorted, only the derived condition is evaluated
                            // against the base query's cached result instead of running the full
                            // filter.
                            m_query.m_derivedCondition.Evaluate(filterEvaluation, cachedQueryResult);
                            LANDETROLog.LogInfo("Subquery {0} was loaded from cache, query {1} will be evaluated by AND with the derived condition.",
                                m_query.BaseQuery.ID, m_query.ID);
                            filterEvaluationData = m_query.m_derivedCondition.GetFilterEvaluationData();
                        }
                        if (ResultSetType.FilteredAndSorted == m_resultSetType)
                        {
                            LANDETROLog.LogInfo("EVALUATE PHASE F");
                            // For FilteredAndSorted, the base result is used as it is as the
                            // filtered set. The sort is applied to it further down.
                            filterEvaluationData = new FilterExpressionEvaluation();
                            LANDETROLog.LogInfo("Subquery {0} was loaded from cache, query {1} will be evaluated by applying sort on the subquery result subset.",
                                m_query.BaseQuery.ID, m_query.ID);
                            filterEvaluationData.evaluationResult = cachedQueryResult;
                            filterEvaluationData.columnNo = CONST_COLUMN_INVALID;
                        }

                        if (filterEvaluationData == null)
                        {
                            LANDETROLog.LogWarning("Subquery {0} was loaded from cache, but query {1} is of unexpected type {2}.",
                            m_query.BaseQuery.ID, m_query.ID, m_resultSetType);
                        }
                    }
                }

                LANDETROLog.LogInfo("EVALUATE PHASE G");
                // Falls back to evaluating the full filter when no base-query result was usable.
                if (filterEvaluationData == null)
                {
                    LANDETROLog.LogInfo("EVALUATE PHASE H");
                    m_query.m_filter.Evaluate(filterEvaluation, null);
                    LANDETROLog.LogInfo("EVALUATE PHASE J");
                    filterEvaluationData = m_query.m_filter.GetFilterEvaluationData();
                }

                LANDETROLog.LogInfo("EVALUATE PHASE I");
                if (filterEvaluationData == null)
                {
                    LANDETROLog.LogInfo("EVALUATE PHASE J");
                    Reset(-2);
                    queryEvaluation.Stop();
                    LANDETROLog.LogInfo("EVALUATE PHASE K");
                    queryEvaluation.SetProgressSummaryComplete();
                    return;
                }

                LANDETROLog.LogInfo("EVALUATE PHASE L");
                DOperationalResultSet resultSet = filterEvaluationData.evaluationResult;
                if (ResultSetType.SingleColumnQuery == m_resultSetType)
                {
                    LANDETROLog.LogInfo("EVALUATE PHASE M");
                    keysTransform.Start();
                    LANDETROLog.LogInfo("EVALUATE PHASE N");

                    // The bitfield file is written before the key list is taken. It is the file
                    // that LoadFromCache's sibling GetBitFieldFromCache and the SingleFlatColumn
                    // path read back.
                    BitFieldEx bf = resultSet.GetBitFieldData();
                    LANDETROLog.LogInfo("EVALUATE PHASE O");
                    bool resultValid = false;
                    // The bitfield is written to disk first. The key list is kept only when the
                    // write succeeds, so memory and the file agree; no bitfield fails the same way.
                    if (null != bf && bf.SaveToFile(m_query.Table.GetQueryCacheBitFieldFileName(m_query.ID)))
                    {
                        LANDETROLog.LogInfo("EVALUATE PHASE P");
                        m_cachedMultipliedIDsList = resultSet.GetMultipliedKeys(m_query.m_sort, (uint)filterEvaluationData.columnNo, out m_unindexedRecordIDs);
                        resultValid = (null != m_cachedMultipliedIDsList);
                    }

                    keysTransform.Stop();

                    if (!resultValid)
                    {
                        LANDETROLog.LogInfo("EVALUATE PHASE Q");
                        Reset(-2);
                        queryEvaluation.Stop();
                        LANDETROLog.LogInfo("EVALUATE PHASE R");
                        return;
                    }
                }

                LANDETROLog.LogInfo("EVALUATE PHASE S");
                if (ResultSetType.SingleFlatColumn == m_resultSetType)
                {
                    LANDETROLog.LogInfo("EVALUATE PHASE T");
                    // The result bitfield becomes the in-memory cache directly and is saved to the
                    // bitfield file. Either step failing leaves the object reset with -2.
                    m_cachedSingleFlatColumnQueryIDs = resultSet.GetBitFieldData();
                    bool resultValid = false;
                    if (m_cachedSingleFlatColumnQueryIDs != null)
                    {
                        LANDETROLog.LogInfo("EVALUATE PHASE T_");
                        resultValid = m_cachedSingleFlatColumnQueryIDs.SaveToFile(m_query.Table.GetQueryCacheBitFieldFileName(m_query.ID));
                    }
                    if (!resultValid)
                    {
                        LANDETROLog.LogError("Unexpected - evaluation result for single flat column query is not a valid bitfield object.");
                        LANDETROLog.LogInfo("EVALUATE PHASE U");
                        Reset(-2);
                        queryEvaluation.Stop();
                        LANDETROLog.LogInfo("EVALUATE PHASE V");
                        return;
                    }
                }

                LANDETROLog.LogInfo("EVALUATE PHASE W");
                if ((ResultSetType.FilteredNotSorted == m_resultSetType) || (ResultSetType.FilteredAndSorted == m_resultSetType))
                {
                    // The number of distinct values in the sort column sizes the new Index3File;
                    // -1 means no sort, which selects the default size.
                    int keysCount = ((m_query.m_sort != null) ? (m_query.Table.Columns[m_query.m_sort.ColumnNo].ValuesCount) : (-1));
                    LANDETROLog.LogInfo("EVALUATE PHASE X");
                    DQueryProgressNode recordsPhaseOne = new DQueryProgressNode(DQueryOperationType.KeyListToBitField, (resultSet.IsBitField) ? (1) : (1000), cacheSaving);

                    DQueryProgressNode recordIDListSave = null, multTransfPhaseTwo = null;
                    if (m_query.m_sort == null)
                    {
                        recordIDListSave = new DQueryProgressNode(DQueryOperationType.BitFieldToFile, 1000, cacheSaving);
                    }
                    else
                    {
                        multTransfPhaseTwo = new DQueryProgressNode(DQueryOperationType.BitFieldWithSortToFile, 3000, cacheSaving);
                    }

                    // Turns the result into its operational form before counting. resultSet.Count
                    // is then used as the record count and for sizing.
                    resultSet.ToOperational(recordsPhaseOne);
                    long recordsFound = resultSet.Count;
                    // Creates new cache files. If that fails, nothing is serialized and the result
                    // stays only in the progress and counts already set.
                    if (LoadCacheStructuresByQueryType(true, recordsFound, keysCount, null))
                    {
                        LANDETROLog.LogInfo("EVALUATE PHASE Y");
                        // create the expected sort
                        List<uint> sortedIDsListCopy = null;
                        if (m_query.m_sort != null)
                        {
                            LANDETROLog.LogInfo("EVALUATE PHASE Z");
                            if (m_sortedIDsList != null)
                            {
                                LANDETROLog.LogInfo("EVALUATE PHASE 10");
                                lock (m_sortedIDsList)
                                {
                                    LANDETROLog.LogInfo("EVALUATE PHASE 11");
                                    m_sortedIDsList = m_query.m_sort.Evaluate(m_resultSetType, out m_unindexedRecordIDs, true);
                                }
                            }
                            else
                            {
                                LANDETROLog.LogInfo("EVALUATE PHASE 12");
                                m_sortedIDsList = m_query.m_sort.Evaluate(m_resultSetType, out m_unindexedRecordIDs, true);
                            }
                            // A copy of the key order is taken under the lock, so the stream
                            // writer below works on a fixed list even if m_sortedIDsList is
                            // replaced later.
                            lock (m_sortedIDsList)
                            {
                                sortedIDsListCopy = new List<uint>(m_sortedIDsList);
                            }
                            LANDETROLog.LogInfo("EVALUATE PHASE 13");
                        }

                        // Without a sort the IDs are written linearly. With a sort, results above
                        // CONST_MINRECORDSTRESHOLD are streamed into the Index3File, and smaller
                        // ones are sorted in memory.
                        if ((m_query.m_sort == null) || (recordsFound > CONST_MINRECORDSTRESHOLD))
                        {
                            if (m_query.m_sort == null)
                            {
                                // While ToLinearStream runs, this bitfield serves reads and is
                                // also saved as the query's bitfield file. It is cleared once the
                                // stream is complete.
                                m_tempResWhileFillingStream = resultSet.GetBitFieldData();
                                bool resultValid = false;
                                if (m_tempResWhileFillingStream != null)
                                {
                                    resultValid = m_tempResWhileFillingStream.SaveToFile(m_query.Table.GetQueryCacheBitFieldFileName(m_query.ID));
                                }
                                if (resultValid)
                                {
                                    // The count is set before the stream is written, so Count and
                                    // range checks in GetRecordIDs work while reads are still
                                    // served from the temporary bitfield.
                                    m_count = recordsFound;
                                    LANDETROLog.LogInfo("Query {0} - ToLinearStream. Record count is {1}.", m_query.ID, recordsFound);
                                    resultSet.ToLinearStream(recIDsStream, recordIDListSave);
                                    m_tempResWhileFillingStream = null;
                                }
                                else
                                {
                                    LANDETROLog.LogWarning("Failure when saving cache files for filtered, not sorted, query.");
                                    Reset(-2);
                                    queryEvaluation.Stop();
                                    return;
                                }
                            }
                            else
                            {
                                LANDETROLog.LogInfo("Query {0} - ToIndex3Stream. Record count is {1}.", m_query.ID, recordsFound);
                                resultSet.ToIndex3Stream(m_filterAndSortCache, sortedIDsListCopy, multTransfPhaseTwo);
                                m_count = recordsFound;
                            }
                        }
                        else
                        {
                            LANDETROLog.LogInfo("Query {0} evaluation will be completed by in memory sort. Record count is {1}.", m_query.ID, recordsFound);
                            resultSet.MemorySortToIndex3Cache(m_query.m_sort, m_filterAndSortCache, multTransfPhaseTwo);
                            m_count = recordsFound;
                        }

                        LANDETROLog.LogInfo("EVALUATE PHASE 14");
                        resultSet = null;
                        m_serializedResults = true;
                    }
                    LANDETROLog.LogInfo("EVALUATE PHASE 15");
                }
                LANDETROLog.LogInfo("EVALUATE PHASE 16");
            }

            LANDETROLog.LogInfo("EVALUATE PHASE 17");
            if (m_query.m_sort != null)
            {
                queryEvaluation.SetSortColumnEvaluation(ColumnEvaluationOperation.SortNumericalAscending);
            }
            LANDETROLog.LogInfo("EVALUATE PHASE 18");
            m_tableRecordCountWhenLastCached = m_query.Table.RowCount;
            LANDETROLog.LogInfo("EVALUATE PHASE 19");
            queryEvaluation.Stop();
            LANDETROLog.LogInfo("EVALUATE PHASE 1A");
        }

        /// <summary>
        /// Chooses the result-set type. A filter with a sort gives FilteredAndSorted; a filter
        /// alone gives FilteredNotSorted. A filter on an indexed column, with no sort or a sort on
        /// that same column, becomes SingleColumnQuery, and SingleFlatColumn if that column is
        /// flat. Without a filter, a sort gives SortedNotFiltered and neither gives FullTable. The
        /// filter must be prepared before its evaluation data is read; missing data means Reset(-9)
        /// and Invalid.
        /// </summary>
        private ResultSetType DetermineQueryType(DQueryProgressNode detQueryTypeProgress)
        {
            if (m_query.m_filter != null)
            {
                if (m_query.m_sort != null)
                {
                    m_resultSetType = ResultSetType.FilteredAndSorted;
                }
                else
                {
                    m_resultSetType = ResultSetType.FilteredNotSorted;
                }

                m_query.m_filter.Prepare(detQueryTypeProgress);
                FilterExpressionEvaluation feData = m_query.m_filter.GetFilterEvaluationData();

                /* Filter evaluation */
                if (feData == null)
                {
                    Reset(-9);
                    return ResultSetType.Invalid;
                }

                // SingleColumnQuery
                if (m_query.Table.Columns.HasIndex(feData.columnNo))
                {//single key query - this kind of queries can be evaluated faster than regular filter and sort queries
                    // A sort on a different column keeps the general filtered type, because the
                    // key list of the filter column would not give the sort order.
                    if ((m_query.m_sort == null)
                        || ((m_query.m_sort != null) && (m_query.m_sort.ColumnNo == feData.columnNo)))
                    {
                        m_resultSetType = ResultSetType.SingleColumnQuery;
                    }
                }

                // SingleFlatColumn
                if ((ResultSetType.SingleColumnQuery == m_resultSetType) && (m_query.Table.Info.Columns[feData.columnNo].IsFlat))
                {
                    m_resultSetType = ResultSetType.SingleFlatColumn;
                }

            }
            else if (m_query.m_sort != null)
            {
                m_resultSetType = ResultSetType.SortedNotFiltered;
            }
            else
            {// no filter, no sort; we just display all the contents (e.g. for copying)
                m_resultSetType = ResultSetType.FullTable;
            }

            if (m_query.m_sort != null)
            {
                detQueryTypeProgress.SetSortColumnEvaluation(ColumnEvaluationOperation.IntervalDetermination);
            }

            return m_resultSetType;
        }

        public bool SerializedResults
        {
            get { return m_serializedResults; }
        }

        public long TableRecordCountWhenLastCached
        {
            get { return m_tableRecordCountWhenLastCached; }
        }

        public ResultSetType ResultType
        {
            get { return m_resultSetType; }
        }

        /// <summary>
        /// Gets the number of result records from the structure the type uses. Filtered types use
        /// m_count, FullTable and SortedNotFiltered use the table row count, SingleColumnQuery adds
        /// up index counts per key plus unindexed records, and SingleFlatColumn uses the number of
        /// set bits. It returns -2 when an index lookup fails or the needed data is missing, and -1
        /// when the flat bitfield is absent.
        /// </summary>
        public long Count
        {
            get
            {
                if ((ResultSetType.FilteredAndSorted == m_resultSetType) || (ResultSetType.FilteredNotSorted == m_resultSetType))
                {
                    return m_count;
                }

                if ((ResultSetType.FullTable == m_resultSetType) || (ResultSetType.SortedNotFiltered == m_resultSetType))
                {
                    return m_query.Table.RowCount;
                }

                if (ResultSetType.SingleColumnQuery == m_resultSetType)
                {
                    if (m_cachedMultipliedIDsList != null)
                    {
                        long totalRecords = 0, currentRecords;
                        // The index file is locked for the whole sum, so all per-key counts are
                        // read while holding one lock.
                        lock (m_query.Table.IndexFile)
                        {
                            foreach (uint crtMultKey in m_cachedMultipliedIDsList)
                            {
                                currentRecords = 0;
                                if (!m_query.Table.IndexFile.GetRecordsCountForKey(crtMultKey, out currentRecords))
                                {
                                    return -2;
                                }
                                totalRecords += currentRecords;
                            }
                        }
                        if (m_unindexedRecordIDs != null)
                        {
                            totalRecords += m_unindexedRecordIDs.Count;
                        }
                        return totalRecords;
                    }
                    else
                    {
                        return -2;
                    }
                }

                if (ResultSetType.SingleFlatColumn == m_resultSetType)
                {
                    if (m_cachedSingleFlatColumnQueryIDs != null)
                    {
                        lock (m_cachedSingleFlatColumnQueryIDs)
                        {
                            return m_cachedSingleFlatColumnQueryIDs.Count;
                        }
                    }
                    else
                    {
                        return -1;
                    }
                }

                return -2;
            }
        }

        /// <summary>
        /// Returns the IDs of result records first through last inclusive, counted from zero in
        /// result order. The range must fit inside Count: with Count 100, 90..99 is accepted and
        /// 90..100 is rejected. Since negative error counts reject every range, a failed evaluation
        /// returns null.
        /// </summary>
        public List<long> GetRecordIDs(long first, long last)
        {
            if (ResultSetType.Invalid == m_resultSetType)
            {
                return null;
            }

            long recordsCount = Count;
            if ((first > last) || (first < 0) || (last >= recordsCount))
            {
                LANDETROLog.LogWarning("Cannot get records from {0} to {1}. Total available records count is {2}.",
                    first, last, recordsCount);
                return null;
            }

            // for just filtered but not sorted set
            if (ResultSetType.FilteredNotSorted == m_resultSetType)
            {
                return GetRecordIDsFromFilterNotSortedCache(first, last);
            }

            // for filtered and sorted set
            if (ResultSetType.FilteredAndSorted == m_resultSetType)
            {
                return GetRecordIDsFromFilterAndSortedCache(first, last);
            }

            // full table
            if (ResultSetType.FullTable == m_resultSetType)
            {
                return GetRecordIDsForFullTable(first, last);
            }

            // just sorted set
            if (ResultSetType.SortedNotFiltered == m_resultSetType)
            {
                return GetRecordIDsForSortedUnfiltered(first, last);
            }

            // single key query
            if (ResultSetType.SingleColumnQuery == m_resultSetType)
            {
                return GetRecordIDsForSingleKeyQuery(first, last);
            }

            // single flat attribute query
            List<long> records;
            if (ResultSetType.SingleFlatColumn == m_resultSetType)
            {
                lock (m_cachedSingleFlatColumnQueryIDs)
                {
                    // Only set bits in the window are converted; each bit index is multiplied by
                    // PseudoRowSize to give the record ID.
                    records = m_cachedSingleFlatColumnQueryIDs.GetIntervalValuesMultiplied(first, last, m_query.Table.PseudoRowSize);
                }
            }
            else
            {
                return null;        // unexpected
            }

            return records;
        }

        /// <summary>
        /// With no filter or sort, the n-th result record is row n, whose ID is n * PseudoRowSize.
        /// With PseudoRowSize 8 and range 2..4 this gives 16, 24 and 32.
        /// </summary>
        private List<long> GetRecordIDsForFullTable(long first, long last)
        {
            int pseudoRowSize = m_query.Table.PseudoRowSize;
            int len = (int)(last - first + 1);
            List<long> recIDs = new List<long>(len);
            for (long i = first; i <= last; i++)
            {
                recIDs.Add(i * pseudoRowSize);
            }

            return recIDs;
        }

        /// <summary>
        /// Expands the cached key list through the index file into record IDs for the requested
        /// window, together with the unindexed records. It returns null if no key list was built.
        /// </summary>
        List<long> GetRecordIDsForSingleKeyQuery(long first, long last)
        {
            if (m_cachedMultipliedIDsList == null) return null;

            List<long> records;
            lock (m_query.Table.IndexFile)
            {
                records = m_query.Table.IndexFile.GetRecordsForKeyList(first, last, m_cachedMultipliedIDsList,
                    m_unindexedRecordIDs, m_query.Table.PseudoRowSize);
            }
            return records;
        }

        /// <summary>
        /// Same key-list expansion as the single-key case, but over the full-table sort order. The
        /// logging reports whether each input is present.
        /// </summary>
        List<long> GetRecordIDsForSortedUnfiltered(long first, long last)
        {
            if (m_query.m_sort == null) return null;

            List<long> records;
            lock (m_query.Table.IndexFile)
            {
                if (m_sortedIDsList == null)
                {
                    LANDETROLog.LogInfo("Sorted IDs list is null.");
                }
                else
                {
                    LANDETROLog.LogInfo("Sorted IDs list count - {0}.", m_sortedIDsList.Count);
                }

                if (m_unindexedRecordIDs == null)
                {
                    LANDETROLog.LogInfo("Unindexed record IDs bitfield is null.");
                }
                else
                {
                    LANDETROLog.LogInfo("Unindexed record IDs count - {0}.", m_unindexedRecordIDs.Count);
                }

                records = m_query.Table.IndexFile.GetRecordsForKeyList(first, last, m_sortedIDsList,
                    m_unindexedRecordIDs, m_query.Table.PseudoRowSize);
            }

            return records;
        }

        /// <summary>
        /// Reads the window from the Index3File, walking keys in sorted order. A copy of the sort
        /// list ending with CONST_LAST_KEY is used. The call passes 1 where the index-file lookups
        /// pass PseudoRowSize; the values stored in this cache are already record IDs
        /// (PseudoRow.Id).
        /// </summary>
        List<long> GetRecordIDsFromFilterAndSortedCache(long first, long last)
        {
            if ((m_filterAndSortCache == null) || (m_sortedIDsList == null)) return null;

            List<uint> sortedIDs = null;
            lock (m_sortedIDsList)
            {
                sortedIDs = new List<uint>(m_sortedIDsList);
                sortedIDs.Add(CONST_LAST_KEY);
            }

            List<long> records = null;
            if (m_filterAndSortCache != null)
            {
                lock (m_filterAndSortCache)
                {
                    records = m_filterAndSortCache.GetRecordsForKeyList(first, last, sortedIDs, null, 1);
                }
            }

            return records;
        }

        /// <summary>
        /// Reads REC_ID_SIZE bytes per record, starting at byte first * REC_ID_SIZE. For example, a
        /// window of 10 records starting at record 3 reads 10 * REC_ID_SIZE bytes from offset 3 *
        /// REC_ID_SIZE. A short read or an exception gives null.
        /// </summary>
        List<long> GetRecordIDsFromFilterNotSortedCache(long first, long last)
        {
            // in case everything is not completed
            if (m_tempResWhileFillingStream != null)
            {
                // nothing to do - return the previously used result
                BitFieldEx tempCachedResult = m_tempResWhileFillingStream;
                if (tempCachedResult != null)
                {
                    List<long> tempMlp = tempCachedResult.GetIntervalValuesMultiplied(first, last, m_query.Table.PseudoRowSize);
                    return tempMlp;
                }
            }

            if (recIDsStream == null) return null;

            int len = (int)(last - first + 1);
            List<long> recIDs = new List<long>(len);

            int bytesToRead = len * Const.REC_ID_SIZE;
            byte[] readBuff = new byte[bytesToRead];
            int bytesRead;

            lock (recIDsStream)
            {
                try
                {
                    recIDsStream.Seek(first * Const.REC_ID_SIZE, SeekOrigin.Begin);
                    bytesRead = recIDsStream.Read(readBuff, 0, bytesToRead);

                    if (bytesRead < bytesToRead)
                    {
                        LANDETROLog.LogWarning("GetRecordIDsFromCache: Required {0} bytes, read {1}.", bytesToRead, bytesRead);
                        return null;
                    }
                }
                catch (Exception e)
                {
                    LANDETROLog.LogError(e.ToString());
                    return null;
                }
            }

            // Rebuilds each ID with the lowest byte first, the reverse of
            // AppendChunkToFilterNotSortedQueryCache. For example, bytes 0x10, 0x02 and then zeros
            // give 0x10 + (0x02 << 8) = 528.
            for (int i = 0; i < len; i++)
            {
                long recId = 0;
                for (int j = 0; j < Const.REC_ID_SIZE; j++)
                {
                    byte val = readBuff[i * Const.REC_ID_SIZE + j];
                    long valAux = val;
                    recId += (valAux << 8 * j);
                }
                recIDs.Add(recId);
            }

            return recIDs;
        }
    }
}
