/*
 * Holds one row as a list of fixed column values plus a dictionary of extra values keyed by short,
 * and converts it to and from a binary stream. Write emits the id, then each fixed value as a
 * length prefix and its bytes, then each keyed entry as key, length and bytes. Read consumes that
 * same layout, clearing and rebuilding both collections, so the two methods must change together.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace DLib.v2
{
    [Serializable]
    public class DRowData
    {
        private List<byte[]> m_values;
        private long m_id;

        private Dictionary<short, byte[]> m_dynValues = new Dictionary<short, byte[]>();
        /// <summary>
        /// Pre-fills the list with nulls so every fixed column can be assigned by index; 3 columns
        /// gives [null, null, null].
        /// </summary>
        public DRowData(int numFixedCols)
        {
            m_values = new List<byte[]>(numFixedCols);
            for (int c = 0; c < numFixedCols; c++)
            { m_values.Add(null); }
        }

        /// <summary>
        /// Returns the live list, so callers change the row directly.
        /// </summary>
        public List<byte[]> Values
        {
            get
            {
                return m_values;
            }
        }

        public Dictionary<short, byte[]> DynValues
        {
            get
            {
                return m_dynValues;
            }
        }

        public long Id
        {
            get
            { return m_id; }
            set
            {
                m_id = value;
            }
        }

        // optimized for size
        public void Write(BinaryWriter writer)
        {
            writer.Write(m_id);
            writer.Write(m_values.Count);
                // number of columns
            for (int c = 0; c < Values.Count; c++)
            {
                byte[] col = Values[c];
                if (col == null)
                {
                    // A zero length stands for null; an empty array is written the same way, so
                    // Read gives it back as null.
                    writer.Write(0);
                    // length of data - value is null
                }
                else
                {
                    writer.Write(col.Length);
                        // length of data - not null
                    writer.Write(col);
                }
            }

            writer.Write(m_dynValues.Count);
            foreach (var pair in DynValues)
            {
                writer.Write(pair.Key);
                writer.Write(pair.Value.Length);
                writer.Write(pair.Value);
            }
        }

        public void Read(BinaryReader reader)
        {
            m_id = reader.ReadInt64();
            m_values.Clear();
            m_dynValues.Clear();

            // The count comes from the stream, not the constructor, so the list may end up longer
            // or shorter than before.
            int numCol = reader.ReadInt32();
            for (int c = 0; c < numCol; c++)
            {
                int len = reader.ReadInt32();
                if (len > 0)
                {
                    byte[] buf = reader.ReadBytes(len);
                    m_values.Add(buf);
                }
                else
                {
                    // value null - add it in the table
                    m_values.Add(null);
                }
            }

            int numDyn = reader.ReadInt32();
            for (int c = 0; c < numDyn; c++)
            {
                short key = reader.ReadInt16();
                // A repeated key in the stream keeps the last value read.
                byte[] val = reader.ReadBytes(reader.ReadInt32());

                m_dynValues[key] = val;
            }
        }
    }
}
