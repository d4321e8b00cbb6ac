/*
 * Stores one column of fixed-size values in two files. The positions file holds records made of
 * the value bytes followed by an Int64 that locates the rows holding that value; the ids file
 * holds counted lists of row numbers. Inserts are buffered by AddValue(id, val), which groups rows
 * by identical value and predicts each record's index; Commit logs the pre-transaction file sizes,
 * appends the buffered records through CommitValues, then flushes and updates both headers.
 * Queries scan the positions file in chunks on the calling thread, test values on one worker
 * thread per processor, and resolve matching positions into row bits on a separate ids thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using DLib.v2.Filter;
using DLib.v2.Storage;
using DLib.Common;

using selmcrmi;

namespace DLib.v2
{
    public class FlatNumericValuesFile
    {
        #region Multithreading Constants
        /// <summary>
        /// Backpressure limit: the query's read loop sleeps while this many chunks are waiting in
        /// m_dataQueue.
        /// </summary>
        private const int MAX_VALUES_IN_QUEUE = 1000;
        /// <summary>
        /// Records per chunk read by ReadValues; EncryptDecrypt also uses it as its copy buffer
        /// size in bytes.
        /// </summary>
        private const int MAX_VALUES_TO_PROCESS = 1024;
        /// <summary>
        /// The ids thread only drains m_idsBufferQueue once it holds at least this many positions,
        /// so the ids file is read in sorted batches.
        /// </summary>
        private const int MAX_IDS_TO_PROCESS = 1000;
        /// <summary>
        /// Milliseconds each polling loop sleeps before checking again.
        /// </summary>
        private const int SLEEP_TIME = 10;
        #endregion

        private const uint MAX_ID=uint.MaxValue;

        #region private fields
        // marks if the values file is of a supported type or not
        private bool isTypeSupported = false;

		// the size of the value type
		private byte sizeOfTheValueType = 0;
        // values file name
        private string m_posFileName;
        // ids file name
        private string m_idsFileName;

        // column ID (used for transactions)
        private int m_columnID;
        // stream for values file
        private System.IO.Stream m_posStream;
        // binary reader for values file
        private System.IO.BinaryReader m_posReader;
        // binary writer for values file
        private System.IO.BinaryWriter m_posWriter;
        // stream for ids file
        private System.IO.Stream m_idsStream;
        // binary reader for ids file
        private System.IO.BinaryReader m_idsReader;
        // binary writer for ids file
        private System.IO.BinaryWriter m_idsWriter;

        private DTable m_table;

        /// <summary>
        /// Header streams taken from the data streams; Open has them check their streams and Commit
        /// updates them.
        /// </summary>
        private HeaderStream m_posHeaderStream;
        private HeaderStream m_idsHeaderStream;


        // variables used for multi threading management
        private bool m_runIDThread;
        private bool m_runThreads;
        /// <summary>
        /// Chunks read by the query loop and taken by the worker threads; every access locks the
        /// queue itself.
        /// </summary>
        private Queue<List<ValueData>> m_dataQueue = new Queue<List<ValueData>>();
        
        // variables used for processing threads input
        FilterColumnData m_filterColumnData;
        /// <summary>
        /// These query inputs are held in fields because the thread entry points take no arguments,
        /// so they must be set before any thread starts.
        /// </summary>
        TypeCode m_crtTypeCode;
        DLib.Common.ByteArrayComparer m_comparer;
        Int64 m_idsProcessed;
        DQueryProgressNode m_progress;


        /// <summary>
        /// Maps each distinct buffered value, compared byte by byte, to its slot in valuesIDList,
        /// so repeated values share one record.
        /// </summary>
        private SortedList<byte[], int> valuesBuffer = new SortedList<byte[], int>(new ByteComparer());

        /// <summary>
        /// Buffered values in first-insert order. CommitValues writes them in this order, which is
        /// what makes the indexes returned by AddValue come true.
        /// </summary>
        private List<InsertData> valuesIDList = new List<InsertData>();

        /// <summary>
        /// Record count captured at the first buffered insert after a commit; -1 means nothing is
        /// buffered yet.
        /// </summary>
        private int insertBufferStartPosition = -1;
        /// <summary>
        /// The caller's result field. It is set by the query and written only by the ids thread,
        /// under a lock on the field itself.
        /// </summary>
        private BitFieldEx m_bitField;

        #endregion private fields


        public FlatNumericValuesFile(byte _sizeOfTheValueType, string _partialPath, DTable _table, int _columnID)
        {
			// Accepted sizes are 2, 4, 6 and 8 bytes; zero, odd sizes and anything above 8 are
			// rejected.
			sizeOfTheValueType = _sizeOfTheValueType;
            // An unsupported size is only logged, and IsOpened then returns false.
            if (sizeOfTheValueType == 0 ||
                sizeOfTheValueType % 2 == 1 ||
                sizeOfTheValueType > 8)
            {
                //set is not supported
                LANDETROLog.LogError("ERROR: sizeof of the value type not supported: {0}", _sizeOfTheValueType);
            }
            else
            {
                isTypeSupported = true;
            }

            // Both files share the caller's path prefix; for example, prefix col3 gives
            // col3_pos.dat and col3_ids.dat.
            m_posFileName = _partialPath + "_pos.dat";
            m_idsFileName = _partialPath + "_ids.dat";

            m_columnID = _columnID;
            m_table = _table;
            
            // create stream objects
            this.Open();
        }

        public long GetSize()
        {
            return m_idsStream.Length + m_posStream.Length;
        }

        /// <summary>
        /// Rewrites the positions file through a fresh stream from the table's stream factory. The
        /// content is copied in byte blocks into a .tmp file, whose header is then committed. The
        /// current file is renamed to .backup, replacing any older backup, and the temp file takes
        /// its name. Only the positions file is copied. Close must come before the moves and Open
        /// after them, so the stream fields point at the new file.
        /// </summary>
        internal void EncryptDecrypt()
        {
            lock (this)
            {
                string tempPosFile = m_posFileName + ".tmp";

                System.IO.Stream tempStream = m_table.DBase.StreamFactory.CreateFlatNumericPosStream(tempPosFile);
                StreamFactory.ExtractHeaderStream(tempStream).EnsureIntegrity(tempStream);

                m_posStream.Seek(0, System.IO.SeekOrigin.Begin);

                byte[] buffer = new byte[MAX_VALUES_TO_PROCESS];

                // IsEof compares position with length, so the loop ends after the last block is
                // copied, even though each Read may return fewer than 1024 bytes.
                while (!this.IsEof())
                {
                    int read = m_posStream.Read(buffer, 0, MAX_VALUES_TO_PROCESS);
                    tempStream.Write(buffer, 0, read);
                }

                StreamFactory.ExtractHeaderStream(tempStream).Commit();
                tempStream.Close();

                this.Close();
                string backupPos = m_posFileName + ".backup";
                if (System.IO.File.Exists(backupPos))
                {
                    System.IO.File.Delete(backupPos);
                }

                System.IO.File.Move(m_posFileName, backupPos);
                System.IO.File.Move(tempPosFile, m_posFileName);

                this.Open();
            }
        }

        /// <summary>
        /// Builds the positions and ids streams, lets each header stream check its data stream, and
        /// wraps each stream in a reader and a writer that share its position. The constructor and
        /// EncryptDecrypt both call this.
        /// </summary>
        public void Open()
        {
            m_posStream = m_table.DBase.StreamFactory.CreateFlatNumericPosStream(m_posFileName);
            m_posHeaderStream = StreamFactory.ExtractHeaderStream(m_posStream);
            m_posHeaderStream.EnsureIntegrity(m_posStream);

            m_posReader = new System.IO.BinaryReader(m_posStream);
            m_posWriter = new System.IO.BinaryWriter(m_posStream);

            m_idsStream = m_table.DBase.StreamFactory.CreateIdsStream(m_idsFileName);
            m_idsHeaderStream = StreamFactory.ExtractHeaderStream(m_idsStream);
            m_idsHeaderStream.EnsureIntegrity(m_idsStream);

            m_idsReader = new System.IO.BinaryReader(m_idsStream);
            m_idsWriter = new System.IO.BinaryWriter(m_idsStream);

            LANDETROLog.LogInfo("Create fixed value files {0} and {1}, count {2}", m_posFileName, m_idsFileName, this.Count);
        }

        /// <summary>
        /// Only the files are cut; values buffered by AddValue stay in memory.
        /// </summary>
        public void Truncate()
        {
            lock (this)
            {
                this.m_posStream.SetLength(0);
                this.m_idsStream.SetLength(0);
            }
        }
        /// <summary>
        /// Records the length a file had before this commit's appends. For an encrypted database
        /// the positions length is rounded up to the next multiple of 16, matching the block size
        /// Commit passes to CommitBlockFile; for example, 100 becomes 112, while 96 stays 96.
        /// </summary>
        private void WriteTransactionInfo(FlatFileType _type, TransactionLog _transactionLog)
        {
            try
            {
                // store the intial size of the file(s)
                TransactedFlatFilesInfo tffi = new TransactedFlatFilesInfo();

                tffi.fileID = m_columnID;
                tffi.fileType = _type;
                
                switch (_type)
                {
                    case (FlatFileType.Positions):
                        tffi.fileSizeBeforeTransaction = m_posStream.Length;
                        if (m_table.DBase.Metadata.Encrypted){
                            if (tffi.fileSizeBeforeTransaction % 16 > 0)
                            {
                                tffi.fileSizeBeforeTransaction = tffi.fileSizeBeforeTransaction - (tffi.fileSizeBeforeTransaction % 16) + 16;
                            }

                        }
                        break;
                    default:
                        tffi.fileSizeBeforeTransaction = m_idsStream.Length;
                        break;
                }

				// Log transaction
				_transactionLog.WriteTransactedFileInfo(tffi);
			}
            catch (Exception exc)
            {
                LANDETROLog.LogError("ERROR: unexpected error entering the transaction for {0}, error: {1}", _type, exc.Message);
                // The error is logged and rethrown, so Commit stops before any buffered values are
                // appended.
                throw exc;
            }
        }

        /// <summary>
        /// Order matters: sizes are logged before CommitValues appends, so they describe the files
        /// as they were before this transaction. The buffers are cleared and
        /// insertBufferStartPosition reset only afterwards, so the next AddValue recomputes its
        /// base index from the grown file.
        /// </summary>
        public void Commit(TransactionLog _transactionLog)
        {
            this.WriteTransactionInfo(FlatFileType.Positions, _transactionLog);
            this.WriteTransactionInfo(FlatFileType.Ids, _transactionLog);
            this.CommitValues();
            lock (this)
            {
                m_posStream.Flush();
                m_idsStream.Flush();

                // update the headers
                if (m_table.DBase.Metadata.Encrypted)
                {
                    m_posHeaderStream.CommitBlockFile(16);
                }
                else
                {
                    m_posHeaderStream.Commit();
                }
                m_idsHeaderStream.Commit();

            }
            this.valuesBuffer.Clear();
            this.valuesIDList.Clear();

            this.insertBufferStartPosition = -1;
        }

        public int Count
        {
            get
            {
                int ret;
                lock (this)
                {
                    // Each record is the value plus an 8-byte ids position; for example, 4-byte
                    // values and a 120-byte stream give 10 records.
                    ret = (int)(m_posStream.Length / (8 + sizeOfTheValueType));
                }
                return ret;
            }
        }



        #region internals
        public bool IsOpened()
        {
            // A file with an unsupported value size reports not opened even though its streams
            // exist.
            if (!this.isTypeSupported)
            {
                return false;
            }

            bool ret;
            lock (this)
            {
                ret = (null != m_posStream);
            }
            return ret;
        }

        public void Close()
        {
            lock(this)
            {
                // close the stream
                if (null != m_posStream)
                {
                    m_posStream.Close();
                    m_posStream = null;
                }

                if (null != m_idsStream)
                {
                    m_idsStream.Close();
                    m_idsStream = null;
                }
            }
        }

        /// <summary>
        /// Rewinds the positions stream so ReadValues starts at the first record; if the stream is
        /// closed, this only logs an error.
        /// </summary>
        public void InitRead()
        {
            if (null == m_posStream)
            {
                LANDETROLog.LogError("ERROR: stream is not created yet");
                return;
            }
            lock (this)
            {
                this.m_posStream.Seek(0, System.IO.SeekOrigin.Begin);
            }
        }

        public bool IsEof()
        {
            bool ret;
            lock (this)
            {
                ret = (this.m_posStream.Length == this.m_posStream.Position);
            }
            return ret;
       }
       #endregion

        /// <summary>
        /// Buffers one row under its value and returns the record index that value will get when
        /// CommitValues writes it; it writes nothing itself. For example, with 10 records on file,
        /// value A returns 10, then B returns 11, then A again returns 10 and adds the row to A's
        /// list. The prediction holds only if nothing else appends to the positions file before the
        /// commit.
        /// </summary>
        public uint AddValue(long id, byte[] val)
        {
            //cache the position where the insert must happen
            if (insertBufferStartPosition == -1)
            {
                lock (this)
                {
                    m_posStream.Seek(0, System.IO.SeekOrigin.End);
                    insertBufferStartPosition = (int)(m_posStream.Length / (8 + sizeOfTheValueType));
                }
            }
            List<long> idsList = null;
            InsertData insertData = null;
            int index = 0;

            if (valuesBuffer.ContainsKey(val))
            {
                index = valuesBuffer[val];
                insertData = valuesIDList[index];
                idsList = insertData.ids;
            }
            else
            {
                idsList = new List<long>();
                insertData = new InsertData(val, idsList);
                valuesIDList.Add(insertData);
                index = valuesIDList.Count - 1;
                this.valuesBuffer.Add(val, index);
            }

            idsList.Add(id);

            return (uint)(this.insertBufferStartPosition + index + 0);


        }

        /// <summary>
        /// Writes each buffered group through AddValue(ids, val) in list order, so the first group
        /// lands at insertBufferStartPosition. Commit clears the buffers afterwards.
        /// </summary>
        public void CommitValues()
        {
           
            for (int i = 0; i < valuesIDList.Count; i++)
            {
                this.AddValue(valuesIDList[i].ids, valuesIDList[i].data);
            }
            LANDETROLog.LogInfo("Commited {0} numeric values for column {1}", this.valuesIDList.Count, this.m_columnID);
        }

        /// <summary>
        /// Appends one record and returns its index. One id is stored inline as a negative row
        /// number less one (row 0 is -1); several ids are stored as a non-negative offset into the
        /// ids file.
        /// </summary>
        public uint AddValue(List<long> ids, byte[] val)
        {
            uint ret;
            lock (this)
            {
                m_posStream.Seek(0, System.IO.SeekOrigin.End);
                // Records are always appended at the end, so the returned index is the number of
                // records already present before this write.
                ret = (uint)(m_posStream.Length / (8 + sizeOfTheValueType));

                // Both forms divide the id by PseudoRowSize; for example, an id of 3 *
                // PseudoRowSize is stored inline as -4, which ReadIds turns back into row 3.
                // Offsets into the ids file come from Seek and are never negative, so the sign
                // alone tells the two forms apart.
                if (ids.Count == 1)
                {
                    // a single id, set this value to be a simple pointer of the position in the table file
                    this.WriteValue(-(ids[0]) / m_table.PseudoRowSize - 1, val);
                }
                else
                {
                    // several ids, write them to the ids file and set their position in the values file
                    this.WriteValue(this.WriteIds(ids), val);
                }
            }

            return ret;
        }

        /// <summary>
        /// Reads the value bytes of record index only; the ids position read along with them is
        /// discarded.
        /// </summary>
        public byte[] GetValue(uint index)
        {
            lock (this)
            {
                //move the positioner on the specified index
                this.m_posStream.Seek(index * (8 + sizeOfTheValueType), System.IO.SeekOrigin.Begin);

                long idsPos = 0;
                byte[] value = null;

                this.ReadValue(out idsPos, out value);

                return value;
            }
        }

        /// <summary>
        /// Resolves record index to its row numbers: either the inline single row or the list
        /// stored in the ids file.
        /// </summary>
        public List<long> GetIDs(uint index)
        {
            lock (this)
            {
                m_posStream.Seek(index * (8 + sizeOfTheValueType), System.IO.SeekOrigin.Begin);

                Int64 idsPos = 0;
                byte[] val = null;

                ReadValue(out idsPos, out val);

                List<Int64> ret = ReadIds(idsPos);
                return ret;
            }
        }

        /// <summary>
        /// Appends a count, then each row number (the id divided by PseudoRowSize), and returns the
        /// offset where the count starts. Rows below uint.MaxValue take four bytes. Larger rows
        /// write uint.MaxValue as a marker and then the excess as a uint, or a second marker and
        /// the full Int64 when the excess is also too large. For example, row uint.MaxValue + 5 is
        /// stored as marker, 5.
        /// </summary>
        public long WriteIds(List<long> ids)
        {
            // start a lock to ensure the ids file access is atomic for this thread
            lock (m_idsStream)
            {
                // move to the end of the stream
                long ret = m_idsStream.Seek(0, System.IO.SeekOrigin.End);

                // write how many ids we write
                m_idsWriter.Write(ids.Count);
                // write the ids

                foreach (Int64 i in ids)
                {
                    long id = i/m_table.PseudoRowSize;
                    if(id>=uint.MaxValue)
                    {
                        m_idsWriter.Write(uint.MaxValue);
                        if(id-uint.MaxValue>=uint.MaxValue)
                        {
                            m_idsWriter.Write(uint.MaxValue);
                            m_idsWriter.Write(id);
                        }
                        else
                        {
                            m_idsWriter.Write((uint)(id - uint.MaxValue));
                        }
                    }
                    else
                    {
                        m_idsWriter.Write((uint)id);
                    }
                }

                return ret;
            }
        }

        /// <summary>
        /// Decodes the layout WriteIds writes: a uint count, then one uint per row, where
        /// uint.MaxValue announces either an excess to add to uint.MaxValue or a second marker
        /// followed by a full Int64. Reading marker, 5 gives uint.MaxValue + 5. The lock on the ids
        /// stream is shared with WriteIds and ReadIdsArray, so seeks and reads are not interleaved.
        /// </summary>
        public List<Int64> ReadIds(Int64 idsPos)
        {
            // A negative position is an inline single row number written by AddValue, so its
            // negation less one is the row and the ids file is not read.
            if (idsPos < 0)
            {
                return new List<long>() { -idsPos - 1 };
            }
            lock (m_idsStream)
            {
                m_idsStream.Seek(idsPos, System.IO.SeekOrigin.Begin);

                uint count = m_idsReader.ReadUInt32();

                List<Int64> ret = new List<Int64>();
                long curr=0;
                for (int i = 0; i < count; i++)
                {
                    uint val = m_idsReader.ReadUInt32();
                    if (val == uint.MaxValue)
                    {
                        curr=m_idsReader.ReadUInt32();
                        if(curr==uint.MaxValue)
                        {
                            curr=m_idsReader.ReadInt64();
                        }
                        else
                        {
                            curr+=uint.MaxValue;
                        }
                    }
                    else
                    {
                        curr=val;
                    }
                    ret.Add(curr);
                }

                return ret;
            }
        }

        /// <summary>
        /// Uses the same decoding as ReadIds but fills an array sized from the stored count; the
        /// query's ids thread uses this form.
        /// </summary>
        public long[] ReadIdsArray(Int64 idsPos)
        {
            if (idsPos < 0)
            {
                return new long[] { -idsPos - 1 };
            }
            lock (m_idsStream)
            {
                m_idsStream.Seek(idsPos, System.IO.SeekOrigin.Begin);

                uint count = m_idsReader.ReadUInt32();

                long[] ret = new long[count];
                long curr=0;
                for (uint i = 0; i < count; i++)
                {
                    uint val = m_idsReader.ReadUInt32();
                    if (val == uint.MaxValue)
                    {
                        curr=m_idsReader.ReadUInt32();
                        if(curr==uint.MaxValue)
                        {
                            curr=m_idsReader.ReadInt64();
                        }
                        else
                        {
                            curr+=uint.MaxValue;
                        }
                    }
                    else
                    {
                        curr=val;
                    }
                    ret[i]=curr;
                }

                return ret;
            }
        }

        /// <summary>
        /// Writes at the current position, which callers set by seeking to the end. The value is
        /// written as is, so it must be exactly sizeOfTheValueType bytes long, or every later
        /// record offset shifts.
        /// </summary>
        public void WriteValue(long idsPos, byte[] value)
        {
            lock (this)
            {
                m_posWriter.Write(value);

                // write what ids to use
                m_posWriter.Write(idsPos);
            }
        }

        /// <summary>
        /// Reads one record at the current position without locking; callers seek and hold the
        /// instance lock first.
        /// </summary>
        public void ReadValue(out long idsPos, out byte[] value)
        {

            // read the value
            value = m_posReader.ReadBytes((int)sizeOfTheValueType);

            // read which ids to use
            idsPos = m_posReader.ReadInt64();
        }

        /// <summary>
        /// Reads up to MAX_VALUES_TO_PROCESS records from the current position in one block and
        /// splits them into values and ids positions. It returns null at the end of the file, which
        /// ends the query's read loop. For example, with 4-byte values each record is 12 bytes, so
        /// a full chunk is 12288 bytes, and 24 bytes left give two records.
        /// </summary>
        private List<ValueData> ReadValues()
        {
            int elementSize = 8 + sizeOfTheValueType;
            int num = MAX_VALUES_TO_PROCESS * elementSize;

            if (num + m_posStream.Position > m_posStream.Length)
            {
                num = (int)(m_posStream.Length - m_posStream.Position);
            }

            if (num <= 0)
            {
                return null;
            }
            int count = num / elementSize;


            List<ValueData> values = new List<ValueData>(count);
            byte[] rawValues = m_posReader.ReadBytes(num);

            if(null == rawValues)
            {
                LANDETROLog.LogError("Cannot read the remaining {0} entries, current pos {1}, length {2}", 
                    count, m_posStream.Position, m_posStream.Length);
                return null;
            }

            for (int c = 0; c < count; c++)
            {
                ValueData value = new ValueData();

                value.Data = new byte[sizeOfTheValueType];
                Buffer.BlockCopy(rawValues, c * elementSize, value.Data, 0, ((int)sizeOfTheValueType));
                value.IdsPos = BitConverter.ToInt64(rawValues, c * elementSize + sizeOfTheValueType);

                values.Add(value);
            }

            return values;
        }

        /// <summary>
        /// One record as read for a query: the value bytes and where its rows are found.
        /// </summary>
        class ValueData
        {
            public Int64 IdsPos;
            public byte[] Data;
        }

        /// <summary>
        /// Fills resultBitField with a producer-consumer scan. This thread rewinds and reads chunks
        /// into m_dataQueue, sleeping while MAX_VALUES_IN_QUEUE chunks are waiting. One worker per
        /// processor tests the values and files the ids position of each match in m_idsBufferQueue,
        /// and the ids thread turns batches of positions into row bits. The instance lock is held
        /// throughout, so inserts and reads on this file that take it wait until the query ends.
        /// </summary>
        internal bool GetConditionBitFieldForFlatColumn(FilterColumnData filterColumnData, TypeCode crtTypeCode,
            ref BitFieldEx resultBitField, DQueryProgressNode progress)
        {
            try
            {
                lock (this)
                {
                    System.Diagnostics.Stopwatch st = System.Diagnostics.Stopwatch.StartNew();

                    InitRead();
                    m_filterColumnData = filterColumnData;
                    m_crtTypeCode = crtTypeCode;
                    m_bitField = resultBitField;

                    m_idsProcessed = 0;
                    m_progress = progress;

                    m_comparer = new DLib.Common.ByteArrayComparer();


                    m_dataQueue.Clear();
                    ResetCounters();
                    // create threads objects
                    this.m_runThreads = true;
                    List<Thread> threadList = new List<Thread>();
                    for (int c = 0; c < Environment.ProcessorCount; c++)
                    {

                        Thread tr = new Thread(new ThreadStart(this.ProcessingThread));
                        tr.Name = string.Format("Flat file search thread #{0}", c);
                        tr.Start();
                        threadList.Add(tr);
                    }

                    this.m_idsBufferQueue.Clear();
                    this.m_runIDThread = true;
                    Thread idsThread = new Thread(new ThreadStart(this.ReadIDsThread));
                    idsThread.Start();

                    // p counts the records read so far; p / progressmax gives the fraction
                    // reported to the progress node.
                    int p = 0;
                    List<ValueData> values = null;
                    double progressmax = Count;
                    while ((values = ReadValues()) != null)
                    {
                        p += values.Count;
                        
                        lock (this.m_dataQueue)
                        {
                            this.m_dataQueue.Enqueue(values);
                            values = null;
                        }

                        if (null == values)
                        {
                            bool mustSleep;

                            do
                            {
                                lock (this.m_dataQueue)
                                {
                                    mustSleep = this.m_dataQueue.Count >= MAX_VALUES_IN_QUEUE;
                                }

                                if (mustSleep)
                                {
                                    Thread.Sleep(SLEEP_TIME);
                                }
                            } while (mustSleep);
                        }
                        if (p % 1000000 == 0)
                        {
                            LANDETROLog.LogInfo("Processed {0} values, queue length is {1}", 
                                p, m_dataQueue.Count);
                        }
                        if(progressmax>0)
                        {
                            this.m_progress.SetProgress(p/progressmax,"");    
                        }
                        LANDETROLog.LogInfo("Process {0}, {1}/{2}",this.m_progress.GetProgress(),p,progressmax);

                    }

                    // Waits until the workers have taken every chunk; a chunk still being
                    // evaluated is covered by the Join below.
                    while (m_dataQueue.Count > 0)
                    {
                        Thread.Sleep(SLEEP_TIME);
                    }

                    // Workers are joined before the ids thread is told to stop, so every matching
                    // position is in m_idsBufferQueue before that thread makes its final pass.
                    m_runThreads = false;
                    foreach (Thread th in threadList)
                    {
                        th.Join();
                    }
                    m_runIDThread = false;
                    LANDETROLog.LogInfo("Waiting for the id thread to finish");
                    idsThread.Join();
                    st.Stop();

                    LANDETROLog.LogInfo("Query took {0} - {1}, matches: {2}, matched rows: {3}, values processed {4}, column id {5}, numValues {6}, stream len {7}", 
                        st.ElapsedMilliseconds, st.Elapsed.TotalSeconds, matches, idsCounter, valuesProcessed, this.m_columnID, p, m_posStream.Length);
                    
                    return true;
                }
            }
            catch (ThreadAbortException)
            {
                this.m_runThreads = false;
                LANDETROLog.LogInfo("Flat numeric column condition evaluation threads signaled to stop.");
            }
            finally
            {
                // an error or an abort ends the worker and ids threads too
                this.m_runThreads = false;
                this.m_runIDThread = false;
            }
            // Reached after a ThreadAbortException is caught; other exceptions leave through the
            // finally block to the caller.
            return true;
        }


        /// <summary>
        /// Worker loop: takes one chunk at a time, evaluates each value against the filter's value
        /// or value list using the column's type code, and records the ids position of every match.
        /// The counters use Interlocked because several workers update them. The loop sleeps when
        /// the queue is empty and exits once m_runThreads is cleared.
        /// </summary>
        internal void ProcessingThread()
        {
            List<ValueData> crtBuffer;
            List<long[]> idsList = new List<long[]>();

            while (this.m_runThreads)
            {
                idsList.Clear();
                lock (this.m_dataQueue)
                {
                    if (this.m_dataQueue.Count > 0)
                    {
                        crtBuffer = this.m_dataQueue.Dequeue();
                    }
                    else
                    {
                        crtBuffer = null;
                    }
                }
                if (null != crtBuffer)
                {
                    foreach (ValueData vd in crtBuffer)
                    {
                        Interlocked.Increment(ref valuesProcessed);
                       
                        if (Utils.EvaluateCondition(this.m_filterColumnData.m_val, this.m_filterColumnData.m_valList,
                            vd.Data,
                            this.m_filterColumnData.m_fieldOperator,
                            m_crtTypeCode, m_comparer))
                        {
                            Interlocked.Increment(ref matches);

                            // value verifies the condition, add the ids to the result
                            lock (this.m_idsBufferQueue)
                            {
                                // The buffer is keyed by position, so a position seen twice is
                                // logged and kept once; Add would otherwise throw on the duplicate
                                // key.
                                if (this.m_idsBufferQueue.ContainsKey(vd.IdsPos))
                                {
                                    LANDETROLog.LogError("Found duplicate - {0} matches so far, last value {1}, on pos {2}",
                                        matches, ByteConverter.ToDateTime(vd.Data).ToString("HH:mm:ss ff"), vd.IdsPos);
                                }
                                else
                                {
                                    this.m_idsBufferQueue.Add(vd.IdsPos, 0);
                                }
                            }

                        }
                    }
                }
                else
                {
                    Thread.Sleep(SLEEP_TIME);
                }

            }
        }

        /// <summary>
        /// Matching ids positions waiting to be resolved, sorted ascending; workers add to it under
        /// its lock and the ids thread drains it.
        /// </summary>
        SortedList<Int64, Int64> m_idsBufferQueue = new SortedList<Int64, Int64>();

        /// <summary>
        /// Drains the buffer only when it holds MAX_IDS_TO_PROCESS or more positions, and resolves
        /// each batch outside the lock, so workers are not held up while the ids file is read.
        /// After m_runIDThread is cleared, it adds the keys still buffered and resolves the list,
        /// which catches a final batch smaller than the threshold.
        /// </summary>
        private void ReadIDsThread()
        {
            LANDETROLog.LogInfo("IDS read thread started");
            List<Int64> idList = new List<Int64>();
            bool hasID;
            do
            {

                idList.Clear();
                lock (this.m_idsBufferQueue)
                {
                    if (this.m_idsBufferQueue.Count > 0 && this.m_idsBufferQueue.Count >= MAX_IDS_TO_PROCESS)
                    {
                        for (int k = 0; k < m_idsBufferQueue.Keys.Count; k++)
                        {
                            idList.Add(m_idsBufferQueue.Keys[k]);
                        }
                        m_idsBufferQueue.Clear();
                    }
                }

                if (idList.Count == 0)
                {
                    Thread.Sleep(SLEEP_TIME);
                }
                else
                {
                    ReadIdsFromList(idList);

                }
            } while (this.m_runIDThread);

            // Read without the lock because the workers have already been joined when the loop
            // ends.
            for (int k = 0; k < m_idsBufferQueue.Keys.Count; k++)
            {
                idList.Add(m_idsBufferQueue.Keys[k]);
            }
            ReadIdsFromList(idList);
            LANDETROLog.LogInfo("ID read thread ended");

        }

        /// <summary>
        /// Reads all the row lists first, then sets each row's bit to the opposite of the filter's
        /// negation flag while holding the bitfield lock. For example, without negation, a position
        /// holding rows 4 and 9 sets bits 4 and 9 to true.
        /// </summary>
        private void ReadIdsFromList(List<Int64> idsPosList)
        {
            List<long[]> ids = new List<long[]>();
            for (int i = 0; i < idsPosList.Count; i++)
            {
                ids.Add(this.ReadIdsArray(idsPosList[i]));
            }
            // add the ids to the result
            lock (this.m_bitField)
            {
                foreach (long[] lid in ids)
                {
                    foreach (long id in lid)
                    {
                        idsCounter++;
                        m_bitField.Set(id, !this.m_filterColumnData.m_negation);
                    }
                    m_idsProcessed += lid.Length;
                }
            }

            LANDETROLog.LogInfo("Processed {0} matched ids, total id counter {1}", ids.Count, idsCounter);
        }

        /// <summary>
        /// Diagnostic counts reported in the query log; ResetCounters zeroes them at the start of
        /// each query.
        /// </summary>
        int matches = 0;
        int idsCounter = 0;
        int valuesProcessed = 0;
        private void ResetCounters()
        {
            matches = 0;
            idsCounter = 0;
            valuesProcessed = 0;
        }


        /// <summary>
        /// One distinct buffered value and the rows waiting to be written with it. The ids list is
        /// the same object AddValue holds, so later AddValue calls append to it in place.
        /// </summary>
        internal class InsertData
        {
            public byte[] data;
            public List<long> ids;
            public InsertData(byte[] _data, List<long> _list)
            {
                this.data = _data;
                this.ids = _list;
            }
        }


    }

}
