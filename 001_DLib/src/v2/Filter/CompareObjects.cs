/*
 * Describes one column condition of a filter and binds it to a table. A condition is built from a
 * negation flag, a raw value, an operator and a column name. Compile must then run with the table
 * set: it resolves the name to a column number and type and reshapes the value, and only after
 * that can the comparer order conditions. The comparer sorts by column type, operator, negation,
 * value and finally column number.
 */
using System;
using System.Xml.Serialization;
using DLib.Common;
using selmcrmi;
using System.Collections.Generic;

namespace DLib.v2.Filter
{
    [Serializable]
    public class FilterColumnData
    {
        /// <summary>
        /// The public fields are the serialized state; the column number and table are not
        /// serialized, so a deserialized object needs Table set and Compile run again.
        /// </summary>
        public bool m_negation;
        public byte[] m_val;
        public selmcrmi.FilteringConfig.FieldOperator m_fieldOperator;
        public String m_columnName;
        public TypeCode m_columnType;
        public List <byte[]> m_valList;
        [NonSerialized]
        private short m_columnNo;
        [NonSerialized]
        private DTable m_table;

        public FilterColumnData() :
            this(false, null, FilteringConfig.FieldOperator.Undefined, "")
        {
            m_columnType = TypeCode.Empty;
            m_valList = null;
            m_columnNo = -(short)RC.DC_Unintialized;
            m_table = null;
        }

        public FilterColumnData(bool negation, byte[] val, selmcrmi.FilteringConfig.FieldOperator fieldOperator,
            String columnName)
        {
            m_negation = negation;
            m_val = val;
            m_fieldOperator = fieldOperator;
            m_columnName = columnName;
            m_columnType = TypeCode.Empty;
            m_valList = null;
            // The negated uninitialized code marks the column as unresolved until Compile sets it.
            m_columnNo = -(short)RC.DC_Unintialized;
            m_table = null;
        }

        public FilterColumnData(bool negation, byte[] val, selmcrmi.FilteringConfig.FieldOperator fieldOperator,
            String columnName, DTable table) :
            this(negation, val, fieldOperator, columnName)
        {
            m_columnType = TypeCode.Empty;
            m_valList = null;
            m_columnNo = -(short)RC.DC_Unintialized;
            m_table = table;
        }

        /// <summary>
        /// When the name is missing, it is first added as a dynamic string column, so a filter on
        /// an unknown name creates that column instead of failing.
        /// </summary>
        internal short GetColumnNumber(string columnName)
        {
            if (!m_table.Info.HasCol(columnName))
            {
                m_table.AddDynamicColumn(columnName, TypeCode.String, false);
            }
            return m_table.Info.GetColNoByName(columnName);
        }

        public int Compile()
        {
            if (m_table == null)
            {
                LANDETROLog.LogError("Filter column data object with unspecified table.");
                return -(int)RC.DC_NullParameter;
            }
            // Column number and type are set before the anonymization check, so they stay set even
            // when that check returns an error code.
            m_columnNo = GetColumnNumber(m_columnName);
            m_columnType = m_table.Info.Columns[m_columnNo].Type;
            if (m_table.DBase.IsFieldAnonymized(m_columnName))
            {
                LANDETROLog.LogWarning(
                    "Column {0} (column index {1}) of table {2} is anonymized. Filtering does not apply.",
                    m_columnName, m_columnNo, m_table.Name);
                return -(int)RC.DC_FilteringDoesNotApply;
            }

            // check that our filter values are consistent with the column type
            if (m_fieldOperator == FilteringConfig.FieldOperator.Set)
            {
                // The set operator is accepted only for integer or string columns; m_valList is
                // then built from m_val with ';' as the separator argument.
                if (!TypeUtils.IsIntegerOrString(m_columnType))
                {
                    LANDETROLog.LogError("Values in set operator not supported for type {0}.", m_columnType.ToString());
                    return -(int)RC.DC_ExpressionColumnNotSupported;
                }
                m_valList = ByteConverter.GetValuesList(m_val, m_columnType, ";");
            }
            // For time and date subtypes the filter value is rebuilt: a time keeps only hour,
            // minute and second on a fixed day, so 14:30:05 on any day becomes 14:30:05 on that
            // day, and a date keeps year, month and day at 12:00:00.
            if (m_columnType == TypeCode.DateTime)
            {
                if (m_table.Info.Columns[m_columnNo].SubType == DColInfo.SubTypeCode.Time)
                {
                    DateTime dt = ByteConverter.ToDateTime(m_val);
                    // hour:min:sec
                    // beware: the column subtype may not always be defined - better check it!!
                    DateTime rewriteval = new DateTime(1980, 1, 1, dt.Hour, dt.Minute, dt.Second);
                    m_val = ByteConverter.ToByteArray(rewriteval);
                }
                if (m_table.Info.Columns[m_columnNo].SubType == DColInfo.SubTypeCode.Date)
                {
                    DateTime dt = ByteConverter.ToDateTime(m_val);
                    // year:month:day
                    // beware: the column subtype may not always be defined - better check it!!
                    DateTime rewriteval = new DateTime(dt.Year, dt.Month, dt.Day, 12, 0, 0);
                    m_val = ByteConverter.ToByteArray(rewriteval);
                }
            }
            return (int) RC.RC_OK;
        }

