/*
 * Holds one filter-and-sort request against a DTable, evaluates it on a background thread and
 * serves the cached rows, count and bitfield. The table constructor clones the filter lines,
 * forces their types to match the table's columns and appends a not-deleted condition. It then
 * builds the expression tree from those lines, and Compile compiles sorter and filter. Evaluate
 * runs one shared evaluation thread per batch of enlisted clients; that thread fills or refreshes
 * the result set, records its result type and writes the meta XML. The two Search methods link
 * this query to a cached query it can reuse, and readers check progress before using results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using DLib.Common;
using selmcrmi.FilteringConfig;


namespace DLib.v2.Filter
{
	/// <summary>
	/// SaveMeta writes this type with XmlSerializer, which takes its public fields; the public
	/// properties are marked XmlIgnore, so the private runtime state never reaches the meta file.
	/// </summary>
	[Serializable]
	public class DQuery
	{
		/// <summary>
		/// Set from Filter.CloneLines of the caller's lines; AdjustFilterLinesTypeToDLib and
		/// TransformFilterLinesToAddDeletion then edit this list in place before the tree is built
		/// from it.
		/// </summary>
		public List<selmcrmi.FilteringConfig.FilterLine> m_filterLines;

		/// <summary>
		/// Built from m_filterLines by the constructor; null when the builder returns none, which
		/// Compile and both Search methods treat as no filter.
		/// </summary>
		public FilterExpressionTree m_filter;
		public DSorter              m_sort;

		/// <summary>
		/// -1 means nothing cached: Reset and DeleteCache set -1, and SaveMeta stores the result
		/// set's table record count here.
		/// </summary>
		public long m_lastTableCountWhenCached; //<-optimisation - in case a query has a GUI or Fast report binding, and the table didnt change since the RELOAD
		public ResultSetType m_resultSetType;   //<- two soorted row sets may have the same bitfield, but different order. We need to know type to be sure if we have cached version

		// when a simple query like form filter=blah or when filtered
		// sub-query is derived from another query, we store the sub-query
		// and if original query is already filtered, we apply the sub-quiery to the original
		// so that query 
		// form like x page 0 filter foo=5 and bar=20005
		// then
		// form like x page 1 filter foo=5 and bar=20005
		// will not be evaluated from scratch, but the set engine will subset
		// foo=5 query (which is already evaluated) with bar=5 query (which is empty)
		// and apply any desired sorting
		public string m_baseQueryID;
		/// <summary>
		/// The last AND operand of m_filter, recorded by SearchPartialFilterQuery so the base
		/// query's result can be narrowed by it; SearchFilterUnsortedBaseQuery sets it to null.
		/// </summary>
		public FilterExpressionTree m_derivedCondition;

		/// <summary>
		/// 0 on success; -8 when the table is null or the sorter belongs to another table,
		/// otherwise whatever code the expression-tree builder reports.
		/// </summary>
		public int m_internalErrorCode;

		#region private data

		[NonSerialized]
		private DQuery m_baseQuery;

		[NonSerialized]
		DQueryProgressNode m_queryProgress;

		[NonSerialized]
		DBrowsableResultSet m_browseableResult;

		[NonSerialized]
		private DTable m_table;

		[NonSerialized]
		private string m_queryID;

		[NonSerialized]
		Thread m_evaluationThread;

		[NonSerialized]
		int m_enlistedClientsCount; //counter in case multiple clients want to evaluate the query at the same time

		[NonSerialized]
		int m_stopRequestsCount; //counter in case multiple clients want to abort evaluation
		#endregion
		/// <summary>
		/// Puts every field back to its empty state; both constructors call it first, and a nonzero
		/// code marks a query that could not be built, e.g. Reset(-8) leaves table, filter and sort
		/// null.
		/// </summary>
		private void Reset(int internalErrorCode = 0)
		{
			m_filterLines = null;

			m_filter             = null;
			m_sort               = null;

			// A fresh empty result set and root progress node, so the first EvaluateInternal takes
			// its Init branch.
			m_browseableResult   = new DBrowsableResultSet();
			m_table              = null;
			m_queryID            = "";

			m_lastTableCountWhenCached = -1;
			m_queryProgress            = new DQueryProgressNode(DQueryOperationType.QueryRoot, 1, null);
			m_evaluationThread         = null;
			m_enlistedClientsCount     = 0;
			m_stopRequestsCount        = 0;

			m_resultSetType = ResultSetType.Invalid;

			m_baseQueryID       = "";
			m_derivedCondition  = null;

			m_baseQuery = null;

			m_internalErrorCode = internalErrorCode;
		}

		/// <summary>
		/// One name per filter line in list order, duplicates kept, including the appended deletion
		/// line when there is one; an empty list when there are no lines.
		/// </summary>
		public List<string> GetFieldNames()
		{
			List<string> ret = new List<string>();

			if(m_filterLines != null)
			{
				foreach (var filterLine in m_filterLines)
				{
					ret.Add(filterLine.FieldName);
				}
			}

			return ret;
		}

		/// <summary>
		/// XmlSerializer needs a parameterless constructor; a query made this way has no table
		/// until Table is assigned.
		/// </summary>
		public DQuery()
		{
			Reset();
		}

		/// <summary>
		/// The sorter is compiled first and its nonzero code returns at once without compiling the
		/// filter; otherwise the filter's code is returned, or 0 when neither exists.
		/// </summary>
		public int Compile()
		{
		    int ret = 0;

			if(m_sort != null)
			{
				ret = m_sort.Compile();
				if(ret != 0)
				{
					return ret;
				}
			}

			if(m_filter != null)
			{
				ret = m_filter.Compile();
			}

			return ret;
		}

		/// <summary>
		/// When the table supports deletion, turns lines L into (L) AND is deleted = 0. With a
		/// single line, that line gets both the extra open and the extra close bracket. If the last
		/// line already is exactly the deletion line nothing changes, so applying this twice does
		/// not stack conditions; with no lines the list becomes just the deletion line.
		/// </summary>
		private void TransformFilterLinesToAddDeletion()
		{
			if (m_table.IsDeletionEnabled())
			{
				var delFilterLine = new selmcrmi.FilteringConfig.FilterLine();

				delFilterLine.FieldName     = "is deleted"; //NOTE: the name DefaultColNames.Deleted cannot be used because the colum must have that english name even after localization, otherwise it will trigger a compilation error in the backend
				delFilterLine.FieldOperator = FieldOperator.Equal;
				delFilterLine.FieldType     = FieldType.Integer;
				delFilterLine.StringValue   = "0";

				//check if last filter is for deletion
				bool lastFilterLineIsDeletion = false;

				if(m_filterLines != null && m_filterLines.Count > 0)
				{
					var lastLine = m_filterLines[m_filterLines.Count - 1];

					lastFilterLineIsDeletion = (   lastLine.FieldName     == delFilterLine.FieldName
												&& lastLine.FieldOperator == delFilterLine.FieldOperator
												&& lastLine.FieldType     == delFilterLine.FieldType
												&& lastLine.StringValue   == delFilterLine.StringValue);
					if(!lastFilterLineIsDeletion)
					{
						//in case the last filter line is not for deletion, we do a very simple and possibly very inefficient transformation:
						//we increase the open brackets in first filterline and close brackets in the last one
						//and add new line for deletion filtering at the end

						m_filterLines[0].OpenedBracketsCount += 1;
						lastLine.ClosedBracketsCount         += 1;
						// Whatever link operator the old last line had is replaced by AND, joining
						// it to the appended line.
						lastLine.LineLinkOperator             = LineLinkOperator.And;
					}
				}
				else
				{
                    m_filterLines = new List<selmcrmi.FilteringConfig.FilterLine>(1);
				}

                if (!lastFilterLineIsDeletion)
				{
					m_filterLines.Add(delFilterLine);
				}
			}
		}

		/// <summary>
		/// Order matters: lines are cloned, retyped against the table and extended with the
		/// deletion line before the tree is built, so the tree reflects both edits.
		/// </summary>
		public DQuery(DTable table, List<selmcrmi.FilteringConfig.FilterLine> filterLines, DSorter sort)
		{
			if (table == null)
			{
				Reset(-8);
				return;
			}
			else
			{
				Reset();
			}
			

			m_table  = table;
			m_sort   = sort;

			//  check if sorter's table name is equal to query's table name
			if(m_sort != null && m_sort.Table.Name != m_table.Name)
			{
				// A sorter bound to a different table invalidates the query; Reset clears the
				// table and sort just assigned, so nothing half-built remains.
				Reset(-8);
				return;
			}

			m_filterLines = filterLines != null ? selmcrmi.FilteringConfig.Filter.CloneLines(filterLines) : null;

			AdjustFilterLinesTypeToDLib();
			TransformFilterLinesToAddDeletion();

			// Overwrites the 0 left by Reset with the builder's own error code.
			m_filter = Filtering.FilterApi.ExpressionTreeFromLines(m_filterLines, m_table, out m_internalErrorCode);

            if(m_filter != null) 
				m_filter.Table = m_table;//it is important to set table related work in this way
		}

		/// <summary>
		/// For each line whose column exists, compares the requested field type with the column's
		/// type and subtype and, on mismatch, overwrites the line's type with one derived from the
		/// column. Date, Time and DateTime are told apart only by the subtype, so a Date line on a
		/// DateTime column with subtype Time counts as a mismatch. Missing columns and
		/// Uninitialized types are only logged and left unchanged.
		/// </summary>
		private void AdjustFilterLinesTypeToDLib()
		{
			if (m_filterLines != null)
			{
				DTableInfo tinfo = m_table.Info;

				foreach (var currLine in m_filterLines)
				{
					if (tinfo.HasCol(currLine.FieldName))
					{
						var colNo = tinfo.GetColNoByName(currLine.FieldName);
						var cInfo = tinfo.Columns[colNo];
						var dlibType    = cInfo.Type;
						var dlibSubType = cInfo.SubType;

						var typeMismatch = false;

						switch (currLine.FieldType)
						{
							case FieldType.Uninitialized:
								{
									LANDETROLog.LogError("Uninitialized type in query filter lines. Column name {0}.", currLine.FieldName);
									break;
								}

							case FieldType.Integer:
								{
									typeMismatch = !TypeUtils.IsInteger(dlibType);
									break;
								}

							case FieldType.Real:
								{
									typeMismatch = !TypeUtils.IsReal(dlibType);
									break;
								}
							case FieldType.String:
								{
									typeMismatch = !(dlibType == TypeCode.String);
									break;
								}

							case FieldType.Date:
								{
									typeMismatch = !(   (dlibType    == TypeCode.DateTime) 
														 && (dlibSubType == DColInfo.SubTypeCode.Date)
													 );
									break;
								}

							case FieldType.Time:
							{
								typeMismatch = !(   (dlibType    == TypeCode.DateTime) 
														 && (dlibSubType == DColInfo.SubTypeCode.Time)
													 );
								break;
							}

							case FieldType.DateTime:
							{
								typeMismatch = !(   (dlibType == TypeCode.DateTime) 
													 && (dlibSubType == DColInfo.SubTypeCode.None)
												 );
								break;
							}
						}

						if (typeMismatch)
						{
							LANDETROLog.LogWarning("Column {0} has type {1} in request, but has type {2} (with subtype {3}) in DLib. Forced type change.", currLine.FieldName, currLine.FieldType.ToString(), dlibType.ToString(), dlibSubType.ToString());

							currLine.FieldType = TypeUtils.ToCRMIType(dlibType, dlibSubType);
						}
					}
					else
					{
						LANDETROLog.LogWarning("Column {0} does not exist prior to query compilation.", currLine.FieldName);
					}
				}

			}
		}

		/// <summary>
		/// Looks for a cached unsorted query whose filter equals this filter without its last AND
		/// operand; on a match it becomes the base and that operand becomes m_derivedCondition. It
		/// applies only to unsorted queries whose top node is AND with at least two operands and
		/// whose last operand has type FromSymbol; the first match in dictionary enumeration order
		/// wins.
		/// </summary>
		public void SearchPartialFilterQuery(Dictionary<string, DQuery> queryList)
		{
			if (queryList.Count == 0) 
			{
				return;
			}

			if (m_sort != null)
			{
				return;
			}

			if (m_filter == null)
			{
				return;
			}
			else
			{
				if (selmcrmi.FilteringConfig.LineLinkOperator.And != m_filter.m_expressionType)
				{
					return;
				}
				else if (m_filter.m_subExpressions.Count < 2)
				{
					return;
				}

				var lastSubExpression = m_filter.m_subExpressions[m_filter.m_subExpressions.Count - 1];
				if (selmcrmi.FilteringConfig.LineLinkOperator.FromSymbol != lastSubExpression.m_expressionType)
				{
					return;
				}
			}

			// The copy, minus its last operand, is the filter a base query must equal.
			var m_subFilter = m_filter.PartialDeepCopy();
			m_subFilter.m_subExpressions.RemoveAt(m_filter.m_subExpressions.Count - 1);

			DQuery q = null;

			 var expComparer = new DFilterExpressionTreeComparer();

			foreach(var qpair in queryList)
			{
				var candidate = qpair.Value;

				// Sorted candidates and candidates without a filter are skipped, since only an
				// unsorted filtered result can serve as the base.
				if (candidate.m_sort == null
					&& candidate.m_filter != null
					&& expComparer.Compare(candidate.m_filter, m_subFilter) == 0)
				{
					q = candidate;
					break;
				}
			}

			if(q != null)
			{
				m_baseQueryID      = q.ID;
				m_baseQuery        = q;
				m_derivedCondition = m_filter.m_subExpressions[m_filter.m_subExpressions.Count - 1];

				LANDETROLog.LogInfo("Query {0} was detected as subquery for the current query {1}.", m_baseQueryID, this.ID);
			}
		}

		/// <summary>
		/// For a sorted query, finds a cached unsorted query with an equal filter, so the base
		/// supplies the filtered set and only sorting remains; no derived condition is kept.
		/// </summary>
		public void SearchFilterUnsortedBaseQuery(Dictionary<string, DQuery> queryList)
		{
			if (queryList.Count == 0) 
			{
				return;
			}

			if (m_sort == null)
			{
				return;
			}

			if (m_filter == null)
			{
				return;
			}


			DQuery q = null;

			var expComparer = new DFilterExpressionTreeComparer();

			foreach(var qpair in queryList)
			{
				var candidate = qpair.Value;

				if (candidate.m_sort == null
					&& candidate.m_filter != null
					&& expComparer.Compare(candidate.m_filter, m_filter) == 0)
				{
					q = candidate;
					break;
				}
			}

			if(q != null)
			{
				m_baseQueryID      = q.ID;
				m_baseQuery        = q;
				m_derivedCondition = null;

				LANDETROLog.LogInfo("Query {0} was detected as the unfiltered part of the current query {1}.", m_baseQueryID, this.ID);
			}
		}

		[XmlIgnore]
		internal bool HasBaseQuery
		{
			get
			{
				return ( m_baseQuery != null );
			}
		}

		[XmlIgnore]
		internal bool HasSort
		{
			get
			{
				return ( m_sort != null );
			}
		}

		/// <summary>
		/// Sets only the runtime link; m_baseQueryID and m_derivedCondition keep their values.
		/// </summary>
		internal void SetBaseQuery(DQuery prmBaseQuery)
		{
			m_baseQuery = prmBaseQuery;
		}

		/// <summary>
		/// Returns QUERY_EXECUTION_IN_PROGRESS while the root progress node is running and changes
		/// nothing; otherwise resets progress, clears a non-empty result cache, marks the cache
		/// count -1 and returns 0.
		/// </summary>
		public int DeleteCache()
		{
			if(m_queryProgress != null)
			{
				if(m_queryProgress.m_executionStatus == DQueryOperationExecutionStatus.Run)
				{
					return Const.QUERY_EXECUTION_IN_PROGRESS;
				}
				m_queryProgress.ResetNode("");
			}

			if(m_browseableResult != null && !m_browseableResult.Empty)
			{
				m_browseableResult.ClearCache(-1);
			}

			m_lastTableCountWhenCached = -1;

		    return 0;
		}

		[XmlIgnore]
		public DTable Table
		{
			get
			{
				return m_table;
			}

			// The table is also pushed into the filter and sorter, so all three refer to the same
			// table.
			set
			{
				m_table = value;

				if(m_filter != null)
				{
					m_filter.Table = value;
				}
				
				if(m_sort != null)
				{
					m_sort.Table = value;
				}
			}
		}

		/// <summary>
		/// Never yields null: a null stored or assigned ID becomes the empty string, which
		/// HasValidCacheFiles and GetQueryCacheDataFileNames treat as having no files.
		/// </summary>
		[XmlIgnore]
		public string ID
		{
			get
			{
				if(m_queryID == null)
				{
					m_queryID = "";
				}
				return m_queryID;
			}

			set
			{
				m_queryID = value;
				if(m_queryID == null)
				{
					m_queryID = "";
				}
			}
		}

		// returns null if there is no base query, or there is, but it is empty
		[XmlIgnore]
		public DBrowsableResultSet BaseQueryBrowsableResultSet
		{
			get
			{
				if ((m_baseQuery                  != null) 
					&& (m_baseQuery.m_browseableResult != null)
					&& (!m_baseQuery.m_browseableResult.Empty))
				{
					return m_baseQuery.m_browseableResult;
				}
				return null;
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

		/// <summary>
		/// Lists the running nodes from the root downwards, taking at each level the first running
		/// sub-operation. When the root progress is not strictly between 0 and 1 the list holds
		/// only the root's summary. The walk happens under a lock on the root node, as
		/// GetOperationsSummary also does.
		/// </summary>
		public void GetCurrentOperationProgress(out List<DQueryProgressNodeSummary> currentlyRunningBranchSummary)
		{
			currentlyRunningBranchSummary = new List<DQueryProgressNodeSummary>();

			if(m_queryProgress != null)
			{
				lock(m_queryProgress)
				{
					// Its return value is discarded; node.m_progress is read right after.
					m_queryProgress.GetProgress();
					DQueryProgressNode node = m_queryProgress;
					if((node.m_progress > 0) && (node.m_progress < 1))
					{
						while(node != null && node.m_executionStatus == DQueryOperationExecutionStatus.Run)
						{
							currentlyRunningBranchSummary.Add(new DQueryProgressNodeSummary(node));
							if(node.m_subOperations != null && node.m_subOperations.Count > 0)
							{
								DQueryProgressNode nextNode = null;
								foreach (var sub in node.m_subOperations) 
								{
									if(sub.m_executionStatus == DQueryOperationExecutionStatus.Run)
									{
										nextNode = sub;
										break;
									}
								}

								node = nextNode; 
							}
							else
							{
								break;
							}
						}
					}
					else
					{
						currentlyRunningBranchSummary.Add(new DQueryProgressNodeSummary(m_queryProgress));
					}

				}
			}
		}

		/// <summary>
		/// Returns a copy of the root's summary with overall progress and record count filled in,
		/// null when the root has no summary data, and a new empty summary when there is no
		/// progress node; the record count can be a Const status code from GetRecIDsCount.
		/// </summary>
		public void GetOperationsSummary(out DQueryProgressOperationSummary operationsSummary)
		{
			if(m_queryProgress != null)
			{
				lock(m_queryProgress)
				{
					operationsSummary = m_queryProgress.operationsSummaryData != null ? m_queryProgress.operationsSummaryData.Clone() : null;

					if(operationsSummary != null)
					{
						operationsSummary.m_overallProgress = m_queryProgress.GetProgress();
						operationsSummary.m_recordsCount = GetRecIDsCount();
					}
				}
			}
			else
			{
				operationsSummary = new DQueryProgressOperationSummary();
			}
		}

		/// <summary>
		/// Only the first enlisted client creates and starts the thread. Later callers, until
		/// EvaluateInternal zeroes the counter, start nothing and, if synchronous, join the thread
		/// already stored. Start runs outside the lock.
		/// </summary>
		public void Evaluate(bool synchronous)
		{
			var shouldEvaluate = false;

			lock(this)
			{
				Interlocked.Increment(ref m_enlistedClientsCount); 

				if(1 == m_enlistedClientsCount) //we are the first requester, let's start evaluation
				{
					m_evaluationThread      = new Thread(this.EvaluateInternal);
					m_evaluationThread.Name = "Query evaluation thread";
					shouldEvaluate          = true;					
				}
			}

			if(shouldEvaluate)
			{
				m_evaluationThread.Start();
			}

			if(synchronous)
			{
				m_evaluationThread.Join();
			}
		}

		/// <summary>
		/// Spins until progress reaches 1, outside lock(this), so that Evaluate and EvaluationStop
		/// from other callers go on meanwhile.
		/// </summary>
		internal int GetCachedBitfield(out BitFieldEx recordsToDelete)
		{
			recordsToDelete = null;
			int ret = 0;
			while(m_queryProgress.GetProgress() < 1 )
			{
				Thread.Sleep(0);
			}
			// Reading the bitfield under lock(this) keeps it out of Evaluate's and
			// EvaluationStop's locked sections.
			lock(this)
			{
				ret = GetResultsBitField(out recordsToDelete);
			}
			return ret;
		}

		/// <summary>
		/// Aborts the evaluation thread only when every enlisted client has asked to stop (with 3
		/// clients, the third call) and the running branch still reports progress below 1. Returns
		/// whether an abort was issued; EvaluateInternal then clears the cache with -13 and zeroes
		/// both counters.
		/// </summary>
		public bool EvaluationStop()
		{
			var doStop = false;
			lock(this)
			{
				// A stop while no client is enlisted counts for nothing.
				if(m_enlistedClientsCount > 0)
					Interlocked.Increment(ref m_stopRequestsCount);

				doStop = m_enlistedClientsCount > 0 && (m_stopRequestsCount >= m_enlistedClientsCount);
			}


			if(doStop)
			{
				List<DQueryProgressNodeSummary> curState;
				GetCurrentOperationProgress(out curState);

				// No summary or a finished root means there is nothing left to abort.
				if(curState == null || curState.Count == 0 || curState[0].m_progress >= 1)
				{
					doStop = false;
				}
			}

			if(doStop)
			{
				m_evaluationThread.Abort();
			}

			return doStop;
		}

		/// <summary>
		/// True only for a table-bound query with an ID and a filtered result type (sorted or not),
		/// whose meta file exists and which has at least one data file name; names ending in .dat2
		/// are not checked for existence.
		/// </summary>
		public bool HasValidCacheFiles()
		{
			if(m_table == null || m_queryID == null || m_queryID.Length == 0)
			{
				return false;
			}

			if (m_resultSetType  != ResultSetType.FilteredNotSorted &&
				m_resultSetType  != ResultSetType.FilteredAndSorted)
			{
				return false;
			}

			if (!File.Exists(m_table.GetQueryCacheMetaFileName(m_queryID)))
			{
				return false;
			}

			var dataFileNames = GetQueryCacheDataFileNames();

			if(dataFileNames.Count == 0)
			{
				return false;
			}

			foreach (var fileName in dataFileNames) 
			{
				if ( ! fileName.EndsWith(".dat2") && ! File.Exists(fileName))
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Names follow the result type: FilteredNotSorted gives .dat and .dat2, the two
		/// single-column types give .dat2 alone, FilteredAndSorted gives the three Index3File
		/// names, and any other type, or a missing table or ID, gives an empty list.
		/// </summary>
		public List<string> GetQueryCacheDataFileNames()
		{
			var ret = new List<string>();
			if(m_table != null && m_queryID != null && m_queryID.Length > 0)
			{
				if (ResultSetType.FilteredNotSorted == m_resultSetType)
				{
					ret.Add(m_table.QueryCacheDir + m_queryID + ".dat");
				}

				if (  ResultSetType.FilteredNotSorted == m_resultSetType 
					  || ResultSetType.SingleFlatColumn  == m_resultSetType
					    || ResultSetType.SingleColumnQuery == m_resultSetType
					 )
				{
					ret.Add(m_table.QueryCacheDir + m_queryID + ".dat2");
				}

				if (ResultSetType.FilteredAndSorted  == m_resultSetType)
				{
					string first;
					string firstPos;
					string third;

					Index3File.GetFileNames(m_table.QueryCacheDir, m_queryID, out first, out firstPos, out third);
					ret.Add(first);
					ret.Add(firstPos);
					ret.Add(third);
				}
			}

			return ret;
		}

		/// <summary>
		/// Body of the evaluation thread. An empty result set is built with Init; a filled one is
		/// refreshed only if the previous run reached progress 1, otherwise the thread returns at
		/// once. It then records the result type, stops an unfinished progress node and writes the
		/// meta file. Abort clears the cache with -13 and other exceptions with -2; the finally
		/// block zeroes both client counters on every path through the try, so the next Evaluate
		/// starts a new thread.
		/// </summary>
		private void EvaluateInternal()
		{
			if(m_table == null)
			{
				return;
			}

			try
			{
				if(m_browseableResult == null)
				{
					m_browseableResult = new DBrowsableResultSet();
				}

				if(m_queryProgress == null)
				{
					m_queryProgress = new DQueryProgressNode(DQueryOperationType.QueryRoot, 1, null);
				}

				m_queryProgress.operationsSummaryData.Clear();

				if(m_browseableResult.Empty)
				{
					lock(m_table) //we must lock everything - we must guarantee that if outside operations delete the table, we fail
					{
						m_browseableResult.Init(this, m_queryProgress);
					}
				}
				else
				{
					lock(m_table) //we must lock everything if we want the others to abort, rather than the evaluation thread
					{
						if(m_queryProgress.GetProgress() < 1)
						{
							return;
						}
						m_queryProgress.ResetNode("Reevaluating query.");
						m_browseableResult.Refresh(m_queryProgress);
					}
				}

				// Stored so SaveMeta, the cache-file methods and the GetRecIDs methods see the
				// type of the result just produced.
				m_resultSetType         = m_browseableResult.ResultType;

				if(m_queryProgress.m_executionStatus != DQueryOperationExecutionStatus.Finished)
				{
					m_queryProgress.Stop();
				}

				SaveMeta();
			}
			catch(ThreadAbortException)
			{
				if(m_browseableResult != null)
				{
					m_browseableResult.ClearCache(-13);
				}

				LANDETROLog.LogInfo("Query evaluation was aborted.");
			}
			catch(Exception e)
			{
				if(m_browseableResult != null)
				{
					m_browseableResult.ClearCache(-2);
				}

				LANDETROLog.LogError("Query evaluation crashed with the following unexpected exception: {0}", e.ToString());
			}
			finally
			{
				if(m_queryProgress != null && m_queryProgress.m_executionStatus != DQueryOperationExecutionStatus.Finished)
				{
					m_queryProgress.Stop();
				}
				m_stopRequestsCount    = 0;
				m_enlistedClientsCount = 0;
			}
		}

		/// <summary>
		/// Does nothing for an empty result. Otherwise stores the table record count at caching
		/// time and serializes this query as XML into the meta file or the meta-info file, chosen
		/// by SerializedResults. The writer is closed even if serialization throws; the exception
		/// still propagates, and inside EvaluateInternal the general catch clears the cache with
		/// -2.
		/// </summary>
		public void SaveMeta()
		{
			TextWriter writer     = null;

			try 
			{
				if(!m_browseableResult.Empty)
				{
					m_lastTableCountWhenCached = m_browseableResult.TableRecordCountWhenLastCached;

					#pragma warning disable 162
					string fileName = m_browseableResult.SerializedResults ? m_table.GetQueryCacheMetaFileName(m_queryID) : m_table.GetQueryCacheMetaInfoFileName(m_queryID);
					#pragma warning restore 162

					var ser = new XmlSerializer(typeof(DQuery));
					writer = new StreamWriter(fileName);
					ser.Serialize(writer, this);

					LANDETROLog.LogInfo("Meta for query {0} serialized.", m_queryID);
				}
			}
			finally
			{
				if(writer != null)
				{
					writer.Close();
				}
			}
		}

		/// <summary>
		/// Returns record IDs for result positions first..last inclusive, clamped to 0..Count-1.
		/// For result types other than FilteredAndSorted and SortedNotFiltered the positions are
		/// mirrored and shouldReverse tells the caller to reverse the list: with 100 entries, first
		/// 0 and last 9 read positions 90..99. A FilteredNotSorted result can be read before
		/// progress reaches 1; other types give an empty list until then.
		/// </summary>
		public List<long> GetRecIDsInterval(long first, long last, out bool shouldReverse)
		{
            shouldReverse = false;

            LANDETROLog.LogInfo("Request for data - from {0} to {1}", first, last);

			if(m_queryProgress == null || (m_queryProgress.GetProgress() < 1 && (m_resultSetType != ResultSetType.FilteredNotSorted)))
			{
				return new List<long>(0);
			}

			List<long> ret = null;
			if(m_browseableResult != null && !m_browseableResult.Empty)
			{
				long entCount  = m_browseableResult.Count;
				if(last >= entCount)
				{
					last = entCount - 1;
				}

				if(first < 0)
				{
					first = 0;
				}

				long from = first;
				long to   = last;

				shouldReverse = (m_browseableResult.ResultType != ResultSetType.FilteredAndSorted)
								&& (m_browseableResult.ResultType != ResultSetType.SortedNotFiltered);

				if(shouldReverse)
				{
					from = entCount - last  - 1;
					to   = entCount - first - 1;
				}
				
				ret = m_browseableResult.GetRecordIDs(@from, @to);
			}

			if(ret == null)
			{
				ret = new List<long>();
			}

			LANDETROLog.LogInfo("Returning {0} rows - rows were {1}reversed.", ret.Count, (!shouldReverse) ? "NOT " : "");

			return ret;
		}

		/// <summary>
		/// Returns the entry count, or PROGRESS_OBJECT_NOT_INITIALIZED, QUERY_EXECUTION_IN_PROGRESS
		/// while unfinished (a FilteredNotSorted result reports its count even then), or
		/// QUERY_EXECUTION_FAILED for a missing or empty result.
		/// </summary>
		public long GetRecIDsCount()
		{
			if(m_queryProgress == null)
			{
				return Const.PROGRESS_OBJECT_NOT_INITIALIZED;
			}

			if(m_queryProgress.GetProgress() < 1 && (m_resultSetType != ResultSetType.FilteredNotSorted))
			{
				return Const.QUERY_EXECUTION_IN_PROGRESS;
			}

			if(m_browseableResult != null && !m_browseableResult.Empty)
			{
				return m_browseableResult.Count;
			}

			return Const.QUERY_EXECUTION_FAILED;
		}

		//returns null in case of any error and an error code (empty bitfields are not considered errors, so they are returned with ret code 0)
		internal int GetResultsBitField(out BitFieldEx resBitfield)
		{
			resBitfield = null;

			if(m_queryProgress == null)
			{
				return Const.PROGRESS_OBJECT_NOT_INITIALIZED;
			}

			// Unlike GetRecIDsCount and GetRecIDsInterval, no result type is read early: the
			// bitfield is handed out only after progress reaches 1.
			if(m_queryProgress.GetProgress() < 1)
			{
				return Const.QUERY_EXECUTION_IN_PROGRESS;
			}
			
			if(m_browseableResult != null && !m_browseableResult.Empty)
			{
				m_browseableResult.GetBitFieldFromCache(out resBitfield);
			}

			if(resBitfield == null)
			{
				return Const.QUERY_EXECUTION_FAILED;
			}

			return 0;
		}
	}
}
