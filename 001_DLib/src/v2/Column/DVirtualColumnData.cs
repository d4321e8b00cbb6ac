/*
 * Exposes a yes/no column whose data is a single bitfield, one bit per row, kept in a file whose
 * path the table derives from the column number. Reads turn a row's bit into a one-byte 0 or 1.
 * AddRecords merges new set bits in and rewrites the file straight away. Queries clone the field
 * and invert it as the filter requires. When no file exists the field stays null and every row
 * reads as 0.
 */
using System;
using System.IO;

using selmcrmi;
using DLib.Common;
using DLib.v2.Filter;

namespace DLib.v2.Column
{
    public class DVirtualColumnData : DColumnData
    {
        short m_no;
        DTable m_table;
        string m_fileName;
        BitFieldEx m_bitField;

        /// <summary>
        /// If the file exists the field is loaded from it; otherwise m_bitField stays null until
        /// AddRecords creates one sized to the table's row count.
        /// </summary>
        public DVirtualColumnData(short no, DTable table)
        {
            m_no = no;
            m_table = table;
            m_fileName = table.GetVirtualFilePath(no);

            if (File.Exists(m_fileName))
            {
                m_bitField = new BitFieldEx(0, false);
                m_bitField.LoadFromFile(m_fileName);
            }

            
        }

        public byte[] GetValue(Int64 id)
        {
            if (m_bitField == null)
            {
                return ByteConverter.ToByteArray((byte)0);
            }
            else
            {
                return ByteConverter.ToByteArray(m_bitField.Get(id) ? (byte)1 : (byte)0);
            }
        }

        /// <summary>
        /// Both fields are grown to the longer length before the OR, so the caller's bitField is
        /// resized too. This method only sets bits and never clears them.
        /// </summary>
        internal bool AddRecords(BitFieldEx bitField)
        {
            if (m_bitField == null)
            {
                m_bitField = new BitFieldEx(m_table.RowCount, false);
            }

            Int64 maxLen = Math.Max(m_bitField.Length, bitField.Length);
            m_bitField.IncreaseSize(maxLen - m_bitField.Length, false);
            bitField.IncreaseSize(maxLen - bitField.Length, false);
            
            m_bitField.Or(bitField);

            return m_bitField.SaveToFile(m_fileName);
        }

        internal bool GetConditionBitFieldForFlatColumn(FilterColumnData filterColumnData,
            out BitFieldEx resultBitField, DQueryProgressNode progress)
        {
            // get the max row count

            if (BitField == null)
            {
                // With no stored field, no row holds a 1, so this starts from a field of RowCount
                // bits built with false.
                resultBitField = new BitFieldEx(m_table.RowCount, false);
            }
            else
            {
                resultBitField = BitField.Clone();
                // Grows the clone to RowCount, passing false as the fill argument, so rows added
                // after the last save are covered.
                resultBitField.IncreaseSize(m_table.RowCount - resultBitField.Length, false);
            }

            // Set bits mean value 1, so the field is inverted when the filter asks for 0 with
            // Equal, or for 1 with any other operator. Value 1 with Equal keeps the 1-rows; value
            // 0 with Equal and value 1 with another operator both yield the 0-rows. Negation then
            // flips the result once more.
            if (ByteConverter.ToByte(filterColumnData.m_val) == 0 && filterColumnData.m_fieldOperator == FilteringConfig.FieldOperator.Equal)
            {
                resultBitField.Not();
            }
            if (ByteConverter.ToByte(filterColumnData.m_val) == 1 && filterColumnData.m_fieldOperator != FilteringConfig.FieldOperator.Equal)
            {
                resultBitField.Not();
            }
            if (filterColumnData.m_negation)
            {
                resultBitField.Not();
            }
            return true;
        }

        internal BitFieldEx BitField
        {
            get { return m_bitField; }
            set { m_bitField = value; }
        }

        /// <summary>
        /// Nothing is saved here; AddRecords writes the file on every call.
        /// </summary>
        public override void Close()
        {
            base.Close();
        }
        public override int Count
        {
            get
            {
                return (int)m_table.RowCount;
            }
        }
    }

}
