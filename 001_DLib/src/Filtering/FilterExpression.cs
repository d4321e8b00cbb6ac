/*
 * Turns a flat list of filter lines, each carrying bracket counts and a link operator to the next
 * line, into a tree of expressions and evaluates that tree against a data row.
 * FilterCompoundExpression.Initialize splits the lines at bracket boundaries. It builds
 * FilterSimpleExpression leaves and nested compounds recursively. AdjustExpression then groups And
 * runs so they bind tighter than Or. Evaluate walks each level left to right, taking the operator
 * that joins two neighbours from the left one, and nodes created by a compound get its evaluator.
 */
namespace Filtering
{
	using System;
	using System.Collections.Generic;


	using selmcrmi.FilteringConfig;
	using DLib.v2;


	/// <summary>
	/// Base node of a filter tree. The link operator accessors and GetFilterLines throw
	/// NotImplementedException here, so only subclasses that override them can be linked or asked
	/// for their lines.
	/// </summary>
	public class FilterExpression
	{
		private FilterEvaluator m_evaluator;
		private bool m_negateResult = false;

		// no implementation for this class
		public virtual bool Evaluate(DataRow row)
		{
			return true;
		}

		public FilterEvaluator Evaluator
		{
			get
			{
				return m_evaluator;
			}
			set
			{
				m_evaluator = value;
			}
		}

		/// <summary>
		/// Forwards to the virtual accessors below, so reading or writing it on a plain
		/// FilterExpression throws.
		/// </summary>
		public LineLinkOperator LineLinkOp
		{
			get
			{
				return this.GetLineLinkOperator();
			}
			set
			{
				this.SetLineLinkOperator(value);
			}
		}

		public virtual LineLinkOperator GetLineLinkOperator()
		{
			throw new NotImplementedException("Implement this in derived classes!");
		}

		public virtual void SetLineLinkOperator(LineLinkOperator lineLinkOp)
		{
			throw new NotImplementedException("Implement this in derived classes");
		}

		public virtual List<FilterLine> GetFilterLines()
		{
			throw new NotImplementedException("Implement this in derived classes");
		}

		/// <summary>
		/// Only stored here; FilterCompoundExpression.Evaluate inverts its result when it is set.
		/// </summary>
		public virtual bool NegateResult
		{
			set
			{
				m_negateResult = value;
			}
			get
			{
				return m_negateResult;
			}
		}

		public virtual bool IsCompoundExpression()
		{
			return false;
		}
	}
}


namespace Filtering
{
	using System;
	using System.Collections.Generic;
	using System.Linq;


	using selmcrmi.FilteringConfig;
	using DLib.v2;

	/// <summary>
	/// Holds an ordered list of child expressions. The link operator of child i joins it to child
	/// i+1, and the last child's operator links the whole compound to its own next sibling.
	/// </summary>
	public class FilterCompoundExpression : FilterExpression
	{
		public FilterCompoundExpression(FilterEvaluator evaluator)
		{
			this.Evaluator = evaluator;
		}

		/// <summary>
		/// Lines are cloned so the bracket counts decremented below never touch the caller's list,
		/// and m_filterLines keeps a second, unchanged clone for GetFilterLines. Any exception
		/// leaves both lists empty, so Evaluate then yields true, or false when NegateResult is
		/// set.
		/// </summary>
		public void Initialize(List<FilterLine> lines)
		{
			try
			{
				lines = Filter.CloneLines(lines);
				m_filterLines = Filter.CloneLines(lines);
				for (int i = 0; i < lines.Count; i++)
				{
					if (lines[i].OpenedBracketsCount == 0)
					{
						FilterSimpleExpression exp = new FilterSimpleExpression(this.Evaluator);
						exp.Initialize(lines[i]);
						m_subExpressions.Add(exp);
					}
					else
					{
						// find the closing bracket
						List<FilterLine> compoundLines = new List<FilterLine>();
						compoundLines.Add(lines[i]);
						// Net bracket depth; lines are consumed until it returns to zero. For A (1
						// open), B, C (1 close), D: A gives 1, B keeps 1 and C brings it to 0, so
						// A..C form one group and D is read next as a simple line.
						int open = lines[i].OpenedBracketsCount - lines[i].ClosedBracketsCount;
						while (open > 0)
						{
							++i;
							open += lines[i].OpenedBracketsCount - lines[i].ClosedBracketsCount;
							compoundLines.Add(lines[i]);
						}
						// The outer bracket pair is removed before recursing so the nested call
						// sees only inner brackets; the lines are clones, so the caller's lines
						// and m_filterLines are untouched.
						compoundLines[0].OpenedBracketsCount--;
						compoundLines[compoundLines.Count - 1].ClosedBracketsCount--;
						FilterCompoundExpression exp = new FilterCompoundExpression(this.Evaluator);
						exp.Initialize(compoundLines);
						m_subExpressions.Add(exp);
					}
				}
				AdjustExpression();
			}
			catch (Exception exc)
			{
				LANDETROLog.LogError("Error initializing filter expression.");
				LANDETROLog.LogException(exc);
				m_subExpressions.Clear();
				m_filterLines.Clear();
			}
		}

