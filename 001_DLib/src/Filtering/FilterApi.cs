/*
 * Turns a list of filter lines into a FilterExpressionTree for the search commands.
 * ExpressionTreeFromLines picks a path by line count: no lines give a null tree, one line goes
 * straight to ConvertLineToTree, and several lines are first grouped by a FilterEvaluator whose
 * expression ConvertFilterExpressionToTree then walks recursively down to ConvertLineToTree
 * leaves. ConvertLineToTree encodes each line's value as bytes according to its operator and
 * column type. It may add a dynamic String column to the table and may rewrite the line's
 * StringValue. Any exception during conversion is logged and reported through errorCode with a
 * null tree.
 */
using System;
using System.Collections.Generic;

using DLib.v2;
using DLib.v2.Filter;
using DLib.Common;
using selmcrmi;
using selmcrmi.FilteringConfig;

namespace Filtering
{
    public static class FilterApi
    {
        /// <summary>
        /// Builds an evaluator for the table and initializes it with the copies made by
        /// Filter.CloneLines instead of the caller's list.
        /// </summary>
        public static FilterEvaluator InitFilterEvaluator(List<FilterLine> lines, DTable table)
        {
            var fe = new FilterEvaluator(table);
            fe.Initialize(Filter.CloneLines(lines));
            return fe;
        }

        /// <summary>
        /// Creates an expression tree readable to the search commands out of a list of filter lines
        /// </summary>
        /// <param name="lines">A list of filter lines representing a filter.</param>
        /// <param name="errorCode">An error code is returned in this parameter if an exception is thrown during the method execuation</param>
        /// <returns>An expression tree representing the filter in the filter lines parameter.</returns>
        public static FilterExpressionTree ExpressionTreeFromLines(List<FilterLine> lines, DTable table, out int errorCode)
        {
            // errorCode stays 0 on every path that does not throw, including a null or empty list,
            // where the returned tree is null.
            errorCode = 0;
            try
            {
            FilterExpressionTree tree = null;
            if(lines != null)
            {
                switch(lines.Count)
                {
                    case 0:                        
                        break;
                    case 1:
                        // A single line is passed on without cloning, so the StringValue rewrites
                        // in ConvertLineToTree (joined set values, MATCH wildcards) change the
                        // caller's own line object.
                        tree = ConvertLineToTree(lines[0], table);
                        break;
                    default:
                            // Several lines are grouped by the evaluator into one expression,
                            // using their link operators; the evaluator works on clones of the
                            // lines.
                            FilterEvaluator e = new FilterEvaluator(table);
                            e.Initialize(Filter.CloneLines(lines));
                            tree = ConvertFilterExpressionToTree(e.Expression, table);
                        break;
                }
            }
            return tree;
            }
            catch (Exception exc)
            {
                // Any exception ends here, for example a FormatException when a value does not
                // parse as the column's type; the caller gets QUERY_INVALID_INPUT_VALUE and a null
                // tree.
                errorCode = Const.QUERY_INVALID_INPUT_VALUE;
                LANDETROLog.LogException(exc);
                return null;
            }
        }

        //convert a FilterExpression object to a FilterExpressionTree object.
        private static FilterExpressionTree ConvertFilterExpressionToTree(FilterExpression expression, DTable table)
        {
            // Mirrors the expression recursively: compound expressions become inner nodes and
            // simple expressions become leaves.
            var tree = new FilterExpressionTree();
            if (expression.IsCompoundExpression())
            {
                var compundExpression = (FilterCompoundExpression)expression;
                // The node takes its operator from the first subexpression's LineLinkOp only; the
                // link operators of the other children are not read.
                tree.m_expressionType = compundExpression.SubExpressions[0].LineLinkOp;
                foreach (var child in compundExpression.SubExpressions)
                {
                    tree.m_subExpressions.Add(ConvertFilterExpressionToTree(child, table));
                }
            }
            else
            {
                var expr = (FilterSimpleExpression)expression;
                // The empty tree created above is replaced by the leaf built from the line.
                tree = ConvertLineToTree(expr.Line, table);
            }

            //add filter lines
            tree.m_filterLines = expression.GetFilterLines();
            return tree;
        }

