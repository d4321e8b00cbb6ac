using System;
using System.Collections.Generic;

namespace selmcrmi.FilteringConfig
{
    /// <summary>
    /// One condition of a filter: field, operator, value, brackets, negation and the link to the
    /// next line.
    /// </summary>
    [Serializable]
    public class FilterLine
    {
        public FilterLine()
        {
            LineLinkOperator = LineLinkOperator.UNSPECIFIED;
            FieldOperator = FieldOperator.Undefined;
            FieldType = FieldType.Uninitialized;
            ListValue = new List<string>();
        }

        public string FieldName { get; set; }
        public FieldOperator FieldOperator { get; set; }
        public FieldType FieldType { get; set; }
        public string StringValue { get; set; }
        public List<string> ListValue { get; set; }
        public TimeInterval IntervalValue { get; set; }
        public bool NegateResult { get; set; }
        public int OpenedBracketsCount { get; set; }
        public int ClosedBracketsCount { get; set; }
        public LineLinkOperator LineLinkOperator { get; set; }

        internal FilterLine Clone()
        {
            FilterLine copy = (FilterLine)MemberwiseClone();
            copy.ListValue = ListValue == null ? null : new List<string>(ListValue);
            return copy;
        }
    }

    public static class Filter
    {
        /// <summary>
        /// A deep copy: a new list of new lines, each with its own ListValue.
        /// </summary>
        public static List<FilterLine> CloneLines(List<FilterLine> lines)
        {
            List<FilterLine> clone = new List<FilterLine>();
            if (lines == null)
                return clone;
            foreach (FilterLine line in lines)
                clone.Add(line.Clone());
            return clone;
        }
    }

    /// <summary>
    /// Members of equal value are spellings of one operator; the values are fixed by the casts of
    /// the index search.
    /// </summary>
    public enum FieldOperator
    {
        Undefined = -1, UNSPECIFIED = -1, Unknown = -1,
        Equal = 0, EQUALS = 0, fopEQ = 0,
        Like = 1, MATCH = 1, fopLIKE = 1,
        Contains = 2, fopCONTAINS = 2,
        LessThan = 3, LESS_THAN = 3, fopLESS = 3,
        GreaterThan = 4, GREATER_THAN = 4, fopGREATER = 4,
        LastInterval = 5, OCCURED = 5,
        InSet = 6, IS_IN_SET = 6, Set = 6, fopINSET = 6,
        LESS_THAN_OR_EQUAL = 7
    }

    public enum FieldType
    {
        Uninitialized = 0, Unknown = 0,
        Integer = 1,
        Real = 2, Double = 2,
        String = 3,
        Date = 4,
        Time = 5,
        DateTime = 6
    }

    /// <summary>
    /// The link from a line to the next one, and the type of a node of the filter tree.
    /// </summary>
    public enum LineLinkOperator
    {
        UNSPECIFIED = 0, Unknown = 0,
        LEAF = 1, FromSymbol = 1,
        AND = 2, And = 2, AndWithoutBrackets = 2,
        OR = 3, Or = 3, OrWithoutBrackets = 3,
        ANDCOMPLEMENT = 4,
        ORCOMPLEMENT = 5
    }

    /// <summary>
    /// The index path and the row path spell the intervals differently; each pair shares a value.
    /// </summary>
    public enum TimeInterval
    {
        NOW = 0, Day = 0,
        YESTERDAY = 1, LastDay = 1,
        LAST_WEEK = 2, Week = 2,
        THIS_MONTH = 3, CurentMonth = 3,
        LAST_30_DAYS = 4, Month = 4,
        LAST_MONTH = 5, PreviousMonth = 5,
        THIS_YEAR = 6, Year = 6
    }
}