        [XmlIgnore]
        public DTable Table
        {
            get { return m_table; }
            set { m_table = value; }
        }

        [XmlIgnore]
        public short ColumnNo
        {
            get { return m_columnNo; }
        }
    }

    /// <summary>
    /// Both non-null items must already be compiled, since their Table and ColumnNo are used to
    /// look up the column type.
    /// </summary>
    public class DFilterColumnDataComparer : IComparer<FilterColumnData>
    {
        public int Compare(FilterColumnData filterColumnData1, FilterColumnData filterColumnData2)
        {
            // Nulls sort before any item, and two nulls compare as equal.
            if (filterColumnData1 == null)
            {
                if (filterColumnData2 == null)
                {
                    return 0;
                }
                // filterColumnData1 is null, but filterColumnData2 not
                else
                {
                    return -1;
                }
            }
            else
            {
                if (filterColumnData2 == null)
                {
                    // filterColumnData1 is not null, but filterColumnData2 is
                    return 1;
                }
            }

            TypeCode utype1 = filterColumnData1.Table.Info.Columns[filterColumnData1.ColumnNo].Type;
            TypeCode utype2 = filterColumnData2.Table.Info.Columns[filterColumnData2.ColumnNo].Type;

            // The difference of the enum values gives the order's sign; an Int32 column (9)
            // against a String column (18) yields -9, so Int32 comes first.
            int res = (int) utype1 - (int) utype2;
            if (res != 0)
            {
                return res;
            }

            res = (int) filterColumnData1.m_fieldOperator - (int) filterColumnData2.m_fieldOperator;
            if (res != 0)
            {
                return res;
            }
            // On the same type and operator, non-negated conditions sort before negated ones.
            if (filterColumnData1.m_negation == true && filterColumnData2.m_negation == false)
            {
                return 1;
            }
            if (filterColumnData1.m_negation == false && filterColumnData2.m_negation == true)
            {
                return -1;
            }
            // Both types are equal at this point, so utype1 serves for both values; a set value is
            // the text of the set.
            if (filterColumnData1.m_fieldOperator == FilteringConfig.FieldOperator.Set)
            {
                utype1 = TypeCode.String;
            }
            // Value order is tested both ways; when neither is less, the values count as equal and
            // the column number breaks the tie, so 0 means the same type, operator, negation,
            // value and column.
            if (ByteConverter.LessThan(filterColumnData1.m_val, filterColumnData2.m_val, utype1))
            {
                return -1;
            }
            if (ByteConverter.LessThan(filterColumnData2.m_val, filterColumnData1.m_val, utype1))
            {
                return 1;
            }
            return filterColumnData1.ColumnNo - filterColumnData2.ColumnNo;
        }
    }
}
