using DLibCommon;
using DLibCommon.Query;
using Filtering;
using Logger;
using MiscUtils.String;
using MiscUtils.XML;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml.Serialization;

namespace DLib.v2.Query
{
    ///<summary>
    /// This class encapsulates both borwseable results and Query Condition.
    /// Note that Query condition contains unserializable references to DColumn and DTable
    /// Query must be recompiled after serialization to contain [DColumn][Table] references (
    /// see comments at class Query definition for condition fields that contain [DColumn] and [Table] references)
    ///</summary> 
    [Serializable]
    public class DQuery
    {
        /*
         * All fields declared below are not nonserializable because line enumeration from client side should be 
         * stored to be restored after enturpise server is restarted.
         */
        public List<FilterLine>	m_filterLines		           = null;
        public FilterExpressionTree m_filter                   = null;                 //Query condition itself. Stores markers for eval() which marks like and equals (string regexp operations) so on.
        public DSorter             m_sort                      = null;                 //Query sorter itself. Stores line marker for sorting.
        public long                m_lastTableCountWhenCached;                         //Used to determine if cache should be recached
        public EvaluationPolicy    m_evaluationPolicy;
                                                                                        //Determines in which direction
        public DateTime            m_queryCreationTime;                                //Used to determine LRU policy for base table caching
        public string              m_internalID                = null;                 //internelID on SD side for console usage
        public ResultSetType       m_resultSetType             = ResultSetType.Invalid;//Says how many cache files with what type will be requred for persistence. Not required in client end.

        
        public string m_baseQueryID;                                                    //Base query id for cases when whis query uses results caches from quiery with smaller conditoin
                                                                                        //of the same kind : c1, (1 & c1) / (c1 & c2), (1 & c1 & c2)
                                                                                        //changes outcome of the code in SearchFilterUnsortedBaseQuery and EvaluateInternal
        public FilterExpressionTree m_derivedCondition = null;                  //Derived query condition  when whis query uses results caches from sorted query with smaller conditoin
                                                                                        //of the same kind : c1, (1 & c1) / (c1 & c2), (1 & c1 & c2)
                                                                                        //changes outcome of the code in SearchFilterUnsortedBaseQuery and EvaluateInternal

        public int m_internalErrorCode = 0;                                     //An internal error

        #region Members used not for serialization through transport channel           
        /*
         * ALL FIELDS DECLARED BELOW SHOULD BE NONSERIALIZABLE THROUGH TRA.
         * THESE FIELDS EITHER CANNOT BE SERIALIZED IN PRINCIPLE OR MAKE NO SENSE.
         * THESE FIELDS SHOULD RESURRECT THEIR EXACT VALUES AFTER CORRESPONDING LINES, SORT AND CONDITION
         * BEEN RECOMPILED AFTER SERIALIZATION.
         */
        //We will support 2 ways of caching :S(serialized on disk), D(disk collection that is mapped in RAM)
        [NonSerialized]
        private DQuery m_baseQuery            = null; //Results of base query are used if they exist
        [NonSerialized]                               //to instantaneously (w/o writing and reading from disk)
        private DQueryProgressNode m_queryProgress   = null; //RQC queue objects allocates these for each client.

        [NonSerialized]
        private DBrowsableResultSet m_browseableResult=null; //Temproraly stores results of the query for clients to browse results.
        
        [NonSerialized]
        private DTable m_table                = null; //Links to table. Cannot be serialized in principle
        [NonSerialized]
        private String m_queryID              = null; //Calculated from condition, sort id and DTable name from which results are requested

        //computation thread handler
        [NonSerialized]
        private Thread m_evaluationThread     = null;

        [NonSerialized]
        private int m_enlistedClientsCount    = 0;
        [NonSerialized]
        private int m_stopRequestsCount       = 0;
        #endregion

        #region Constructors and destructor
        /*
         * Resets all data structures to default values.
         */
        private void Reset(int internalErrorCode=0)
        {
            m_filterLines                  = null;
            m_filter                       = null;
            m_sort                         = null;

            m_browseableResult             = new DBrowsableResultSet();
            m_table                        = null;
            // An empty ID, not null, is what HasValidCacheFiles treats as missing.
            m_queryID                      = "";

            m_lastTableCountWhenCached     = -1;
            // The progress node and result set are always allocated here, so evaluation and
            // progress queries find them non-null after construction.
            m_queryProgress                = new DQueryProgressNode(DQueryOperationType.DOPERATION_TOTAL, 1, null);
            m_evaluationThread             = null;
            m_enlistedClientsCount         = 0;
            m_stopRequestsCount            = 0;

            m_resultSetType                = ResultSetType.Invalid;
            m_baseQueryID                  = "";
            m_derivedCondition             = null;
            m_baseQuery                    = null;

            //Tackle internal error
            m_internalErrorCode            = internalErrorCode;
        }