		private static void RemoveBrackets(List<FilterLine> lines)
		{
			bool allAnd = true;
			foreach (FilterLine line in lines)
			{
				allAnd = allAnd && line.LineLinkOperator == LineLinkOperator.And;
				if (!allAnd)
				{
					break;
				}
			}
			if (allAnd)
			{
				foreach (FilterLine line in lines)
				{
					line.OpenedBracketsCount = line.ClosedBracketsCount = 0;
				}
			}
		}

		private bool IsAnd(LineLinkOperator llop)
		{
			return llop == LineLinkOperator.And || llop == LineLinkOperator.AndWithoutBrackets;
		}

		private bool IsOr(LineLinkOperator llop)
		{
			return llop == LineLinkOperator.Or || llop == LineLinkOperator.OrWithoutBrackets;
		}

		// this is what we need so expression is evaluated in the correct order!
		private void AdjustExpression()
		{
			// Grouping is only needed when an Or links two children. The last child's operator is
			// not checked because it links outside this compound.
			bool hasOr = false;
			for (int i = 1; i < m_subExpressions.Count; i++)
			{
				if (IsOr(m_subExpressions[i - 1].LineLinkOp))
				{
					hasOr = true;
					break;
				}
			}
			if (hasOr)
			{
				for (int i = 0; i < m_subExpressions.Count - 1; i++)
				{
					if (IsAnd(m_subExpressions[i].LineLinkOp))
					{
						// A run of And-linked children plus the child that ends the run moves into
						// a new compound placed where the run started. For A And, B Or, C the list
						// becomes [(A,B), C], and the new node reports B's Or as its link because
						// GetLineLinkOperator reads its last child.
						List<FilterExpression> andList = new List<FilterExpression>();
						while (IsAnd(m_subExpressions[i].LineLinkOp))
						{
							andList.Add(m_subExpressions[i]);
							m_subExpressions.RemoveAt(i);
							// Stops when the run reaches the end of the list, where nothing is
							// left to close it.
							if (i >= m_subExpressions.Count)
							{
								break;
							}
						}
						if (i < m_subExpressions.Count)
						{
							andList.Add(m_subExpressions[i]);
							m_subExpressions.RemoveAt(i);
						}
						FilterCompoundExpression exp = new FilterCompoundExpression(this.Evaluator);
						exp.InitFromSubExpressions(andList);
						m_subExpressions.Insert(i, exp);
					}
				}
			}
		}

		public void InitFromSubExpressions(List<FilterExpression> subExpressions)
		{
			m_subExpressions = subExpressions;
		}

		public override bool Evaluate(DataRow row)
		{
			// An empty compound counts as true. Evaluation is strictly left to right; precedence
			// comes only from the grouping done in AdjustExpression.
			bool result = true;
			if (m_subExpressions.Count >= 1)
			{
				result = m_subExpressions[0].Evaluate(row);
			}
			for (int i = 1; i < m_subExpressions.Count; i++)
			{
				// Short-circuits: true Or anything and false And anything are already decided, so
				// the next child is not evaluated.
				if (result && m_subExpressions[i - 1].LineLinkOp == LineLinkOperator.Or)
				{
					continue;
				}

				if (!result && m_subExpressions[i - 1].LineLinkOp == LineLinkOperator.And)
				{
					continue;
				}

				switch (m_subExpressions[i - 1].LineLinkOp)
				{
					case LineLinkOperator.And:
						{
							result = result && m_subExpressions[i].Evaluate(row);
							break;
						}
					case LineLinkOperator.Or:
						{
							result = result || m_subExpressions[i].Evaluate(row);
							break;
						}
					// Operators other than And and Or are logged and leave the running result
					// unchanged.
					default:
						{
							LANDETROLog.LogError("Unsuported line link operator");
							break;
						}
				}
			}
			if (this.NegateResult)
			{
				result = !result;
			}
			return result;
		}

		public override LineLinkOperator GetLineLinkOperator()
		{
			// Recurses down to the last leaf, so a nested compound's link is the operator of its
			// final line.
			return m_subExpressions[m_subExpressions.Count - 1].GetLineLinkOperator();
		}

		public override void SetLineLinkOperator(LineLinkOperator lineLinkOp)
		{
			m_subExpressions[m_subExpressions.Count - 1].SetLineLinkOperator(lineLinkOp);
			// Also updates the stored line copy so GetFilterLines shows the new operator.
			m_filterLines[m_filterLines.Count - 1].LineLinkOperator = lineLinkOp;
		}

		public override List<FilterLine> GetFilterLines()
		{
			return m_filterLines;
		}

		public override bool IsCompoundExpression()
		{
			return true;
		}

		public List<FilterExpression> SubExpressions
		{
			get
			{
				return m_subExpressions;
			}
		}

		private List<FilterExpression> m_subExpressions = new List<FilterExpression>();
		private List<FilterLine> m_filterLines = new List<FilterLine>();
	}
}
