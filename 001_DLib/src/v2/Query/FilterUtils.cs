/*
 * Converts user filter lines into a FilterExpressionTree whose leaves carry each typed comparison
 * value as bytes. ExpressionTreeFromLines is the entry point: one line goes straight to
 * ConvertLineToTree, while several lines go through a FilterEvaluator, and
 * ConvertFilterExpressionToTree then walks the resulting expression recursively. ConvertLineToTree
 * picks the byte encoding from the column's type, or expands the InSet and Occured operators
 * itself. The three static date parsers are shared by all conversions, and InitParsing replaces
 * them before use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Filtering;
using DLibCommon;
using DLibCommon.Meta;
using DLibCommon.FilterEval;

namespace DLib.v2.Query
{
    public static class FilterUtils
    {
        public delegate DateTime DDateParser(string str);
        /// <summary>
        /// These static parsers default to DateTime.Parse, which follows the current culture. Every
        /// later conversion in the process uses whatever InitParsing last stored.
        /// </summary>
        public static DDateParser ParseDate = (str) => { return DateTime.Parse(str); };
        public static DDateParser ParseTime = (str) => { return DateTime.Parse(str); };
        public static DDateParser ParseTimeStamp = (str) => { return DateTime.Parse(str); };

        /// <summary>
        /// Returns null with errorCode 0 when lines is null or empty; any exception during
        /// conversion, such as a failed number parse, yields null with errorCode -12.
        /// </summary>
        public static FilterExpressionTree ExpressionTreeFromLines(List<FilterLine> lines, DTable table, out int errorCode)
        {
            errorCode = 0;
            try
            {
                FilterExpressionTree tree = null;
                if (lines != null)
                {
                    switch (lines.Count)
                    {
                        case 0:
                            break;
                        // A single line skips the evaluator, so its link operator plays no part
                        // and the tree is one leaf, or a small subtree for some Occured intervals.
                        case 1:
                            tree = ConvertLineToTree(lines[0], table);
                            break;
                        default:
                            FilterEvaluator evaluator = new FilterEvaluator(table);
                            // The evaluator combines the lines by their link operators into one
                            // FilterExpression, which is then turned into a tree.
                            evaluator.Initialize(Filter.CloneLines(lines));
                            tree = ConvertFilterExpressionToTree(evaluator.Expression, table);
                            break;
                    }
                }
                return tree;
            }
            catch (Exception e)
            {
                // Catching here keeps parse and lookup failures from escaping; callers must check
                // errorCode rather than rely on an exception.
                errorCode = -12;
                LANDETROLog.LogException(e);
                return null;
            }
        }

        /// <summary>
        /// All three parsers are replaced together. A null argument leaves that parser null, so
        /// later conversions of that date kind throw and surface as error -12.
        /// </summary>
        public static void InitParsing(DDateParser parseDate, DDateParser parseTime, DDateParser parseTimeStamp)
        {
            ParseDate = parseDate;
            ParseTime = parseTime;
            ParseTimeStamp = parseTimeStamp;
        }

        /// <summary>
        /// Converts a filter expression into a tree for query
        /// </summary>
        private static FilterExpressionTree ConvertFilterExpressionToTree(FilterExpression expression, DTable table)
        {
            // The compound node's operator comes from its first subexpression's LineLinkOp, so
            // every child is joined by that one operator. An empty SubExpressions list throws at
            // index 0.
            FilterExpressionTree tree = new FilterExpressionTree();
            if (expression.IsCompoundExpression())
            {
                FilterCompoundExpression compoundExpr = (FilterCompoundExpression)expression;
                tree.m_expressionType = compoundExpr.SubExpressions[0].LineLinkOp;
                foreach (FilterExpression ex in compoundExpr.SubExpressions)
                {
                    tree.m_subExpressions.Add(ConvertFilterExpressionToTree(ex,table));
                }
            }
            else
            {
                FilterSimpleExpression simpleExpr = (FilterSimpleExpression)expression;
                // A simple expression discards the fresh tree and uses the leaf from
                // ConvertLineToTree; only the filter lines are added to it afterwards.
                tree = ConvertLineToTree(simpleExpr.Line, table);
            }
            // Both compound and simple nodes keep the lines they came from.
            tree.m_filterLines = expression.GetFilterLines();
            return tree;
        }

        /// <summary>
        /// Builds a leaf, or for two Occured intervals a two-leaf node, whose m_filterColumnData
        /// holds the negate flag, operator, field name and value bytes. The line itself can be
        /// changed: InSet sorts its list and Contains rewrites its string.
        /// </summary>
        private static FilterExpressionTree ConvertLineToTree(FilterLine line, DTable table)
        {
            FilterExpressionTree tree = new FilterExpressionTree();
            tree.m_expressionType = LineLinkOperator.OpUndefined;
            // An unknown field is added as a dynamic String column so that the lookup on the next
            // line succeeds; outside InSet and Occured, such a line then takes the String branch
            // below.
            if (!table.Info.HasCol(line.FieldName))
            {
                table.AddDynamicColumn(line.FieldName, TypeCode.String, false);
            }
            DColInfo colInfo = table.Info.Columns[table.Info.GetColNoByName(line.FieldName)];
            if (line.FieldOperator == FieldOperator.OpInSet)
            {
                string value;
                if (line.ListValue != null)
                {
                    // Sorting works on the line's own list. For example, values b and a become
                    // "a;b;", and an empty list gives ";", because Join returns "" and the check
                    // below appends the separator.
                    line.ListValue.Sort();
                    value = string.Join(";", line.ListValue.ToArray());
                    if (!value.EndsWith(";"))
                        value += ";";
                }
                else
                {
                    // A null list still produces a leaf, whose value is the bytes of an empty
                    // string.
                    LANDETROLog.LogWarning("For values in set the list of values is null.");
                    value = string.Empty;
                }
                tree.m_filterColumnData = new FilterColumnData(line.NegateResult, ByteConverter.ToByteArray(value), line.FieldOperator, line.FieldName);
                return tree;
            }
            else if (line.FieldOperator == FieldOperator.OpOccured)
            {
                // Every interval bound is computed from noon of the current UTC day, not from the
                // current instant.
                DateTime now = DateTime.UtcNow;
                now = new DateTime(now.Year, now.Month, now.Day, 12, 0, 0);
                switch (line.IntervalValue)
                {
                    // Only a lower bound is set, so today matches any later time as well.
                    case TimeInterval.OccuredToday:
                        tree.m_filterColumnData = new FilterColumnData(line.NegateResult, ByteConverter.ToByteArray(now), FieldOperator.OpGreaterOrEqual, line.FieldName);
                        break;
                    case TimeInterval.OccuredYesterday:
                        // The bound is noon of the previous UTC day.
                        DateTime yesterday = now.Subtract(new TimeSpan(1, 0, 0, 0));
                        // Yesterday ends where today starts: the two bounds are joined as for last
                        // month below.
                        tree.m_expressionType = line.NegateResult ? LineLinkOperator.OpOR : LineLinkOperator.OpAND;
                        FilterExpressionTree yesterdayFrom = new FilterExpressionTree();
                        yesterdayFrom.m_expressionType = LineLinkOperator.OpUndefined;
                        yesterdayFrom.m_filterColumnData = new FilterColumnData(line.NegateResult, ByteConverter.ToByteArray(yesterday), FieldOperator.OpGreaterOrEqual, line.FieldName);
                        FilterExpressionTree yesterdayTo = new FilterExpressionTree();
                        yesterdayTo.m_expressionType = LineLinkOperator.OpUndefined;
                        // The second leaf inverts the negate flag. Without negation it rejects
                        // values at or after today's noon, so the pair matches from yesterday's
                        // noon up to, but not including, today's noon.
                        yesterdayTo.m_filterColumnData = new FilterColumnData(!line.NegateResult, ByteConverter.ToByteArray(now), FieldOperator.OpGreaterOrEqual, line.FieldName);
                        tree.m_subExpressions = new List<FilterExpressionTree>();
                        tree.m_subExpressions.Add(yesterdayFrom);
                        tree.m_subExpressions.Add(yesterdayTo);
                        break;
                    case TimeInterval.OccuredInLast7Days:
                        DateTime sevenDaysBefore = now.Subtract(new TimeSpan(7, 0, 0, 0));
                        // Strictly later than noon seven days back; values after now also pass,
                        // since no upper bound is set.
                        tree.m_filterColumnData = new FilterColumnData(line.NegateResult, ByteConverter.ToByteArray(sevenDaysBefore), FieldOperator.OpGreaterThan, line.FieldName);
                        break;
                    case TimeInterval.OccuredThisMonth:
                        DateTime thisMonthFirst = new DateTime(now.Year, now.Month, 1, 12, 0, 0); // the first day of this month
                        // Later than noon of the last day of the previous month, so values after
                        // that noon already count as this month.
                        DateTime oneDayBefore = thisMonthFirst.Subtract(new System.TimeSpan(1, 0, 0, 0));
                        tree.m_filterColumnData = new FilterColumnData(line.NegateResult, ByteConverter.ToByteArray(oneDayBefore), FieldOperator.OpGreaterThan, line.FieldName);
                        break;
                    case TimeInterval.OccuredInLast30Days:
                        DateTime thirtyDaysBefore = now.Subtract(new TimeSpan(30, 0, 0, 0));
                        tree.m_filterColumnData = new FilterColumnData(line.NegateResult, ByteConverter.ToByteArray(thirtyDaysBefore), FieldOperator.OpGreaterThan, line.FieldName);
                        break;
                    case TimeInterval.OccuredLastMonth:
                        DateTime lastMonthFirst = new DateTime(now.Year, now.Month, 1, 12, 0, 0); // the first day of this month
                        DateTime theDayBeforeIt = lastMonthFirst.AddDays(-1);
                        // subTree1 requires a value later than noon of the last day of the month
                        // two back, and subTree2 requires a value at or before noon on the 1st of
                        // the current month.
                        DateTime aMonthBeforeIt = lastMonthFirst.AddMonths(-1).AddDays(-1);

                        // Each leaf carries the negate flag; with negation the leaves are ORed
                        // and otherwise ANDed, as De Morgan requires for the negated pair.
                        tree.m_expressionType = line.NegateResult ? LineLinkOperator.OpOR : LineLinkOperator.OpAND;
                        FilterExpressionTree subTree1 = new FilterExpressionTree();
                        subTree1.m_expressionType = LineLinkOperator.OpUndefined;
                        subTree1.m_filterColumnData = new FilterColumnData(line.NegateResult, ByteConverter.ToByteArray(aMonthBeforeIt), FieldOperator.OpGreaterThan, line.FieldName);
                        FilterExpressionTree subTree2 = new FilterExpressionTree();
                        subTree2.m_expressionType = LineLinkOperator.OpUndefined;
                        subTree2.m_filterColumnData = new FilterColumnData(line.NegateResult, ByteConverter.ToByteArray(lastMonthFirst), FieldOperator.OpLessOrEqual, line.FieldName);
                        tree.m_subExpressions = new List<FilterExpressionTree>();
                        tree.m_subExpressions.Add(subTree1);
                        tree.m_subExpressions.Add(subTree2);
                        break;
                    case TimeInterval.OccuredThisYear:
                        DateTime thisYearFirst = new DateTime(now.Year, 1, 1, 12, 0, 0); // the first day of this year
                        // Later than noon on the last day of the previous year.
                        DateTime dayBeforeYearFirst = thisYearFirst.Subtract(new System.TimeSpan(1,0,0,0));
                        tree.m_filterColumnData = new FilterColumnData(line.NegateResult, ByteConverter.ToByteArray(dayBeforeYearFirst), FieldOperator.OpGreaterThan, line.FieldName);
                        break;
                    default:
                        LANDETROLog.LogError("Unexpected time interval {0} for the Occured operator.", line.IntervalValue);
                        // An unexpected interval still returns a tree, but with no column data,
                        // and only an error is logged.
                        tree.m_filterColumnData = null;
                        break;
                }
                return tree;
            }
            // normal fields
            switch (colInfo.Type)
            {
                case TypeCode.Byte:
                    tree.m_filterColumnData = new FilterColumnData(line.NegateResult, ByteConverter.ToByteArray(Byte.Parse(line.StringValue)), line.FieldOperator, line.FieldName);
                    break;
                case TypeCode.Int16:
                    tree.m_filterColumnData = new FilterColumnData(line.NegateResult, ByteConverter.ToByteArray(Int16.Parse(line.StringValue)), line.FieldOperator, line.FieldName);
                    break;
                case TypeCode.Int32:
                    tree.m_filterColumnData = new FilterColumnData(line.NegateResult, ByteConverter.ToByteArray(Int32.Parse(line.StringValue)), line.FieldOperator, line.FieldName);
                    break;
                case TypeCode.Int64:
                    tree.m_filterColumnData = new FilterColumnData(line.NegateResult, ByteConverter.ToByteArray(Int64.Parse(line.StringValue)), line.FieldOperator, line.FieldName);
                    break;
                case TypeCode.UInt16:
                    tree.m_filterColumnData = new FilterColumnData(line.NegateResult, ByteConverter.ToByteArray(UInt16.Parse(line.StringValue)), line.FieldOperator, line.FieldName);
                    break;
                case TypeCode.UInt32:
                    tree.m_filterColumnData = new FilterColumnData(line.NegateResult, ByteConverter.ToByteArray(UInt32.Parse(line.StringValue)), line.FieldOperator, line.FieldName);
                    break;
                case TypeCode.UInt64:
                    tree.m_filterColumnData = new FilterColumnData(line.NegateResult, ByteConverter.ToByteArray(UInt64.Parse(line.StringValue)), line.FieldOperator, line.FieldName);
                    break;
                case TypeCode.DateTime:
                    // DateTime columns choose their parser by subtype; any subtype other than Date
                    // or Time is parsed as a timestamp.
                    switch (colInfo.SubType)
                    {
                        case SubTypeCode.DateSubType:
                            tree.m_filterColumnData = new FilterColumnData(line.NegateResult, ByteConverter.ToByteArray(ParseDate(line.StringValue)), line.FieldOperator, line.FieldName);
                            break;
                        case SubTypeCode.Time:
                            tree.m_filterColumnData = new FilterColumnData(line.NegateResult, ByteConverter.ToByteArray(ParseTime(line.StringValue)), line.FieldOperator, line.FieldName);
                            break;
                        default:
                            tree.m_filterColumnData = new FilterColumnData(line.NegateResult, ByteConverter.ToByteArray(ParseTimeStamp(line.StringValue)), line.FieldOperator, line.FieldName);
                            break;
                    }
                    break;
                case TypeCode.Double:
                            tree.m_filterColumnData = new FilterColumnData(line.NegateResult, ByteConverter.ToByteArray(Double.Parse(line.StringValue)), line.FieldOperator, line.FieldName);
                            break;
                        case TypeCode.String:
                            // For Contains, % is turned into * in the line's own StringValue
                            // before encoding, so the caller's line keeps the rewritten text.
                            if (line.FieldOperator == FieldOperator.OpContains)
                            {
                                line.StringValue = line.StringValue.Replace("%", "*");
                            }
                            tree.m_filterColumnData = new FilterColumnData(line.NegateResult, ByteConverter.ToByteArray(line.StringValue), line.FieldOperator, line.FieldName);
                            break;
                        default:
                            // Unsupported column types, such as Boolean or Decimal, give a leaf
                            // with no column data after logging an error.
                            LANDETROLog.LogError("Unexpected type code: {0}", colInfo.Type);
                            tree.m_filterColumnData = null;
                            break;
                    }
            return tree;
        }
    }
}
