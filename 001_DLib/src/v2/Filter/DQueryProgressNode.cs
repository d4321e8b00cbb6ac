/*
 * Tracks a query's progress as a tree of weighted operations plus one set of counters shared by
 * the whole tree. Every method here locks the topmost node, so all nodes of a tree share one
 * monitor. A parent's progress is recomputed from its children on each GetProgress call. The
 * counters live in a single DQueryProgressOperationSummary that each child takes from its parent.
 * DQueryProgressNodeSummary copies one node's state, with its computed progress, into a
 * serializable object.
 */
using System;
using System.Collections.Generic;

namespace DLib.v2.Filter
{
    /// <summary>
    /// A node of the weighted progress tree of a query. A node made with a parent registers with
    /// it; the root owns the operations summary that every node of the tree reports into, and its
    /// lock guards the whole tree.
    /// </summary>
    public class DQueryProgressNode
    {
        public DQueryOperationType m_operationType;
        public int m_weight;
        public DQueryProgressNode m_parent;
        public List<DQueryProgressNode> m_subOperations = new List<DQueryProgressNode>();
        public DQueryOperationExecutionStatus m_executionStatus = DQueryOperationExecutionStatus.PreRun;
        public double m_progress;
        public string m_description = "";
        public DQueryProgressOperationSummary operationsSummaryData;

        public DQueryProgressNode(DQueryOperationType type, int weight, DQueryProgressNode parent = null)
        {
            m_operationType = type;
            m_weight = weight;
            m_parent = parent;
            // A root makes the summary, while a child takes the parent's object itself, so
            // counters set through any node of the tree land in one place. Registering in the
            // parent's list is what makes the child count in the parent's progress.
            if (parent == null)
            {
                operationsSummaryData = new DQueryProgressOperationSummary();
            }
            else
            {
                operationsSummaryData = parent.operationsSummaryData;
                lock (parent.Root)
                {
                    parent.m_subOperations.Add(this);
                }
            }
        }

        private DQueryProgressNode Root
        {
            // Found by walking up the parents on every call, so the cost grows with depth and the
            // lock object is whatever node is topmost at that moment.
            get { return m_parent == null ? this : m_parent.Root; }
        }

        public void Start()
        {
            lock (Root)
            {
                m_executionStatus = DQueryOperationExecutionStatus.Run;
            }
        }

        public void Stop()
        {
            lock (Root)
            {
                m_executionStatus = DQueryOperationExecutionStatus.Finished;
                // Finishing forces full progress, overriding any smaller value set earlier through
                // SetProgress.
                m_progress = 1.0;
            }
        }

        /// <summary>
        /// 1 when finished; otherwise the weighted mean of the children, or the last value set on a
        /// node without children.
        /// </summary>
        public double GetProgress()
        {
            lock (Root)
            {
                if (m_executionStatus == DQueryOperationExecutionStatus.Finished)
                {
                    m_progress = 1.0;
                }
                else if (m_subOperations.Count > 0)
                {
                    double sum = 0, weights = 0;
                    // Weighted mean of the children: weights 1 and 3 with progress 1.0 and 0.5
                    // give (1*1.0 + 3*0.5) / 4 = 0.625. Each child locks the same root again,
                    // which does not block because Monitor locks are re-entrant.
                    foreach (DQueryProgressNode child in m_subOperations)
                    {
                        sum += child.m_weight * child.GetProgress();
                        weights += child.m_weight;
                    }
                    // With all weights zero the mean is undefined, so the node reports 0.
                    m_progress = weights > 0 ? sum / weights : 0;
                }
                return m_progress;
            }
        }

        public void SetProgress(double fraction, string description)
        {
            lock (Root)
            {
                // Clamped to 0..1: 1.4 is stored as 1 and -0.2 as 0.
                m_progress = Math.Max(0, Math.Min(1, fraction));
                m_description = description;
            }
        }

        /// <summary>
        /// Back to not started, with no children; the summary object is kept.
        /// </summary>
        public void ResetNode(string description)
        {
            lock (Root)
            {
                m_executionStatus = DQueryOperationExecutionStatus.PreRun;
                m_progress = 0;
                m_description = description;
                // Removed children keep their parent reference and the shared summary but no
                // longer count toward this node's progress.
                m_subOperations.Clear();
            }
        }

        /// <summary>
        /// Appends one child per type, in order, with the weight at the same position.
        /// </summary>
        public void AddSubOperations(List<DQueryOperationType> types, List<int> weights)
        {
            // types and weights pair by position; a weights list shorter than types throws
            // ArgumentOutOfRangeException, and extra weights are ignored.
            for (int i = 0; i < types.Count; i++)
            {
                new DQueryProgressNode(types[i], weights[i], this);
            }
        }