        //convert a FilterLine object to a FilterExpressionTree object.
        private static FilterExpressionTree ConvertLineToTree(FilterLine line, DTable table)
        {
            var tree = new FilterExpressionTree();
            
            // A field the table does not know is added as a dynamic String column, so the lookup
            // below succeeds and the value takes the String branch.
            if (!table.Info.HasCol(line.FieldName))
            {
                table.AddDynamicColumn(line.FieldName, TypeCode.String, false);
            }
            var col = table.Info.Columns[table.Info.GetColNoByName(line.FieldName)];
            var type = col.Type;
            //everything in these filterlines is `anded`, so these are shown as a leaf in the filterexpressiontree structure
            tree.m_expressionType = LineLinkOperator.LEAF;

            // For a set test the column type is ignored: the list is sorted in place and joined
            // with ';' into StringValue, e.g. ["b","a","c"] becomes "a;b;c". An empty list gives
            // "", and so does a null list, which also logs a warning.
            if(FieldOperator.IS_IN_SET == line.FieldOperator)
            {
                line.StringValue = "";
                if(line.ListValue != null)
                {
                    line.ListValue.Sort();
                    
                    if (line.ListValue.Count > 0) // bug with line.ListValue[-1]
                    {
                        var i = 0;
                        // Every element but the last gets a trailing ';', and the last is appended
                        // without one, so there is no separator at the end.
                        for (; i < line.ListValue.Count - 1; i++)
                        {
                            line.StringValue += line.ListValue[i] + ";";
                        }
                        line.StringValue += line.ListValue[i];
                    }
                }
                else
                {
                    LANDETROLog.LogWarning("For values in set the list of values is null.");
                }
                tree.m_filterColumnData = new FilterColumnData(line.NegateResult,
                    ByteConverter.ToByteArray(line.StringValue), line.FieldOperator, line.FieldName);
                return tree;
            }
            if (FieldOperator.OCCURED == line.FieldOperator)
            {
                // The reference point is today's UTC date at 12:00, the same noon that
                // DRow.SetValue gives to values in Date columns.
                var now = DateTime.UtcNow;
                now = new DateTime(now.Year, now.Month, now.Day, 12, 0, 0);
                switch (line.IntervalValue)
                {
                    // NOW keeps values at or before today at noon.
                    case TimeInterval.NOW:
                        tree.m_filterColumnData = new FilterColumnData(line.NegateResult, 
                            ByteConverter.ToByteArray(now), FieldOperator.LESS_THAN_OR_EQUAL, line.FieldName);
                        break;
                    // YESTERDAY keeps values at or before yesterday at noon, e.g. on 2010-05-20
                    // that is up to 2010-05-19 12:00.
                    case TimeInterval.YESTERDAY:
                        var time = now.Subtract(new TimeSpan(1, 0, 0, 0));
                        tree.m_filterColumnData = new FilterColumnData(line.NegateResult,
                            ByteConverter.ToByteArray(time), FieldOperator.LESS_THAN_OR_EQUAL, line.FieldName);
                        break;
                    // LAST_WEEK keeps values strictly after noon seven days ago, e.g. on
                    // 2010-05-20 after 2010-05-13 12:00.
                    case TimeInterval.LAST_WEEK:
                        var weekTime = now.Subtract(new TimeSpan(7, 0, 0, 0));
                        tree.m_filterColumnData = new FilterColumnData(line.NegateResult,
                            ByteConverter.ToByteArray(weekTime), FieldOperator.GREATER_THAN, line.FieldName);
                        break;
                    // THIS_MONTH keeps values after noon on the last day of the previous month,
                    // e.g. on 2010-05-20 after 2010-04-30 12:00.
                    case TimeInterval.THIS_MONTH:
                        var firstDayOfMonth = new DateTime(now.Year, now.Month, 1, 12, 0, 0);
                        var lastDayOfPreviousMonth = firstDayOfMonth.Subtract(new TimeSpan(1, 0, 0, 0));
                        tree.m_filterColumnData = new FilterColumnData(line.NegateResult,
                            ByteConverter.ToByteArray(lastDayOfPreviousMonth), FieldOperator.GREATER_THAN, line.FieldName);
                        break;
                    // LAST_30_DAYS keeps values after noon 30 days back, e.g. on 2010-05-20 after
                    // 2010-04-20 12:00.
                    case TimeInterval.LAST_30_DAYS:
                        var monthTime = now.Subtract(new TimeSpan(30, 0, 0, 0));
                        tree.m_filterColumnData = new FilterColumnData(line.NegateResult,
                            ByteConverter.ToByteArray(monthTime), FieldOperator.GREATER_THAN, line.FieldName);
                        break;
                    case TimeInterval.LAST_MONTH:
                        var firstDay = new DateTime(now.Year, now.Month, 1, 12, 0, 0);
                        // For 2010-05-20 this gives a range greater than 2010-03-31 and less than
                        // 2010-05-01, both at noon.
                        var lastDayBeforePreviousMonth = firstDay.AddMonths(-1).AddDays(-1.0);
                        // Each leaf carries NegateResult itself, so a negated range turns into an
                        // OR of the two negated bounds, by De Morgan's law, instead of an AND.
                        tree.m_expressionType = line.NegateResult ? LineLinkOperator.OR : LineLinkOperator.AND;
                        var child1 = new FilterExpressionTree();
                        child1.m_expressionType = LineLinkOperator.LEAF;
                        child1.m_filterColumnData = new FilterColumnData(line.NegateResult,
                            ByteConverter.ToByteArray(lastDayBeforePreviousMonth), FieldOperator.GREATER_THAN, line.FieldName);
                        var child2 = new FilterExpressionTree();
                        child2.m_expressionType = LineLinkOperator.LEAF;
                        child2.m_filterColumnData = new FilterColumnData(line.NegateResult,
                            ByteConverter.ToByteArray(firstDay), FieldOperator.LESS_THAN, line.FieldName);
                        // there is no XOR for negation so AND/OR are the only ones supported.
                        tree.m_subExpressions = new List<FilterExpressionTree>();
                        tree.m_subExpressions.Add(child1);
                        tree.m_subExpressions.Add(child2);
                        break;
                    // THIS_YEAR keeps values after noon on December 31 of the previous year.
                    case TimeInterval.THIS_YEAR:
                        var firstDayOfYear = new DateTime(now.Year, 1, 1, 12, 0, 0);
                        var lastDayOfPreviousYear = firstDayOfYear.Subtract(new TimeSpan(1, 0, 0, 0));
                        tree.m_filterColumnData = new FilterColumnData(line.NegateResult,
                            ByteConverter.ToByteArray(lastDayOfPreviousYear), FieldOperator.GREATER_THAN, line.FieldName);
                        break;
                    // An unknown interval is logged and not thrown, and it leaves a leaf that has
                    // no column data.
                    default:
                        LANDETROLog.LogError("Unexpected time interval {0} for the Occured operator.", line.IntervalValue);
                        tree.m_filterColumnData = null;
                        break;
                }
                return tree;
            }
            // Other operators parse StringValue as the column's type. A value that does not fit
            // throws, and ExpressionTreeFromLines, the only caller path, catches the exception.
            // The Parse calls pass no format provider, so they follow the current culture.
            switch (type)
            {
                case TypeCode.Byte:
                    tree.m_filterColumnData = new FilterColumnData(line.NegateResult, ByteConverter.ToByteArray(Byte.Parse(line.StringValue)),
                        line.FieldOperator, line.FieldName);
                    break;
                case TypeCode.Int16:
                    tree.m_filterColumnData = new FilterColumnData(line.NegateResult, ByteConverter.ToByteArray(Int16.Parse(line.StringValue)),
                        line.FieldOperator, line.FieldName);
                    break;
                case TypeCode.Int32:
                    tree.m_filterColumnData = new FilterColumnData(line.NegateResult, ByteConverter.ToByteArray(Int32.Parse(line.StringValue)),
                        line.FieldOperator, line.FieldName);
                    break;
                case TypeCode.Int64:
                    tree.m_filterColumnData = new FilterColumnData(line.NegateResult, ByteConverter.ToByteArray(Int64.Parse(line.StringValue)),
                        line.FieldOperator, line.FieldName);
                    break;
                case TypeCode.UInt16:
                    tree.m_filterColumnData = new FilterColumnData(line.NegateResult, ByteConverter.ToByteArray(UInt16.Parse(line.StringValue)),
                        line.FieldOperator, line.FieldName);
                    break;
                case TypeCode.UInt32:
                    tree.m_filterColumnData = new FilterColumnData(line.NegateResult, ByteConverter.ToByteArray(UInt32.Parse(line.StringValue)),
                        line.FieldOperator, line.FieldName);
                    break;
                case TypeCode.UInt64:
                    tree.m_filterColumnData = new FilterColumnData(line.NegateResult, ByteConverter.ToByteArray(UInt64.Parse(line.StringValue)),
                        line.FieldOperator, line.FieldName);
                    break;
                case TypeCode.DateTime:
                    // DateTime columns are parsed by their subtype: Date, Time, and anything else
                    // as a full timestamp.
                    switch (col.SubType)
                    {
                        case DColInfo.SubTypeCode.Date:
                            tree.m_filterColumnData = new FilterColumnData(line.NegateResult,
                                ByteConverter.ToByteArray(FormatUtils.ParseDate(line.StringValue)),
                                line.FieldOperator, line.FieldName);
                            break;
                        case DColInfo.SubTypeCode.Time:
                            tree.m_filterColumnData = new FilterColumnData(line.NegateResult,
                                ByteConverter.ToByteArray(FormatUtils.ParseTime(line.StringValue)),
                                line.FieldOperator, line.FieldName);
                            break;
                        default:
                            tree.m_filterColumnData = new FilterColumnData(line.NegateResult,
                                ByteConverter.ToByteArray(FormatUtils.ParseTimeStamp(line.StringValue)),
                                line.FieldOperator, line.FieldName);
                            break;
                    }
                    break;
                case TypeCode.Double:
                    tree.m_filterColumnData = new FilterColumnData(line.NegateResult, ByteConverter.ToByteArray(Double.Parse(line.StringValue)),
                        line.FieldOperator, line.FieldName);
                    break;
                case TypeCode.String:
                    // MATCH turns '%' wildcards into '*', e.g. "ab%" becomes "ab*"; this changes
                    // line.StringValue itself.
                    if ((line.FieldOperator == FieldOperator.MATCH)  )
                    {
                        line.StringValue = line.StringValue.Replace("%", "*");
                    }
                    tree.m_filterColumnData = new FilterColumnData(line.NegateResult, ByteConverter.ToByteArray(line.StringValue),
                        line.FieldOperator, line.FieldName);
                    break;
                // Column types with no case here, such as Boolean, Single or Decimal, are logged
                // and give a leaf with no column data.
                default:
                    LANDETROLog.LogError("Unexpected type code: {0}", col.Type);
                    tree.m_filterColumnData = null;
                    break;
            }
            return tree;
        }
    }
}
