/*
 * Holds a boolean filter as a tree: LEAF nodes carry one column condition, and AND, OR and their
 * complement forms combine child nodes. Table is set on the root and passed down. Compile then
 * validates the tree and expands an any-column ("*") leaf into one leaf per column. Evaluate runs
 * Prepare once to build per-node evaluation data and progress totals, then leaves a
 * DOperationalResultSet on each node. Subtrees whose leaves all target one non-flat column are
 * evaluated on that column's keys; other nodes are evaluated into bitfields and fused by AND or
 * OR, optionally restricted to a subset. DFilterExpressionTreeComparer orders trees so that child
 * order does not affect equality.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

using selmcrmi.FilteringConfig;

using DLib.Common;

namespace DLib.v2.Filter
{
    [Serializable]
    public class FilterExpressionTree
    {
        /// <summary>
        /// Node kind. LEAF uses m_filterColumnData, the AND/OR/ANDCOMPLEMENT/ORCOMPLEMENT kinds use
        /// m_subExpressions, and UNSPECIFIED makes Prepare and Evaluate return at once and Compile
        /// fail.
        /// </summary>
        public LineLinkOperator m_expressionType;
        public List<FilterExpressionTree> m_subExpressions;
        public FilterColumnData m_filterColumnData;
        /// <summary>
        /// Read only by Evaluate's small-subset path. PartialDeepCopy does not copy it, so a copy
        /// takes the full evaluation path unless lines are added to it.
        /// </summary>
        public List<FilterLine> m_filterLines;
        
        /// <summary>
        /// Runtime state that is not serialized: a deserialized tree needs Table set, and Prepare
        /// rebuilds the evaluation data on the first Evaluate.
        /// </summary>
        [NonSerialized]
        private object m_tag;
        [NonSerialized]
        private FilterExpressionEvaluation m_evaluationData;
        [NonSerialized]
        private DTable m_table;
        /// <summary>
        /// Children sorted by DFilterExpressionTreeComparer, filled lazily by it. Nothing here
        /// clears the cache when m_subExpressions changes, so compare trees only once they are
        /// final.
        /// </summary>
        [NonSerialized]
        private List<FilterExpressionTree> m_orderedSubExpressions;

        public FilterExpressionTree()
        {
            m_table = null;
            m_expressionType = LineLinkOperator.UNSPECIFIED;
            m_subExpressions = new List<FilterExpressionTree>();
            m_filterLines = new List<FilterLine>();
            m_filterColumnData = null;
            m_evaluationData = null;

            m_orderedSubExpressions = null;
        }

        /// <summary>
        /// Copies the node structure recursively but shares m_filterColumnData and the table with
        /// the original, and leaves filter lines, tag and evaluation data empty. Changing a copied
        /// leaf's column data therefore changes the original leaf too.
        /// </summary>
        public FilterExpressionTree PartialDeepCopy()
        {
            FilterExpressionTree copy = new FilterExpressionTree();
            copy.m_table = m_table;
            copy.m_expressionType = m_expressionType;
            foreach (FilterExpressionTree exp in m_subExpressions)
            {
                copy.m_subExpressions.Add(exp.PartialDeepCopy());
            }
            copy.m_filterColumnData = m_filterColumnData;
            return copy;
        }

        /// <summary>
        /// Returns Constants.DRES_OK or the first error code met. Children compile in list order
        /// and the first failure stops the walk. Any-column leaves need Table already set, since
        /// they read the table's columns.
        /// </summary>
        public int Compile()
        {
            int retVal = 0;
            // If not LEAF: recursion
            if (m_expressionType == LineLinkOperator.LEAF)
            {
                if (m_subExpressions != null && m_subExpressions.Count > 0)
                {
                    LANDETROLog.LogError("Cannot have leaf expression with sub-expressions.");
                    return Const.QUERY_INTERNAL_FORMAT_ERROR;
                }
                if (m_filterColumnData == null)
                {
                    LANDETROLog.LogError("Cannot have leaf expression without filter column data.");
                    return Const.QUERY_INTERNAL_FORMAT_ERROR;
                }

                // "*" asks for the value in any column: the leaf is rewritten into one child leaf
                // per string or integer column, and this node becomes a boolean list.
                if (m_filterColumnData.m_columnName == "*")
                {
                    LANDETROLog.LogInfo("Transforming multi column value search condition.");

                    // OR list replacement for multi column filtering
                    List<FilterExpressionTree> orSubTree = new List<FilterExpressionTree>();
                    // Maps integer type codes to byte values built from the search value. An
                    // integer column whose type has no entry here gets no child leaf.
                    SortedDictionary<TypeCode, byte[]> multiFilterValues = ByteConverter.ConvertToIntegers(m_filterColumnData.m_val);
                    List<KeyValuePair<string, TypeCode>> namesAndTypes = m_table.GetColumnNamesAndTypes();
                    foreach (KeyValuePair<string, TypeCode> pair in namesAndTypes)
                    {
                        string columnName = pair.Key;
                        TypeCode colTypeCode = pair.Value;

                        if(TypeUtils.IsIntegerOrString(colTypeCode))
                        {
                            // We need integers or strings.

                            byte[] valueBytes = null;
                            FieldOperator fieldOp = FieldOperator.UNSPECIFIED;
                            
                            // String columns keep the original bytes and operator. Integer columns
                            // use EQUALS on the converted bytes for their own type, so for example
                            // an Int32 column is searched only if the converter produced an Int32
                            // entry.
                            if (colTypeCode == TypeCode.String)
                            {
                                valueBytes = m_filterColumnData.m_val;
                                fieldOp = m_filterColumnData.m_fieldOperator;
                            }
                            else
                            {
                                byte[] multiFilterValueBytes = null;
                                if (multiFilterValues.TryGetValue(colTypeCode, out multiFilterValueBytes))
                                {
                                    valueBytes = multiFilterValueBytes;
                                    fieldOp = FieldOperator.EQUALS;
                                }
                            }

                            if (fieldOp != FieldOperator.UNSPECIFIED)
                            {
                                FilterExpressionTree subTree = new FilterExpressionTree();
                                subTree.m_table = m_table;
                                subTree.m_expressionType = LineLinkOperator.LEAF;
                                // Each child leaf keeps the original negation flag and is compiled
                                // immediately against its own column.
                                subTree.m_filterColumnData = new FilterColumnData(m_filterColumnData.m_negation, valueBytes, fieldOp, columnName, m_table);
                                retVal = subTree.m_filterColumnData.Compile();

                                // Anonymized columns are dropped without error. Any other compile
                                // error aborts the whole rewrite and leaves this node a leaf with
                                // its original data.
                                if (retVal != Const.QUERY_ON_ANONYMIZED_FIELD)
                                {
                                    if (retVal != Constants.DRES_OK)
                                    {
                                        // Best-effort is not sufficient.
                                        LANDETROLog.LogError("Compiling column {0} of table {1} for any column search failed. Error code {2}.", columnName, m_table.Name, retVal);
                                        return retVal;
                                    }
                                    orSubTree.Add(subTree);
                                }
                            }
                        }
                    }
                    
                    // Empty when the table has no string or integer columns, no converted type
                    // matched, or every candidate column was anonymized.
                    if (orSubTree.Count == 0)
                    {
                        // Fatal error
                        LANDETROLog.LogError("No column was found in table {0} to use in any column search.", m_table.Name);

                        return Const.QUERY_NO_COLUMNS_FOR_ANY_SEARCH;
                    }
                    else
                    {
                        // This expression tree becomes an OR list (AND when negated).
                        m_subExpressions = orSubTree;
                        // Each child already carries the negation, so "value in no column" is the
                        // AND of the negated per-column conditions. m_filterColumnData is left in
                        // place, but the list paths below do not read it.
                        m_expressionType = m_filterColumnData.m_negation ? LineLinkOperator.AND : LineLinkOperator.OR;
                        // a -5 of the last column tried is no failure of the search
                        retVal = Constants.DRES_OK;
                    }
                }
                else
                {
                    // A plain leaf delegates to its column data's own Compile.
                    retVal = m_filterColumnData.Compile();
                }
            }
            else
            {
                // Any non-LEAF node needs a set operator and at least one child.
                if (m_expressionType == LineLinkOperator.UNSPECIFIED)
                {
                    LANDETROLog.LogError("Uninitialized query operator.");
                    return Const.QUERY_INTERNAL_FORMAT_ERROR;
                }
                if (m_subExpressions == null || m_subExpressions.Count == 0)
                {
                    LANDETROLog.LogError("Cannot have AND/OR node without sub-expressions.");
                    return Const.QUERY_INTERNAL_FORMAT_ERROR;
                }
                foreach (FilterExpressionTree ft in m_subExpressions)
                {
                	retVal = ft.Compile();
                    if(retVal != Constants.DRES_OK)
                    {
                        return retVal;
                    }
                }
            }
            return retVal;
        }

        [XmlIgnore]        
        public DTable Table
        {
            get { return m_table; }
            // Setting the table pushes it to every child and to the leaf's column data, so setting
            // the root once binds the whole tree.
            set
            {
                m_table = value;
                if (m_subExpressions != null)
                {
                    foreach (FilterExpressionTree exp in m_subExpressions)
                    {
                        exp.Table = value;
                    }
                }
                if(m_filterColumnData != null)
                {
                    m_filterColumnData.Table = value;
                }
             
            }
        }

        [XmlIgnore]            
        public object Tag
        {
            get { return m_tag; }
            set { m_tag = value; }
        }

        #region Expressions logic
        /// <summary>
        /// Builds fresh evaluation data for this node after its children, depth first, and adds
        /// this node's filter steps to the progress totals. A leaf counts 1, or 2 when it is
        /// negated on a non-flat column (the key lookup plus the complement). An AND or OR node
        /// with n children counts n-1 fusions; complement nodes count n, because of the final
        /// negation. For example, an AND over three leaves, one of them negated, adds 1+2+1 for the
        /// leaves and 2 for the node, 6 in all.
        /// </summary>
        internal void Prepare(DQueryProgressNode progress)
        {   
            if (m_expressionType == LineLinkOperator.UNSPECIFIED)
            {
                return;
            }

            m_evaluationData = new FilterExpressionEvaluation();
            
            if (LineLinkOperator.LEAF == m_expressionType)
            {
                // Leaf expression
                if (m_filterColumnData == null)
                {
                    // A leaf without column data keeps the new, unfilled evaluation data and adds
                    // nothing to progress.
                    return;   
                }
                m_evaluationData.columnNo = m_filterColumnData.ColumnNo;
                // Flat columns are marked as not single-column, which sends them to the bitfield
                // path in Evaluate.
                m_evaluationData.singleColumnExpression = !(m_table.Info.Columns[m_filterColumnData.ColumnNo].IsFlat);
                m_evaluationData.evaluationResult = new DOperationalResultSet(m_table,  m_filterColumnData.ColumnNo);

                uint multiplier = (m_filterColumnData.m_negation && m_evaluationData.singleColumnExpression) ? 2u: 1u;
                progress.IncrementFilterTotalCount(multiplier);
            }
            else if (m_subExpressions != null && m_subExpressions.Count > 0)
            {
                // Bool expression
                foreach (FilterExpressionTree expr in m_subExpressions)
                {
                    expr.Prepare(progress);
                }

                // Each child has already added its own total above; this adds only the fusions of
                // this node.
                uint evalCount = (uint)m_subExpressions.Count;
                if(LineLinkOperator.AND == m_expressionType || LineLinkOperator.OR == m_expressionType)
                {
                    evalCount--;
                }
                progress.IncrementFilterTotalCount(evalCount);

                // Special tree to optimize filtering: See if all sub-expressions work on the same column
                short firstColumnNo = m_subExpressions[0].m_evaluationData.columnNo;
                bool sameColumnSubExpr = m_subExpressions[0].m_evaluationData.singleColumnExpression;
                int exprIndex = 1;
                // The node is single-column only when every child is single-column on the first
                // child's column. For example, (a>1 OR a<0) qualifies, (a>1 OR b<0) does not, and
                // one flat child disqualifies the node, sending it down the bitfield path.
                while (sameColumnSubExpr && exprIndex < m_subExpressions.Count)
                {
                    sameColumnSubExpr = m_subExpressions[exprIndex].m_evaluationData.singleColumnExpression
                        && firstColumnNo == m_subExpressions[exprIndex].m_evaluationData.columnNo;
                    ++exprIndex;
                }

                if (sameColumnSubExpr)
                {
                    m_evaluationData.singleColumnExpression = true;
                    m_evaluationData.columnNo = firstColumnNo;
                    m_evaluationData.evaluationResult = new DOperationalResultSet(m_table, firstColumnNo);
                }
            }
        }

        // subSet is used to evaluate only the supplied subSet of the table.
        // In this case all evaluation returns according to the supplied subSet.
        public void Evaluate(DQueryProgressNode expressionProgressInfo, DOperationalResultSet subSet=null)
        {
            if (LineLinkOperator.UNSPECIFIED == m_expressionType)
            {
                return;
            }

            if (m_evaluationData == null)
            {
                Prepare(expressionProgressInfo);
            }
            
            if (subSet != null)
            {
                // For a small subset, the node's m_filterLines are tested directly against the
                // subset records rather than evaluating the tree; a node without lines (a copy, or
                // a column of an any-column search) is evaluated.
                if (subSet.IsSmallBitField && m_filterLines != null && m_filterLines.Count > 0)
                {
                    expressionProgressInfo.Start();

                    // The new result set is built from the matching subset records and replaces
                    // any earlier result on this node.
                    m_evaluationData.evaluationResult = new DOperationalResultSet(m_table, m_evaluationData.columnNo, subSet.EvaluateSmallCollection(m_filterLines, m_table));

                    expressionProgressInfo.Stop();

                    return;
                }
                else
                {
                    // For a large subset, or a node without filter lines, the node is evaluated
                    // over the whole table and then intersected with the subset. The subset is not
                    // passed down, so the children also evaluate over the whole table.
                    DQueryProgressNode subSetEvaluationGenerate = new DQueryProgressNode(DQueryOperationType.QueryEvaluation, 1, expressionProgressInfo);
                    DQueryProgressNode subSetEvaluationAnd = new DQueryProgressNode(DQueryOperationType.BitFieldAnd, 1, expressionProgressInfo);

                    expressionProgressInfo.Start();

                    // Generate bitfield from current expression.
                    Evaluate(subSetEvaluationGenerate);
                   
                    // Apply intersection with subSet.
                    m_evaluationData.evaluationResult.And(subSet, subSetEvaluationAnd);
                    
                    expressionProgressInfo.Stop();

                    return;
                }
            }

            // Single-column nodes are evaluated on the column's keys with no values to narrow by,
            // and the returned key set becomes this node's result set.
            if (m_evaluationData.singleColumnExpression)
            {
                DQueryProgressNode singleColumnEvaluationProgressInfo = new DQueryProgressNode(DQueryOperationType.SingleColumnFilterEvaluation, 1, expressionProgressInfo);

                expressionProgressInfo.Start();

                // Single column expression
                SortedDictionary<uint, byte[]> result;
                EvaluateSingleColumnCondition(null, out result, singleColumnEvaluationProgressInfo);
                m_evaluationData.evaluationResult = new DOperationalResultSet(m_table, m_evaluationData.columnNo, result);

                expressionProgressInfo.Stop();

                return;
            }
            

            // The leaves that reach this point are on flat columns, and the column builds the
            // matching bitfield directly.
            if (LineLinkOperator.LEAF == m_expressionType)
            {
                DQueryProgressNode filterConditionProgressInfo = new DQueryProgressNode(DQueryOperationType.SingleFlatColumnFilterEvaluation, 1, expressionProgressInfo);

                expressionProgressInfo.Start();

                // Flat column expression
                BitFieldEx evaluationResultBitField;
                m_table.Columns[m_filterColumnData.ColumnNo].GetConditionBitFieldForFlatColumn(m_filterColumnData, out evaluationResultBitField, filterConditionProgressInfo);
                m_evaluationData.evaluationResult = new DOperationalResultSet(m_table, m_evaluationData.columnNo, evaluationResultBitField);
                
                expressionProgressInfo.Stop();

                return;
            }

            // Complement nodes evaluate their plain AND or OR list, then negate the fused bitfield
            // afterwards.
            bool negateExpressionResult = LineLinkOperator.ANDCOMPLEMENT == m_expressionType || LineLinkOperator.ORCOMPLEMENT == m_expressionType;
            m_evaluationData.evaluationResult = null;

            // Multi column expression
            DQueryOperationType multiColumnEvaluationOperationType = DQueryOperationType.AndMultiColumnFilterEvaluation;
            if (LineLinkOperator.OR == m_expressionType || LineLinkOperator.ORCOMPLEMENT == m_expressionType)
            {
                multiColumnEvaluationOperationType = DQueryOperationType.OrMultiColumnFilterEvaluation;
            }
            
            DQueryProgressNode multiColumnEvaluateProgressInfo = new DQueryProgressNode(multiColumnEvaluationOperationType, 5, expressionProgressInfo);
            DQueryProgressNode negationOfResultSetProgressInfo = negateExpressionResult ? new DQueryProgressNode(DQueryOperationType.BitFieldNegation, 1, expressionProgressInfo) : null;
            
            expressionProgressInfo.Start();
            
            // At most one of these two branches runs, since each operator belongs to only one of
            // the pairs.
            if (LineLinkOperator.ANDCOMPLEMENT == m_expressionType || LineLinkOperator.AND == m_expressionType)
            {   
                EvaluateAndList(m_subExpressions, multiColumnEvaluateProgressInfo, out m_evaluationData.evaluationResult, multiColumnEvaluateProgressInfo);
            }
            if (LineLinkOperator.ORCOMPLEMENT == m_expressionType || LineLinkOperator.OR == m_expressionType)
            {
                EvaluateOrList(m_subExpressions, multiColumnEvaluateProgressInfo, out m_evaluationData.evaluationResult, multiColumnEvaluateProgressInfo);
            }
            // A null result means the list stopped on a failing child. It is then neither negated
            // nor counted as a completed step.
            if(negateExpressionResult && m_evaluationData.evaluationResult != null)
            {
                m_evaluationData.evaluationResult.Not(negationOfResultSetProgressInfo);
                expressionProgressInfo.IncrementFilterCompletedCount(1);
            }

            expressionProgressInfo.Stop();
        }

        /// <summary>
        /// Evaluates the children left to right and carries the running intersection in the first
        /// child's result set; expressionResult is then built from it. expressionResult stays null
        /// for an empty list or a first child without a result. Progress gets 2n-1 sub-operations:
        /// index 0 for the first child, then the pair 2i-1 and 2i for child i, used differently by
        /// the two paths below. For example, three children give five sub-operations.
        /// </summary>
        private void EvaluateAndList(List<FilterExpressionTree> expressionsList, DQueryProgressNode expressionProgressInfo, 
            out DOperationalResultSet expressionResult, DQueryProgressNode andExpressionProgressInfo)
        {
            if (expressionsList != null && expressionsList.Count > 0)
            {
                // Generate n filter sub-operations, plus n-1 bitfield and (AND) sub-operations.
                List<DQueryOperationType> operationTypes = new List<DQueryOperationType>(expressionsList.Count * 2 - 1);
                List<int> operationTimes = new List<int>(expressionsList.Count * 2 - 1);
                operationTypes.Add(DQueryOperationType.FilterEvaluation);
                operationTimes.Add(1);
                for (int i = 1; i < expressionsList.Count; i++)
                {
                    operationTypes.Add(DQueryOperationType.FilterEvaluation);
                    operationTimes.Add(1);
                    operationTypes.Add(DQueryOperationType.BitFieldAnd);
                    operationTimes.Add(1);
                }

                expressionProgressInfo.AddSubOperations(operationTypes, operationTimes);
            }
            
            expressionProgressInfo.Start();

            expressionResult = null;

            if (expressionsList != null && expressionsList.Count > 0)
            {
                expressionsList[0].Evaluate(expressionProgressInfo.m_subOperations[0]);
                if (expressionsList[0].m_evaluationData != null && expressionsList[0].m_evaluationData.evaluationResult != null)
                {
                    for (int exprIndex = 1; exprIndex < expressionsList.Count; exprIndex++)
                    {
                        long expressionCount = expressionsList[0].m_evaluationData.evaluationResult.Count;
                        LANDETROLog.LogWarning("Intermediate AND count is: {0}", expressionCount);

                        // Before each further child, a running result that is not yet small is
                        // compacted. The check below then decides whether the next child can be
                        // evaluated only on the surviving records.
                        if (!expressionsList[0].m_evaluationData.evaluationResult.IsSmallBitField)
                        {
                            expressionsList[0].m_evaluationData.evaluationResult.ToCompactBitField(expressionProgressInfo.m_subOperations[2 * exprIndex - 1]);
                        }

                        if (expressionsList[0].m_evaluationData.evaluationResult.IsSmallBitField)
                        {
                            LANDETROLog.LogWarning("Compact evaluation.");
                        
                            expressionProgressInfo.m_subOperations[2 * exprIndex - 1].Start();
                            expressionProgressInfo.m_subOperations[2 * exprIndex - 1].Stop();

                            // An empty intersection cannot grow under AND, so the child is skipped
                            // and only its progress node is started and stopped.
                            if (expressionsList[0].m_evaluationData.evaluationResult.Count > 0)
                            {
                                expressionsList[exprIndex].Evaluate(expressionProgressInfo.m_subOperations[2 * exprIndex], expressionsList[0].m_evaluationData.evaluationResult);
                                // The child's subset-restricted result already equals the
                                // intersection, so it becomes the running result by reference. For
                                // this reason the compact path does not reset the child's result,
                                // unlike the full path.
                                expressionsList[0].m_evaluationData.evaluationResult = expressionsList[exprIndex].m_evaluationData.evaluationResult;
                                if (expressionsList[0].m_evaluationData.evaluationResult == null)
                                {
                                    // Fatal.
                                    return;
                                }
                            }
                            else
                            {
                                expressionProgressInfo.m_subOperations[2 * exprIndex].Start();
                                expressionProgressInfo.m_subOperations[2 * exprIndex].Stop();
                            }
                        }
                        else
                        {
                            // While the running result is large, the child is evaluated over the
                            // whole table and intersected in place with the running result.
                            LANDETROLog.LogWarning("Complete evaluation.");
                         
                            expressionsList[exprIndex].Evaluate(expressionProgressInfo.m_subOperations[2 * exprIndex - 1]);
                            if (expressionsList[exprIndex].m_evaluationData != null && expressionsList[exprIndex].m_evaluationData.evaluationResult != null)
                            {
                                // Fuse filter result.
                                expressionsList[0].m_evaluationData.evaluationResult.And(expressionsList[exprIndex].m_evaluationData.evaluationResult, expressionProgressInfo.m_subOperations[2 * exprIndex]);
                            }
                            else
                            {
                                // Write back the expression result.
                                expressionsList[0].m_evaluationData.evaluationResult.Reset();
                                // Fatal.
                                return;
                            }

                            // Once fused, the child's result set is reset, so its data is not held
                            // next to the running result.
                            expressionsList[exprIndex].m_evaluationData.evaluationResult.Reset();
                        }

                        // One fusion is counted per child after the first, matching the n-1 that
                        // Prepare added for this list.
                        expressionProgressInfo.IncrementFilterCompletedCount(1);
                    }

                    expressionResult = new DOperationalResultSet(expressionsList[0].m_evaluationData.evaluationResult);
                }
            }

            expressionProgressInfo.Stop();
        }

        /// <summary>
        /// Follows the layout of EvaluateAndList with BitFieldOr. Every child is evaluated over the
        /// whole table and ORed into the first child's result, with no subset path, because a union
        /// cannot be narrowed by earlier results. A child without a result resets the running
        /// result and returns with expressionResult null.
        /// </summary>
        private void EvaluateOrList(List<FilterExpressionTree> expressionsList, DQueryProgressNode expressionProgressInfo, 
            out DOperationalResultSet expressionResult, DQueryProgressNode andExpressionProgressInfo)
        {
            if (expressionsList != null && expressionsList.Count > 0)
            {
                // Generate n filter sub-operations, plus n-1 bitfield or (OR) sub-operations.
                List<DQueryOperationType> operationTypes = new List<DQueryOperationType>(expressionsList.Count * 2 - 1);
                List<int> operationTimes = new List<int>(expressionsList.Count * 2 - 1);
                operationTypes.Add(DQueryOperationType.FilterEvaluation);
                operationTimes.Add(1);
                for (int i = 1; i < expressionsList.Count; i++)
                {
                    operationTypes.Add(DQueryOperationType.FilterEvaluation);
                    operationTimes.Add(1);
                    operationTypes.Add(DQueryOperationType.BitFieldOr);
                    operationTimes.Add(1);
                }

                expressionProgressInfo.AddSubOperations(operationTypes, operationTimes);
            }

            expressionProgressInfo.Start();

            expressionResult = null;

            if (expressionsList != null && expressionsList.Count > 0)
            {
                expressionsList[0].Evaluate(expressionProgressInfo.m_subOperations[0]);
                if (expressionsList[0].m_evaluationData != null && expressionsList[0].m_evaluationData.evaluationResult != null)
                {
                    for (int exprIndex = 1; exprIndex < expressionsList.Count; exprIndex++)
                    {
                        expressionsList[exprIndex].Evaluate(expressionProgressInfo.m_subOperations[2 * exprIndex - 1]);
                        if (expressionsList[exprIndex].m_evaluationData !=  null && expressionsList[exprIndex].m_evaluationData.evaluationResult != null)
                        {
                            // Fuse filter result.
                            expressionsList[0].m_evaluationData.evaluationResult.Or(expressionsList[exprIndex].m_evaluationData.evaluationResult, expressionProgressInfo.m_subOperations[2 * exprIndex]);

                            expressionProgressInfo.IncrementFilterCompletedCount(1);
                        }
                        else
                        {
                            // Write back the expression result.
                            expressionsList[0].m_evaluationData.evaluationResult.Reset();
                            // Fatal.
                            return;
                        }

                        expressionsList[exprIndex].m_evaluationData.evaluationResult.Reset();
                    }

                    expressionResult = new DOperationalResultSet(expressionsList[0].m_evaluationData.evaluationResult);
                    // The first child's result is reset only after expressionResult has been built
                    // from it.
                    expressionsList[0].m_evaluationData.evaluationResult.Reset();
                }
            }

            expressionProgressInfo.Stop();
        }
        
        /// <summary>
        /// Evaluates this node on its column's keys: valuesToTest, when not null, limits the keys
        /// examined, and resultKeys receives the matching keys with their values. Returns false
        /// with resultKeys null when the node is not single-column, the column has no index, or the
        /// evaluation fails. The children recurse through this same method via the list helpers.
        /// </summary>
        bool EvaluateSingleColumnCondition(SortedDictionary<uint, byte[]> valuesToTest, out SortedDictionary<uint, byte[]> resultKeys, DQueryProgressNode expressionProgressInfo)
        {
            resultKeys = null;


            if (!m_evaluationData.singleColumnExpression || !m_table.Columns.HasIndex(m_evaluationData.columnNo))
            {
                // First check: No expression to evaluate or not qualified for single column (index) search.
                return false;
            }

            bool needsRightJoin = false;
            
            DQueryProgressNode filterConditionProgressInfo = null;
            DQueryProgressNode andFilterExpressionProgressInfo = null;
            DQueryProgressNode orFilterExpressionProgressInfo = null;
            DQueryProgressNode rightJoinQueryProgressInfo = null;

            // A negated leaf and a complement list both compute the positive match first; the
            // complement step further down turns it into the non-matching keys.
            if (LineLinkOperator.LEAF == m_expressionType)
            {
                filterConditionProgressInfo = new DQueryProgressNode(DQueryOperationType.ColumnConditionEvaluation, 4, expressionProgressInfo);
            
                // Points 2 and 3: single column filter evaluation
                needsRightJoin = m_filterColumnData.m_negation;
            }
            else
            {
                if (m_expressionType == LineLinkOperator.AND || LineLinkOperator.ANDCOMPLEMENT == m_expressionType)
                {
                    andFilterExpressionProgressInfo = new DQueryProgressNode(DQueryOperationType.AndSingleColumnFilterEvaluation, 10, expressionProgressInfo);
                }
                if(LineLinkOperator.OR == m_expressionType || LineLinkOperator.ORCOMPLEMENT == m_expressionType)
                {
                    orFilterExpressionProgressInfo = new DQueryProgressNode(DQueryOperationType.OrSingleColumnFilterEvaluation, 10, expressionProgressInfo);
                }
                
                needsRightJoin = LineLinkOperator.ANDCOMPLEMENT == m_expressionType || LineLinkOperator.ORCOMPLEMENT == m_expressionType;
            }
            
            if (needsRightJoin)
            {
                // Point 7: Complement the matching records
                rightJoinQueryProgressInfo = new DQueryProgressNode(DQueryOperationType.ColumnResultNegation, 1, expressionProgressInfo);
            }
            
            expressionProgressInfo.Start();

            bool retVal = false;
            resultKeys = null;

            if (LineLinkOperator.LEAF == m_expressionType)
            {
                filterConditionProgressInfo.Start();

                // Points 2 and 3: single column filter evaluation
                retVal = m_table.Columns[m_filterColumnData.ColumnNo].GetKeys(m_filterColumnData, valuesToTest, out resultKeys);

                expressionProgressInfo.IncrementFilterCompletedCount(1);

                filterConditionProgressInfo.Stop();
            }
            else
            {
                if (m_expressionType == LineLinkOperator.AND || LineLinkOperator.ANDCOMPLEMENT == m_expressionType)
                {
                    retVal = EvaluateAndListSingleColumn(m_subExpressions, valuesToTest, out resultKeys, andFilterExpressionProgressInfo);
                }
                if(LineLinkOperator.OR == m_expressionType || LineLinkOperator.ORCOMPLEMENT == m_expressionType)
                {
                    retVal = EvaluateOrListSingleColumn(m_subExpressions, valuesToTest, out resultKeys, orFilterExpressionProgressInfo);
                }
            }

            // After a failure, resultKeys is cleared and the complement step is skipped.
            if (!retVal)
            {
                resultKeys = null;    
            }
            else
            {
                if (needsRightJoin)
                {
                    rightJoinQueryProgressInfo.Start();

                    // Point 7: Complement the matching records
                    SortedDictionary<uint, byte[]> matchingRecords;
                    // Its return value becomes this method's result, so a failed complement makes
                    // the whole node fail.
                    retVal = m_table.Columns[m_evaluationData.columnNo].GetComplementKeys(resultKeys, out matchingRecords, valuesToTest);
                    resultKeys = matchingRecords;

                    expressionProgressInfo.IncrementFilterCompletedCount(1);

                    rightJoinQueryProgressInfo.Stop();
                }
            }

                expressionProgressInfo.Stop();

                return retVal; 
        }

        /// <summary>
        /// Intersects the children by chaining: each child's matching keys become the valuesToTest
        /// of the next child, so later children examine only the survivors. For example, if the
        /// first child keeps 3 of 10 keys, the second tests only those 3.
        /// </summary>
        private bool EvaluateAndListSingleColumn(List<FilterExpressionTree> expressionsList, SortedDictionary<uint, byte[]> valuesToTest, out SortedDictionary<uint, byte[]> resultKeys, DQueryProgressNode expressionProgressInfo)
        {
            bool retVal = false;
            resultKeys = null;

            // Generate n filter sub-operations
            List<DQueryOperationType> operationTypes = new List<DQueryOperationType>(expressionsList.Count);
            List<int> operationTimes = new List<int>(expressionsList.Count);
            for (int i = 0; i < expressionsList.Count; i++)
            {
                operationTypes.Add(DQueryOperationType.SingleColumnFilterEvaluation);
                operationTimes.Add(1);
            }

            expressionProgressInfo.AddSubOperations(operationTypes, operationTimes);

            expressionProgressInfo.Start();

            for(int exprIndex = 0; exprIndex < expressionsList.Count; exprIndex++)
            {
                retVal = expressionsList[exprIndex].EvaluateSingleColumnCondition(valuesToTest, out resultKeys, expressionProgressInfo.m_subOperations[exprIndex]);
                
                // MVP Fail Safe
                if (resultKeys == null)
                {
                    retVal = false;
                }

                // An empty intersection stops the loop with retVal true and an empty set, since no
                // later child could add keys. A failure stops it with a null result.
                if (!retVal || resultKeys.Count == 0)
                {
                    break;
                }
                valuesToTest = resultKeys;
            }

            // Counts n-1 fusions even when the loop stopped early, so the total that Prepare set
            // is still reached.
            expressionProgressInfo.IncrementFilterCompletedCount(expressionsList.Count - 1);

            expressionProgressInfo.Stop();

            if (!retVal)
            {
                resultKeys = null;
            }

            return retVal;
        }

        /// <summary>
        /// Unions the children's matches into a new dictionary, and each child is filtered by the
        /// same valuesToTest. A key found by several children keeps the value from the first child
        /// that found it. Progress has two sub-operations per child: index 2i to evaluate child i
        /// and 2i+1 to merge its keys.
        /// </summary>
        private bool EvaluateOrListSingleColumn(List<FilterExpressionTree> expressionsList, SortedDictionary<uint, byte[]> valuesToTest, out SortedDictionary<uint, byte[]> resultKeys, DQueryProgressNode expressionProgressInfo)
        {
            bool retVal = false;

            resultKeys = new SortedDictionary<uint, byte[]>();

            // Generate n filter sub-operations, plus n merge sub-operations.
            List<DQueryOperationType> operationTypes = new List<DQueryOperationType>(2 * expressionsList.Count);
            List<int> operationTimes = new List<int>(2 * expressionsList.Count);
            for (int i = 0; i < expressionsList.Count; i++)
            {
                operationTypes.Add(DQueryOperationType.SingleColumnFilterEvaluation);
                operationTimes.Add(2);
                operationTypes.Add(DQueryOperationType.ColumnValuesMerge);
                operationTimes.Add(1);
            }

            expressionProgressInfo.AddSubOperations(operationTypes, operationTimes);

            expressionProgressInfo.Start();

            for (int exprIndex = 0; exprIndex < expressionsList.Count; exprIndex++)
            {
                SortedDictionary<uint, byte[]> subCurrent;
                // the union stands when any child succeeded; a failed child adds no keys
                retVal |= expressionsList[exprIndex].EvaluateSingleColumnCondition(valuesToTest, out subCurrent, expressionProgressInfo.m_subOperations[2 * exprIndex]);
                
                expressionProgressInfo.m_subOperations[2 * exprIndex + 1].Start();
                if (subCurrent != null && subCurrent.Count > 0)
                {
                    foreach (KeyValuePair<uint, byte[]> pair in subCurrent)
                    {
                        if (!resultKeys.ContainsKey(pair.Key))
                        {
                            resultKeys.Add(pair.Key, pair.Value);
                        }
                    }
                }
                expressionProgressInfo.m_subOperations[2 * exprIndex + 1].Stop();
            }

            expressionProgressInfo.IncrementFilterCompletedCount(expressionsList.Count - 1);

            expressionProgressInfo.Stop();

            // The union is discarded only when every child failed. For example, children returning
            // false, true with {4}, and false give {4} and true.
            if (!retVal)
            {
                resultKeys = null;
            }

            return retVal;
        }
#endregion

        #region compilation and queries
        /// <summary>
        /// Null until Prepare or Evaluate has run on this node.
        /// </summary>
        public FilterExpressionEvaluation GetFilterEvaluationData()
        {
            return m_evaluationData;
        }

        public List<FilterExpressionTree> GetOrderedSubExpressions()
        {
            return m_orderedSubExpressions;
        }

        public void SetOrderedSubExpressions(List<FilterExpressionTree> orderedSubExpressions)
        {
            m_orderedSubExpressions = orderedSubExpressions;
        }
        #endregion
    }

    /// <summary>
    /// Orders trees by operator enum value, then leaves by their column data, and lists by child
    /// count and then pairwise after each list's children are sorted with this same comparer, so A
    /// OR B and B OR A compare as 0. Null trees sort first, and a null child list sorts before a
    /// non-null one.
    /// </summary>
    public class DFilterExpressionTreeComparer : IComparer<FilterExpressionTree>
    {
        public int Compare(FilterExpressionTree filter1, FilterExpressionTree filter2)
        {
            if (filter1 == null)
            {
                if (filter2 == null)
                {
                    return 0;
                }
                else
                {
                    return -1;
                }
            }
            else if (filter2 == null)
            {
                return 1;
            }

            LineLinkOperator oper1 = filter1.m_expressionType;

            // Enum difference: trees with different operators return a nonzero value whose sign
            // follows the enum order.
            int retVal = oper1 - filter2.m_expressionType;
            if (retVal != 0)
            {
                return retVal;
            }

            if (LineLinkOperator.LEAF == oper1)
            {
                // Leaf expression.
                return new DFilterColumnDataComparer().Compare(filter1.m_filterColumnData, filter2.m_filterColumnData);
            }

            // Recursive Boole expression.
            if (filter1.m_subExpressions == null)
            {
                if (filter2.m_subExpressions == null)
                {
                    return 0;
                }
                else
                {
                    return -1;
                }
            }
            else if (filter2.m_subExpressions == null)
            {
                return 1;
            }

            int filter1ExpCount = filter1.m_subExpressions.Count;

            retVal = filter1ExpCount - filter2.m_subExpressions.Count;
            if (retVal != 0)
            {
                return retVal;
            }

            // The sorted children are stored on the tree and reused on later comparisons. Sorting
            // calls back into this comparer, so nested lists are sorted and cached as they are
            // compared.
            List<FilterExpressionTree> orderedList1 = filter1.GetOrderedSubExpressions();
            if (orderedList1 == null)
            {
                // Sort a copy of the list using this comparer. 
                orderedList1 = new List<FilterExpressionTree>(filter1.m_subExpressions);
                orderedList1.Sort(this);
                // Store result as sorted sublist.
                filter1.SetOrderedSubExpressions(orderedList1);
            }

            List<FilterExpressionTree> orderedList2 = filter2.GetOrderedSubExpressions();
            if (orderedList2 == null)
            {
                // Sort a copy of the list using this comparer. 
                orderedList2 = new List<FilterExpressionTree>(filter2.m_subExpressions);
                orderedList2.Sort(this);
                // Store result as sorted sublist.
                filter2.SetOrderedSubExpressions(orderedList2);
            }

            // The child counts are equal at this point, so indexing orderedList2 with filter1's
            // count stays in range.
            for (int i = 0; i < filter1ExpCount; i++)
            {
                retVal = Compare(orderedList1[i], orderedList2[i]);
                if (retVal != 0)
                {
                    return retVal;
                }
            }

            // Filters are identical except for data element order.
            return 0;
        }
    }
}