        private static long Started(long value)
        {
            // A counter still holding the OperationMissing marker is treated as 0, so the first
            // increment stores exactly its count instead of adding to the marker.
            return value == DQueryProgressOperationSummary.OperationMissing ? 0 : value;
        }

        public void IncrementFilterTotalCount(long count)
        {
            lock (Root) { operationsSummaryData.m_filterConditionsTotalCount = Started(operationsSummaryData.m_filterConditionsTotalCount) + count; }
        }

        public void IncrementFilterCompletedCount(long count)
        {
            lock (Root) { operationsSummaryData.m_filterConditionsCompletedCount = Started(operationsSummaryData.m_filterConditionsCompletedCount) + count; }
        }

        public void ResetFetchRecordsTotalCount(long total)
        {
            lock (Root)
            {
                // Setting a new total also restarts the completed count at 0, unlike the increment
                // methods, which add to the running value.
                operationsSummaryData.m_fetchRecordsTotalCount = total;
                operationsSummaryData.m_fetchRecordsCompletedCount = 0;
            }
        }

        public void SetFetchRecordsCompletedCount(long done)
        {
            // An absolute value, replacing the count rather than adding to it.
            lock (Root) { operationsSummaryData.m_fetchRecordsCompletedCount = done; }
        }

        public void ResetFillCacheTotalCount(long total)
        {
            lock (Root)
            {
                operationsSummaryData.m_fillCacheTotalCount = total;
                operationsSummaryData.m_fillCacheCompletedCount = 0;
            }
        }

        public void IncrementFillCacheCompletedCount(long count)
        {
            lock (Root) { operationsSummaryData.m_fillCacheCompletedCount = Started(operationsSummaryData.m_fillCacheCompletedCount) + count; }
        }

        /// <summary>
        /// 0 loading, 1 loaded, -1 failed.
        /// </summary>
        public void SetLoadCache(int state)
        {
            lock (Root) { operationsSummaryData.m_loadCache = state; }
        }

        public void SetPrepareOperation(FilterPreparation preparation)
        {
            // The enum is stored as its numeric value: PrepareFilterForEvaluation as 0,
            // NonePreparation as 1.
            lock (Root) { operationsSummaryData.m_prepare = (long)preparation; }
        }

        public void SetSortColumnEvaluation(ColumnEvaluationOperation operation)
        {
            lock (Root) { operationsSummaryData.m_evalSort = (long)operation; }
        }

        /// <summary>
        /// Every count with a known total is complete.
        /// </summary>
        public void SetProgressSummaryComplete()
        {
            lock (Root)
            {
                DQueryProgressOperationSummary s = operationsSummaryData;
                // A negative total is treated as unknown and leaves its completed count unchanged.
                if (s.m_filterConditionsTotalCount >= 0)
                    s.m_filterConditionsCompletedCount = s.m_filterConditionsTotalCount;
                if (s.m_fetchRecordsTotalCount >= 0)
                    s.m_fetchRecordsCompletedCount = s.m_fetchRecordsTotalCount;
                if (s.m_fillCacheTotalCount >= 0)
                    s.m_fillCacheCompletedCount = s.m_fillCacheTotalCount;
            }
        }
    }

    /// <summary>
    /// A snapshot of a node's progress.
    /// </summary>
    [Serializable]
    public class DQueryProgressNodeSummary
    {
        public DQueryOperationType m_operationType;
        public DQueryOperationExecutionStatus m_executionStatus;
        public double m_progress;
        public string m_description;

        public DQueryProgressNodeSummary(DQueryProgressNode node)
        {
            m_operationType = node.m_operationType;
            m_executionStatus = node.m_executionStatus;
            // Progress is computed through GetProgress, so a parent's snapshot reflects its
            // children at the moment of the copy.
            m_progress = node.GetProgress();
            m_description = node.m_description;
        }
    }

    public enum FilterPreparation { PrepareFilterForEvaluation = 0, NonePreparation = 1 }

    public enum ColumnEvaluationOperation { IntervalDetermination = 0, SortNumericalAscending = 1 }

    /// <summary>
    /// Return codes; callers negate them.
    /// </summary>
    public enum RC
    {
        RC_OK = 0,
        DC_Unintialized = 2,
        DC_FilteringDoesNotApply = 5,
        DC_NullParameter = 8,
        DC_ExpressionColumnNotSupported = 11
    }

    public static class Constants
    {
        public const int DRES_OK = 0;
    }
}
