using System.IO;

namespace DLib.v2.Storage
{
    /// <summary>
    /// The per-table marker log of DTable.Insert: each entry is its type (int32) and a payload
    /// (int64, or the flat file info), flushed before the next step. An unfinished transaction is
    /// one that was begun and not ended; DTable.Init replays it.
    /// </summary>
    public class TransactionLog
    {
        /// <summary>
        /// Written to disk: the numbers never change. None (0) reads as the end of the log.
        /// </summary>
        public enum ValueType
        {
            None = 0,
            RecordCount = 1,
            DynFileSize = 2,
            ProwsFileSize = 3,
            ValuesCommited = 4,
            DynFileCommited = 5,
            ProwsFileCommited = 6,
            IndexUpdateStart = 7,
            IndexCommited = 8,
            FlatFileInfo = 9
        }

        private readonly string m_fileName;
        private FileStream m_stream;

        public TransactionLog(string fileName, DTable table)
        {
            m_fileName = fileName;
        }

        public bool HasUnfinishedTransaction
        {
            get { return File.Exists(m_fileName) && new FileInfo(m_fileName).Length > 0; }
        }

        public void OpenFile()
        {
            Close();
            m_stream = new FileStream(m_fileName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
        }

        private bool CanRead(int bytes)
        {
            return m_stream != null && m_stream.Length - m_stream.Position >= bytes;
        }

        /// <summary>
        /// The type of the next entry; None at the end of the log or on a torn entry.
        /// </summary>
        public ValueType ReadValueType()
        {
            if (!CanRead(4))
                return ValueType.None;
            ValueType type = (ValueType)new BinaryReader(m_stream).ReadInt32();
            return CanRead(type == ValueType.FlatFileInfo ? 16 : 8) ? type : ValueType.None;
        }

        public long ReadLong()
        {
            return CanRead(8) ? new BinaryReader(m_stream).ReadInt64() : 0;
        }

        public TransactedFlatFilesInfo ReadTransactedFile()
        {
            if (!CanRead(16))
                return null;
            BinaryReader reader = new BinaryReader(m_stream);
            TransactedFlatFilesInfo info = new TransactedFlatFilesInfo();
            info.fileID = reader.ReadInt32();
            info.fileType = (FlatFileType)reader.ReadInt32();
            info.fileSizeBeforeTransaction = reader.ReadInt64();
            return info;
        }

        public void BeginTransaction(int recordCount)
        {
            OpenFile();
            m_stream.SetLength(0);
            WriteValue(ValueType.RecordCount, recordCount);
        }

        public void WriteValue(ValueType type, long value)
        {
            BinaryWriter writer = new BinaryWriter(m_stream);
            m_stream.Seek(0, SeekOrigin.End);
            writer.Write((int)type);
            writer.Write(value);
            m_stream.Flush(true);
        }

        public void WriteTransactedFileInfo(TransactedFlatFilesInfo info)
        {
            BinaryWriter writer = new BinaryWriter(m_stream);
            m_stream.Seek(0, SeekOrigin.End);
            writer.Write((int)ValueType.FlatFileInfo);
            writer.Write(info.fileID);
            writer.Write((int)info.fileType);
            writer.Write(info.fileSizeBeforeTransaction);
            m_stream.Flush(true);
        }

        /// <summary>
        /// Marks the transaction complete: the log is emptied and closed.
        /// </summary>
        public void EndTransaction()
        {
            if (m_stream == null)
                OpenFile();
            m_stream.SetLength(0);
            m_stream.Flush(true);
            Close();
        }

        public void Close()
        {
            if (m_stream != null)
            {
                m_stream.Close();
                m_stream = null;
            }
        }
    }

    /// <summary>
    /// The size a flat column file had before a transaction, to cut it back on recovery.
    /// </summary>
    public class TransactedFlatFilesInfo
    {
        public int fileID;
        public FlatFileType fileType;
        public long fileSizeBeforeTransaction;

        /// <summary>
        /// Cuts the file "tablePathPrefix + fileID + _flat_{values|pos|ids}.dat" back to its size
        /// before the transaction and commits its header.
        /// </summary>
        public void RollbackFile(string tablePathPrefix, DTable table)
        {
            string partial = tablePathPrefix + fileID + "_flat";
            StreamFactory factory = table.DBase.StreamFactory;
            Stream stream;
            switch (fileType)
            {
                case FlatFileType.Values: stream = factory.CreateValuesStream(partial + "_values.dat"); break;
                case FlatFileType.Positions: stream = factory.CreateFlatNumericPosStream(partial + "_pos.dat"); break;
                default: stream = factory.CreateIdsStream(partial + "_ids.dat"); break;
            }
            using (stream)
            {
                HeaderStream header = StreamFactory.ExtractHeaderStream(stream);
                header.EnsureIntegrity(stream);
                if (stream.Length > fileSizeBeforeTransaction)
                {
                    stream.SetLength(fileSizeBeforeTransaction);
                    header.Commit();
                }
            }
        }
    }
}
