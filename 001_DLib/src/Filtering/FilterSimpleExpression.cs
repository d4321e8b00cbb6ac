/*
 * Evaluates one filter line against a DataRow. Initialize must be called first: it reads the
 * line's operator, field name and type, resolves the column through the evaluator, and parses the
 * comparison value once into m_value. For InSet it builds a lower-cased set instead, and for
 * LastInterval it keeps the interval. Evaluate then compares the row's value, or a typed empty
 * value when the row lacks the column, by operator and field type. A field name of "*" also
 * searches the row's columns, and NegateResult inverts the outcome last. The line-link operator
 * and the line itself are exposed through FilterExpression overrides.
 */
using System;
using System.Collections.Generic;

using DLib.v2;
using DLib.Common;

using selmcrmi;

namespace Filtering
{
    public class FilterSimpleExpression : FilterExpression
    {
        /// <summary>
        /// Built on first need by CreateEmptyValue and then reused for every row.
        /// </summary>
        private DataValue m_emptyValue = null;
        private DColInfo m_colInfo = null;
        private DataValue m_value = null;
        private FilteringConfig.FieldOperator m_op = FilteringConfig.FieldOperator.Unknown;
        private FilteringConfig.TimeInterval m_intervalVal;
        private FilteringConfig.LineLinkOperator m_lineLinkOp = FilteringConfig.LineLinkOperator.Unknown;
        private List<string> m_setVal = new List<string>();

        private FilteringConfig.FilterLine m_line = null;

        private string m_fieldName = "";
        /// <summary>
        /// Holds short.MaxValue until Initialize resolves the column number.
        /// </summary>
        private short m_fieldIndex = short.MaxValue;
        private FilteringConfig.FieldType m_fieldType = FilteringConfig.FieldType.Unknown;

        public FilterSimpleExpression(FilterEvaluator evaluator)
        {
            Evaluator = evaluator;
        }

        /// <summary>
        /// For DateTime columns the column's subtype replaces the line's field type with Date or
        /// Time. Other columns and other subtypes keep the line's type. Initialize calls this after
        /// setting m_colInfo and m_fieldType, which it reads.
        /// </summary>
        private void AdjustFieldType()
        {
            if(TypeCode.DateTime == m_colInfo.Type)
            {
                switch (m_colInfo.SubType)
                { 
                    case DColInfo.SubTypeCode.Date:
                        m_fieldType = FilteringConfig.FieldType.Date;
                        break;
                    case DColInfo.SubTypeCode.Time:
                        m_fieldType = FilteringConfig.FieldType.Time;
                        break;
                    default:
                        break;
                }
            }
        }

