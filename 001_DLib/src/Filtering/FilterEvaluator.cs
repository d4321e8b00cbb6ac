using System;
using System.Collections.Generic;
using System.Linq;

namespace Filtering
{
	public class FilterEvaluator
	{
		private FilterExpression m_expression;
		private DLib.v2.DTable m_table;
		private DLib.v2.DTableInfo m_tableInfo;

		public FilterEvaluator(DLib.v2.DTable table)
		{
			m_table = table;
			m_tableInfo = table.Info;
		}

		public bool IsMatch(DLib.v2.DataRow row)
		{
			// Throws if Initialize has not been called, since m_expression is only set there.
			return m_expression.Evaluate(row);
		}

		public void Initialize(List<selmcrmi.FilteringConfig.FilterLine> lines)
		{
			// No lines gives an empty expression; one line a simple expression; more lines are
			// combined in a compound expression.
			switch (lines.Count)
			{
				case 0:
					m_expression = new FilterExpression();
					break;
				case 1:
					FilterSimpleExpression simpleExpr = new FilterSimpleExpression(this);
					simpleExpr.Initialize(lines[0]);
					m_expression = simpleExpr;
					break;
				default:
					FilterCompoundExpression compoundExpr = new FilterCompoundExpression(this);
					compoundExpr.Initialize(lines);
					m_expression = compoundExpr;
					break;
			}
		}

		public short GetColumnNumber(string columnName)
		{
			if (!m_tableInfo.HasCol(columnName))
			{
				// Dynamically add column if it does not already exist. Column can go missing if the user already have a filtered view and changes the script.
				m_table.AddDynamicColumn(columnName, System.TypeCode.String, false);
				// The cached table info must be refreshed, otherwise the lookup below would not
				// find the column just added.
				m_tableInfo = m_table.Info;// Refresh info - has new columns dynamically added.
			}
			return m_tableInfo.GetColNoByName(columnName);
		}

		public DLib.v2.DColInfo GetColumnInfo(short colNo)
		{
			// Returns null and logs an error for a number past the last column; negative numbers
			// are not checked.
			if (m_tableInfo.Columns.Count > colNo)
			{
				return m_tableInfo.Columns[colNo];
			}
			LANDETROLog.LogError("Invalid column info requested {0}", colNo);
			return null;
		}

		public FilterExpression Expression
		{
			get
			{
				return m_expression;
			}
		}
	}
}