        public List<string> GetFieldNames()
        {
            List<string> names = new List<string>();

            if(m_filterLines != null)
            {
                foreach(var line in m_filterLines)
                {
                    names.Add(line.FieldName);
                }
            }
            return names;
        }

        public DQuery()                                                                    
        {
            Reset();
        }

        /*
         * Compiles filter and sorter
         * Returns errorCode
         */
        public int Compile()
        {
            int errorCode = 0;
            if (m_sort != null)
            {
                // The sorter is compiled first, and its error is returned without compiling the
                // filter.
                if ((errorCode = m_sort.Compile()) != 0)
                {
                    return errorCode;
                }
            }
            if (m_filter != null)
            {
                errorCode = m_filter.Compile();
            }
            return errorCode;
        }

        private void TransformFilterLinesToAddDeletion(QueryCompileMode queryCompileMode)
        {
            /**
            * Table might have deletion capability but it does not matter
            * if we are in BYPASSING DELETIONS compile mode.
            **/
            if (m_table.IsDeletionEnabled() && queryCompileMode != QueryCompileMode.BYPASSING_DELETIONS)
            {
                FilterLine filterLine = new FilterLine();
                filterLine.FieldName = "is deleted";
                filterLine.FieldOperator = FieldOperator.E_EQUALS;
                filterLine.FieldType = FieldType.INT;
                // SHOWING_ONLY_DELETED selects rows with the flag 1. Every other mode except
                // BYPASSING_DELETIONS selects 0.
                filterLine.StringValue = QueryCompileMode.SHOWING_ONLY_DELETED == queryCompileMode ? "1" : "0";

                bool filterLineInitialized = false;

                ///
                ///This is deletion capability stage. Server ignores everything that came form SD and decides what to do itselves.
                ///Transform lines like this
                ///colname1 operator1 value1 & colname2 operator2 value2
                ///into this
                ///colname1 operator1 value1 && colname2 operator2 value2 && is_deleted == 0
                ///or this
                ///(colname1 operator1 value1 && colname2 operator2 value2) || (colname3 operator2 value2)
                ///into this
                ///(colname1 operator1 value1 && colname2 operator2 value2 || colname3 operator2 value2) && is_deleted == 0

                if (null != m_filterLines && m_filterLines.Count > 0)
                {
                    // If the last line is already an INT "is deleted" line, the client's deletion
                    // condition is kept and none is added. Otherwise the whole existing expression
                    // is bracketed and ANDed with the new line.
                    FilterLine lastLine = m_filterLines[m_filterLines.Count - 1];
                    filterLineInitialized = lastLine.FieldName == filterLine.FieldName && lastLine.FieldType == filterLine.FieldType;
                    if (!filterLineInitialized)
                    {
                        m_filterLines[0].OpenedBracketsCount += 1;
                        lastLine.ClosedBracketsCount += 1;
                        lastLine.LineLinkOperator = LineLinkOperator.E_AND_EXPRRESSIONS;
                    }
                }
                else
                {
                    // With no client lines, the deletion test becomes the only filter line.
                    m_filterLines = new List<FilterLine>(1);
                }

                ///
                /// If client already specified deletion condition another deletion condition will not be added.
                /// It assumed that client will do it correctly.
                /// 
                if (!filterLineInitialized)
                {
                    m_filterLines.Add(filterLine);
                }
            }
        }

        public DQuery(DLibCommon.Interfaces.IDTable iTable,
            List<FilterLine> filterLines,
            DSorter sort,
            EvaluationPolicy evaluationPolicy,
            QueryCompileMode queryCompileMode = QueryCompileMode.DEFAULT)
        {
            // Without a table the query stays in its reset state with error -8.
            if (null == iTable)
            {
                Reset(-8);
                return;
            }
            Reset(0);
            m_table = iTable as DTable;
            m_sort = sort;

            // A sorter bound to a different table makes the query invalid. Reset(-8) drops the
            // table and the sorter again.
            if (null != m_sort
                &&
                m_sort.Table.Name != m_table.Name)
            {
                Reset(-8);
                return;
            }

            // Lines are cloned because retyping and the deletion transform modify them in place.
            // The caller's list must stay unchanged.
            m_filterLines = filterLines == null ? null : Filter.CloneLines(filterLines);
            AdjustFilterLinesTypeToDLib();

            // The deletion line is added after retyping, so its INT type is not re-checked against
            // the table schema.
            TransformFilterLinesToAddDeletion(queryCompileMode);

            // The expression tree is built from the transformed lines and may set
            // m_internalErrorCode. A null tree means there is no filter.
            m_filter = FilterUtils.ExpressionTreeFromLines(m_filterLines, m_table, out m_internalErrorCode);
            if (null != m_filter)
            {
                m_filter.Table = m_table;
            }
            m_evaluationPolicy = evaluationPolicy;

            //On Java client, some magic must be done to convert unixtimestamp to DateTime struct
            //On C# client such trivial coercion is done automatically
            m_queryCreationTime = DateTime.UtcNow;

            //eval+sort(query,abc)->[ID_server, query, abc, table]
            m_internalID = System.Guid.NewGuid().ToString();

        }