        public void Initialize(FilteringConfig.FilterLine line)
        {
            try
            {
                m_line = line;
                m_op = line.FieldOperator;

                // The field name is lower-cased before lookup, matching column names that
                // SetColParams stores lower-cased.
                m_fieldName = line.FieldName.ToLowerInvariant();
                m_fieldIndex = Evaluator.GetColumnNumber(m_fieldName);
                m_colInfo = Evaluator.GetColumnInfo(m_fieldIndex);
                m_fieldType = line.FieldType;
                NegateResult = line.NegateResult;

                m_lineLinkOp = line.LineLinkOperator;
                AdjustFieldType();

                switch (line.FieldOperator)
                {
                    case selmcrmi.FilteringConfig.FieldOperator.Equal:
                    case selmcrmi.FilteringConfig.FieldOperator.Like:
                    case selmcrmi.FilteringConfig.FieldOperator.Contains:
                    case selmcrmi.FilteringConfig.FieldOperator.GreaterThan:
                    case selmcrmi.FilteringConfig.FieldOperator.LessThan:
                        // The value is parsed according to the field type, so Integer turns "12"
                        // into 12L. Strings are lower-cased, and for Like "%" becomes "*", so
                        // "Ab%" is stored as "ab*". Text that does not parse throws, is logged,
                        // and leaves m_value unset.
                        switch (m_fieldType)
                        {
                            case FilteringConfig.FieldType.Integer:
                                m_value = Int64.Parse(line.StringValue);
                                break;
                            case FilteringConfig.FieldType.Double:
                                m_value = Double.Parse(line.StringValue);
                                break;
                            case FilteringConfig.FieldType.String:
                                m_value = line.StringValue.ToLowerInvariant();
                                if (line.FieldOperator == FilteringConfig.FieldOperator.Like)
                                    m_value = ((string)m_value).Replace("%", "*");
                                break;
                            case FilteringConfig.FieldType.Date:
                                m_value = FormatUtils.ParseDate(line.StringValue);
                                break;
                            case FilteringConfig.FieldType.Time:
                                m_value = FormatUtils.ParseTime(line.StringValue);
                                break;
                            case FilteringConfig.FieldType.DateTime:
                                m_value = FormatUtils.ParseTimeStamp(line.StringValue);
                                break;
                        }
                        break;

                    case FilteringConfig.FieldOperator.InSet:
                        m_setVal = new List<string>();
                        m_value = "";   // the "*" search reads m_value
                        if (null != line.ListValue)
                        {
                            for (int i = 0; i < line.ListValue.Count; i++)
                            {
                                m_setVal.Add(line.ListValue[i].ToLowerInvariant());
                            }
                        }
                        break;

                    // Only the interval is kept; m_value stays unset for this operator.
                    case FilteringConfig.FieldOperator.LastInterval:
                        m_intervalVal = line.IntervalValue;
                        break; 

                    default:    //ignored
                        break;
                }
            }
            catch (Exception ex)
            {
                LANDETROLog.LogException(ex);
            }
        }

        /// <summary>
        /// Creates once, then returns, a value marked IsEmpty that fits the field type:
        /// DateTime.MinValue for the date and time types, 0 for numbers and "" for strings.
        /// Evaluate uses it when a row lacks the column.
        /// </summary>
        public DataValue CreateEmptyValue()
        {
            if (null == m_emptyValue)
            { 
                switch (m_fieldType)
                {
                    case FilteringConfig.FieldType.Date:
                        m_emptyValue = new DataValue(DateTime.MinValue);
                        break;
                    case FilteringConfig.FieldType.DateTime:
                        m_emptyValue = new DataValue(DateTime.MinValue);
                        break;
                    case FilteringConfig.FieldType.Time:
                        m_emptyValue = new DataValue(DateTime.MinValue);
                        break;
                    case FilteringConfig.FieldType.Integer:
                        m_emptyValue = new DataValue(0L);
                        break;
                    case FilteringConfig.FieldType.Double:
                        m_emptyValue = new DataValue(0.0);
                        break;
                    case FilteringConfig.FieldType.String:
                        m_emptyValue = new DataValue("");
                        break;
                    default:
                        LANDETROLog.LogError("Invalid type in create empty value, something is very wrong!!!");
                        break;
                }
                m_emptyValue.IsEmpty = true;
            }
            return m_emptyValue;
        }

