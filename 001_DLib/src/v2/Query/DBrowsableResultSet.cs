/*
 * Holds the matching record ids of one query against a table and serves them by position, so
 * callers can page through the result. Init sorts the query into a result set type. EvaluateQuery
 * then either reloads a disk cache and appends rows added to the table since it was written, or
 * evaluates the filter and sort afresh and writes the cache. Filtered unsorted results go to a
 * stream of 5-byte ids, filtered and sorted ones to an Index3 file, and the single column kinds to
 * bitfields and key lists. Count and GetRecordIDs read whichever structure the type selected,
 * under locks on the stream, the lists, the table or its index file. Negative values in the count
 * fields act as status codes. Reset, CloseCache and ClearCache return the object to an unevaluated
 * state, and ClearCache also deletes the cache files.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;

using LANDETROLogging;


using DLibCommon.Row;
using DLibCommon.Column;
using DLibCommon.Util;
using DLibCommon.Query;
using DLibCommon.Interfaces;
using DLibCommon.FilterEval;

namespace DLib.v2.Query
{
    /// <summary>
    /// Init must run before Refresh, because Refresh starts and stops the progress node that Init
    /// stores; every cached structure below is valid only for the result set type chosen during
    /// Init.
    /// </summary>
    [Serializable]
    public class DBrowsableResultSet
    {
        /// <summary>
        /// The query being browsed. Reset sets it to null, and Empty reports exactly that, which
        /// also happens when type determination or evaluation fails.
        /// </summary>
        private DQuery              m_query;

        /// <summary>
        /// Parent progress node given to Init; Reset leaves it in place, and both Init and Refresh
        /// hang their evaluation child nodes under it.
        /// </summary>
        private DQueryProgressNode  m_queryProgress;

        // constituents of the result set
        private ResultSetType       m_resultSetType;

        /// <summary>
        /// True when the result is backed by a cache file that should stay on disk; set when the
        /// stream or Index3 cache is opened or written, and after an append only for the two
        /// filtered types.
        /// </summary>
        private bool                m_serializedResults;

        /// <summary>
        /// Record ids for FilteredNotSorted results, each stored as the low five bytes of the id,
        /// so the n-th result sits at byte offset 5 * n and the count is the stream length divided
        /// by 5.
        /// </summary>
        private FastSeekStream      m_recIDsStream;

        // temporarily the cache for a filtered, but not sorted table, while the query fills up filtering for the first time
        private BitFieldEx          m_tempResWhileFillingStream;

        /// <summary>
        /// Disk cache for FilteredAndSorted results, keyed by the sort column's key values; created
        /// as an Index3FileIdsList and closed, not deleted, by CloseCache.
        /// </summary>
        private Index3File          m_filterAndSortCache;

        /// <summary>
        /// Sort keys in output order, produced by the query's sort; also used as the lock object by
        /// code that copies or replaces it.
        /// </summary>
        private List<uint>          m_sortedIDsList;

        /// <summary>
        /// Records that the sort or key listing could not place under any key; they are added to
        /// the count and passed to the index file reads so they are returned along with the keyed
        /// records.
        /// </summary>
        private BitFieldEx          m_unindexedRecordIDs;

        /// <summary>
        /// Number of results for the filtered types. Negative values are states rather than counts:
        /// -1 after construction, -2 after a failed evaluation, -9 when the filter could not be
        /// prepared and -13 after CloseCache.
        /// </summary>
        private long                m_count;

        /// <summary>
        /// Table row count the current cache covers; rows at or beyond this position count as new
        /// and go through AppendToCache. Shares the negative codes of m_count.
        /// </summary>
        private long                m_tableRecordCountWhenLastCached;

        // the cache for a single key query
        private List<uint>          m_cachedMultipliedIDsList;

        /// <summary>
        /// One bit per row for SingleFlatColumn results, at position record id divided by the
        /// table's PseudoRowSize; kept in memory and mirrored to the query's bitfield cache file.
        /// </summary>
        private BitFieldEx          m_cachedSingleFlatColumnQueryIDs;

        // ------------------------
        // Constructors
        // ------------------------

        private void Reset(int errorCode = -1)
        {
            // Drops every reference without closing streams or files, so code that holds an open
            // stream uses CloseCache or ClearCache instead. With m_query null, Empty is true and
            // most members need Init to run again.
            m_query                        = null;
            m_resultSetType                = ResultSetType.Invalid;

            m_serializedResults            = false;
            m_recIDsStream                 = null;

            m_tempResWhileFillingStream    = null;

            m_filterAndSortCache           = null;
            m_sortedIDsList                = null;
            m_unindexedRecordIDs           = null;

            // The error code lands in both count fields, so Count and
            // TableRecordCountWhenLastCached report it; the default -1 marks a fresh object.
            m_count                        = errorCode;
            m_tableRecordCountWhenLastCached = errorCode;

            m_cachedMultipliedIDsList      = null;
            m_cachedSingleFlatColumnQueryIDs = null;
        }

        public DBrowsableResultSet()
        {
            Reset();
        }

        public bool Empty
        {
            get
            {
                // Becomes true again whenever Reset runs, including inside failed type
                // determination and failed evaluation, not only before Init.
                return null == m_query;
            }
        }

        /// <summary>
        /// start query etc
        /// </summary>
        public void Init(DQuery query, DQueryProgressNode queryProgress)
        {
            // Clears any previous query's state first, so reusing an instance for another query
            // does not serve the old cache structures.
            Reset();

            m_query = query;

            m_queryProgress = queryProgress;
            
            // The type step is weighted 1 against 100000 for evaluation, so almost all of the
            // parent's progress comes from EvaluateQuery.
            DQueryProgressNode detQueryTypeProgress = new DQueryProgressNode(DQueryOperationType.DETERMINE_QUERY_RESULT_TYPE, 
                1, m_queryProgress);
            DQueryProgressNode queryEvaluation      = new DQueryProgressNode(DQueryOperationType.EVALUATE_QUERY_RESULT, 
                100000, m_queryProgress);

            m_queryProgress.Start();
            detQueryTypeProgress.Start();

            // set the res set type
            detQueryTypeProgress.SetPrepareOperation(0);
            // DetermineQueryType stores its result in m_resultSetType as a side effect. The
            // returned value is copied onto the query, whose type is what the cache file name
            // lookups in ClearCache and LoadCacheStructuresByQueryType pass along.
            DLibCommon.Query.ResultSetType calcType = DetermineQueryType(detQueryTypeProgress);
            query.m_resultSetType                 = calcType;

            detQueryTypeProgress.SetPrepareOperation(1);
            detQueryTypeProgress.Stop();

            // When type determination failed it also ran Reset, so m_query is null here and
            // evaluation is skipped.
            if (m_resultSetType != ResultSetType.Invalid)
            {                       
                /*
             * attempt to load the results from the cache, assuming it has serialized values. note that 
             * caching will be attempted only if the query is sorted or filtered.
             */

                EvaluateQuery(queryEvaluation);            
            }

            m_queryProgress.Stop();
        }

        public void Refresh(DQueryProgressNode queryProgress)
        {
            // Reports under the node stored by Init, the same parent Init used for its own
            // evaluation.
            DQueryProgressNode queryEvaluation      = new DQueryProgressNode(DQueryOperationType.EVALUATE_QUERY_RESULT, 
                1, m_queryProgress);

            m_queryProgress.Start();

            // Any negative status, such as -13 left by CloseCache, collapses to the default -1
            // before the cache is reloaded or rebuilt.
            if (m_count < 0)
            {
                m_count = -1;
            }

            if (m_tableRecordCountWhenLastCached < 0)
            {
                m_tableRecordCountWhenLastCached = -1;
            }

            // EvaluateQuery first tries LoadFromCache, which reopens the files CloseCache released
            // and appends rows added since; only when that fails is the query evaluated again.
            if (m_resultSetType != ResultSetType.Invalid)
            {                       
                /*
                 * attempt to load the results from the cache, assuming it has serialized values. note that 
                 * caching will be attempted only if the query is sorted or filtered.
                 */

                EvaluateQuery(queryEvaluation);            
            }

            m_queryProgress.Stop();
        }

        public void CloseCache()
        {
            // Without a query or a valid type there is nothing open to release, so the object is
            // simply reset.
            if (null == m_query || m_resultSetType == ResultSetType.Invalid)
            {
                Reset(-1);

                return;
            }

            // Releases open handles but leaves the cache files on disk, unlike ClearCache, so a
            // later Refresh can load them again.
            m_serializedResults = false;

            if (null != m_recIDsStream)
            {
                // Closing under the stream's lock waits for any page read or chunk append that is
                // running on it.
                lock (m_recIDsStream)
                {
                    m_recIDsStream.Close();
                }

                m_recIDsStream      = null;
                // The temporary bitfield only stands in for the stream while the stream is being
                // filled, so it is dropped together with the stream.
                m_tempResWhileFillingStream = null;

            }

            if (null != m_filterAndSortCache)
            {
                m_filterAndSortCache.CloseFile();
                m_filterAndSortCache          = null;
            }

            m_sortedIDsList     = null;
            m_unindexedRecordIDs = null;

            // -13 marks a closed but still reloadable cache; Refresh turns it back into -1.
            m_count             = -13;
            m_tableRecordCountWhenLastCached = -13;

            m_cachedMultipliedIDsList = null;
            m_cachedSingleFlatColumnQueryIDs = null;
        }

        /// <summary>
        /// Same release steps as CloseCache, plus deleting the meta and data files, so the next
        /// evaluation has to rebuild the cache from the table. The errorCode becomes the new status
        /// of both count fields.
        /// </summary>
        public void ClearCache(int errorCode = -1)
        {
            if (null == m_query || m_resultSetType == ResultSetType.Invalid)
            {
                Reset(-1);

                return;
            }

            m_serializedResults = false;

            if (null != m_recIDsStream)
            {
                lock (m_recIDsStream)
                {
                    m_recIDsStream.Close();
                }

                m_recIDsStream      = null;
                m_tempResWhileFillingStream = null;

            }

            if (null != m_filterAndSortCache)
            {
                m_filterAndSortCache.CloseFile();
                m_filterAndSortCache          = null;
            }

            m_sortedIDsList     = null;
            m_unindexedRecordIDs = null;

            // delete all cache files for this query
            DeleteCacheFilesForQuery(m_query.Table, m_query.ID, m_query.m_resultSetType);
            
            m_count             = errorCode;
            m_tableRecordCountWhenLastCached = errorCode;

            m_cachedMultipliedIDsList = null;
            m_cachedSingleFlatColumnQueryIDs = null;
        }

        /// <summary>
        /// Static, so a cache can be removed by table and query id without an instance. Missing
        /// files are only logged as warnings; an exception ends the remaining deletions and is
        /// logged, not rethrown.
        /// </summary>
        public static void DeleteCacheFilesForQuery(DTable table, string queryID, ResultSetType resultSetType)
        {
            string metaFilename         = table.GetQueryCacheMetaFileName(queryID);
            // The data file names are looked up with the result set type, so the type passed must
            // be the one the cache was written with.
            List<string> cacheFilenames = DQuery.GetQueryCacheDataFileNames2(table, queryID, resultSetType);               
            
            try
            {
                // delete the meta file
                if (File.Exists(metaFilename))
                {
                    File.Delete(metaFilename);
                    LANDETROLog.LogInfo("Deleted cache metafile {0}.", metaFilename);
                }
                else
                {
                    LANDETROLog.LogWarning("Cache metafile {0} does not exist. Ignored.", metaFilename);
                }


                // delete the cache files
                foreach (string filename in cacheFilenames)
                {
                    if (File.Exists(filename))
                    {
                        File.Delete(filename);
                        LANDETROLog.LogInfo("Deleted cache data file {0}.", filename);
                    }
                    else
                    {
                        LANDETROLog.LogWarning("Cache data file {0} does not exist. Ignored.", filename);
                    }
                }
            }
            catch (Exception ex)
            {
                LANDETROLog.LogError("Error when deleting files to clear query cache - description: {0}",
                    ex.ToString());
            }
        }

        /// <summary>
        /// Opens or creates the disk structures for the two filtered types. With createNew false it
        /// loads an existing cache; with true it creates files that must not exist yet. minRecCount
        /// and minKeysCount only size the Index3 buffers. Returns false for any other type, or when
        /// a file cannot be opened or created.
        /// </summary>
        private bool LoadCacheStructuresByQueryType(bool createNew, long minRecCount, int minKeysCount, 
            DQueryProgressNode loadPreviousDataProgress)
        {
            if (null != loadPreviousDataProgress)
            {
                loadPreviousDataProgress.Start();
            }

            bool success = false;

            // ------------------------------
            // load the record ids stream for "filtered not sorted" result type
            // ------------------------------

            if (ResultSetType.FilteredNotSorted == m_resultSetType)
            {
                
                // An already open stream means the cache is live in this instance, which counts as
                // success without touching the disk.
                if (null == m_recIDsStream)
                {
                    m_tempResWhileFillingStream = null;

                    List<string> cacheFilenames = DQuery.GetQueryCacheDataFileNames2(m_query.Table, m_query.ID, m_query.m_resultSetType);
                    
                    // Only the first data file name is used for the record id stream.
                    if (cacheFilenames.Count >= 1)
                    {
                        string filename = cacheFilenames[0];

                        // check whether the gap or no gap condition is satisfied
                        bool fileExists = File.Exists(filename);

                        // Loading needs the file to exist and creating needs it absent; in the
                        // other two cases nothing is opened and the method reports failure.
                        // FileMode.CreateNew would also throw if the file appeared in between.
                        if (fileExists != createNew)
                        {
                            FileStream fs = null;

                            try
                            {
                                fs = new FileStream(filename, (createNew) ? FileMode.CreateNew : FileMode.Open);

                                if (null != fs)
                                {
                                    long fsLength = fs.Length;

                                    // assume 5 bytes per serialized row id
                                    m_recIDsStream = new FastSeekStream(fs);
                                    // Each id occupies 5 bytes, so a 50-byte file holds 10
                                    // results; a freshly created file gives a count of 0.
                                    m_count = fsLength / 5;

                                    m_serializedResults = true;
                                    // The covered row count comes from the query's saved metadata,
                                    // not from the file.
                                    m_tableRecordCountWhenLastCached = m_query.m_lastTableCountWhenCached;

                                    success = true;
                                }
                            }
                            catch (ThreadAbortException)
                            {
                                // The stream is closed on abort; the runtime raises
                                // ThreadAbortException again at the end of this block, so the
                                // method does not return normally.
                                if (fs != null)
                                {
                                    fs.Close();
                                }
                            }
                            catch (Exception ex)
                            {
                                // Other errors are only logged and leave success false, so the
                                // caller clears the cache or gives up on this evaluation.
                                LANDETROLog.LogError("Error when loading query cache file (filtered not sorted) - {0}", ex.ToString());
                                fs = null;
                            }
                        }
                    }

                }
                else
                {
                    // the files were already created and opened - just pass the load results;
                    success = true;
                }
            }

            // ------------------------------
            // load the index3 file cache for the filtered and sorted result type
            // ------------------------------
            if (ResultSetType.FilteredAndSorted == m_resultSetType)
            {
                if (null == m_filterAndSortCache)
                {
                    bool fileCanBeCreated = true;

                    // When creating, an existing keys, values or distinct keys file for this query
                    // blocks creation; when loading, Open is attempted directly.
                    if (createNew)
                    {
                        string keysFilename, valsFilename, distinctKeysFilename;
                        // treat this as a query to check whether an Index3 cache exists

                        Index3File.GetFileNames(m_query.Table.QueryCacheDir, m_query.ID, out keysFilename, out valsFilename, out distinctKeysFilename);

                        fileCanBeCreated = !File.Exists(keysFilename) && !File.Exists(valsFilename) && !File.Exists(distinctKeysFilename);
                    }

                    if (fileCanBeCreated)
                    {
                        // Buffer sizes follow the expected data: 200 distinct sort values and
                        // 10000 filtered records give 400 and 30000, while unknown sizes (zero or
                        // negative) fall back to 1500 and 500000.
                        int initDataReserved    = (minKeysCount > 0) ? (2 * minKeysCount) : 1500;
                        int initIndexReserved   = (minRecCount > 0) ? (3 * (int)minRecCount) : 500000;

                        m_filterAndSortCache = new Index3FileIdsList(initDataReserved, initIndexReserved);
                        
                        // Open serves both for loading an existing cache and for starting a new
                        // one; on failure the object is dropped, so later reads find no cache.
                        if (m_filterAndSortCache.Open(m_query.Table.QueryCacheDir, m_query.ID))
                        {
                            // The count comes from the entries the Index3 file reports, so a
                            // reopened cache knows its size without evaluating the query again.
                            m_count = m_filterAndSortCache.GetTotalIDEntriesCount();

                            m_serializedResults = true;
                            m_tableRecordCountWhenLastCached = m_query.m_lastTableCountWhenCached;

                            success = true;
                        }
                        else
                        {
                            m_filterAndSortCache = null;
                        }
                    }
                }
                else
                {
                    success = true;
                }
            }

            if (null != loadPreviousDataProgress)
            {
                loadPreviousDataProgress.Stop();
            }

            return success;
        }

        /// <summary>
        /// Decides whether too many rows were added since caching for an incremental append to be
        /// worthwhile. Below 20000000 cached rows it always asks for reevaluation.
        /// </summary>
        private bool LoadFromCacheLimitExceeded(long crtTableCount)
        {
            // meta data: M_TabelRecordCount = number of records in the table at the time the cache was saved
            if (m_tableRecordCountWhenLastCached < 20000000)
            {
                // force reevaluation in next step, because new cache must be created
                return true;
            }

            // From 20000000 rows up the formula already exceeds 10000 (b about 8.3, 4^b about
            // 99600, times (b - 1) / 2 about 363000) and it grows with b, so the limit is in
            // effect 10000 added rows.
            double b = Math.Log10(m_tableRecordCountWhenLastCached) + 1;
            long exceedLimit = Math.Min((long)(Math.Pow(4, b) * (b - 1) / 2), 
                10000);
            // Example: cached at 25000000 rows, table now at 25008000; the difference of 8000 is
            // within 10000, so the cache is kept and the new rows are appended.
            bool reevaluate     = ((crtTableCount - m_tableRecordCountWhenLastCached) > exceedLimit);

            LANDETROLog.LogInfo("Current exceed limit = {0}, current record difference = {1}, will reevaluate = {2}",
                exceedLimit, crtTableCount - m_tableRecordCountWhenLastCached, reevaluate);

            return reevaluate;
        }

        /// <summary>
        /// Tries to reuse the cache written by an earlier evaluation. It checks that the type is
        /// cacheable and that the table has neither shrunk nor grown past the append limit. It then
        /// loads the stored structures, sorts again when needed and appends rows added since. Any
        /// failure clears the cache files and returns false, so EvaluateQuery evaluates afresh.
        /// </summary>
        private bool LoadFromCache(DQueryProgressNode queryEvaluation)
        {
            // ------------------------------
            // only cacheable result types can be loaded
            // ------------------------------

            if (m_resultSetType != ResultSetType.FilteredNotSorted && m_resultSetType != ResultSetType.FilteredAndSorted && 
                m_resultSetType != ResultSetType.SortedNotFiltered && m_resultSetType != ResultSetType.SingleFlatColumn &&
                m_resultSetType != ResultSetType.SingleColumnQuery)
            {
                return false;
            }

            // For SingleFlatColumn the bitfield file is the cache; when it is missing and nothing
            // is held in memory, the whole cache is discarded up front.
            string bitFileName = m_query.Table.GetQueryCacheBitFieldFileName(m_query.ID);
            bool bitFileExists = false;
            if (m_resultSetType == ResultSetType.SingleFlatColumn && m_cachedSingleFlatColumnQueryIDs == null)
            {
                if (File.Exists(bitFileName))
                {
                    bitFileExists = true;
                }
                else
                {
                    ClearCache();

                    return false;
                }
            }
            // ------------------------------
            // if table record count is 0, then no rows at all - invalidate cache
            // ------------------------------

            m_tableRecordCountWhenLastCached = m_query.m_lastTableCountWhenCached;

            // The value was just reloaded from the query's metadata, and negative error codes
            // stored there are treated like zero.
            if (m_tableRecordCountWhenLastCached <= 0)
            {
                ClearCache();

                return false;
            }

            // ------------------------------
            // check whether new rows were added - invalidate if less rows, supplement cache if matching method is applicable
            // ------------------------------

            long tableCount = m_query.Table.RowCount;

            // Fewer rows than at caching time cannot be patched by appending, so the cache is
            // dropped.
            if (tableCount < m_tableRecordCountWhenLastCached)
            {
                // this can happend only if rows were deleted, which should never be the case unless the table was not backed up when program exits :-s
                ClearCache();

                return false;
            }
            else if (LoadFromCacheLimitExceeded(tableCount))
            {
                ClearCache();

                return false;
            }

            // create the progress children, pass them to the rest of the code
            DQueryProgressNode cacheLoadPreviousData        = new DQueryProgressNode(DQueryOperationType.LOAD_CACHE_PREVIOUS_DATA, 1, queryEvaluation);
            // Weighted 10 against 1 for reloading, since appending evaluates each new row while
            // reloading mostly opens files.
            DQueryProgressNode cacheAppendNewData           = new DQueryProgressNode(DQueryOperationType.LOAD_CACHE_NEW_DATA, 10, queryEvaluation);

            // With new rows, the progress node is told how many rows will be filtered.
            // SortedNotFiltered instead gets a single-step append node, and the sorted types also
            // announce a sort pass.
            if (tableCount > m_tableRecordCountWhenLastCached)
            {
                if (m_resultSetType == ResultSetType.FilteredNotSorted || m_resultSetType == ResultSetType.FilteredAndSorted || 
                    m_resultSetType == ResultSetType.SingleFlatColumn || m_resultSetType == ResultSetType.SingleColumnQuery)
                {
                    queryEvaluation.SetLoadCache(0);
                    queryEvaluation.ResetFillCacheTotalCount((int)(tableCount - m_tableRecordCountWhenLastCached));
                }
                if (m_resultSetType == ResultSetType.SortedNotFiltered)
                {
                    cacheAppendNewData = new DQueryProgressNode(DQueryOperationType.CACHE_SINGLE_COLUMN_QUERY, 1, queryEvaluation);
                }
                if (m_resultSetType == ResultSetType.FilteredAndSorted || m_resultSetType == ResultSetType.SortedNotFiltered)
                {
                    queryEvaluation.SetSortColumnEvaluation(0);
                }
            }

            queryEvaluation.Start();

            // ------------------------------
            // load cached data
            // ------------------------------
            bool success;
            try
            {
                success = true;

                // Opens the existing stream or Index3 file without creating anything.
                if (m_resultSetType == ResultSetType.FilteredNotSorted || m_resultSetType == ResultSetType.FilteredAndSorted)
                {
                    success = LoadCacheStructuresByQueryType(false, -1, -1, cacheLoadPreviousData);
                }

                if (m_resultSetType == ResultSetType.SingleColumnQuery)
                {
                    // when the query results as only one (filter) index value involved, then
                    // perform the evaluation here, and cache the results so they are available
                    // for future queries including multiple sort columns
                    m_query.m_filter.Evaluate(cacheLoadPreviousData, null);

                    // No file holds the key list for this type; it is rebuilt from the filter
                    // evaluation on every load, and a null evaluation counts as a failed load.
                    FilterExpressionEvaluation evalData = m_query.m_filter.GetFilterEvaluationData();

                    success = (evalData != null);

                    if (success)
                    {
                        DOperationalResultSet evalResultSet = evalData.evaluationResult;
                        
                        // Fills the key list used by Count and paging, and m_unindexedRecordIDs
                        // through the out parameter.
                        m_cachedMultipliedIDsList = evalResultSet.GetMultipliedKeys(m_query.m_sort,
                            (uint)evalData.columnNo, out m_unindexedRecordIDs);
                    }
                }

                if (m_resultSetType == ResultSetType.SingleFlatColumn)
                {
                    cacheLoadPreviousData.Start();
                    if (bitFileExists)
                    {
                        // An empty bitfield is created and filled from the file; a failed read
                        // makes success false and leads to the reset below.
                        m_cachedSingleFlatColumnQueryIDs = new BitFieldEx(0);
                        success = m_cachedSingleFlatColumnQueryIDs.LoadFromFile(bitFileName);
                    }
                    cacheLoadPreviousData.Stop();
                }

                // A type that failed here is rebuilt from scratch by the caller, so the
                // half-loaded cache is cleared first.
                if (!success)
                {
                    queryEvaluation.ResetNode("Cache not loaded, reevaluating.");
                    queryEvaluation.SetLoadCache(-1);

                    ClearCache();

                    // marks the data structures as disposable in the cache 
                    queryEvaluation.Stop();

                    return false;
                }

                queryEvaluation.SetLoadCache(1);
            }
            catch (ThreadAbortException)
            {
                // An abort while loading leaves the structures in an unknown state, so they are
                // discarded before the runtime raises the abort again.
                ClearCache();

                queryEvaluation.Stop();

                return false;
            }

            // ------------------------------
            // sort data for the case when it is cached but the sort was not cached or was invalidated
            // ------------------------------

            if (m_resultSetType == ResultSetType.FilteredAndSorted || m_resultSetType == ResultSetType.SortedNotFiltered)
            {
                // Sorted types always carry a sort; its absence means the cache does not match the
                // query.
                if (null != m_query.m_sort)
                {
                    if (null == m_sortedIDsList)
                    {
                        // No sort list is in memory yet, as after a reload into a fresh instance,
                        // so the sort is evaluated now.
                        m_sortedIDsList         = m_query.m_sort.Evaluate(m_resultSetType, out m_unindexedRecordIDs, true);
                    }
                    else
                    {
                        lock (m_sortedIDsList)
                        {
                            // Sorts again only when the key set or coverage changed; otherwise the
                            // list from an earlier evaluation in this instance is kept.
                            if (ReevaluateSort())
                            {
                                m_sortedIDsList     = m_query.m_sort.Evaluate(m_resultSetType, out m_unindexedRecordIDs, true);
                            }
                        }
                    }
                }
                else
                {
                    // return invalid result - unexpected state
                    ClearCache();

                    queryEvaluation.Stop();

                    return false;
                }

                queryEvaluation.SetSortColumnEvaluation(1);
            }


            // ------------------------------
            // append new records and evaluate them
            // ------------------------------


            if (tableCount > m_tableRecordCountWhenLastCached)
            {
                 // Rows added since caching are filtered and added to the cache, which also moves
                 // the covered row count forward.
                 AppendToCache(cacheAppendNewData);
            }

            if (m_cachedSingleFlatColumnQueryIDs != null)
            {
                LANDETROLog.LogInfo("Memory single flat column cache after append - length = {0}, count = {1}",
                    m_cachedSingleFlatColumnQueryIDs.Length, m_cachedSingleFlatColumnQueryIDs.Count);
            }

            queryEvaluation.Stop();

            return true;
        }

        /// <summary>
        /// Tells whether the sorted key list in memory is out of date. Only the sorted types
        /// qualify, and a change in the number of keys of the sort column always means sorting
        /// again.
        /// </summary>
        private bool ReevaluateSort()
        {
            if (m_resultSetType != ResultSetType.FilteredAndSorted  &&  m_resultSetType != ResultSetType.SortedNotFiltered)
            {
                return false;
            }

            // re evaluate if the sorting column keys have changed
            if (m_sortedIDsList.Count != m_query.m_sort.ColumnKeysCount())
            {
                return true;
            }

            // not filtered => re evaluate if the sorted records and the un-indexed records do not cover the table
            if (m_resultSetType == ResultSetType.SortedNotFiltered)
            {
                // Unfiltered coverage check: rows not accounted for by any sorted key must all be
                // among the unindexed ones. For example, 1000 rows with keys covering 950 and 30
                // unindexed leave 50 > 30, so the sort is redone.
                long unindexedRecords   = m_unindexedRecordIDs != null ? m_unindexedRecordIDs.Count : 0;

                // @@ note: this calc is wrong, there are duplicates, but it compensates for unindexed ids present in the set also
                long sortedRecords      = 0;
                long descs;

                // The index file stays locked for the whole sum, as the other index readers in
                // this class lock it.
                lock (m_query.Table.IndexFile)
                {
                    foreach (uint key in m_sortedIDsList)
                    {
                        m_query.Table.IndexFile.GetRecordsCountForKey(key, out descs);
                        sortedRecords       += descs;
                    }
                }

                if (m_query.Table.RowCount - sortedRecords > unindexedRecords)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Brings an existing cache up to the table's current row count by filtering only the rows
        /// added since it was written, in chunks of 5000. Depending on the type, matches go to the
        /// stream, the Index3 file or the flat bitfield. For all but FilteredAndSorted, a bitfield
        /// of matches counted from the first new row is appended to the query's bitfield file.
        /// SortedNotFiltered leaves without changes.
        /// </summary>
        private void AppendToCache(DQueryProgressNode appendNewDataProgress)
        {
            appendNewDataProgress.Start();

            // ------------------------------
            // sanity checks
            // ------------------------------
            if (m_resultSetType != ResultSetType.FilteredNotSorted && m_resultSetType != ResultSetType.FilteredAndSorted && 
                m_resultSetType != ResultSetType.SingleFlatColumn && m_resultSetType != ResultSetType.SingleColumnQuery)
            {
                appendNewDataProgress.Stop();
                
                return;
            }

            // ------------------------------
            // initializations
            // ------------------------------
            long maxRowId                   = m_query.Table.RowCount;
            // New rows are tested one by one with an evaluator built from the query's filter
            // lines.
            FilterEvaluator evaluator       = FilterApi.InitFilterEvaluator(m_query.m_filterLines, (IDTable)m_query.Table);

            appendNewDataProgress.SetProgress(0, "Fetching extra rows to complete query cache started...");

            long chunkSize                  = 5000;
            long evaluatedRecords           = 0;
            List<long> matchingNewIds       = new List<long>((int)chunkSize);

            if (m_resultSetType == ResultSetType.SingleFlatColumn)
            {
                lock (m_cachedSingleFlatColumnQueryIDs)
                {
                    // Grows the flat bitfield by one bit per new row before any bits are set.
                    m_cachedSingleFlatColumnQueryIDs.IncreaseSize((maxRowId - m_tableRecordCountWhenLastCached), false);
                }
            }

            long newItemsCount              = maxRowId - m_tableRecordCountWhenLastCached;
            // Bit i stands for the i-th new row counted from the first uncached one, so it can be
            // appended right after the bits already in the file.
            BitField rowsBf                 = new BitField(newItemsCount, false);

            // evaluate rows in chunks
            long completedItems             = 0;
            long added                      = 0;
            long rpSize                     = m_query.Table.PseudoRowSize;


            // Example: 12000 rows cached and 23500 in the table give chunks 12000-16999,
            // 17000-21999 and 22000-23499, the last one clamped to maxRowId - 1, and progress
            // reaches 11500 of 11500.
            for (long fromId = m_tableRecordCountWhenLastCached; fromId < maxRowId; )
            {
                // treat boundaries in row ids interval fetched from table
                long toId                   = fromId + chunkSize - 1;

                if (toId >= maxRowId)
                {
                    toId                    = maxRowId - 1;
                }

                List<DRow> rows                = m_query.Table.GetRows(fromId, toId);

                matchingNewIds.Clear();

                foreach (DRow row in rows)
                {
                    if (evaluator.IsMatch(row.GetDataRowForEval()))
                    {
                        matchingNewIds.Add(row.Id);
                        // The position is counted across all chunks, matching or not, so it tracks
                        // the row's offset from the first new row.
                        rowsBf.Set(added, true);
                    }

                    added++;
                }

                // Totals matching rows, which is what is added to m_count at the end.
                evaluatedRecords            += matchingNewIds.Count;

                // save new rows to cache (which is inserted at the end)
                if (matchingNewIds.Count > 0)
                {
                    // SingleColumnQuery has no case here, so its matches reach only the bitfield
                    // file and m_count.
                    switch (m_resultSetType)
                    {
                        case ResultSetType.FilteredNotSorted:
                            AppendChunkToFilterNotSortedQueryCache(matchingNewIds);
                            break;

                        case ResultSetType.FilteredAndSorted:
                            AppendChunkToFilterAndSortedQueryCache(matchingNewIds);
                            break;
                        
                        case ResultSetType.SingleFlatColumn:
                            LANDETROLog.LogInfo("Adding to single flat cache. Crt len {0}, crt count {1}. Adding {2} ids, from {3} to {4}.",
                                m_cachedSingleFlatColumnQueryIDs.Length, m_cachedSingleFlatColumnQueryIDs.Count,
                                matchingNewIds.Count, matchingNewIds[0]/rpSize, matchingNewIds[matchingNewIds.Count - 1]/rpSize);
                            AppendChunkToSingleFlatColumnCache(matchingNewIds);
                            LANDETROLog.LogInfo("After add to flat cache. Crt len {0}, crt count {1}.",
                                m_cachedSingleFlatColumnQueryIDs.Length, m_cachedSingleFlatColumnQueryIDs.Count);
                            break;
                    }
                }


                // Progress counts every row examined, not only matches.
                appendNewDataProgress.IncrementFillCacheCompletedCount((uint)(toId - fromId + 1));
                completedItems              += toId - fromId + 1;
                double auxProgr             = (double)completedItems / newItemsCount;
                appendNewDataProgress.SetProgress(auxProgr, "");

                LANDETROLog.LogInfo("Current progress of cache filling: {0}", appendNewDataProgress.GetProgress());

                // prepare for next chunk
                fromId                      = toId + 1;
            }

            // save the updated bitfield with query record ids
            {
                // FilteredAndSorted results live only in the Index3 file; for the other types the
                // bitfield file is what GetBitFieldFromCache reads when this query serves as a
                // base query.
                if (m_resultSetType != ResultSetType.FilteredAndSorted)
                {
                    string bitFf                = m_query.Table.GetQueryCacheBitFieldFileName(m_query.ID);
                    // If the append fails the file no longer matches the cache, so it is removed;
                    // a failed delete is only logged.
                    if (!BitFieldEx.AppendToBitfieldFile(bitFf, rowsBf) && File.Exists(bitFf))
                    {
                        try
                        {
                            File.Delete(bitFf);
                        }
                        catch (Exception ex)
                        {
                            LANDETROLog.LogWarning("Tried to delete cache file {0} on error, but failed: {1}", bitFf, ex.ToString());
                        }
                    }
                }
            }

            // ------------------------------
            // update bound members
            // ------------------------------

            m_count                         += evaluatedRecords;
            // The cache now covers every row up to maxRowId, so the next append starts beyond it.
            m_tableRecordCountWhenLastCached = maxRowId;
            m_serializedResults         = m_resultSetType == ResultSetType.FilteredNotSorted || m_resultSetType == ResultSetType.FilteredAndSorted;

            appendNewDataProgress.Stop();
        }

        /// <summary>
        /// Writes each id as its five lowest bytes in BitConverter order, little-endian on common
        /// hosts, which limits ids to below 2^40. For example, 300 becomes 2C 01 00 00 00.
        /// </summary>
        private void AppendChunkToFilterNotSortedQueryCache(List<long> matchingNewIds)
        {
            int byteSize                    = matchingNewIds.Count * 5;
            byte[] buffer                   = new byte[byteSize];
            int j                           = 0;

            foreach (long id in matchingNewIds)
            {
                byte[] tmp                  = BitConverter.GetBytes(id);

                for (int i = 0; i < 5; i++)
                {
                    buffer[j++]             = tmp[i];
                }
            }

            // append the serialized record ids to the stream
            lock (m_recIDsStream)
            {
                // Appending at the end keeps the positions of earlier results, so a page read
                // between chunks sees the same ids.
                m_recIDsStream.Seek(0, SeekOrigin.End);
                m_recIDsStream.Write(buffer, 0, byteSize);
            }
        }

        /// <summary>
        /// Fetches the pseudo rows of the matching ids to learn each one's key in the sort column,
        /// then inserts key and record id pairs into the Index3 cache.
        /// </summary>
        private void AppendChunkToFilterAndSortedQueryCache(List<long> matchingNewIds)
        {
            List<PseudoRow> pseudoRows      = m_query.Table.GetPseudoRowsByIds(matchingNewIds);

            List<KeyValuePair<uint, long>> vals = new List<KeyValuePair<uint, long>>(pseudoRows.Count);

            foreach (PseudoRow pRow in pseudoRows)
            {
                uint key                    = pRow.GetMultipliedKeyForColumn((uint)m_query.m_sort.ColumnNo);
                // Rows whose key comes back as uint.MaxValue are left out of the cache.
                if (key != uint.MaxValue)
                {
                    vals.Add(new KeyValuePair<uint, long>(key, pRow.Id));
                }
            }

            m_filterAndSortCache.InsertValues(vals);
        }

        /// <summary>
        /// Sets the bit for each matching row at record id divided by PseudoRowSize; with a size of
        /// 16, id 320 sets bit 20.
        /// </summary>
        private void AppendChunkToSingleFlatColumnCache(List<long> matchingNewIds)
        {
            int pseudoRow = m_query.Table.PseudoRowSize;
            lock (m_cachedSingleFlatColumnQueryIDs)
            {
                foreach (long rowId in matchingNewIds)
                {
                    m_cachedSingleFlatColumnQueryIDs.Set((rowId / pseudoRow), true);
                }
            }
        }

        /// <summary>
        /// Reads the query's bitfield file into a new object on every call, returning null and
        /// logging a warning when the file is missing or unreadable; the in-memory structures are
        /// not consulted.
        /// </summary>
        internal void GetBitFieldFromCache(out BitFieldEx cachedBitField)
        {
            cachedBitField              = null;

            string filename             = m_query.Table.GetQueryCacheBitFieldFileName(m_query.ID);

            if (File.Exists(filename))
            {
                BitFieldEx candidate        = new BitFieldEx(0);
                
                if (candidate.LoadFromFile(filename))
                {
                    cachedBitField              = candidate;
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

        /// <summary>
        /// Lets a filtered query that derives from a base query start from the base query's cached
        /// records. It loads the base result set's cache, saves the base query's metadata, then
        /// reads the base bitfield file. Any missing piece returns false with a null result, and
        /// the caller evaluates the full filter instead.
        /// </summary>
        private bool SubqueryCacheLoad(DQueryProgressNode queryEvaluation, out DOperationalResultSet cachedBaseResSet)
        {
            cachedBaseResSet                = null;

            if (ResultSetType.FilteredNotSorted != m_resultSetType && ResultSetType.FilteredAndSorted != m_resultSetType)
            {
                // pointless for unfiltered sets
                return false;
            }

            if (m_query.HasBaseQuery == false)
            {
                return false;
            }

            DQuery baseQuery                = null;
            DBrowsableResultSet baseResSet  = null;

            if (m_query.BaseQuery != null)
            {
                baseQuery                   = m_query.BaseQuery;
                baseResSet                  = m_query.BaseQueryBrowsableResultSet;
            }
            else
            {
                return false;
            }

            if (baseResSet == null)
            {
                return false;
            }

            // Loading the base cache also appends the table's new rows for the base query and
            // updates the base object's state.
            bool canLoad                    = baseResSet.LoadFromCache(queryEvaluation);

            // The base metadata is saved whether or not the load succeeded.
            baseQuery.SaveMeta();

            if (!canLoad)
            {
                return false;
            }

            BitFieldEx baseRecordIds        = null;
            baseResSet.GetBitFieldFromCache(out baseRecordIds);

            // The result here is built from the bitfield file alone, so a base cache without that
            // file cannot be used.
            if (baseRecordIds == null)
            {
                return false;
            }

            // if this point was reached, baseResSet was cached and is available as the baseRecordIds bitfield - query needs to be AND with base query
            cachedBaseResSet                = new DOperationalResultSet(m_query.Table, short.MinValue, baseRecordIds);

            return true;    
        }

        /// <summary>
        /// Fills the result structures for the chosen type. Full table and invalid types need
        /// nothing, and the approximate policy skips sorted types altogether. Otherwise a cache is
        /// loaded if possible; if not, the sort or filter is evaluated, using a cached base query
        /// as a shortcut for filtered types, and the results are written to that type's cache
        /// structures. Failures call Reset with -2, which also detaches the query.
        /// </summary>
        private void EvaluateQuery(DQueryProgressNode queryEvaluation)
        {
            LANDETROLog.LogInfo("EVALUATE PHASE 0");

            // must have at least one condition (sortExpr or filterExpr)
            if (m_resultSetType == DLibCommon.Query.ResultSetType.Invalid  ||  ResultSetType.FullTable == m_resultSetType)
            {

                queryEvaluation.SetProgressSummaryComplete();

                // Under the approximate policy a full table's count is the current row count,
                // while other counts stay as they were.
                if (m_query.m_evaluationPolicy == EvaluationPolicy.APPROXIMATE)
                {
                    m_count = m_tableRecordCountWhenLastCached = m_query.Table.RowCount;
                }

                LANDETROLog.LogInfo("EVALUATE PHASE 1");

                return;
            }

            // Approximate evaluation of a sorted query stops here; Count then reports -9 and no
            // sorted structures are built.
            if (m_query.m_evaluationPolicy == EvaluationPolicy.APPROXIMATE)
            {
                if (ResultSetType.FilteredAndSorted == m_resultSetType || ResultSetType.SortedNotFiltered == m_resultSetType)
                {
                    queryEvaluation.SetProgressSummaryComplete();

                    LANDETROLog.LogInfo("EVALUATE PHASE 1--");

                    return;
                }
            }

            if (m_query.m_evaluationPolicy == EvaluationPolicy.APPROXIMATE)
            {
                LANDETROLog.LogInfo("EVALUATE PHASE 1**");
            }
            

            LANDETROLog.LogInfo("EVALUATE PHASE 2");

            // load from cache if possible
            if (LoadFromCache(queryEvaluation))
            {
                queryEvaluation.SetProgressSummaryComplete();

                LANDETROLog.LogInfo("EVALUATE PHASE 3");

                return;
            }

            LANDETROLog.LogInfo("EVALUATE PHASE 4");

            // progress parent container - force evaluation speed estimation when it is needed
            DQueryProgressNode queryEvaluLocal  = new DQueryProgressNode(DQueryOperationType.EVALUATE_QUERY_LOCAL, 100, queryEvaluation);

            // relevant steps
            DQueryProgressNode getSingleColumnQueryEval   = null;
            // Each type gets its own progress child, weighted more heavily when a sort has to
            // follow the filter.
            if (ResultSetType.SingleColumnQuery == m_resultSetType)
            {
                int stepCount                   = (null != m_query.m_sort) ? 50 : 10;
                getSingleColumnQueryEval        = new DQueryProgressNode(DQueryOperationType.CACHE_SINGLE_COLUMN_QUERY, stepCount, queryEvaluation);
            }

            DQueryProgressNode sortedQueryEval  = null;
            if (ResultSetType.SortedNotFiltered == m_resultSetType)
            {
                sortedQueryEval                 = new DQueryProgressNode(DQueryOperationType.EVALUATE_SORTED_QUERY, 50, queryEvaluation);
            }

            DQueryProgressNode filteredQueryEval= null;
            if (ResultSetType.FilteredNotSorted == m_resultSetType || ResultSetType.FilteredAndSorted == m_resultSetType)
            {
                int stepsCount                  = (m_query.m_sort != null) ? 1000 : 100;
                filteredQueryEval               = new DQueryProgressNode(DQueryOperationType.EVALUATE_FILTERED_QUERY, stepsCount, queryEvaluation);
            }

            LANDETROLog.LogInfo("EVALUATE PHASE 5");

            // fire the timer (with strategy to calculate estimated time)
            queryEvaluation.Start();

            LANDETROLog.LogInfo("EVALUATE PHASE 6");

            // proceed with
            if (ResultSetType.SortedNotFiltered == m_resultSetType)
            {
                LANDETROLog.LogInfo("EVALUATE PHASE 7");
                sortedQueryEval.Start();
                LANDETROLog.LogInfo("EVALUATE PHASE 8");
                // Sorting without a filter yields only the key order and the unindexed records;
                // pages are later read through the index file.
                m_sortedIDsList                     = m_query.m_sort.Evaluate(m_resultSetType, out m_unindexedRecordIDs, true);
                LANDETROLog.LogInfo("EVALUATE PHASE 9");
                sortedQueryEval.Stop();

                LANDETROLog.LogInfo("EVALUATE PHASE A");
            }
            else
            {
                LANDETROLog.LogInfo("EVALUATE PHASE B");

                FilterExpressionEvaluation evalData = null;
                
                if (ResultSetType.FilteredNotSorted == m_resultSetType || ResultSetType.FilteredAndSorted == m_resultSetType)
                {
                    LANDETROLog.LogInfo("EVALUATE PHASE C");

                    DOperationalResultSet cachedBaseResSet  = null;
                    // Tries the base query's cache; if that fails, cachedBaseResSet stays null and
                    // the full filter is evaluated below.
                    SubqueryCacheLoad(queryEvaluLocal, out cachedBaseResSet);

                    LANDETROLog.LogInfo("EVALUATE PHASE D");

                    if (cachedBaseResSet != null)
                    {
                        // For an unsorted result only the derived condition is evaluated,
                        // restricted to the base query's records.
                        if (ResultSetType.FilteredNotSorted == m_resultSetType)
                        {
                            LANDETROLog.LogInfo("EVALUATE PHASE E");

                            // the derived condition is re-evaluated always
                            m_query.m_derivedCondition.Evaluate(queryEvaluLocal, cachedBaseResSet);

                            LANDETROLog.LogInfo("Subquery {0} was loaded from cache, query {1} will be evaluated by AND with the derived condition.",
                                m_query.BaseQuery.ID, m_query.ID);

                            evalData                = m_query.m_derivedCondition.GetFilterEvaluationData();
                        }

                        // For a sorted result the base records are taken as the filter result
                        // unchanged, with no column number, and the sort is then applied to that
                        // subset.
                        if (ResultSetType.FilteredAndSorted == m_resultSetType)
                        {
                            LANDETROLog.LogInfo("EVALUATE PHASE F");

                            evalData                = new FilterExpressionEvaluation();

                            LANDETROLog.LogInfo("Subquery {0} was loaded from cache, query {1} will be evaluated by applying sort on the subquery result subset.",
                                m_query.BaseQuery.ID, m_query.ID);

                            // return the cached results
                            evalData.evaluationResult   = cachedBaseResSet;
                            evalData.columnNo           = short.MinValue;
                        }

                        if (evalData == null)
                        {
                            LANDETROLog.LogWarning("Subquery {0} was loaded from cache, but query {1} is of unexpected type {2}.",
                                m_query.BaseQuery.ID, m_query.ID, m_resultSetType);
                        }
                    }                    
                }

                LANDETROLog.LogInfo("EVALUATE PHASE G");

                // Reached when there is no usable base cache, or the type matched neither case
                // above.
                if (evalData == null)
                {
                    LANDETROLog.LogInfo("EVALUATE PHASE H");

                    m_query.m_filter.Evaluate(queryEvaluLocal, null);
                    
                    LANDETROLog.LogInfo("EVALUATE PHASE J");

                    evalData                    = m_query.m_filter.GetFilterEvaluationData();
                }

                LANDETROLog.LogInfo("EVALUATE PHASE I");

                // Without evaluation data nothing can be cached, so the object is reset with -2
                // and Empty becomes true.
                if (evalData == null)
                {
                    LANDETROLog.LogInfo("EVALUATE PHASE J");

                    // if the filter evaluation has failed, we cannot improve it by applying sorting
                    Reset(-2);

                    queryEvaluation.Stop();

                    LANDETROLog.LogInfo("EVALUATE PHASE K");
                    queryEvaluation.SetProgressSummaryComplete();

                    return;
                }

                LANDETROLog.LogInfo("EVALUATE PHASE L");

                DOperationalResultSet evalResultSet = evalData.evaluationResult;

                if (ResultSetType.SingleColumnQuery == m_resultSetType)
                {
                    LANDETROLog.LogInfo("EVALUATE PHASE M");
                    getSingleColumnQueryEval.Start();
                    LANDETROLog.LogInfo("EVALUATE PHASE N");
                    // The filter result as a bitfield; a null value fails the evaluation below.
                    BitFieldEx cachedBitfield          = evalResultSet.GetBitFieldData();
                    LANDETROLog.LogInfo("EVALUATE PHASE O");
                    bool success                       = false;
                    // The bitfield is saved before the key list is built, so the file is available
                    // to base query lookups. If saving fails, or there is no bitfield, the
                    // evaluation fails as a whole.
                    if(null != cachedBitfield && cachedBitfield.SaveToFile(m_query.Table.GetQueryCacheBitFieldFileName(m_query.ID))) {
                        LANDETROLog.LogInfo("EVALUATE PHASE P");

                        m_cachedMultipliedIDsList       = evalResultSet.GetMultipliedKeys(m_query.m_sort,
                            (uint)evalData.columnNo, out m_unindexedRecordIDs);

                        success                         = (m_cachedMultipliedIDsList != null);
                    }

                    getSingleColumnQueryEval.Stop();

                    if (!success)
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

                    // The filter result bitfield becomes the in-memory cache directly and is also
                    // saved, so a later LoadFromCache can read it.
                    m_cachedSingleFlatColumnQueryIDs = evalResultSet.GetBitFieldData();

                    bool success = false;
                    if (m_cachedSingleFlatColumnQueryIDs != null)
                    {
                        LANDETROLog.LogInfo("EVALUATE PHASE T_");

                        success = m_cachedSingleFlatColumnQueryIDs.SaveToFile(m_query.Table.GetQueryCacheBitFieldFileName(m_query.ID));
                    }

                    if (!success)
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

                if (ResultSetType.FilteredNotSorted == m_resultSetType || ResultSetType.FilteredAndSorted == m_resultSetType)
                {
                    // to assist index3 file when storing filtered and sorted values, initialize parameter defining the usual data reserved ratio
                    int numberValuesSort        = ((null != m_query.m_sort) ? m_query.Table.Columns[m_query.m_sort.ColumnNo].ValuesCount : -1);
                    LANDETROLog.LogInfo("EVALUATE PHASE X");

                    // do the evaluation and save result in relevant data structures
                    DQueryProgressNode converToResEval  = new DQueryProgressNode(DQueryOperationType.CACHE_FILTER_DATA, 
                        (evalResultSet.IsBitField ? 1 : 1000), filteredQueryEval);

                    DQueryProgressNode prepareFilteredEval = null;
                    DQueryProgressNode completeEvalWhenSorted = null;
                    // optimise large files with optimised sort
                    if (m_query.m_sort == null)
                    {
                        prepareFilteredEval = new DQueryProgressNode(DQueryOperationType.CACHE_TO_STREAM, 1000, filteredQueryEval);
                    }
                    else
                    {
                        completeEvalWhenSorted          = new DQueryProgressNode(DQueryOperationType.CACHE_TO_INDEX3, 3000, filteredQueryEval);
                    }

                    // Count is read only after the conversion into operational form.
                    evalResultSet.ToOperational(converToResEval);
                    long filteredCount  = evalResultSet.Count;
                    
                    bool success;

                    // Creates the stream or Index3 files. It fails, for instance, when leftover
                    // files exist, and then nothing is written and m_count stays as it was.
                    success             = LoadCacheStructuresByQueryType(true, filteredCount, numberValuesSort, null);

                    if (success)
                    {
                        LANDETROLog.LogInfo("EVALUATE PHASE Y");

                        List<uint> sortedIdsList    = null;
                        // proceed to sort (if any) and serialze
                        if (m_query.m_sort != null)
                        {
                            LANDETROLog.LogInfo("EVALUATE PHASE Z");

                            // The replacement happens while the old list's lock is held, so a
                            // reader already copying that list finishes before it is swapped.
                            if (m_sortedIDsList != null)
                            {
                                LANDETROLog.LogInfo("EVALUATE PHASE 10");
                                lock (m_sortedIDsList)
                                {
                                    LANDETROLog.LogInfo("EVALUATE PHASE 11");
                                    m_sortedIDsList         = m_query.m_sort.Evaluate(m_resultSetType, out m_unindexedRecordIDs, true);
                                }
                            }
                            else
                            {
                                LANDETROLog.LogInfo("EVALUATE PHASE 12");
                                m_sortedIDsList         = m_query.m_sort.Evaluate(m_resultSetType, out m_unindexedRecordIDs, true);

                            }

                            // The copy passed to ToIndex3Stream cannot change if m_sortedIDsList
                            // is replaced meanwhile.
                            lock (m_sortedIDsList)
                            {
                                // lock again for the copy
                            sortedIdsList           = new List<uint>(m_sortedIDsList);
                            }

                            LANDETROLog.LogInfo("EVALUATE PHASE 13");
                        }

                        // serialize temporary result
                        {
                            // Writes to disk when unsorted or when more than 4096 records must be
                            // sorted; smaller sorted results are sorted in memory. For example,
                            // 3000 sorted matches go through MemorySortToIndex3Cache and 5000
                            // through ToIndex3Stream.
                            if (m_query.m_sort == null || filteredCount > 4096)
                            {
                                if (m_query.m_sort == null)
                                {
                                    // While the stream is being filled, this bitfield answers page
                                    // requests in its place, and it is saved as the query's
                                    // bitfield file for later base query use.
                                    m_tempResWhileFillingStream             = evalResultSet.GetBitFieldData();

                                    bool success2                   = false;

                                    if (m_tempResWhileFillingStream != null)
                                    {
                                        success2                        = m_tempResWhileFillingStream.SaveToFile(
                                            m_query.Table.GetQueryCacheBitFieldFileName(m_query.ID));
                                    }

                                    if (success2)
                                    {
                                        // The count is set before filling, so paging through the
                                        // bitfield works during the write.
                                        m_count                         = filteredCount;

                                        LANDETROLog.LogInfo("Query {0} - ToLinearStream. Record count is {1}.", m_query.ID, filteredCount);

                                        evalResultSet.ToLinearStream(m_recIDsStream, prepareFilteredEval);
                                        // Once the stream is complete, reads switch back to it.
                                        m_tempResWhileFillingStream     = null;
                                    }
                                    else
                                    {
                                        // fail
                                        LANDETROLog.LogWarning("Failure when saving cache files for filtered, not sorted, query.");

                                        // Failing to save the bitfield abandons the whole
                                        // evaluation.
                                        Reset(-2);
                                        queryEvaluation.Stop();
                                        return;
                                    }
                                }
                                else
                                {                
                                    LANDETROLog.LogInfo("Query {0} - ToIndex3Stream. Record count is {1}.", m_query.ID, filteredCount);

                                    evalResultSet.ToIndex3Stream(m_filterAndSortCache, sortedIdsList, completeEvalWhenSorted);
                                    m_count                         = filteredCount;
                                }

                            }
                            else
                            {
                                // using this method, m_sort is != null - note that calling with filteredCount != 0 can be used to initialize the size of result array
                                LANDETROLog.LogInfo("Query {0} evaluation will be completed by in memory sort. Record count is {1}.", m_query.ID, filteredCount);

                                evalResultSet.MemorySortToIndex3Cache(m_query.m_sort, m_filterAndSortCache, completeEvalWhenSorted);
                                m_count                     = filteredCount;
                            }

                            LANDETROLog.LogInfo("EVALUATE PHASE 14");

                            evalResultSet                   = null; //  memory cleanup

                            m_serializedResults             = true;  // indicate that the results should remain on disk (in cache)
                        }
                    }

                    LANDETROLog.LogInfo("EVALUATE PHASE 15");
                }

                LANDETROLog.LogInfo("EVALUATE PHASE 16");
            }

            LANDETROLog.LogInfo("EVALUATE PHASE 17");

            // Sort progress is reported complete for every sorted type that reaches this point,
            // including SingleColumnQuery with a sort.
            if (m_query.m_sort != null)
            {
                queryEvaluation.SetSortColumnEvaluation(1);
            }

            LANDETROLog.LogInfo("EVALUATE PHASE 18");

            // Records the row count this evaluation covered, as exposed by
            // TableRecordCountWhenLastCached.
            m_tableRecordCountWhenLastCached    = m_query.Table.RowCount;

            LANDETROLog.LogInfo("EVALUATE PHASE 19");

            queryEvaluation.Stop();

            LANDETROLog.LogInfo("EVALUATE PHASE 1A");
        }

        /// <summary>
        /// Classifies the query and stores the result in m_resultSetType. Filter and sort give
        /// FilteredAndSorted, filter only gives FilteredNotSorted, sort only gives
        /// SortedNotFiltered and neither gives FullTable. A filter on an indexed column, with no
        /// sort or a sort on that same column, narrows this to SingleColumnQuery, and to
        /// SingleFlatColumn when that column is flat.
        /// </summary>
        private ResultSetType DetermineQueryType(DQueryProgressNode detQueryTypeProgress)
        {
            if (m_query.m_filter != null)
            {
                if (m_query.m_sort != null)
                {
                    m_resultSetType                 = ResultSetType.FilteredAndSorted;

                }
                else
                {
                    m_resultSetType                 = ResultSetType.FilteredNotSorted;
                }

                // Preparing the filter is what yields the evaluation data, including the column it
                // filters on.
                m_query.m_filter.Prepare(detQueryTypeProgress);

                FilterExpressionEvaluation evalData = m_query.m_filter.GetFilterEvaluationData();

                if (evalData == null)
                {
                    // A filter that cannot be prepared leaves the object reset with -9 and the
                    // type Invalid.
                    Reset(-9);
                    return ResultSetType.Invalid;
                }

                if ((m_query.Table.Columns).HasIndex(evalData.columnNo))
                {
                    // Example: a filter on indexed column 3 sorted by column 3 gives
                    // SingleColumnQuery; sorted by column 5 it stays FilteredAndSorted.
                    if (m_query.m_sort == null  ||  m_query.m_sort != null && m_query.m_sort.ColumnNo == evalData.columnNo)
                    {
                        m_resultSetType             = ResultSetType.SingleColumnQuery;
                    }
                }

                if (ResultSetType.SingleColumnQuery == m_resultSetType  &&
                    m_query.Table.Info.Columns[evalData.columnNo].IsFlat)
                {
                    m_resultSetType             = ResultSetType.SingleFlatColumn;                    
                }
                
            }
            else if (m_query.m_sort != null)
            {
                m_resultSetType                     = ResultSetType.SortedNotFiltered;
            }
            else
            {
                m_resultSetType                     = ResultSetType.FullTable;
            }

            if (m_query.m_sort != null)
            {
                detQueryTypeProgress.SetSortColumnEvaluation(0);
            }

            return m_resultSetType;
        }
        
        // public interface
        public bool SerializedResults
        {
            get
            {
                return m_serializedResults;
            }
        }

        /// <summary>
        /// Negative while unevaluated, closed or failed, using the same codes as m_count.
        /// </summary>
        public long TableRecordCountWhenLastCached
        {
            get
            {
                return m_tableRecordCountWhenLastCached;
            }
        }

        public ResultSetType ResultType
        {
            get
            {
                return m_resultSetType;
            }
        }

        /// <summary>
        /// Returns the number of results for the type, or a negative status. -9 means the
        /// approximate policy left a sorted or invalid query unevaluated. -1 or -2 mean the single
        /// column structures are missing, and -2 also covers an invalid type. For the filtered
        /// types m_count may itself hold a status code.
        /// </summary>
        public long Count
        {
            get
            {
                if (m_query.m_evaluationPolicy == EvaluationPolicy.APPROXIMATE   &&
                        ResultSetType.FilteredNotSorted != m_resultSetType  &&
                        ResultSetType.SingleColumnQuery != m_resultSetType  &&
                        ResultSetType.SingleFlatColumn  != m_resultSetType  &&
                        ResultSetType.FullTable         != m_resultSetType)
                {
                    return -9;
                }
   
                if (ResultSetType.FilteredAndSorted == m_resultSetType  ||  ResultSetType.FilteredNotSorted == m_resultSetType)
                {
                    return m_count;
                }

                if (ResultSetType.FullTable == m_resultSetType  ||  ResultSetType.SortedNotFiltered == m_resultSetType)
                {
                    return m_query.Table.RowCount;
                }
                
                if (ResultSetType.SingleColumnQuery == m_resultSetType)
                {
                    if (m_cachedMultipliedIDsList != null)
                    {
                        // SingleColumnQuery holds no stored count: it is summed from each key's
                        // record count in the index file plus the unindexed records, so the value
                        // follows later index changes. A key the index cannot count makes the
                        // whole result -2.
                        long totalCount         = 0;
                        long desc               = 0;
                        lock (m_query.Table.IndexFile)
                        {
                            foreach (uint key in m_cachedMultipliedIDsList)
                            {
                                desc = 0;
                                if (false == m_query.Table.IndexFile.GetRecordsCountForKey(key, out desc))
                                {
                                    return -2;
                                }

                                totalCount      += desc;
                            }
                        }

                        if (m_unindexedRecordIDs != null)
                        {
                            totalCount           += m_unindexedRecordIDs.Count;
                        }

                        return totalCount;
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
                else
                {
                    return -2;
                }

            }
        }

        /// <summary>
        /// Returns the record ids at result positions first through last inclusive, in result
        /// order, or null for an invalid type or range. The range is checked against Count, so a
        /// negative count rejects every request.
        /// </summary>
        public List<long> GetRecordIDs(long first, long last)
        {
            if (m_resultSetType == DLibCommon.Query.ResultSetType.Invalid)
            {
                return null;
            }

            long totalResultsCount      = Count;

            if (first > last  ||  first < 0 || last >= totalResultsCount)
            {
                LANDETROLog.LogWarning("Cannot get records from {0} to {1}. Total available records count is {2}.",
                    first, last, totalResultsCount);
                return null;
            }

            // Every type-specific reader runs under the table's lock, in addition to the locks
            // each one takes on its own structure.
            lock (m_query.Table)
            {
                LANDETROLog.LogInfo("GetRecordIDs: Query type {0}.", m_resultSetType.ToString());

                if (ResultSetType.FilteredNotSorted == m_resultSetType)
                {
                    return GetRecordIDsFromFilterNotSortedCache(first, last);
                }
                else if (ResultSetType.FilteredAndSorted == m_resultSetType)
                {
                    return GetRecordIDsFromFilterAndSortedCache(first, last);
                }
                else if (ResultSetType.FullTable == m_resultSetType)
                {
                    return GetRecordIDsForFullTable(first, last);
                }
                else if (ResultSetType.SortedNotFiltered == m_resultSetType)
                {
                    return GetRecordIDsForSortedUnfiltered(first, last);
                }
                else if (ResultSetType.SingleColumnQuery == m_resultSetType)
                {
                    return GetRecordIDsForSingleKeyQuery(first, last);
                }
                else if (ResultSetType.SingleFlatColumn == m_resultSetType)
                {
                    // Bit positions are row ids divided by PseudoRowSize, so the size is passed to
                    // turn them back into record ids.
                    lock (m_cachedSingleFlatColumnQueryIDs)
                    {
                        return m_cachedSingleFlatColumnQueryIDs.GetIntervalValuesMultiplied(first, last,
                            m_query.Table.PseudoRowSize);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Full table positions map directly to record ids: position i is record i * PseudoRowSize,
        /// so with a size of 16, positions 2 to 4 give 32, 48 and 64.
        /// </summary>
        private List<long> GetRecordIDsForFullTable(long first, long last)
        {
            int pseudoRowId                 = m_query.Table.PseudoRowSize;
            int n                           = (int)(last - first + 1);
            List<long> list                 = new List<long>(n);

            for (long i = first; i <= last; i++)
            {
                list.Add(i * pseudoRowId);
            }

            return list;
        }

        /// <summary>
        /// Pages through the key list built by evaluation; the index file resolves positions to
        /// record ids and takes the unindexed records into account.
        /// </summary>
        private List<long> GetRecordIDsForSingleKeyQuery(long first, long last)
        {
            if (null == m_cachedMultipliedIDsList)
            {
                return null;
            }

            List<long> desc                 = null;

            lock (m_query.Table.IndexFile)
            {
                desc                        = m_query.Table.IndexFile.GetRecordsForKeyList(first, last, m_cachedMultipliedIDsList,
                    m_unindexedRecordIDs, m_query.Table.PseudoRowSize);
            }

            return desc;
        }

        /// <summary>
        /// Same index file lookup as the single key case, using the sort's key list; the logging
        /// records which inputs are missing.
        /// </summary>
        private List<long> GetRecordIDsForSortedUnfiltered(long first, long last)
        {
            if (null == m_query.m_sort)
            {
                return null;
            }

            List<long> desc                 = null;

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

                desc                        = m_query.Table.IndexFile.GetRecordsForKeyList(first, last, m_sortedIDsList,
                    m_unindexedRecordIDs, m_query.Table.PseudoRowSize);
            }

            return desc;
        }

        /// <summary>
        /// Reads pages from the Index3 cache in sorted key order. The key list is copied under its
        /// lock so the shared list is not extended. Record ids are stored as they are, so the
        /// multiplier is 1 and null is passed for unindexed records.
        /// </summary>
        private List<long> GetRecordIDsFromFilterAndSortedCache(long first, long last)
        {
            if (null == m_filterAndSortCache  ||  null == m_sortedIDsList)
            {
                return null;
            }

            List<uint> keyValues            = null;

            // the full table key 0xfffffffe is always at the list end
            lock (m_sortedIDsList)
            {
                keyValues                   = new List<uint>(m_sortedIDsList);
                keyValues.Add(0xFFFFFFFEu);
            }

            List<long> desc                 = null;

            if (m_filterAndSortCache != null)
            {
                lock (m_filterAndSortCache)
                {
                    desc                        = m_filterAndSortCache.GetRecordsForKeyList(first, last, keyValues, null, 1);                    
                }
            }

            return desc;
        }

        /// <summary>
        /// Pages through the five-byte stream; while the stream is still being filled after
        /// evaluation, the bitfield saved for it answers instead.
        /// </summary>
        private List<long> GetRecordIDsFromFilterNotSortedCache(long first, long last)
        {
            if (null != m_tempResWhileFillingStream)
            {
                BitFieldEx tempBitField          = m_tempResWhileFillingStream;
                if (tempBitField != null)
                {
                    List<long> res              = tempBitField.GetIntervalValuesMultiplied(first, last,
                        m_query.Table.PseudoRowSize);
                    return res;
                }
            }

            // by default, return results from stream (compressed file)
            if (null == m_recIDsStream)
            {
                return null;
            }

            // Example: first 2 and last 4 read 15 bytes starting at offset 10.
            int n                           = (int)(last - first + 1);
            List<long> list                 = new List<long>(n);

            int byteSize                    = n * 5;
            byte[] buffer                   = new byte[byteSize];

            lock (m_recIDsStream)
            {
                try
                {
                    m_recIDsStream.Seek(first * 5, SeekOrigin.Begin);
                    int read                        = m_recIDsStream.Read(buffer, 0, byteSize);

                    // A short read means the range runs past the written data, which returns null
                    // rather than a partial page.
                    if (read < byteSize)
                    {   
                        LANDETROLog.LogWarning("GetRecordIDsFromCache: Required {0} bytes, read {1}.", byteSize, read);

                        return null;
                    }
                }
                catch (Exception ex)
                {
                    LANDETROLog.LogError(ex.ToString());
                    return null;
                }
            }


            // Rebuilds each id from its five little-endian bytes, the reverse of
            // AppendChunkToFilterNotSortedQueryCache: bytes 2C 01 00 00 00 give 300.
            for (int i = 0; i < n; i++)
            {
                long id                         = 0;                

                for (int j = 0; j < 5; j++)
                {
                    byte crtByte                    = buffer[i * 5 + j];

                    id                              += ((long)crtByte << (j * 8));
                }

                list.Add(id);
            }

            return list;
        }
    }
}