        private void AdjustFilterLinesTypeToDLib()
        {
            if (m_filterLines != null)
            {
                var tableInfo = m_table.Info;
                foreach(var filterLine in m_filterLines)
                {
                    if (tableInfo.HasCol(filterLine.FieldName))
                    {
                        var colNo = tableInfo.GetColNoByName(filterLine.FieldName);
                        var colInfo = tableInfo.Columns[colNo];
                        var colType = colInfo.Type;
                        var colSubType = colInfo.SubType;
                        bool shouldRetype = false;
                        switch (filterLine.FieldType)
                        {
                            case FieldType.UNINITIALIZED:
                                // An uninitialized type is logged but never retyped, because
                                // shouldRetype stays false.
                                LANDETROLog.LogError("Uninitialized type in query filter lines. Column name {0}.", filterLine.FieldName);
                                break;
                            case FieldType.INT:
                                shouldRetype = !colType.IsInteger();
                                break;
                            case FieldType.DOUBLE:
                                shouldRetype = !colType.IsReal();
                                break;
                            case FieldType.STRING:
                                shouldRetype = TypeCode.String != colType;
                                break;
                            case FieldType.DATE:
                                // DATE, TIME and TIMESTAMP also require the matching DateTime
                                // subtype, so a date line against a time column is retyped.
                                shouldRetype = TypeCode.DateTime == colType ? SubTypeCode.COL_SUBTYPE_DATE != colSubType : true;
                                break;
                            case FieldType.TIME:
                                shouldRetype = TypeCode.DateTime == colType ? SubTypeCode.COL_SUBTYPE_TIME != colSubType : true;
                                break;
                            case FieldType.TIMESTAMP:
                                shouldRetype = TypeCode.DateTime == colType ? SubTypeCode.COL_SUBTYPE_BIGTIME != colSubType : true;
                                break;
                        }
                        if(shouldRetype)
                        {
                            LANDETROLog.LogWarning(
                                "Column {0} has type {1} in request, but has type {2} (with subtype {3}) in DLib. Forced type change.",
                                filterLine.FieldName,
                                filterLine.FieldType.ToString(),
                                colType.ToString(),
                                colSubType.ToString());
                            // The request type is overridden by the column's own type. A column
                            // missing from the table is only logged and left untyped.
                            filterLine.FieldType = colType.ToCRMIType(colSubType);
                        }
                        
                    }
                    else
                    {
                        LANDETROLog.LogWarning("Column {0} does not exist prior to query compilation.", filterLine.FieldName);
                    }
                }
                
            }
        }

        ///
        ///We try to support base queries that differ from current queries on last filter operator.
        ///E.g. we like to check if base query Q has greater result set by one row or is the base one
        ///for the query Q & newCondition
        ///
        public void SearchPartialFilterQuery(Dictionary<string, DQuery> queryList)
        {
            if (0 == queryList.Count)
            {
                return;
            }

            if (null != m_sort)
            {
                return;
            }

            if (null == m_filter)
            {
                return;
            }

            if (LineLinkOperator.E_AND_EXPRRESSIONS != m_filter.m_expressionType)
            {
                return;
            }

            // Only an AND of at least two subexpressions can be split into a base condition plus
            // one trailing single condition. Example: (c1 & c2) yields base c1 and derived c2.
            if (2 > m_filter.m_subExpressions.Count)
            {
                return;
            }

            var derivedCondition = m_filter.m_subExpressions[m_filter.m_subExpressions.Count - 1];
            // The trailing part must be a single line. Nested groups are not split off as the
            // derived condition.
            if (LineLinkOperator.E_SINGLE != derivedCondition.m_expressionType)
            {
                return;
            }

            // Works on a partial deep copy so that removing the last subexpression leaves this
            // query's own filter intact.
            FilterExpressionTree baseQueryCondition = m_filter.PartialDeepCopy();
            baseQueryCondition.m_subExpressions.RemoveAt(m_filter.m_subExpressions.Count - 1);

            DQuery candidateBaseQuery = null;
            DFilterExpressionTreeComparer comparer = new DFilterExpressionTreeComparer();
            // Takes the first unsorted candidate whose filter compares equal to the base
            // condition. Dictionary order decides the winner when several match.
            foreach (var queryID_to_query in queryList)
            {
                var query = queryID_to_query.Value;
                if (null != query.m_sort)
                {
                    continue;
                }
                if (null == query.m_filter)
                {
                    continue;
                }
                if (0 == comparer.Compare(query.m_filter, baseQueryCondition))
                {
                    candidateBaseQuery = query;
                    break;
                }
            }

            if (null != candidateBaseQuery)
            {
                m_baseQueryID = candidateBaseQuery.ID;
                m_baseQuery = candidateBaseQuery;
                m_derivedCondition = derivedCondition;
                LANDETROLog.LogInfo("Query {0} was detected as subquery for the current query {1}.", m_baseQueryID, ID);
            }
        }

