/*
 * Builds, compiles and evaluates a tree of filter conditions over one DTable, and orders trees,
 * sorters and queries so that equal ones compare as zero. Inner nodes join their children with
 * AND, OR, NAND or NOR; leaves hold a FilterColumnData condition on one column. Compile checks the
 * tree and turns a leaf on column "*" into one leaf per usable column, so the table must be set
 * before it runs. Evaluate calls Prepare on first use, which fills in the unserialized evaluation
 * data and progress totals. It then takes one of three paths: bit fields for flat columns, key
 * sets from a column index, or evaluation limited to a given subset.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using DLibCommon;
using DLibCommon.Query;
using Filtering;


namespace DLib.v2.Query
{
#region FilterExpressionTree Classes

	/// <summary>
	/// Only the public fields are serialized; the table, tag, evaluation data and cached child
	/// order are NonSerialized, so after deserialization the Table setter has to put the table back
	/// into the whole tree.
	/// </summary>
	[Serializable]
	public class FilterExpressionTree
	{      
		#region Fields
		
	  /// <summary>
	  /// The type of the query filter expression defined by this tree.
	  /// If the FilterExpressionTree has no sub-expressions, the query may be defined in Filtering.FilterLine objects inside the m_filterLines member.
	  /// </summary>
		public LineLinkOperator m_expressionType;

		/// <summary>
		/// The list of sub-expressions.
		/// If this filter expression tree is a leaf node, that is, it represents a filter defined by a Filtering.FilterLine attribute, or if the filter has no query conditions ,the list is empty.
		/// </summary>
		public List<FilterExpressionTree> m_subExpressions;

		/// <summary>
		/// Non-null if this filter expression tree is a leaf node, that is, it represents a filter defined by a Filtering.FilterLine attribute instead of sub-expressions.
		/// </summary>
		public FilterColumnData m_filterColumnData;

		/// <summary>
		/// Reference to the filter lines defining the filter conditions in the table columns. Only used while a query is in the process of being built; Otherwise it is null.
		/// </summary>
		/// <remarks>
		/// It is a deprecated field with serialization support. Might be removed in future releases.
    /// </remarks>
		public List<FilterLine> m_filterLines;

		/// <summary>
		/// Referenced DTable. 
		/// </summary>
		/// <remarks>
		/// Non-Serializable: must be set from context after deserialization. 
    /// </remarks>
		[NonSerialized]
		private DTable m_table;

		/// <summary>
		/// Custom tag object, associated to the expression. Used for sub-query processing.
    /// </summary>
		[NonSerialized]
		private Object m_tag;

		/// <summary>
		/// Evaluation control data.
		/// </summary>
		[NonSerialized]
		private FilterExpressionEvaluation m_evaluationData;

		/// <summary>
		/// List of sub-expressions, sorted using sub-query statistics.
		/// </summary>
		[NonSerialized]
		private List<FilterExpressionTree> m_orderedSubExpressions;

		#endregion Fields

		#region Methods

		/// <summary>
		/// A new node is Uninitialized with empty lists, so Compile rejects it and Prepare and
		/// Evaluate return at once until a type is set.
		/// </summary>
		public FilterExpressionTree()
		{
			m_table = null;
			m_expressionType = LineLinkOperator.Uninitialized;
			m_subExpressions = new List<FilterExpressionTree>();
			m_filterLines = new List<FilterLine>();
			m_filterColumnData = null;
			m_evaluationData = null;
			m_orderedSubExpressions = null;
		}
		
		/// <summary>
		/// Builds new nodes for the whole subtree but shares the FilterColumnData objects and the
		/// table with the source. The filter lines, tag, evaluation data and cached child order are
		/// not carried over, so the copy is prepared again when it is evaluated.
		/// </summary>
		public FilterExpressionTree PartialDeepCopy()
		{
			FilterExpressionTree copy = new FilterExpressionTree();
			
			copy.m_table = this.m_table;
			copy.m_expressionType = this.m_expressionType;
			foreach(FilterExpressionTree subExp in this.m_subExpressions)
				copy.m_subExpressions.Add(subExp.PartialDeepCopy());
			copy.m_filterColumnData = this.m_filterColumnData;
			
			return copy;
		}  
	  
		/// <summary>
		/// Converts the filter line keyword epression into a binary representation that can be efficiently evaluated.
		/// The method may be called many times.
		/// </summary>
		/// <returns>0 on success; negative error code on failure</returns>
		public int Compile()
		{
			// Holds the last compile code of a child or column, so it is still 0 when every step
			// worked.
			int compilationResult = 0;
			
			// This should only apply when the filter is the result of a multicolumn keyword search expression
			if(this.m_expressionType == LineLinkOperator.Leaf)
			{
				// A leaf may not have children, and it must have column data; both cases return
				// -9.
				if(this.m_subExpressions != null && this.m_subExpressions.Count > 0)
				{
					LANDETROLog.LogError("Cannot have leaf expression with sub-expressions."); 
					return -9;  
				}      
					
				if(this.m_filterColumnData == null)
				{
					LANDETROLog.LogError("Cannot have leaf expression without filter column data."); 
					return -9;  
				}      
				
				// "*" asks to match the value in any column, so the leaf becomes an OR or AND node
				// over one generated leaf per string or integer column.
				if(this.m_filterColumnData.m_columnName == "*")
				{
					LANDETROLog.LogInfo("Transforming multi column value search condition.");
						
					List<FilterExpressionTree> subExpressions = new List<FilterExpressionTree>();
					// The search value in each integer type it converts to, keyed by TypeCode; an
					// integer column whose type has no entry here gets no leaf.
					SortedDictionary<TypeCode, byte[]> castedValues = ByteConverter.ConvertToIntegers(m_filterColumnData.m_val);
					List<KeyValuePair<string, TypeCode>> columnNamesAndTypes = m_table.GetColumnNamesAndTypes();
					foreach(KeyValuePair<string, TypeCode> colNameAndType in columnNamesAndTypes)
					{
						string columnName = colNameAndType.Key;
						TypeCode typeCode = colNameAndType.Value;
						
						// Columns of any other type are left out of the any-column search.
						if(TypeUtils.IsIntegerOrString(typeCode))
						{  
							byte[] value = null;
							FieldOperator op = FieldOperator.Uninitialized;
							
							// String columns get the raw value and the user's operator; integer
							// columns only get Equal on the converted value.
							if(typeCode == TypeCode.String)
							{
								value = this.m_filterColumnData.m_val;
								op = this.m_filterColumnData.m_fieldOperator;
							}
							else
							{
								byte[] convertedValue = null;
								if(castedValues.TryGetValue(typeCode, out convertedValue))
								{
									value = convertedValue;
									op = FieldOperator.Equal;
								}
							}
							
							// op stays Uninitialized when no conversion was found, which is how
							// those columns are skipped.
							if(op != FieldOperator.Uninitialized)
							{
								FilterExpressionTree subExpr = new FilterExpressionTree();
		
								subExpr.m_table = this.m_table;
								subExpr.m_expressionType = LineLinkOperator.Leaf;
								// Every generated leaf keeps the original negation flag, so each
								// one is a negated per-column test.
								subExpr.m_filterColumnData = new FilterColumnData(this.m_filterColumnData.m_negation, value, op, columnName, m_table);
		
								// Each generated leaf is compiled here, and the first failure
								// returns its code without changing this node.
								compilationResult = subExpr.m_filterColumnData.Compile();
								if(compilationResult != 0)
								{
									LANDETROLog.LogError("Compiling column {0} of table {1} for any column search failed. Error code {2}.",
										columnName, m_table.Name, compilationResult);
									return compilationResult;
								}
									
								subExpressions.Add(subExpr);
							}
						}
					}
					
					// Returns -10 when the table has no string column and no integer column the
					// value converts to.
					if(subExpressions.Count == 0)
					{
						LANDETROLog.LogError("No column was found in table {0} to use in any column search.", m_table.Name);
						return -10;  
					}
					
					this.m_subExpressions = subExpressions;
					// By De Morgan, a positive search passes a row if any column matches (OR). A
					// negated one passes only if every negated leaf holds (AND). For example, "not
					// 5" over columns A and B becomes (A != 5) AND (B != 5). The node is no longer
					// a Leaf, so a later Compile takes the AND/OR branch and compiles the
					// generated leaves instead of expanding again.
					this.m_expressionType = this.m_filterColumnData.m_negation ? LineLinkOperator.AND : LineLinkOperator.OR;
						
				}
				else
				{
					// Delegate to the column data object
					compilationResult = this.m_filterColumnData.Compile();
				}
			}
			else
			{
				// An AND/OR/NAND/NOR node needs a set type and at least one child; otherwise it
				// returns -9.
				if(this.m_expressionType == LineLinkOperator.Uninitialized)
				{
					LANDETROLog.LogError("Uninitialized query operator."); 
					return -9;  
				}

				if(this.m_subExpressions == null || this.m_subExpressions.Count == 0)
				{
					LANDETROLog.LogError("Cannot have AND/OR node without sub-expressions."); 
					return -9;  
				}      
					
				// Compiles depth first and stops at the first child that returns a non-zero code,
				// passing that code up unchanged.
				foreach(FilterExpressionTree f in this.m_subExpressions)
				{
					compilationResult = f.Compile();
					if(compilationResult != 0)
						return compilationResult;
				}
			}

			return compilationResult;
		}
		
		/// <summary>
		/// The table reference cannot be serialized, so it is skipped by XML serialization as well.
		/// </summary>
		[XmlIgnore] // Unserializable (Instance: ref to DTable)
		public DTable Table
		{
			get{ return this.m_table; }
			// The setter pushes the table down to every child node and every FilterColumnData, so
			// setting it on the root is enough after deserialization or PartialDeepCopy.
			set
			{ 
				this.m_table = value;
				if(this.m_subExpressions != null)
				{
					foreach(FilterExpressionTree f in this.m_subExpressions)
						f.Table = value;
				}
				if(this.m_filterColumnData != null) 
					this.m_filterColumnData.Table = value;
			}
		}
		
		/// <summary>
		/// A free-form object that no method here reads; it is not serialized.
		/// </summary>
		[XmlIgnore] // Unserializable (Instance: DB server)
		public object Tag
		{
			get{ return this.m_tag; }
			set{ this.m_tag = value; }
		}
      
		/// <summary>
		/// Non-thread-safe function. 
		/// Attention, progress is added manually! Preparing a query (reading col info) results in
		/// 1. One counter for the query overall
		/// 2. One counter for the filter expression subtree
		/// 3. One counter per column encountered counting the number of leaf filter lines
		/// </summary>
		internal void Prepare(DQueryProgressNode progress)
		{
			// Uninitialized nodes get no evaluation data, and Evaluate also skips them.
			if(LineLinkOperator.Uninitialized == this.m_expressionType)
				return;

			// Each call replaces the evaluation data, dropping any earlier result on this node.
			this.m_evaluationData = new FilterExpressionEvaluation();

			if(LineLinkOperator.Leaf == this.m_expressionType)
			{
				if(this.m_filterColumnData == null)
					return;

				this.m_evaluationData.columnNo = this.m_filterColumnData.ColumnNo;
				// A column that is not flat is evaluated through key sets
				// (EvaluateSingleColumnCondition); a flat one gets a bit field in Evaluate.
				this.m_evaluationData.singleColumnExpression = !this.m_table.Info.Columns[this.m_filterColumnData.ColumnNo].IsFlat;
				this.m_evaluationData.evaluationResult = new DOperationalResultSet(m_table, this.m_filterColumnData.ColumnNo);

				// Increase progress counter by one for leaf node, 
				// and by one for negation because this requires some manual work.
				int addedAmount = (this.m_filterColumnData.m_negation && this.m_evaluationData.singleColumnExpression) ? 2 : 1;
				progress.IncrementFilterTotalCount((uint)addedAmount);

				return;
			}

			if(this.m_subExpressions == null || this.m_subExpressions.Count == 0)
				return;

			foreach(FilterExpressionTree e in this.m_subExpressions)
				e.Prepare(progress);

			// one more count per and/or between two leaf nodes
			int orOpCount = m_subExpressions.Count;
			if((this.m_expressionType == LineLinkOperator.OR) || (LineLinkOperator.AND == this.m_expressionType))
				--orOpCount ;
			
			progress.IncrementFilterTotalCount((uint)orOpCount);
			
			// Reads the children's evaluation data, so the children must be prepared first, as the
			// loop above does.
			short firstSubColumnNo = m_subExpressions[0].m_evaluationData.columnNo; 
			bool canTryOptimizeSearchOnCommonColumn = m_subExpressions[0].m_evaluationData.singleColumnExpression;
			
			// The node becomes a single-column expression only if every child is one and all of
			// them use the same column. For example, (col 3 = a) OR (col 3 = b) qualifies, but
			// adding a child on col 4 does not.
			for(int k = 1; canTryOptimizeSearchOnCommonColumn && (k < m_subExpressions.Count); ++k)
				canTryOptimizeSearchOnCommonColumn = (m_subExpressions[k].m_evaluationData.singleColumnExpression && (firstSubColumnNo == m_subExpressions[k].m_evaluationData.columnNo));
		
			if(canTryOptimizeSearchOnCommonColumn)
			{
				m_evaluationData.singleColumnExpression = true;
				m_evaluationData.columnNo = firstSubColumnNo;
				m_evaluationData.evaluationResult = new DOperationalResultSet(m_table, firstSubColumnNo);
			}
		}

		/// <summary>
		/// Non-thread-safe function, must not be called multiple times for the same tree!
		/// </summary>
		public void Evaluate(DQueryProgressNode expressionProgressInfo, DOperationalResultSet subSet = null)
		{
			// Uninitialized nodes produce no result; callers test evaluationResult for null.
			if(LineLinkOperator.Uninitialized == m_expressionType)
				return;

			// Prepares lazily, so a tree that has already been prepared keeps its evaluation data
			// and is not counted again.
			if(m_evaluationData == null)
				Prepare(expressionProgressInfo);
			
			// With a subset, small bit fields are tested directly against the filter lines;
			// otherwise, or when the node has no lines, the full expression is evaluated and then
			// ANDed with the subset.
			if(subSet != null)
			{
				// On a small subset, this node's filter lines are tested directly against the
				// subset entries, and the tree structure below is not used.
				if(subSet.IsSmallBitField && m_filterLines != null && m_filterLines.Count > 0)
				{
					expressionProgressInfo.Start();
					this.m_evaluationData.evaluationResult = new DOperationalResultSet(m_table, m_evaluationData.columnNo, subSet.EvaluateSmallCollection(this.m_filterLines, this.m_table));
					expressionProgressInfo.Stop(); // PROGRESS
					return;
				}
			
				DQueryProgressNode subCondition = new DQueryProgressNode(DQueryOperationType.QO_EVALUATE_FILTEREXPRESSION_TREE, 1, expressionProgressInfo);
				DQueryProgressNode andOp = new DQueryProgressNode(DQueryOperationType.QO_AND, 1, expressionProgressInfo);
			
				expressionProgressInfo.Start();
			
				// The recursive call has no subset, so it takes one of the three paths below. Its
				// result is then intersected with the subset in place.
				Evaluate(subCondition);
				this.m_evaluationData.evaluationResult.And(subSet, andOp);
				
				expressionProgressInfo.Stop(); // PROGRESS
				
				return;
			}
			
			// Key-set path: the column's index returns matching keys, which are wrapped in a
			// result set for the node's column.
			if(m_evaluationData.singleColumnExpression)
			{
				DQueryProgressNode node = new DQueryProgressNode(DQueryOperationType.QO_EVALUATE_SINGLE_COLUMN_CONDITION, 1, expressionProgressInfo);

				expressionProgressInfo.Start();

				System.Collections.Generic.SortedDictionary<uint, byte[]> resultKeys;
				this.EvaluateSingleColumnCondition(null, out resultKeys, node);
				this.m_evaluationData.evaluationResult = new DOperationalResultSet(m_table, m_evaluationData.columnNo, resultKeys);
				
				expressionProgressInfo.Stop(); // PROGRESS
				
				return;
			}

			// Flat-column leaf: the column builds a bit field of matching rows.
			if(LineLinkOperator.Leaf == this.m_expressionType)
			{
				DQueryProgressNode leafFilterProgressInfo = new DQueryProgressNode(DQueryOperationType.QO_EVALUATE_LEAF_FILTER, 1, expressionProgressInfo);
				
				expressionProgressInfo.Start();
				
				BitFieldEx resultBitField;
				m_table.Columns[m_filterColumnData.ColumnNo].GetConditionBitFieldForFlatColumn(m_filterColumnData, out resultBitField, leafFilterProgressInfo);
				
				this.m_evaluationData.evaluationResult = new DOperationalResultSet(m_table, m_evaluationData.columnNo, resultBitField);
				
				expressionProgressInfo.Stop(); // PROGRESS
				
				return;
			}
			
			// NAND and NOR combine their children like AND and OR, and the result is then negated.
			bool equalsOperatorInvolved = (LineLinkOperator.NAND == m_expressionType) || (LineLinkOperator.NOR == m_expressionType);
			{
				this.m_evaluationData.evaluationResult = null;
			}
		
			DQueryOperationType boolOp = DQueryOperationType.QO_EVALUATE_AND_LIST;
			if((LineLinkOperator.NOR == this.m_expressionType) || (LineLinkOperator.OR == this.m_expressionType))
				boolOp = DQueryOperationType.QO_EVALUATE_OR_LIST;
				
			// One progress node covers combining all children; the list methods add their own
			// sub-operations under it.
			DQueryProgressNode subFilterExpressionProgressInfo = new DQueryProgressNode(boolOp, 5, expressionProgressInfo);
			DQueryProgressNode childNotProgressNode = equalsOperatorInvolved ? new DQueryProgressNode(DQueryOperationType.QO_NOT_RESULT, 1, expressionProgressInfo) : null;
				
			expressionProgressInfo.Start();

			// The list methods write through the out parameter straight into this node's
			// evaluation data.
			if((LineLinkOperator.NAND == this.m_expressionType) || (LineLinkOperator.AND == this.m_expressionType))
				EvaluateAndList(this.m_subExpressions, subFilterExpressionProgressInfo, out this.m_evaluationData.evaluationResult, subFilterExpressionProgressInfo);
			if((LineLinkOperator.NOR == this.m_expressionType) || (LineLinkOperator.OR == this.m_expressionType))
				EvaluateOrList(this.m_subExpressions, subFilterExpressionProgressInfo, out this.m_evaluationData.evaluationResult, subFilterExpressionProgressInfo);
				
			// The negation is only applied when a result exists; a missing result stays null.
			if(equalsOperatorInvolved && this.m_evaluationData.evaluationResult != null)
			{
				this.m_evaluationData.evaluationResult.Not(childNotProgressNode);
				expressionProgressInfo.IncrementFilterCompletedCount(1);
			}
			expressionProgressInfo.Stop(); // PROGRESS
		}
		
		private void EvaluateAndList(List<FilterExpressionTree> expressionsList, DQueryProgressNode expressionProgressInfo, out DOperationalResultSet expressionResult, DQueryProgressNode andExpressionProgressInfo)
		{
			if((expressionsList != null) && (expressionsList.Count > 0))
			{
				// Progress layout: index 0 is the first child; child k (k >= 1) uses 2k-1 and 2k.
				// With 3 children that is 5 entries: assign, assign, and, assign, and.
				List<DQueryOperationType> subOperationTypes = new List<DQueryOperationType>(expressionsList.Count * 2 - 1);
				List<int> subOperationCounts = new List<int>(expressionsList.Count * 2 - 1);

				subOperationTypes.Add(DQueryOperationType.QO_ASSIGNMENT);
				subOperationCounts.Add(1);
				
				for(int k = 1; k < expressionsList.Count; ++k)
				{
					subOperationTypes.Add(DQueryOperationType.QO_ASSIGNMENT);
					subOperationCounts.Add(1);
					subOperationTypes.Add(DQueryOperationType.QO_AND);
					subOperationCounts.Add(1);
				}
				expressionProgressInfo.AddSubOperations(subOperationTypes, subOperationCounts);
			}

			expressionProgressInfo.Start();

			expressionResult = null;
		
			if((expressionsList != null) && (expressionsList.Count > 0))
			{
				// The first child's result becomes the accumulator and is changed in place as each
				// later child is merged.
				expressionsList[0].Evaluate(expressionProgressInfo.m_subOperations[0]);
				
				if(expressionsList[0].m_evaluationData != null && expressionsList[0].m_evaluationData.evaluationResult != null)
				{
					for(int k = 1; k < expressionsList.Count; ++k)
					{
						// If the first expression returns a sizeable set of entities, convert the result set to a compact bit field structure, and use the bit field data object
						if(!expressionsList[0].m_evaluationData.evaluationResult.IsSmallBitField)
							expressionsList[0].m_evaluationData.evaluationResult.ToCompactBitField(expressionProgressInfo.m_subOperations[2 * k - 1]);
  
						if(expressionsList[0].m_evaluationData.evaluationResult.IsSmallBitField)
						{
			expressionProgressInfo.m_subOperations[2 * k - 1].Start();
							expressionProgressInfo.m_subOperations[2 * k - 1].Stop();
			
			// Once the accumulator is empty, the remaining children are not evaluated. Their
			// progress nodes are only started and stopped, and the result stays empty.
			if(expressionsList[0].m_evaluationData.evaluationResult.Count > 0)
			{
				expressionsList[k].Evaluate(expressionProgressInfo.m_subOperations[2 * k], expressionsList[0].m_evaluationData.evaluationResult);
				
				// With a subset, the child's result already contains the AND, so it replaces the
				// accumulator.
				expressionsList[0].m_evaluationData.evaluationResult = expressionsList[k].m_evaluationData.evaluationResult; 
								
				// Returns with expressionResult still null if the restricted child yielded
				// nothing.
				if(expressionsList[0].m_evaluationData.evaluationResult == null)
									return;
			}   
			else
			{
				expressionProgressInfo.m_subOperations[2 * k].Start();
				expressionProgressInfo.m_subOperations[2 * k].Stop();
			}
						}
						else
						{
							// Otherwise the child is evaluated in full and then ANDed into the
							// accumulator.
							expressionsList[k].Evaluate(expressionProgressInfo.m_subOperations[2 * k - 1]);
							
							if(expressionsList[k].m_evaluationData != null && expressionsList[k].m_evaluationData.evaluationResult != null)
							{
								// bitwise and is commutative, hence we don't care which of both evaluation results is the left and right argument
		expressionsList[0].m_evaluationData.evaluationResult.And(expressionsList[k].m_evaluationData.evaluationResult, expressionProgressInfo.m_subOperations[2 * k]);
							}
							else
							{
								// A child without a result clears the accumulator and returns,
								// leaving expressionResult null.
								expressionsList[0].m_evaluationData.evaluationResult.Reset();
								return;
							}
							
							// The child's result is cleared once it has been merged into the
							// accumulator.
							expressionsList[k].m_evaluationData.evaluationResult.Reset();
						}
					
						expressionProgressInfo.IncrementFilterCompletedCount(1);
					}

					// The caller gets a new result set built from the accumulator.
					expressionResult = new DOperationalResultSet(expressionsList[0].m_evaluationData.evaluationResult);
				}
			}
			expressionProgressInfo.Stop(); 
		}
		
		private void EvaluateOrList(List<FilterExpressionTree> expressionsList, DQueryProgressNode expressionProgressInfo, out DOperationalResultSet expressionResult, DQueryProgressNode andExpressionProgressInfo)
		{               
			if((expressionsList != null) && (expressionsList.Count > 0))
			{
				List<DQueryOperationType> subOperationTypes = new List<DQueryOperationType>(expressionsList.Count * 2 - 1);
				List<int> subOperationCounts = new List<int>(expressionsList.Count * 2 - 1);

				subOperationTypes.Add(DQueryOperationType.QO_ASSIGNMENT);
				subOperationCounts.Add(1);
				
				for(int k = 1; k < expressionsList.Count; ++k)
				{
					subOperationTypes.Add(DQueryOperationType.QO_ASSIGNMENT);
					subOperationCounts.Add(1);
					subOperationTypes.Add(DQueryOperationType.QO_OR);
					subOperationCounts.Add(1);
				}


				expressionProgressInfo.AddSubOperations(subOperationTypes, subOperationCounts);
			}

			expressionProgressInfo.Start();

			expressionResult = null;
		
			if((expressionsList != null) && (expressionsList.Count > 0))
			{
				// The first child's result is the union accumulator; there is no subset shortcut
				// here, since a union cannot be limited to the rows found so far.
				expressionsList[0].Evaluate(expressionProgressInfo.m_subOperations[0]);
				
				if(expressionsList[0].m_evaluationData != null && expressionsList[0].m_evaluationData.evaluationResult != null)
				{
					for(int k = 1; k < expressionsList.Count; ++k)
					{					
						expressionsList[k].Evaluate(expressionProgressInfo.m_subOperations[2 * k - 1]);

						if(expressionsList[k].m_evaluationData != null && expressionsList[k].m_evaluationData.evaluationResult != null)
						{
							// Each child's result is ORed into the accumulator in place, using
							// progress node 2k.
							expressionsList[0].m_evaluationData.evaluationResult.Or(expressionsList[k].m_evaluationData.evaluationResult, expressionProgressInfo.m_subOperations[2 * k]);
							expressionProgressInfo.IncrementFilterCompletedCount(1);
						}
						else
						{
							// Any child without a result clears the accumulator and leaves
							// expressionResult null.
							expressionsList[0].m_evaluationData.evaluationResult.Reset();
							return;
						}
						
						expressionsList[k].m_evaluationData.evaluationResult.Reset();
					}

					// The union is copied into a new set for the caller, and the first child's set
					// is then cleared.
					expressionResult = new DOperationalResultSet(expressionsList[0].m_evaluationData.evaluationResult);
					expressionsList[0].m_evaluationData.evaluationResult.Reset();
				}
			}   
			expressionProgressInfo.Stop(); 
		}
		   
		/// <summary>
		/// Must not be called multi-threaded on the same thread!
		/// </summary>
		private bool EvaluateSingleColumnCondition(SortedDictionary<uint, byte[]> valuesToTest, out SortedDictionary<uint, byte[]> resultKeys, DQueryProgressNode expressionProgressInfo)
		{               
			resultKeys = null;
		
			// Returns false with null keys when the node is not single-column or the column has no
			// index.
			if(!m_evaluationData.singleColumnExpression || !m_table.Columns.HasIndex((int)m_evaluationData.columnNo))
				return false;
			
			bool result = false;
		
			bool equalsOperatorInvolved = false;
			DQueryProgressNode evalMethodProgressNode = null;
			DQueryProgressNode evalAndProgressNode = null;
			DQueryProgressNode evalOrProgressNode = null;
			DQueryProgressNode complementProgressNode = null;
			if(LineLinkOperator.Leaf == this.m_expressionType)
			{
				evalMethodProgressNode = new DQueryProgressNode(DQueryOperationType.QO_SINGLE_COLUMN_LEAF_EVAL, 4, expressionProgressInfo);
				// A negated leaf is treated like NAND/NOR: its keys are complemented after
				// evaluation.
				equalsOperatorInvolved = m_filterColumnData.m_negation;
			}
			else
			{
				if((LineLinkOperator.AND == m_expressionType) || (LineLinkOperator.NAND == m_expressionType))
					evalAndProgressNode = new DQueryProgressNode(DQueryOperationType.QO_SINGLE_COLUMN_AND_EVAL, 10, expressionProgressInfo);
					
				if((LineLinkOperator.NOR == m_expressionType) || (LineLinkOperator.OR == m_expressionType))
					evalOrProgressNode = new DQueryProgressNode(DQueryOperationType.QO_SINGLE_COLUMN_OR_EVAL, 10, expressionProgressInfo);

				equalsOperatorInvolved = (LineLinkOperator.NAND == m_expressionType) || (LineLinkOperator.NOR == m_expressionType);
			}

			if(equalsOperatorInvolved)
				complementProgressNode = new DQueryProgressNode(DQueryOperationType.QO_COMPLEMENT_SET, 1, expressionProgressInfo);

			expressionProgressInfo.Start();

			result = false;
			resultKeys = null;
			if(LineLinkOperator.Leaf == this.m_expressionType)
			{
				evalMethodProgressNode.Start();
				// valuesToTest is null at the top level; inside an AND list it holds the previous
				// child's keys, which limits what GetKeys checks.
				result = m_table.Columns[m_filterColumnData.ColumnNo].GetKeys(m_filterColumnData, valuesToTest, out resultKeys);
				expressionProgressInfo.IncrementFilterCompletedCount(1);
				evalMethodProgressNode.Stop();
			}
			else
			{
				if((LineLinkOperator.AND == m_expressionType) || (LineLinkOperator.NAND == m_expressionType))
					result = EvaluateAndListSingleColumn(this.m_subExpressions, valuesToTest, out resultKeys, evalAndProgressNode);
									
				if((LineLinkOperator.NOR == m_expressionType) || (LineLinkOperator.OR == m_expressionType))
					result = EvaluateOrListSingleColumn(this.m_subExpressions, valuesToTest, out resultKeys, evalOrProgressNode);
			}

			// The complement is taken within valuesToTest, so a negation nested in an AND list
			// only removes keys that are still in play.
			if(!result)
				resultKeys = null;
			else if(equalsOperatorInvolved)
			{
				complementProgressNode.Start();
				SortedDictionary<uint, byte[]> complementedResult;
				result = m_table.Columns[m_evaluationData.columnNo].GetComplementKeys(resultKeys, out complementedResult, valuesToTest);
				resultKeys = complementedResult;
				expressionProgressInfo.IncrementFilterCompletedCount(1);
				complementProgressNode.Stop();
			}

			expressionProgressInfo.Stop(); // PROGRESS

			return result;
		}
		
		/// <summary>
		/// Chains the children: each one tests only the keys the previous one returned, so the last
		/// key set is the intersection. For example, {1,4,7} followed by a child that keeps {4}
		/// gives {4}. The loop stops at the first failure or at an empty set; an empty set still
		/// returns true, with no keys.
		/// </summary>
		private bool EvaluateAndListSingleColumn(List<FilterExpressionTree> expressionsList, SortedDictionary<uint, byte[]> valuesToTest, out System.Collections.Generic.SortedDictionary<uint, byte[]> resultKeys, DQueryProgressNode expressionProgressInfo)
		{
			bool result = false;
			resultKeys = null;
			List<DQueryOperationType> subOperationTypes = new List<DQueryOperationType>(expressionsList.Count);
			List<int> subOperationCounts = new List<int>(expressionsList.Count);
			for(int k = 0; k < expressionsList.Count; ++k)
			{
				subOperationTypes.Add(DQueryOperationType.QO_EVALUATE_SINGLE_COLUMN_CONDITION);
				subOperationCounts.Add(1);
			}
			expressionProgressInfo.AddSubOperations(subOperationTypes, subOperationCounts);

			expressionProgressInfo.Start();
			
			for(int k = 0; k < expressionsList.Count; ++k)
			{
				result = expressionsList[k].EvaluateSingleColumnCondition(valuesToTest, out resultKeys, expressionProgressInfo.m_subOperations[k]);
				// A child that reports success but gives null keys counts as a failure.
				if(resultKeys == null)
					result = false;
					
				if(!result || resultKeys.Count == 0)
					break;
				
				valuesToTest = resultKeys;
			}
			// Counts n - 1 combining steps even when the loop ended early.
			expressionProgressInfo.IncrementFilterCompletedCount(expressionsList.Count - 1);
			expressionProgressInfo.Stop();
			
			if(!result)
				resultKeys = null;
		
			return result;
		}
		
		/// <summary>
		/// Unions the key sets of all children, each tested against the same valuesToTest. If a key
		/// appears in more than one child, the value from the earliest child is kept. For example,
		/// {1,2} and {2,5} give {1,2,5}.
		/// </summary>
		private bool EvaluateOrListSingleColumn(List<FilterExpressionTree> expressionsList, SortedDictionary<uint, byte[]> valuesToTest, out SortedDictionary<uint, byte[]> resultKeys, DQueryProgressNode expressionProgressInfo)
		{
			bool result = false;
			resultKeys = new SortedDictionary<uint, byte[]>();

			List<DQueryOperationType> subOperationTypes = new List<DQueryOperationType>(2 * expressionsList.Count);
			List<int> subOperationCounts = new List<int>(2 * expressionsList.Count);

			for(int k = 0; k < expressionsList.Count; ++k)
			{
				subOperationTypes.Add(DQueryOperationType.QO_EVALUATE_SINGLE_COLUMN_CONDITION);
				subOperationCounts.Add(2); // Second count for actual set union operation
				
				subOperationTypes.Add(DQueryOperationType.QO_UNION_SETS);
				subOperationCounts.Add(1);
			}
			expressionProgressInfo.AddSubOperations(subOperationTypes, subOperationCounts);

			expressionProgressInfo.Start();
			
			for(int k = 0; k < expressionsList.Count; ++k)
			{
				SortedDictionary<uint, byte[]> keys;
				result |= expressionsList[k].EvaluateSingleColumnCondition(valuesToTest, out keys, expressionProgressInfo.m_subOperations[2 * k]); // Yes, not 2 * k - 1: First we have to evaluate, only then the union can be computed
				
				expressionProgressInfo.m_subOperations[2 * k + 1].Start(); // Useful to track time consumption, even for small sets

				if(keys != null && keys.Count > 0)
				{
					foreach(KeyValuePair<uint, byte[]> kv in keys)
					{
						if(!resultKeys.ContainsKey(kv.Key))
							resultKeys.Add(kv.Key, kv.Value);
					}  
				}
				
				expressionProgressInfo.m_subOperations[2 * k + 1].Stop();
			}
			
			expressionProgressInfo.IncrementFilterCompletedCount(expressionsList.Count - 1);
			expressionProgressInfo.Stop();
			
			// The union stands when any child succeeded; a failed child adds no keys.
			if(!result)
				resultKeys = null;
		
			return result;
		}
		
		/// <summary>
		/// This is used by the context-optimized single-column expression evaluation for cache coherency checks.
		/// </summary>
		public FilterExpressionEvaluation GetFilterEvaluationData()
		{
			// Null until Prepare or Evaluate has run on this node.
			return m_evaluationData;
		}
	  
		/// <summary>
		/// Cache of the children in comparer order, filled by DFilterExpressionTreeComparer; it is
		/// null until the first comparison and is neither serialized nor copied.
		/// </summary>
		public List<FilterExpressionTree> GetOrderedSubExpressions()
		{
			return this.m_orderedSubExpressions;
		}
	  
		/// <summary>
		/// The comparer reuses any non-null list stored here, so it matches the children as they
		/// were when it was stored.
		/// </summary>
		public void SetOrderedSubExpressions(List<FilterExpressionTree> orderedSubExpressions)
		{
			this.m_orderedSubExpressions = orderedSubExpressions;
		}
		
    #endregion Methods
	}

	/// <summary>
	/// Orders trees by: null first, then expression type, then leaf column data, then number of
	/// children, and then the children pairwise. Each side's children are sorted with this comparer
	/// first, so child order does not matter: A OR B compares equal to B OR A.
	/// </summary>
	public class DFilterExpressionTreeComparer : IComparer<FilterExpressionTree>
	{
		public int Compare(FilterExpressionTree filter1, FilterExpressionTree filter2)
		{
			if(filter1 == null)
			{
				if(filter2 == null)
					return 0;

				return -1;
			}

			if(filter2 == null)
				return 1;

			LineLinkOperator linkOp = filter1.m_expressionType;
			// The difference between the enum values gives the sign; only its sign matters to
			// callers.
			int result = linkOp - filter2.m_expressionType;
			
			if(result != 0)
				return result;
				
			if(LineLinkOperator.Leaf == linkOp)
				return new DFilterColumnDataComparer().Compare(filter1.m_filterColumnData, filter2.m_filterColumnData);
				
			// A null child list sorts before a non-null one.
			if(filter1.m_subExpressions == null)
			{
				if(filter2.m_subExpressions == null)
					return 0;
					
				return -1;	
			}
			
			if(filter2.m_subExpressions == null)
				return 1;
				
			int count = filter1.m_subExpressions.Count;
			
			result = count - filter2.m_subExpressions.Count;
			if(result != 0)
				return result;
				
			List<FilterExpressionTree> subExpressions1 = filter1.GetOrderedSubExpressions();
			if(subExpressions1 == null)
			{
				subExpressions1 = new List<FilterExpressionTree>(filter1.m_subExpressions);
				// Sorting with this comparer recurses into grandchildren, which fills their caches
				// as well.
				subExpressions1.Sort(this);
				filter1.SetOrderedSubExpressions(subExpressions1);
			}
			
			List<FilterExpressionTree> subExpressions2 = filter2.GetOrderedSubExpressions();
			if(subExpressions2 == null)
			{
				subExpressions2 = new List<FilterExpressionTree>(filter2.m_subExpressions);
				subExpressions2.Sort(this);
				filter2.SetOrderedSubExpressions(subExpressions2);
			}
				
			// Both lists have the same length here, since the child counts were checked above.
			for(int j = 0; j < count; ++j)
			{
				result = Compare(subExpressions1[j], subExpressions2[j]);
				if(result != 0)
					return result;
			}
			
			return 0;
		}
	}
#endregion


#region Query Comparers

	/// <summary>
	/// Orders sorters by column number, then by direction; null sorts first.
	/// </summary>
	public class DSorterComparer : IComparer<DSorter>
	{
		public int Compare(DSorter sorter1, DSorter sorter2)
		{
			if(sorter1 == null)
			{
				if(sorter2 == null)
					return 0;

				return -1;
			}

			if(sorter2 == null)
				return 1;

			int result = sorter1.ColumnNo - sorter2.ColumnNo;
			if(result != 0)
				return result;

			return sorter1.m_direction - sorter2.m_direction;
		}
	}


	/// <summary>
	/// Orders queries by: null, then table name ignoring case, then filter, then sorter, then
	/// evaluation policy. Baseline queries that match so far are equal. Any other policy also
	/// compares creation time and then internal ID, so two such queries are equal only if both
	/// match too.
	/// </summary>
	public class DQueryComparer : IComparer<DQuery>
	{
		public int Compare(DQuery query1, DQuery query2)
		{
			if(query1 == null)
			{
				if(query2 == null)
					return 0;

				return -1;
			}

			if(query2 == null)
				return 1;

			if(query1.Table == null)
			{
				if(query2.Table == null)
					return 0;

				return -1;
			}

			if(query2.Table == null)
				return 1;

			// An invariant, case-insensitive compare, so table names differing only in case
			// compare equal here.
			int result = string.Compare(query1.Table.Name, query2.Table.Name, StringComparison.InvariantCultureIgnoreCase);
			if(result != 0)
				return result;

			result = new DFilterExpressionTreeComparer().Compare(query1.m_filter, query2.m_filter);
			if(result != 0)
				return result;

			result = new DSorterComparer().Compare(query1.m_sort, query2.m_sort);
			if(result != 0)
				return result;

			// Policies are compared by the difference between their enum values.
			result = query1.m_evaluationPolicy - query2.m_evaluationPolicy;
			if(result != 0)
				return result;

			if(query1.m_evaluationPolicy == EvaluationPolicy.QEP_Baseline)
				return 0;

			// Ticks is a long, so Math.Sign reduces the difference to -1 or 1 instead of casting
			// it to int.
			TimeSpan timeStampDiff = (query1.m_queryCreationTime - query2.m_queryCreationTime);
			if(timeStampDiff.Ticks != 0)
				return Math.Sign(timeStampDiff.Ticks);
			
			// Last tie-break for non-baseline queries created at the same tick.
			return string.Compare(query1.m_internalID, query2.m_internalID, StringComparison.InvariantCultureIgnoreCase);
		}
	}

#endregion
}
