/*
 * Serves one column whose values are fixed-size byte records, passing every read, write, query,
 * commit and close to a single FlatFileWrapper. Values are fetched by record index. Queries turn
 * the column into a bitfield with one bit per table row. A wrapper with a Count of zero is treated
 * as a column with no stored values: reads give empty arrays and queries leave the bitfield as it
 * was built.
 */
using System;
using System.Collections.Generic;

using selmcrmi;
using DLib.Common;
using DLib.v2;
using DLib.v2.Storage;


using DLib.v2.Filter;

namespace DLib.v2.Column
{
    internal class DFlatColumnData : DColumnData
    {
        private byte m_sizeofType;
        private FlatFileWrapper m_flatValuesFile;

        public DFlatColumnData(byte sizeOfType, FlatFileWrapper flatValuesFile)
        {
            m_sizeofType = sizeOfType;
            m_flatValuesFile = flatValuesFile;
        }

        public override long GetSize()
        {
            return this.m_flatValuesFile.GetSize();
        }

        public uint AddValue(byte[] val, Int64 id)
        {
            return this.m_flatValuesFile.AddValue(id, val);
        }

        /// <summary>
        /// Returns one entry per requested index, in the same order, so callers can pair results
        /// with their indexes. On an empty file each entry is a zero-length array; for example,
        /// indexes [3, 7] give two empty arrays.
        /// </summary>
        public override List<byte[]> GetValues(List<uint> indexes)
        {
            List<byte[]> ret = new List<byte[]>(indexes.Count);

            if (m_flatValuesFile.Count > 0)
            {
                foreach (uint index in indexes)
                {
                    ret.Add(this.m_flatValuesFile.GetValue(index));
                }
            }
            else
            {
                for (int i = 0; i < indexes.Count; i++)
                {
                    ret.Add(new byte[0]);
                }
            }
            return ret;
        }

        #region Query
        /// <summary>
        /// Builds a bitfield sized to the table's row count, passing the filter's negation flag as
        /// its second argument, and lets the wrapper set the matching rows. Column number no
        /// selects the type code the wrapper uses to compare values. When the file holds no records
        /// it returns true without touching the field.
        /// </summary>
        internal bool GetConditionBitFieldForFlatColumn(FilterColumnData filterColumnData,
            out BitFieldEx resultBitField, DQueryProgressNode progress, DTable table,
            short no)
        {
            resultBitField = null;

            // get the max row count
            Int64 rowCount = table.RowCount;
            resultBitField = new BitFieldEx(rowCount, filterColumnData.m_negation);

            progress.Start();
            bool ret = false;
            // non-empty fixed field
            if (this.m_flatValuesFile.Count > 0)
            {
                ret = (this.m_flatValuesFile.GetConditionBitFieldForFlatColumn(filterColumnData,
                    table.Info.Columns[no].Type, ref resultBitField, progress));
            }
            else
            {
                // return an empty resultBitField
                ret = true;
            }
            progress.Stop();

            return ret;
        }
        #endregion Query
        #region Add new Table Properties
        /// <summary>
        /// The wrapper is only asked to truncate when it holds at least one record.
        /// </summary>
        public void Truncate()
        {
            if (m_flatValuesFile.Count > 0)
            {
                m_flatValuesFile.Truncate();
            }
        }

        /// <summary>
        /// The argument order is the reverse of the wrapper call's; this passes a group of ids
        /// sharing one value, and the wrapper's result is returned unchanged.
        /// </summary>
        public uint AddValue(List<long> ids, byte[] val)
        {
            return this.m_flatValuesFile.AddValue(ids, val);

        }
        #endregion Add new Table Properties

        #region Accessors
        internal FlatFileWrapper FlatValuesFile
        {
            get { return m_flatValuesFile; }
            set { m_flatValuesFile = value; }
        }
        public override int Count
        {
            get
            {
                return m_flatValuesFile.Count;
            }
        }

        public override void Commit(TransactionLog transactionLog)
        {
            this.m_flatValuesFile.Commit(transactionLog);
        }
        #endregion

        public override void Close()
        {
            m_flatValuesFile.Close();
        }

        public override void EncryptDecrypt()
        {
            m_flatValuesFile.EncryptDecrypt();
        }
    }
}
