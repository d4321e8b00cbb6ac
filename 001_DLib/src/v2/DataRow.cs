/*
 * Holds a row's values in a list, with two dictionaries that map a column number and a column name
 * to a position in that list. AddValue sets both maps to the same slot, and either GetValue
 * overload finds the value through its map. Write stores the values and then both maps. Read
 * restores them and reads as many entries for each map as there are values, so each map must have
 * exactly that many entries. Clone copies the maps and clones each value.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DLib
{
    namespace v2
    {
        [Serializable]
        public class DataRow
        {
            private Dictionary<Int64, int> m_colNoToValuesMap = new Dictionary<Int64, int>();
            private Dictionary<String, int> m_colNameToValuesMap = new Dictionary<string, int>();
            private List<DataValue> m_values = new List<DataValue>();

            public bool HasCol(string colName)
            {
                return m_colNameToValuesMap.ContainsKey(colName);
            }

            /// <summary>
            /// The int column number widens to the Int64 key type.
            /// </summary>
            public bool HasCol(int colNo)
            {
                return m_colNoToValuesMap.ContainsKey(colNo);
            }

            public void AddValue(DataValue val, Int64 colNo, string colName)
            {
                // A column added again takes the new value in its old place, so that both maps
                // keep one entry per value (Write and Read rely on it).
                int at;
                // The column number is looked up first. Because of the &&, the name is only tried
                // when the number is missing. For example, AddValue(v, 7, "x") puts v in slot 0; a
                // later AddValue(w, 7, "x") finds slot 0 by number and replaces v.
                if (!m_colNoToValuesMap.TryGetValue(colNo, out at) && !m_colNameToValuesMap.TryGetValue(colName, out at))
                {
                    at = m_values.Count;
                    m_values.Add(val);
                }
                m_values[at] = val;
                m_colNameToValuesMap[colName] = at;
                m_colNoToValuesMap[colNo] = at;
            }

            /// <summary>
            /// Throws KeyNotFoundException when the column is absent; check HasCol first.
            /// </summary>
            public DataValue GetValue(Int64 colNo)
            {
                return m_values[m_colNoToValuesMap[colNo]];
            }

            public DataValue GetValue(String colName)
            {
                return m_values[m_colNameToValuesMap[colName]];
            }

            /// <summary>
            /// Layout: an Int32 count, each value, then name and index pairs (a length-prefixed
            /// string and an Int32), then number and index pairs (an Int64 and an Int32). Each key
            /// is stored with its index, so the order in which the dictionaries are enumerated does
            /// not matter.
            /// </summary>
            public void Write(System.IO.BinaryWriter writer)
            {
                writer.Write(m_values.Count);
                foreach (DataValue val in m_values)
                    val.Write(writer);
                foreach (KeyValuePair<String, int> pair in m_colNameToValuesMap)
                {
                    writer.Write(pair.Key);
                    writer.Write(pair.Value);
                }
                foreach (KeyValuePair<Int64, int> pair in m_colNoToValuesMap)
                {
                    writer.Write(pair.Key);
                    writer.Write(pair.Value);
                }
            }

            /// <summary>
            /// All three collections are cleared first, so data from an earlier row never mixes in.
            /// The single count read here also bounds both map loops.
            /// </summary>
            public void Read(System.IO.BinaryReader reader)
            {
                int count = reader.ReadInt32();
                m_values.Clear();
                m_colNameToValuesMap.Clear();
                m_colNoToValuesMap.Clear();
                for (int i = 0; i < count; i++)
                    m_values.Add(DataValue.FromReader(reader));
                for (int i = 0; i < count; i++)
                    m_colNameToValuesMap[reader.ReadString()] = reader.ReadInt32();
                for (int i = 0; i < count; i++)
                    m_colNoToValuesMap[reader.ReadInt64()] = reader.ReadInt32();
            }

            /// <summary>
            /// Same layout as Read, but the count is given by the caller and is not read from the
            /// stream. The reader must already be placed at the first value.
            /// </summary>
            public void Read(System.IO.BinaryReader reader, int count)
            {
                m_values.Clear();
                m_colNameToValuesMap.Clear();
                m_colNoToValuesMap.Clear();
                for (int i = 0; i < count; i++)
                    m_values.Add(DataValue.FromReader(reader));
                for (int i = 0; i < count; i++)
                    m_colNameToValuesMap[reader.ReadString()] = reader.ReadInt32();
                for (int i = 0; i < count; i++)
                    m_colNoToValuesMap[reader.ReadInt64()] = reader.ReadInt32();
            }

            /// <summary>
            /// Returns the live dictionary. The setter replaces only the name map and leaves the
            /// values and the number map as they are.
            /// </summary>
            public Dictionary<String, int> ColNameToValuesMap
            {
                get { return m_colNameToValuesMap; }
                set { m_colNameToValuesMap = value; }
            }

            /// <summary>
            /// Keys and indexes are copied as they are. The values are cloned in list order, so
            /// every index points at the matching copy.
            /// </summary>
            public DataRow Clone()
            {
                DataRow clone = new DataRow();
                foreach (Int64 key in m_colNoToValuesMap.Keys)
                    clone.m_colNoToValuesMap[key] = m_colNoToValuesMap[key];
                foreach (string key in m_colNameToValuesMap.Keys)
                    clone.m_colNameToValuesMap[key] = m_colNameToValuesMap[key];
                foreach (DataValue val in m_values)
                    clone.m_values.Add(val.Clone());
                return clone;
            }
        }
    }
}