        //We also want for the query to find any query results of which it depends on. 
        //Such query would have filter part.
        //In process of query evaluation optimization knowledge about them will
        //be used. This case refers to the query checking if base query results are cached and 
        //if it is found switches the "base search" node in B&B tree instead of going deaper all
        //the way down to the main tree node
        public void SearchFilterUnsortedBaseQuery(Dictionary<string, DQuery> queryList)
        {
            if (0 == queryList.Count)
            {
                return;
            }

            if (null == m_sort)
            {
                //This code is executed only for sorted queries
                //Otherwise there is huge probaility that server implements not the smart one
                //but the client. Client has no knowledge that there an unsorted base query.
                return;
            }

            if (null == m_filter)
            {
                //If base query is that of no filter at all then there is no point in searching for further
                //filtered derivatives
                return;
            }

            DQuery candidateBaseQuery = null;
            DFilterExpressionTreeComparer comparer = new DFilterExpressionTreeComparer();
            foreach (var queryID_to_query in queryList)
            {
                var query = queryID_to_query.Value;
                if (null != query.m_sort)
                {
                    continue;
                }
                if (null == query.m_filter)
                {
                    continue;
                }
                // A sorted query reuses an unsorted query with an identical filter.
                // m_derivedCondition is cleared because no extra condition is applied on top of
                // it.
                if (0 == comparer.Compare(query.m_filter, m_filter))
                {
                    candidateBaseQuery = query;
                    break;
                }
            }

            if (null != candidateBaseQuery)
            {
                m_baseQueryID = candidateBaseQuery.ID;
                m_baseQuery = candidateBaseQuery;
                m_derivedCondition = null;
                LANDETROLog.LogInfo("Query {0} was detected as the unfiltered part of the current query {1}.", m_baseQueryID, ID);
            }
        }

        [XmlIgnore]
        internal bool HasBaseQuery
        {
            get
            {
                return null != m_baseQuery;
            }
        }
        [XmlIgnore]
        internal bool HasSort
        {
            get
            {
                return null != m_sort;
            }
        }
        internal void SetBaseQuery(DQuery prmBaseQuery)
        {
            m_baseQuery = prmBaseQuery;
        }


        /*
         * Allows server to delete cache to free up space when no base query exists
         * Returns 0 on success, -1 when evaluation is in progress.
         */
        public int DeleteCache()
        {
            if (null != m_queryProgress)
            {
                // The cache is never cleared while evaluation is running. In that case -1 is
                // returned and nothing changes.
                if (DQueryOperationExecutionStatus.DOPERATION_EXECUTION_STATUS_IN_PROGRESS == m_queryProgress.m_executionStatus)
                {
                    return -1;
                }
                m_queryProgress.ResetNode("");
            }
            if (null != m_browseableResult && !m_browseableResult.Empty)
            {
                m_browseableResult.ClearCache(-1);
            }
            // -1 marks the query as not cached, the same value Reset uses.
            m_lastTableCountWhenCached = -1;
            return 0;
        }
        #endregion

        #region table methods
        [XmlIgnore]
        public DTable Table
        {
            get
            {
                return m_table;
            }
            set
            {
                m_table = value;
                // The filter and sorter hold their own table reference and must follow the query's
                // table. This setter relinks them after deserialization.
                if (m_filter != null)
                {
                    m_filter.Table = value;
                }
                if(m_sort != null)
                {
                    m_sort.Table = value;
                }
            }
        }
        #endregion

        #region query ids methods

        [XmlIgnore]
        public string ID
        {
            get
            {
                // Null is mapped to an empty string, so callers never see a null ID.
                if (null == m_queryID)
                {
                    m_queryID = "";
                }
                return m_queryID;
            }
            set
            {
                m_queryID = value;
                if (null == m_queryID)
                {
                    m_queryID = "";
                }
            }
        }
        #endregion 

