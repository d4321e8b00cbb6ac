/*
 * Describes one sort key, a column name plus a direction, bound to a table, and orders such keys.
 * Compile must run before the other members. It resolves the name to a column number, adding a
 * dynamic string column when the table lacks one, and it rejects anonymized, flat or empty columns
 * with a result code. Evaluate then asks the resolved column for its sorted keys and, for
 * unfiltered or single-column result sets on a dynamic column, also builds a bitfield from the
 * table's index file. DSorterComparer orders sorters by column number, then by direction.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

using DLib.Common;

namespace DLib.v2.Filter
{
    [Serializable]
    public class DSorter
    {
        public string m_columnName;
        public ComparerDirection m_direction;
        /// <summary>
        /// Column number and table are not serialized, so after deserialization Table must be set
        /// and Compile run again before Evaluate or ColumnKeysCount.
        /// </summary>
        [NonSerialized]
        private short m_columnNo;
        [NonSerialized]
        private DTable m_table;

        public DSorter()
        {
            // -2 marks a column number that Compile has not resolved yet.
            m_columnNo = -2;
        }

        public DSorter(DTable table, ComparerDirection direction, string columnName)
        {
            m_table = table;
            m_direction = direction;
            m_columnName = columnName;
            m_columnNo = -2;
        }

        /// <summary>
        /// When the table lacks the name, it is first added as a dynamic String column, so the
        /// lookup below finds it; an unknown name therefore changes the table rather than failing.
        /// </summary>
        internal short GetColumnNumber(string columnName)
        {
            if (!m_table.Info.HasCol(columnName))
            {
                m_table.AddDynamicColumn(columnName, TypeCode.String, false);
            }
            return m_table.Info.GetColNoByName(columnName);
        }

        /// <summary>
        /// Returns Constants.DRES_OK only when the column can be sorted. Checks run in the order
        /// table, anonymization, column lookup, flat, empty, and the first failing check decides
        /// the code. Anonymization is tested before GetColumnNumber, so an anonymized name never
        /// adds a dynamic column.
        /// </summary>
        public int Compile()
        {
            // Check if we have a table
            if (m_table == null)
            {
                LANDETROLog.LogError("Sorting object with unspecified table.");
                return Const.QUERY_WITH_NO_TABLE;
            }
            
            // Check if the column is governed by anonymization
            if (m_table.DBase.IsFieldAnonymized(m_columnName))
            {
                LANDETROLog.LogWarning("Column {0} of table {1} is anonymized. Sorting does not apply.", ColumnNo, m_table.Name);
                return Const.QUERY_ON_ANONYMIZED_FIELD;
            }

            // Check if the column exists
            m_columnNo = GetColumnNumber(m_columnName);
            // Check if sorting on flat columns is available (This is not available)
            if (m_table.Info.Columns[ColumnNo].IsFlat)
            {
                LANDETROLog.LogWarning("Column {0} of table {1} is flat. Sorting does not apply.", ColumnNo, m_table.Name);
                return Const.QUERY_WITH_SORT_ON_FLAT;
            }
            // Check if the column is not empty
            if (m_table.Columns[ColumnNo].ValuesCount == 0)
            {
                LANDETROLog.LogWarning("Column {0} of table {1} is empty. Sorting does not apply.", ColumnNo, m_table.Name);
                return Const.QUERY_WITH_SORT_ON_EMPTY;
            }

            return Constants.DRES_OK;
        }

        /// <summary>
        /// Reads the column at ColumnNo, so Compile must have resolved it first.
        /// </summary>
        public int ColumnKeysCount()
        {
            return m_table.Columns[ColumnNo].ValuesCount;
        }

        /// <summary>
        /// Returns the column's key indices ordered by m_direction. The bitfield stays null unless
        /// fillUnindexedBitfield is true, the target is SortedNotFiltered or SingleColumnQuery, and
        /// the column is dynamic, so callers must handle a null bitfield.
        /// </summary>
        internal List<uint> Evaluate(ResultSetType targetQueryType, out BitFieldEx unindexedValuesBitField, bool fillUnindexedBitfield = true)
        {
            List<uint> tableSortingIndices = null;
            unindexedValuesBitField = null;
            
            m_table.Columns[ColumnNo].GetSortedKeys(m_direction, out tableSortingIndices);

            // The table's row count sizes the unfiltered bitfield built below.
            long totalRecordCount = m_table.RowCount;

            if (fillUnindexedBitfield)
            {
                if (ResultSetType.SortedNotFiltered == targetQueryType || ResultSetType.SingleColumnQuery == targetQueryType)
                {
                    // Create also the bitfield of the dynamic columns if needed
                    if (m_table.Info.Columns[ColumnNo].Dynamic)
                    {
                        m_table.IndexFile.GetUnfilteredBitField(totalRecordCount, tableSortingIndices, out unindexedValuesBitField, m_table.PseudoRowSize);
                    }
                }
            }

            return tableSortingIndices;
        }

        [XmlIgnore]        
        public DTable Table
        {
            get { return m_table; }
            set { m_table = value; }
        }

        [XmlIgnore]        
        public ComparerDirection Direction
        {
            get { return m_direction; }
        }

        [XmlIgnore]
        public short ColumnNo
        {
            get { return m_columnNo; }
        }
    }

    /// <summary>
    /// Puts null sorters first, then orders by column number ascending, then by the direction's
    /// enum value.
    /// </summary>
    public class DSorterComparer : IComparer<DSorter>
    {
        public int Compare(DSorter sorter1, DSorter sorter2)
        {
            if (sorter1 == null)
            {
                if (sorter2 == null)
                {
                    return 0;
                }
                else
                {
                    return -1;
                }
            }
            else if (sorter2 == null)
            {
                return 1;
            }

            // Both shorts widen to int, so the difference cannot overflow; for example, column 3
            // against column 7 gives -4, and 3 sorts first.
            int columnNoComparison = sorter1.ColumnNo - sorter2.ColumnNo;
            if (columnNoComparison != 0)
            {
                return columnNoComparison;
            }

            // Numeric difference is a cheap way to check for direction difference.
            // If Direction is same, zero.
            return sorter1.m_direction - sorter2.m_direction;
        }
    }
}
