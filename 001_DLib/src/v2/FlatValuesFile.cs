using System;
using System.Collections.Generic;
using System.IO;

using DLib.v2.Filter;
using DLib.v2.Storage;
using DLib.Common;

namespace DLib.v2
{
    /// <summary>
    /// The flat file of a variable-length (String) column: each distinct value is kept once in
    /// "_values.dat" (length and bytes), and a position file of 8-byte records (the value's offset
    /// there) with its ids file, the layout of FlatNumericValuesFile, maps records to rows.
    /// </summary>
    internal class FlatValuesFile : FlatFileInterface
    {
        private readonly FlatNumericValuesFile m_positions;
        private readonly string m_valuesFileName;
        private readonly DTable m_table;
        private readonly int m_columnID;

        private Stream m_valuesStream;
        private HeaderStream m_valuesHeaderStream;

        // values added in the open transaction, in first-seen order, with their future offsets
        private SortedList<byte[], long> m_pendingOffsets = new SortedList<byte[], long>(new ByteComparer());
        private List<byte[]> m_pendingValues = new List<byte[]>();
        private long m_pendingEnd;

        public FlatValuesFile(string _partialPath, DTable _table, int _columnID)
        {
            m_valuesFileName = _partialPath + "_values.dat";
            m_table = _table;
            m_columnID = _columnID;
            OpenValues();
            m_positions = new FlatNumericValuesFile(8, _partialPath, _table, _columnID);
        }

        private void OpenValues()
        {
            m_valuesStream = m_table.DBase.StreamFactory.CreateValuesStream(m_valuesFileName);
            m_valuesHeaderStream = StreamFactory.ExtractHeaderStream(m_valuesStream);
            m_valuesHeaderStream.EnsureIntegrity(m_valuesStream);
        }

        public long GetSize()
        {
            return m_positions.GetSize() + m_valuesStream.Length;
        }

        public int Count
        {
            get { return m_positions.Count; }
        }

        /// <summary>
        /// Buffers the value until Commit (once per transaction) and returns the record index it
        /// will have.
        /// </summary>
        public uint AddValue(long id, byte[] val)
        {
            lock (this)
            {
                long offset;
                if (!m_pendingOffsets.TryGetValue(val, out offset))
                {
                    if (m_pendingValues.Count == 0)
                        m_pendingEnd = m_valuesStream.Length;
                    offset = m_pendingEnd;
                    m_pendingEnd += 4 + val.Length;
                    m_pendingOffsets.Add(val, offset);
                    m_pendingValues.Add(val);
                }
                return m_positions.AddValue(id, BitConverter.GetBytes(offset));
            }
        }

        /// <summary>
        /// Appends one record for the given rows at once and returns its index.
        /// </summary>
        public uint AddValue(List<long> ids, byte[] val)
        {
            lock (this)
            {
                return m_positions.AddValue(ids, BitConverter.GetBytes(WriteValue(val)));
            }
        }

        private long WriteValue(byte[] val)
        {
            long offset = m_valuesStream.Seek(0, SeekOrigin.End);
            BinaryWriter writer = new BinaryWriter(m_valuesStream);
            writer.Write(val.Length);
            writer.Write(val);
            return offset;
        }

        public byte[] GetValue(uint index)
        {
            long offset = BitConverter.ToInt64(m_positions.GetValue(index), 0);
            lock (this)
            {
                m_valuesStream.Seek(offset, SeekOrigin.Begin);
                BinaryReader reader = new BinaryReader(m_valuesStream);
                return reader.ReadBytes(reader.ReadInt32());
            }
        }

        public void Truncate()
        {
            lock (this)
            {
                m_positions.Truncate();
                m_valuesStream.SetLength(0);
            }
        }

        /// <summary>
        /// Logs the size of the values file, writes the buffered values and commits them, then the
        /// position and ids files.
        /// </summary>
        public void Commit(TransactionLog _transactionLog)
        {
            lock (this)
            {
                TransactedFlatFilesInfo info = new TransactedFlatFilesInfo();
                info.fileID = m_columnID;
                info.fileType = FlatFileType.Values;
                info.fileSizeBeforeTransaction = m_valuesStream.Length;
                _transactionLog.WriteTransactedFileInfo(info);
                foreach (byte[] val in m_pendingValues)
                    WriteValue(val);
                m_valuesStream.Flush();
                m_valuesHeaderStream.Commit();
                m_pendingValues.Clear();
                m_pendingOffsets.Clear();
            }
            m_positions.Commit(_transactionLog);
        }

        /// <summary>
        /// Sets the bits of the rows whose value meets the condition (strings compare ignoring
        /// case).
        /// </summary>
        public bool GetConditionBitFieldForFlatColumn(FilterColumnData filterColumnData, TypeCode crtTypeCode,
            ref BitFieldEx resultBitField, DQueryProgressNode progress)
        {
            ByteArrayComparer comparer = new ByteArrayStringComparer();
            int count = Count;
            for (uint i = 0; i < count; i++)
            {
                if (Utils.EvaluateCondition(filterColumnData.m_val, filterColumnData.m_valList, GetValue(i),
                    filterColumnData.m_fieldOperator, TypeCode.String, comparer))
                {
                    foreach (long row in m_positions.GetIDs(i))
                        resultBitField.Set(row, !filterColumnData.m_negation);
                }
                if (i % 1024 == 0)
                    progress.SetProgress((double)i / count, "");
            }
            return true;
        }

        /// <summary>
        /// Rewrites the files under the factory's current encryption setting.
        /// </summary>
        public void EncryptDecrypt()
        {
            lock (this)
            {
                m_table.DBase.StreamFactory.RewriteValuesFile(m_valuesStream, m_valuesFileName);
                OpenValues();
            }
            m_positions.EncryptDecrypt();
        }

        public void Close()
        {
            lock (this)
            {
                m_valuesStream.Close();
                m_positions.Close();
            }
        }
    }
}
