/*
 * Holds one table row as raw byte arrays. Columns numbered below the table's fixed-column count
 * sit in a list indexed by column number, and higher numbers go to a dictionary keyed by column
 * number. The name-based accessors lowercase the name with the invariant culture, resolve it
 * through the table info, then call the numeric overloads. MemUsage adds up the stored bytes.
 */
using System;
using System.Collections.Generic;
using DLib.v2;
using System.Globalization;

namespace DLib
{
    public class DRow
    {
        private List<byte[]> m_values;
        private long m_id;
        private DTable m_table;
        private Dictionary<short, byte[]> m_dynValues = new Dictionary<short, byte[]>();

        public DRow(DTable table)
        {
            // One null slot per fixed column is added up front so SetValue can assign by index; a
            // fixed column that was never set reads back as null.
            m_values = new List<byte[]>(table.NumFixedCols);
            for (int i = 0; i < table.NumFixedCols; i++)
            {
                m_values.Add(null);
            }
            m_table = table;

        }

        public void SetValue(String colName, byte[] value)
        {
            colName = colName.ToLower(CultureInfo.InvariantCulture);
            SetValue(m_table.Info.GetColNoByName(colName), value);
        }

        public void SetValue(Int16 colNo, byte[] value)
        {
            if (colNo < m_table.NumFixedCols)
            {
                Values[colNo] = value;
            }
            else
            {
                // Assigning through the indexer adds or replaces, so setting the same dynamic
                // column twice keeps the last value.
                DynValues[colNo] = value;
            }
        }

        public byte[] GetValue(String colName)
        {
            return GetValue(m_table.Info.GetColNoByName(colName.ToLower(CultureInfo.InvariantCulture)));
        }

        public byte[] GetValue(Int16 colNo)
        {
            if (colNo < m_table.NumFixedCols)
            {
                return Values[colNo];
            }
            byte[] res;
            if (DynValues.TryGetValue(colNo, out res))
            {
                return res;
            }
            // A dynamic column that was never set returns an empty array, while an unset fixed
            // column returns null.
            return new byte[0];
        }

        public List<byte[]> Values
        {
            get { return m_values; }
        }

        public Dictionary<Int16, byte[]> DynValues
        {
            get { return m_dynValues; }
        }

        public Int64 Id
        {
            get { return m_id; }
            set { m_id = value; }
        }

        public int MemUsage
        {
            get 
            {
                int res = 0;
                foreach (byte[] b in m_values)
                    res += b == null ? 0 : b.Length;
                foreach (byte[] b in m_dynValues.Values)
                    res += b == null ? 0 : b.Length;
                return res;
            }
        }
    }
}