        #region base queries methods

        [XmlIgnore]
        public DBrowsableResultSet BaseQueryBrowsableResultSet
        {
            get
            {
                // Returns the base query's results only once they are populated. A base query that
                // has not been evaluated yet counts as absent.
                if (null != m_baseQuery
                            &&
                    null != m_baseQuery.m_browseableResult
                            &&
                    !m_baseQuery.m_browseableResult.Empty)
                {
                    return m_baseQuery.m_browseableResult;
                }
                else
                {
                    return null;
                }
            }
        }
        [XmlIgnore]
        public DQuery BaseQuery
        {
            get
            {
                return m_baseQuery;
            }
        }
        #endregion

        #region query progress methods
        /**
         * Thread method. Gets current operation progress.
         * currentlyRunningBranchSummary is the currently running branch.    
         */
        public void GetCurrentOperationProgress(out List<DQueryProgressNodeSummary> currentlyRunningBranchSummary)
        {
            currentlyRunningBranchSummary = new List<DQueryProgressNodeSummary>();

            DQueryProgressNode currentRoot, subRoot;
            if (null != m_queryProgress)
            {
                lock (m_queryProgress)    //What happens here should be a synchronous operation not disturbed by other threads.
                {
                    m_queryProgress.GetProgress();

                    //no operation --> 0==m_queryProgress.m_progress; operation completed --> m_queryProgress.m_progress==1
                    if (0 < m_queryProgress.m_progress && m_queryProgress.m_progress < 1)
                    {
                        //some operation is still going on
                        for (currentRoot = m_queryProgress;
                            null != currentRoot && DQueryOperationExecutionStatus.DOPERATION_EXECUTION_STATUS_IN_PROGRESS == currentRoot.m_executionStatus;
                            currentRoot = subRoot)
                        {
                            currentlyRunningBranchSummary.Add(new DQueryProgressNodeSummary(currentRoot));
                            if (null != currentRoot.m_subOperations && 0 < currentRoot.m_subOperations.Count)
                            {
                                // The walk stops when no child is in progress, because a null
                                // subRoot ends the loop.
                                subRoot = null;
                                foreach (var subNode in currentRoot.m_subOperations)
                                {
                                    if (DQueryOperationExecutionStatus.DOPERATION_EXECUTION_STATUS_IN_PROGRESS == subNode.m_executionStatus)
                                    {
                                        subRoot = subNode;
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                //there are no sub operations for node root
                                //break the loop
                                break;
                            }
                        }
                    }
                    else
                    {
                        //Answers to "If there is data?" will be understood by client
                        currentlyRunningBranchSummary.Add(new DQueryProgressNodeSummary(m_queryProgress));
                    }
                }
            }

        }
        /**
         * Thread method
         * operationsSummary is a summary of all the completed operations
         */
        public void GetOperationsSummary(out DQueryProgressOperationSummary operationsSummary)
        {
            if (null != m_queryProgress)
            {
                lock (m_queryProgress)    //What happens here should be a synchronous operation not disturbed by other threads.
                {
                    operationsSummary = null == m_queryProgress.operationsSummaryData ? null : m_queryProgress.operationsSummaryData.Clone();
                    if (null != operationsSummary)
                    {
                        operationsSummary.m_overallProgress = m_queryProgress.GetProgress();
                        // The record count is read under the progress lock, so the count and
                        // progress in the summary come from one moment.
                        operationsSummary.m_recordsCount = GetRecIDsCount();
                    }
                }
            }
            else
            {
                operationsSummary = new DQueryProgressOperationSummary();
            }
        }

        #endregion

        /**
         * Thread method
         */
        public void Evaluate(bool synchronous)
        {
            bool shouldCreateEvaluationThread = false;
            lock (this)    //What happens here should be a synchronous operation not disturbed by other threads.
            {
                // The first client to enlist creates the evaluation thread. Later callers share it
                // and only wait on it when synchronous. The counter is reset in EvaluateInternal's
                // finally block, so the next Evaluate call after a finished run starts a fresh
                // thread.
                Interlocked.Increment(ref m_enlistedClientsCount);
                if (1 == m_enlistedClientsCount)
                {
                    m_evaluationThread = new Thread(new ThreadStart(EvaluateInternal));
                    m_evaluationThread.Name = "Query evaluation thread";
                    shouldCreateEvaluationThread = true;
                }
            }
            if (shouldCreateEvaluationThread)
            {
                m_evaluationThread.Start();
            }
            if (synchronous)
            {
                // Joins the thread created by the first enlisted client, even when this caller did
                // not create it.
                m_evaluationThread.Join();
            }
        }

        /**
         * Thread method
         */
        internal int GetCachedBitfield(out BitFieldEx recordsToDelete)
        {
            recordsToDelete = null;
            int errorCode = 0;
            // Spins until evaluation reports full progress, outside this object's lock, so that
            // Evaluate and EvaluationStop go on meanwhile.
            while (m_queryProgress.GetProgress() < 1)
            {
                Thread.Sleep(0);
            }
            lock (this)
            {
                errorCode = GetResultsBitField(out recordsToDelete);
            }
            return errorCode;
        }

        /**
         * Thread method
         * EVALUATION "STOP" INIT FUNCTION
         * Let us assume for a moment that we have a user of DLib Server which accidently put the query request with
         * a regexp that DLib cannot handle in limited time. When this user realizes that he has typed wrong
         * regexp he navigates from query results of that regexp to another one.
         * It is much wiser to kill the query evaluation thread of the first regexp and evaluate the new one.
         * We might also need this "STOP" command in the future in production when SD tells DLib - "my client has left! DLib! you can safely clear up cache!!"
         */
        public bool EvaluationStop()
        {
            bool shouldStopEvaluation = false;
            lock (this)    //What happens here should be a synchronous operation not disturbed by other threads.
            {
                // A stop while no client is enlisted counts for nothing.
                if (m_enlistedClientsCount > 0)
                    Interlocked.Increment(ref m_stopRequestsCount);
                // Evaluation is stopped only when every enlisted client has asked to stop.
                // Example: with 3 enlisted clients, the third stop request triggers the abort and
                // the first two only count.
                shouldStopEvaluation = m_enlistedClientsCount > 0 && m_stopRequestsCount >= m_enlistedClientsCount;
            }
            if (shouldStopEvaluation)
            {
                List<DQueryProgressNodeSummary> currentlyRunningBranchSummary;
                GetCurrentOperationProgress(out currentlyRunningBranchSummary);
                // A stop is cancelled when the progress tree reports nothing running. An index of
                // 0 or at least 1 at the root means there is no evaluation to abort.
                if (null == currentlyRunningBranchSummary
                    ||
                    0 == currentlyRunningBranchSummary.Count
                    ||
                    1 <= currentlyRunningBranchSummary[0].m_progress)
                {
                    //No evaluation is going on
                    shouldStopEvaluation = false;
                }
            }

            //We are not in critical section here. Thread abort does not requech any of objects mutex that we locked above.
            //At the same time m_evaluationThread is not null if m_enlistedClientsCount > 0. Since thread should have been started on the
            //on the first call.
            if (shouldStopEvaluation)
            {
                // Abort raises ThreadAbortException inside EvaluateInternal. Its handler clears
                // the cache with code -13, and the finally block resets both client counters.
                m_evaluationThread.Abort();
                m_evaluationThread.Join();
            }
            return shouldStopEvaluation;
        }

        /**
         * Thread method
         */
        public void ShutDown()
        {
            EvaluationStop();
            // Stop is requested first, so closing the cache does not race a running evaluation;
            // one that other enlisted clients keep running is ended here. The lock also blocks
            // a concurrent re-evaluation request.
            if (null != m_evaluationThread && m_evaluationThread.IsAlive)
            {
                m_evaluationThread.Abort();
                m_evaluationThread.Join();
            }
            lock (this)   //Closing cache and re-evaluation request can interfere. Those are asynchronous requests.
            {
                if (null != m_browseableResult && !m_browseableResult.Empty)
                {
                    m_browseableResult.CloseCache();
                }
            }
        }

        /**
         * Can work on D/S files or dat/dat2 files which are checked prior to that. Sorted queries are subtle to check.
         */
        public bool HasValidCacheFiles()
        {
            if (null == m_table || null == m_queryID || 0 == m_queryID.Length)
            {
                return false;
            }
            else if (ResultSetType.FilteredNotSorted != m_resultSetType && ResultSetType.FilteredAndSorted != m_resultSetType)
            {
                return false;
            }

            if (!File.Exists(m_table.GetQueryCacheMetaFileName(m_queryID)))
            {
                return false;
            }

            List<string> dataFileNames = GetQueryCacheDataFileNames2(m_table, m_queryID, m_resultSetType);
            if (0 == dataFileNames.Count)
            {
                return false;
            }

            foreach (var dataFile in dataFileNames)
            {
                // .dat2 files are not required to exist. Only the other data files and the meta
                // file decide whether the cache is valid.
                if (!dataFile.EndsWith(".dat2") && !File.Exists(dataFile))
                {
                    return false;
                }
            }
            return true;
        }

        public static List<string> GetQueryCacheDataFileNames2(DTable table, string queryID, ResultSetType resultSetType)
        {
            List<string> fileNames = new List<string>();
            if (null != table && null != queryID && 0 < queryID.Length)
            {
                // FilteredNotSorted uses both .dat and .dat2 files. The single column types use
                // only .dat2. FilteredAndSorted uses the three Index3File names.
                if (ResultSetType.FilteredNotSorted == resultSetType)
                {
                    fileNames.Add(table.QueryCacheDir + queryID + ".dat");
                }
                if (ResultSetType.FilteredNotSorted == resultSetType || ResultSetType.SingleFlatColumn == resultSetType || ResultSetType.SingleColumnQuery == resultSetType)
                {
                    fileNames.Add(table.QueryCacheDir + queryID + ".dat2");
                }
                if (ResultSetType.FilteredAndSorted == resultSetType)
                {
                    string d, s, x;
                    Index3File.GetFileNames(table.QueryCacheDir, queryID, out d, out s, out x);
                    fileNames.Add(d);
                    fileNames.Add(s);
                    fileNames.Add(x);
                }
            }
            return fileNames;
        }

        private void EvaluateInternal()
        {
            if (null == m_table)
            {
                return;
            }
            try
            {
                if (null == m_browseableResult)
                {
                    m_browseableResult = new DBrowsableResultSet();
                }

                if (null == m_queryProgress)
                {
                    m_queryProgress = new DQueryProgressNode(DQueryOperationType.DOPERATION_TOTAL, 1, null);
                }
                //reset operations summary progress
                m_queryProgress.operationsSummaryData.Clear();

                //Initializes and evaluates query that has not yet been evaluated.
                if (m_browseableResult.Empty)
                {
                    lock (m_table)
                    {
                        m_browseableResult.Init(this, m_queryProgress);
                    }
                }
                //Earlier, current tests with one million rows, showed that getting tableRecordCount has no noticeable impact on performance.
                else
                {
                    lock (m_table)   //table should not be modified while re-evaluation is going on. 
                    {
                        //Someone already has recached query. There is no need to recache it ourselves.
                        //this should not happen cause of how Evaluate method is designed
                        if (m_queryProgress.GetProgress() < 1)
                        {
                            return;
                        }

                        m_queryProgress.ResetNode("Reevaluating query.");

                        m_browseableResult.Refresh(m_queryProgress);
                    }
                }
                // The result type is recorded before SaveMeta so the serialized meta names the
                // right set of cache files.
                m_resultSetType = m_browseableResult.ResultType;
                
                //We can have a situation where finilizing node is already in "DOPERATION_EXECUTION_STATUS_COMPLETE" state
                //Namely : GGT_UPDATE + DBrowableResult scenario of query results cache refreshing.
                if (DQueryOperationExecutionStatus.DOPERATION_EXECUTION_STATUS_COMPLETE != m_queryProgress.m_executionStatus)
                {
                    m_queryProgress.Stop();
                }
                SaveMeta();
            }
            catch (ThreadAbortException)
            {
                if (null != m_browseableResult)
                {
                    m_browseableResult.ClearCache(-13);
                }
                LANDETROLog.LogInfo("Query evaluation was aborted.");
            }
            catch (Exception ex)
            {
                if (null != m_browseableResult)
                {
                    m_browseableResult.ClearCache(-2);
                }   
                LANDETROLog.LogError("Query evaluation crashed with the following unexpected exception: {0}", ex.ToString());
            }
            finally
            {
                if (null != m_queryProgress && DQueryOperationExecutionStatus.DOPERATION_EXECUTION_STATUS_COMPLETE != m_queryProgress.m_executionStatus)
                {
                    //Data inconsistency between successfull DBrowsableResultSet::Init and GetCachedBitfield, handing request to clear cache from another thread.
                    //Recovering from inconsistency.
                    m_queryProgress.Stop();
                }
                //ASYNC STOP
                m_stopRequestsCount = 0;
                m_enlistedClientsCount = 0;

            }
        }

        //Should be done only when DBrowsableResultSet and DQueryProgressNode is initialized
        public void SaveMeta()
        {
            TextWriter dumpMetaStream = null;
            try
            {
                // Nothing is written for an empty result set, and m_lastTableCountWhenCached keeps
                // its previous value.
                if (!m_browseableResult.Empty)
                {
                    m_lastTableCountWhenCached = m_browseableResult.TableRecordCountWhenLastCached;
                    // Serialized results and disk-mapped results keep their meta in different
                    // files. XML serialization skips the NonSerialized and XmlIgnore members.
                    string dataFileName = m_browseableResult.SerializedResults ? m_table.GetQueryCacheMetaFileName(m_queryID) : m_table.GetQueryCacheMetaInfoFileName(m_queryID);
                    System.Xml.Serialization.XmlSerializer x = new System.Xml.Serialization.XmlSerializer(typeof(DQuery));
                    dumpMetaStream = new StreamWriter(dataFileName);
                    x.Serialize(dumpMetaStream, this);
                    LANDETROLog.LogInfo("Meta for query {0} serialized.", m_queryID);
                }
            }
            finally
            {
                if (null != dumpMetaStream)
                {
                    dumpMetaStream.Close();
                }
            }
        }

        //shouldReverse tells whether the requested interval was taken from the reversed end of an unsorted result set.
        public List<long> GetRecIDsInterval(long first, long last, out bool shouldReverse)
        {
            shouldReverse = false;
            LANDETROLog.LogInfo("Request for data - from {0} to {1}", first, last);
            if (null == m_queryProgress || m_queryProgress.GetProgress() < 1)
            {
                return new List<long>();    //there is no point in waiting till query is evaluated
            }

            List<long> returnLongList = null;
            if ((null != m_browseableResult) && !m_browseableResult.Empty)
            {
                // Reversal applies only to result sets that are not sorted, and only when the
                // policy is not E_FORWARD. Sorted results are always read in their stored order.
                shouldReverse = (ResultSetType.FilteredAndSorted != m_browseableResult.ResultType && ResultSetType.SortedNotFiltered != m_browseableResult.ResultType) && m_evaluationPolicy != EvaluationPolicy.E_FORWARD;
                long count = m_browseableResult.Count;
                // Clamps the upper bound to count - 1 before the reverse mapping, so the mirrored
                // indexes never go below zero. When count is 0, last becomes -1 and the interval
                // is empty.
                if (last >= count)
                {
                    LANDETROLog.LogWarning("Requested upper bound {0} for result set is too big. Defaulting to result set upper bound {1}.", last, count - 1);
                    last = count - 1;
                }
                if (first < 0)
                {
                    LANDETROLog.LogWarning("Requested lower bound {0} for result below 0. Defaulting to 0.", first);
                    first = 0;
                }

                //Uses negativity of negative if required.
                //e.g. first = 0 last = 9 => first = count - 9 - 1 last = count - 0 - 1
                long preciseFirst = first, preciseLast = last;
                if (shouldReverse)
                {
                    // Mirrors the clamped window onto the far end of the result set. Example:
                    // count = 100, first = 0, last = 9 gives preciseFirst = 90 and preciseLast =
                    // 99, so the caller gets the last ten IDs and must reverse them itself, as
                    // signalled by shouldReverse.
                    preciseFirst = count - last - 1;
                    preciseLast = count - first - 1;
                }

                returnLongList = m_browseableResult.GetRecordIDs(preciseFirst, preciseLast);
                LANDETROLog.LogInfo("GetRecIDsInterval: {0} {1} == {2}", preciseFirst, preciseLast, (null == returnLongList) ? 0 : returnLongList.Count);
            }
            if (null == returnLongList)
            {
                returnLongList = new List<long>();
            }
            
            LANDETROLog.LogInfo("Returning {0} rows - rows were {1} reversed.", returnLongList.Count, (shouldReverse) ? "" : "NOT ");

            return returnLongList;
        }

        //Number of records matching the query. Works only after query has been evaluted. Concurrency-safe. For thread-safety progress data is passed to calling class.
        public long GetRecIDsCount()
        {
            // Error codes: -9 means never evaluated, -3 means no progress node, -1 means still
            // evaluating, and -2 means an empty result. Counts of zero or more are valid.
            if (ResultSetType.Invalid == m_resultSetType)
            {
                return -9;
            }
            if (null == m_queryProgress)
            {
                return -3;
            }
            if (m_queryProgress.GetProgress() < 1)
            {
                return -1;    //there is no point in waiting till query is evaluated
            }
            if (null != m_browseableResult && !m_browseableResult.Empty)
            {
                return m_browseableResult.Count;
            }
            return -2;
        }

        /*Takes one bitfield from disk or evaluates return proper error codes*/
        internal int GetResultsBitField(out BitFieldEx resBitfield)
        {
            resBitfield = null;
            if (null == m_queryProgress)
            {
                return -3;
            }
            if (m_queryProgress.GetProgress() < 1)
            {
                return -1;    //there is no point in waiting till query is evaluated
            }
            if (null != m_browseableResult && !m_browseableResult.Empty)
            {
                m_browseableResult.GetBitFieldFromCache(out resBitfield);
            }
            // -2 covers both an empty result set and a bitfield the cache could not supply.
            if (null == resBitfield)
            {
                return -2;
            }
            return 0;
        }
    }
}