        public override bool Evaluate(DataRow row)
        {
            bool ret = false;
            // A row without the column is compared through the empty value rather than skipped.
            DataValue val = row.HasCol(m_fieldIndex) ? row.GetValue(m_fieldIndex) : CreateEmptyValue();

            switch (m_op)
            {
                case FilteringConfig.FieldOperator.Contains:
                    if (val.IsString)
                    {
                        // m_value was lower-cased by Initialize and the row value is lower-cased
                        // here, so Contains is case-insensitive; values that are not strings never
                        // match.
                        ret = ((string)val).ToLowerInvariant().Contains((string)m_value);
                    }
                    else
                        ret = false;
                    break;

                case FilteringConfig.FieldOperator.Equal:
                    switch (m_fieldType)
                    { 
                        case FilteringConfig.FieldType.String:
                            val = ((string)val).ToLowerInvariant();
                            ret = val == m_value;
                            break;
                        case FilteringConfig.FieldType.Integer:
                        case FilteringConfig.FieldType.Double:
                            // An empty numeric value equals 0 by value, so this check keeps rows
                            // without the column from matching "= 0".
                            if (val.IsEmpty && m_value == 0)
                                ret = false;
                            else
                                ret = val == m_value;
                            break;
                        // Date compares only the calendar day and Time only the time of day, so
                        // 10:30 on two different days is equal under Time.
                        case FilteringConfig.FieldType.Date:
                            DateTime dateVal = (DateTime)val;
                            ret = dateVal.Date == ((DateTime)m_value).Date;
                            break;
                        case FilteringConfig.FieldType.Time:
                            DateTime timeVal = (DateTime)val;
                            ret = timeVal.TimeOfDay == ((DateTime)m_value).TimeOfDay;
                            break;
                        default:
                            ret = val == m_value;
                            break;
                    }
                    break;
                case FilteringConfig.FieldOperator.GreaterThan:
                    switch (m_fieldType)
                    {
                        case FilteringConfig.FieldType.String:
                            val = ((string)val).ToLowerInvariant();
                            ret = val > m_value;
                            break;
                        case FilteringConfig.FieldType.Date:
                            DateTime dateVal = (DateTime)val;
                            ret = dateVal.Date > ((DateTime)m_value).Date;
                            break;
                        case FilteringConfig.FieldType.Time:
                            DateTime timeVal = (DateTime)val;
                            ret = timeVal.TimeOfDay > ((DateTime)m_value).TimeOfDay;
                            break;
                        default:
                            ret = val > m_value;
                            break;
                    }
                    break;
                case FilteringConfig.FieldOperator.LessThan:
                    switch (m_fieldType)
                    {
                        case FilteringConfig.FieldType.String:
                            val = ((string)val).ToLowerInvariant();
                            ret = val < m_value;
                            break;
                        case FilteringConfig.FieldType.Date:
                            DateTime dateVal = (DateTime)val;
                            ret = dateVal.Date < ((DateTime)m_value).Date;
                            break;
                        case FilteringConfig.FieldType.Time:
                            DateTime timeVal = (DateTime)val;
                            ret = timeVal.TimeOfDay < ((DateTime)m_value).TimeOfDay;
                            break;
                        default:
                            ret = val < m_value;
                            break;
                    }
                    break;

                case FilteringConfig.FieldOperator.Like:
                    if (val.IsString && m_value.IsString)
                        ret = Utils.Like((string)val, (string)m_value);
                    else
                        ret = false;
                    break;

                // Day means the same date as the current UTC date, and LastDay means exactly one
                // day earlier. Week and Month are rolling windows of 7 and 30 days in seconds, and
                // values later than now also pass because the difference is negative.
                // PreviousMonth in month 1 looks for December of the previous year.
                case FilteringConfig.FieldOperator.LastInterval:
                    DateTime dtVal = (DateTime)val;
                    DateTime now = DateTime.UtcNow;
                    switch (m_intervalVal)
                    {
                        case selmcrmi.FilteringConfig.TimeInterval.Day:
                            ret = dtVal.Date == now.Date;
                            break;  
                        case selmcrmi.FilteringConfig.TimeInterval.LastDay:
                            TimeSpan lastDayDif = now.Date - dtVal.Date;
                            ret = lastDayDif.Days == 1;
                            break;
                        case selmcrmi.FilteringConfig.TimeInterval.Week:
                            TimeSpan weekDif = now - (DateTime)val;
                            ret = weekDif.TotalSeconds <= (60.0 * 60.0 * 24.0 * 7.0);
                            break;
                        case selmcrmi.FilteringConfig.TimeInterval.Month:
                            TimeSpan monthDif = now - (DateTime)val;
                            ret = monthDif.TotalSeconds <= (60.0 * 60.0 * 24.0 * 30.0);
                            break;
                        case selmcrmi.FilteringConfig.TimeInterval.PreviousMonth:
                            if (now.Month > 1)
                            {
                                ret = ((dtVal.Year == now.Year) && (dtVal.Month == (now.Month - 1)));
                            }
                            else
                            {
                                ret = ((dtVal.Year == now.Year - 1) && (dtVal.Month == 12));
                            }
                            break;
                        case selmcrmi.FilteringConfig.TimeInterval.CurentMonth:
                            ret = ((dtVal.Year == now.Year) && (dtVal.Month == now.Month));
                            break;
                        case selmcrmi.FilteringConfig.TimeInterval.Year:
                            ret = ((dtVal.Year == now.Year));
                            break;
                        default:
                            ret = false;
                            break;

                    }
                    break;
                case FilteringConfig.FieldOperator.InSet:
                    // The value's string form is lower-cased and looked up in the set, whose
                    // entries Initialize lower-cased.
                    ret = m_setVal.Contains(val.ToString().ToLowerInvariant());
                    break;
                case FilteringConfig.FieldOperator.Unknown:
                default:
                    break;
            }

            // A "*" field name searches every column of the row after the per-field result above.
            // Each column of a matching type assigns ret afresh, and the loop stops at the first
            // true, so a match in any column makes the result true.
            if (m_fieldName == "*" && m_value.IsString)
            {
                long intValue = 0;
                // A value that is a number is compared with the integer columns as that number.
                bool isNumber = long.TryParse((string)m_value, out intValue);

                foreach (var col in row.ColNameToValuesMap.Keys)
                {
                    DataValue colValue = row.GetValue(col);

                    switch (m_op)
                    {
                        case FilteringConfig.FieldOperator.Contains:
                            if (colValue.IsString)
                            {
                                ret = ((string)colValue).ToLowerInvariant().Contains((string)m_value);
                            }
                            break;
                        case FilteringConfig.FieldOperator.Equal:
                            if (colValue.IsString)
                            {
                                colValue = ((string)colValue).ToLowerInvariant();
                                ret = colValue == m_value;
                            }
                            // Integer columns match only when the search text parses as a number,
                            // so "42" matches a column holding 42.
                            if (colValue.IsInteger)
                            {
                                ret = isNumber && (long)colValue == intValue;
                            }
                            break;

                        case FilteringConfig.FieldOperator.Like:
                            if (colValue.IsString)
                                ret = Utils.Like((string)colValue, (string)m_value);
                            break;
                        case FilteringConfig.FieldOperator.InSet:
                            if (colValue.IsString)
                            {
                                ret = m_setVal.Contains(((string)colValue).ToLowerInvariant());
                            }
                            break;
                    }
                    if (ret) break;
                }
            }

            
            // Negation is applied last, so it inverts the combined result including the "*"
            // search.
            if(NegateResult)
                ret = !ret;
            
            return ret;
        }

        public override FilteringConfig.LineLinkOperator GetLineLinkOperator()
        {
            return m_lineLinkOp;
        }
        public override void SetLineLinkOperator(FilteringConfig.LineLinkOperator lineLinkOp)
        {
            m_lineLinkOp = lineLinkOp;
        }

        /// <summary>
        /// Wraps this expression's single line in a one-item list.
        /// </summary>
        public override List<FilteringConfig.FilterLine> GetFilterLines()
        {
            return new List<FilteringConfig.FilterLine>() { m_line };
        }

        public FilteringConfig.FilterLine Line
        {
            get
            {
                return m_line;
            }
        }

        /// <summary>
        /// The setter also writes to m_line, so the stored line keeps the current negation.
        /// Initialize assigns m_line before setting this property for that reason.
        /// </summary>
        public override bool NegateResult
        {
            get
            {
                return base.NegateResult;
            }
            set
            {
                m_line.NegateResult = value;
                base.NegateResult = value;
            }
        }
    }
}
