/*
 * Stores a table's rows in files whose names start with DataPath + name + "_". The "prows.dat"
 * file holds one fixed-size record per row, "dyn.dat" holds per-row lists for dynamic columns, and
 * a values file is read through CompactValuesFile. Init must run before the other operations: it
 * opens the files and replays every stored value into one DColumn per column listed in Info.
 * Insert gives each row an Id equal to its byte offset in the record file, stores column values on
 * parallel threads and then appends the records. Reads turn Ids back into records and records into
 * values, one column at a time. Most public methods lock the instance and log exceptions instead
 * of throwing them.
 */
using System;
using System.Collections.Generic;
using DLib.v2;
using System.Threading;
using System.IO;
using System.Diagnostics;
using System.Globalization;

namespace DLib
{
    public class DTable
    {
        /// <summary>
        /// Argument bundle passed to each StoreColumnValue thread. rows and pRows are parallel
        /// lists of the same length, and colIndex is a fixed column number or -1 for the dynamic
        /// values.
        /// </summary>
        private struct StoreColumnValueTP
        {
            public List<DRow> rows;
            public List<PseudoRow> pRows;
            public int colIndex;
        }

        #region Fields
        /// <summary>
        /// Row data file for fixed column lengths
        /// Contains only position in columns data file and records are PseudoRowSize long
        /// </summary>
        FileStream m_prowsFile;
        /// <summary>
        /// The writer and the reader share m_prowsFile and its position, so each read or write
        /// starts wherever the last seek or operation left the stream.
        /// </summary>
        BinaryWriter m_prowsWriter;
        BinaryReader m_prowsReader;
        /// <summary>
        /// Row data file for dynamical column ids
        /// </summary>
        FileStream m_dynFile;
        BinaryWriter m_dynWriter;
        BinaryReader m_dynReader;

        /// <summary>
        /// Column index files
        /// </summary>
        List<DColumn> m_columns;
        /// <summary>
        /// Opened in Init and read from start to end there to rebuild the column contents; also
        /// exposed through ValFile.
        /// </summary>
        CompactValuesFile m_valuesFile;

        string m_name;
        /// <summary>
        /// path = DB_NAME/Tables/Table_
        /// </summary>
        string m_path;
        DBase m_dBase;
        DTableInfo m_tableInfo = null;
        /// <summary>
        /// Cached row count, used only when the database is read-only; -1 means it has not been
        /// computed yet.
        /// </summary>
        long m_rowCount = -1;
        /// <summary>
        /// Set by StoreColumnValue threads and read by Insert after they are joined; declared
        /// volatile since other threads write it.
        /// </summary>
        volatile bool m_storeFailed;
        #endregion

        #region Init
        /// <summary>
        /// Only records the name, database and path; no file is opened until Init. The path is a
        /// plain concatenation, so DataPath "data/" and name "T" give files such as
        /// "data/T_prows.dat".
        /// </summary>
        internal DTable(string name, DBase dBase)
        {
            try
            {
                m_name = name;
                m_dBase = dBase;
                m_path = dBase.DataPath + name + "_";
                LANDETROLog.LogInfo("Table class constructed for {0}, {1}", name, dBase.DataPath);
            }
            catch (Exception ex)
            {
                LANDETROLog.LogException(ex);
            }
            
        }

        internal void Init()
        {
            try
            {
                Stopwatch sw = new Stopwatch();
                LANDETROLog.LogInfo("Initializing table {0} ...", m_name);
                sw.Start();
                lock (this)
                {

                    m_prowsFile = new FileStream(m_path + "prows.dat",
                        FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                    m_prowsWriter = new BinaryWriter(m_prowsFile);
                    m_prowsReader = new BinaryReader(m_prowsFile);
                    // In read-only mode the row count is cached right after the record file opens,
                    // since Insert writes nothing in that mode.
                    if (DBase.ReadOnly)
                        GetRowCount();

                    m_dynFile = new FileStream(m_path + "dyn.dat",
                        FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                    m_dynWriter = new BinaryWriter(m_dynFile);
                    m_dynReader = new BinaryReader(m_dynFile);

                    m_valuesFile = new CompactValuesFile(m_path + "values.dat");
                    m_valuesFile.Open();

                    // DColumns are numbered from 0 in Info's order, so a column number read from
                    // the values file indexes this list directly.
                    m_columns = new List<DColumn>();
                    for (int i = 0; i < Info.Columns.Count; i++)
                    {
                        m_columns.Add(new DColumn((ushort)i, this));
                    }

                    LANDETROLog.LogInfo("Reading column values ...");
                    uint cnt = 0;
                    m_valuesFile.InitRead();
                    // Each stored entry yields a column number, a position and the value bytes,
                    // and is handed to that column in the order the file holds them.
                    while (!m_valuesFile.IsEof())
                    {
                        short colNo = 0;
                        uint pos = 0;
                        byte[] value = null;
                        m_valuesFile.ReadVal(ref colNo, ref pos, ref value);
                        m_columns[colNo].Init_AddValue(pos, value);
                        cnt++;
                    }
                    LANDETROLog.LogInfo("Readed {0} values ...", cnt);
                }
                LANDETROLog.LogInfo("Table {0} initalization took {1} milliseconds.", m_name, sw.ElapsedMilliseconds);
            }
            catch (Exception ex)
            {
                LANDETROLog.LogException(ex);
            }
        }

        internal void ShutDown()
        {
            try
            {
                Stopwatch sw = new Stopwatch();
                LANDETROLog.LogInfo("Shuting down table {0} ...", m_name);
                sw.Start();
                // Closing under the lock keeps it from happening in the middle of a read or an
                // Insert, which hold the same lock.
                lock (this)
                {
                    m_prowsFile.Close();
                    m_dynFile.Close();
                }
                sw.Stop();
                LANDETROLog.LogInfo("Table {0} shut down took {1} milliseconds.", m_name, sw.ElapsedMilliseconds);
            }
            catch (Exception ex)
            {
                LANDETROLog.LogException(ex);
            }
        }
        #endregion

        #region Row metod
        /// <summary>
        /// Returns null in read-only mode or on error. The new row is bound to this table but
        /// nothing is stored until it is passed to Insert.
        /// </summary>
        public DRow NewRow()
        {
            try
            {
                if (DBase.ReadOnly)
                {
                    LANDETROLog.LogInfo("Operation not performed because db is readonly.");
                    return null;
                }
                return new DRow(this);
            }
            catch (Exception ex)
            {
                LANDETROLog.LogException(ex);
                return null;
            }
        }

        /// <summary>
        /// Adds a DColumn for every column that Info has gained beyond m_columns, then asks the
        /// database to save changed metadata. The list only grows.
        /// </summary>
        private void UpdateColumns()
        {
            try
            {
                LANDETROLog.LogInfo("Updating columns");
                // When called from Insert, which already holds this lock, the same thread
                // re-enters it, which Monitor locks allow.
                lock (this)
                {
                    if (Info.Columns.Count > m_columns.Count)
                    {
                        for (int i = m_columns.Count; i < Info.Columns.Count; i++)
                        {
                            m_columns.Add(new DColumn((ushort)i, this));
                        }
                    }
                    
                    DBase.SaveMetaIfChanged();
                }
            }
            catch (Exception ex)
            {
                LANDETROLog.LogException(ex);
            }
        }

        /// <summary>
        /// Overwrites one column's metadata. The name is stored lower-cased with the invariant
        /// culture, so "UserName" becomes "username". An out-of-range colNo throws on the first
        /// assignment, so nothing is changed and the exception is logged.
        /// </summary>
        internal void SetColParams(ushort colNo, string colName, bool isFlat, TypeCode type, bool isIndexed)
        {
            try
            {
                if (DBase.ReadOnly)
                {
                    LANDETROLog.LogInfo("Operation not performed because db is readonly.");
                    return;
                }
                lock (this)
                {
                    Info.Columns[colNo].Name = colName.ToLower(CultureInfo.InvariantCulture);
                    Info.Columns[colNo].IsFlat = isFlat;
                    Info.Columns[colNo].Type = type;
                    Info.Columns[colNo].IsIndexed = isIndexed;
                    DBase.SaveMetaIfChanged();
                }
            }
            catch (Exception ex)
            {
                LANDETROLog.LogException(ex);
            }
        }

        /// <summary>
        /// Insert single or multiple rows and return PseuedoRows with the data
        /// </summary>
        /// <param name="rows"></param>
        /// <returns>PseudoRows that correspond to rows</returns>
        public List<PseudoRow> Insert(List<DRow> rows)
        {
            // On a logged exception the method returns whatever pRows holds: null before the list
            // is built or when storing values failed, otherwise the list as built so far.
            // Read-only mode returns an empty list instead.
            List<PseudoRow> pRows = null;
            if (DBase.ReadOnly)
            {
                LANDETROLog.LogInfo("Operation not performed because db is readonly.");
                return new List<PseudoRow>();
            }
            try
            {
                LANDETROLog.LogInfo("Inserting rows in table {0}", m_name);
                lock (this)
                {
                    // Columns added to Info since Init get a DColumn here, before any value is
                    // stored in them.
                    UpdateColumns();
                    pRows = new List<PseudoRow>(rows.Count);
                    for (int i = 0; i < rows.Count; i++)
                    {
                        pRows.Add(new PseudoRow(this));
                    }

                    LANDETROLog.LogInfo("Rows allocated, allocating ids");

                    /// this code allocates space for new rows
                    m_prowsFile.Seek(0, SeekOrigin.End);
                    long pos = (long)m_prowsFile.Position;
                    for (int i = 0; i < pRows.Count; i++)
                    {
                        pRows[i].Id = pos;
                        rows[i].Id = pos;
                        pos += PseudoRowSize;
                    }
                    LANDETROLog.LogInfo("Ids allocated, storing values");

                    /// Store the Index values in columns index files
                    List<Thread> threads = new List<Thread>();
                    // Starts one thread per fixed column and stores each column's values in
                    // parallel. Each thread writes only its own ColValNo slot, so threads do not
                    // share output. The thread of colIndex -1 stores the dynamic values.
                    m_storeFailed = false;
                    for (int i = -1; i < NumFixedCols; i++)
                    {
                        StoreColumnValueTP tp;
                        tp.pRows = pRows;
                        tp.rows = rows;
                        tp.colIndex = i;
                        Thread thr = new Thread(new ParameterizedThreadStart(StoreColumnValue));
                        thr.Start(tp);
                        threads.Add(thr);
                    }
                    // Every thread is joined before results are checked, so all ColValNo slots and
                    // dynamic entries are filled before any record is written.
                    foreach (Thread thr in threads)
                        thr.Join();
                    // AddValue reports a failure as uint.MaxValue: no row is written then.
                    foreach (PseudoRow pRow in pRows)
                        m_storeFailed |= Array.IndexOf(pRow.ColValNo, uint.MaxValue) >= 0 || pRow.DynColValNo.ContainsValue(uint.MaxValue);
                    // The IOException is caught below and logged, so Insert returns null and
                    // nothing is appended to the record or dynamic files.
                    if (m_storeFailed)
                    {
                        pRows = null;
                        throw new IOException("Storing column values failed for table " + m_name);
                    }

                    LANDETROLog.LogInfo("Flushing after insert for table {0}", m_name);
                    // The values file and each column are flushed before the records that refer to
                    // their value numbers are written.
                    m_valuesFile.Flush();
                    foreach (DColumn dc in Columns)
                        dc.Flush();

                    LANDETROLog.LogInfo("Values stored, storing prows");

                    /// Store the fixed PseudoRows data in fixed column file
                    for (int r = 0; r < pRows.Count; r++)
                    {
                        PseudoRow pRow = pRows[r];
                        for (int i = 0; i < pRows[r].ColValNo.Length; i++)
                        {
                            m_prowsWriter.Write(pRow.ColValNo[i]);
                        }
                        // A row with dynamic values gets a block appended to the dynamic file: an
                        // int count, then a short column key and a uint value number for each
                        // entry. VarColPos records where the block starts, and GetPseudoRowsByIds
                        // reads a block only when VarColPos is not negative.
                        if (pRow.DynColValNo.Count > 0)
                        {
                            // Length is read before the seek, and both point at the end, so the
                            // saved position is where the count is written.
                            pRow.VarColPos = m_dynFile.Length;
                            m_dynFile.Seek(0, SeekOrigin.End);
                            m_dynWriter.Write((int)pRow.DynColValNo.Count);
                            foreach (short key in pRow.DynColValNo.Keys)
                            {
                                m_dynWriter.Write(key);
                                m_dynWriter.Write(pRow.DynColValNo[key]);
                            }

                        }
                        m_prowsWriter.Write(pRow.VarColPos);
                    }
                    m_prowsFile.Flush();
                    m_dynFile.Flush();
                    LANDETROLog.LogInfo("Flush completed for table {0}", m_name);
                }

            }
            catch (Exception ex)
            {
                LANDETROLog.LogException(ex);
            }
            return pRows;
        }

        /// <summary>
        /// Thread body for Insert: stores one column's value for every row and records the returned
        /// value number. Exceptions are logged on this thread and stop Insert before it writes the
        /// row records.
        /// </summary>
        private void StoreColumnValue(object obj)
        {
            try
            {
                StoreColumnValueTP tp = (StoreColumnValueTP)obj;
                for (int r = 0; r < tp.rows.Count; r++)
                {
                    PseudoRow pRow = tp.pRows[r];
                    DRow row = tp.rows[r];
                    // A fixed-column thread writes only pRow.ColValNo[colIndex]. The -1 thread
                    // writes only DynColValNo entries, keyed by the dynamic column number, which
                    // also indexes m_columns.
                    if (tp.colIndex >= 0)
                    {
                        pRow.ColValNo[tp.colIndex] = m_columns[tp.colIndex].AddValue(row.Values[tp.colIndex]);
                    }
                    else
                    {
                        foreach (short key in row.DynValues.Keys)
                            pRow.DynColValNo[key] = m_columns[key].AddValue(row.DynValues[key]);
                    }
                }
            }
            catch (Exception ex)
            {
                LANDETROLog.LogException(ex);
                m_storeFailed = true;
            }

        }
        #endregion

        #region Get rows
        /// <summary>
        /// Get pseudo Row using its unique Id match to storage that was created at time of insert
        ///   This returns only fixed column data.
        /// Id is used to determine direct position in the pseudo row data storage for each row, this
        /// is done so that we dont have to read all the pseudo rows that come before the desired row.
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        public List<PseudoRow> GetPseudoRowsByIds(List<long> ids)
        {
            List<PseudoRow> pRows = null;
            // testPosition holds where the stream will be after the previous record, so
            // consecutive Ids skip the seek. For Ids 0, 20 and 40 with 20-byte records, only the
            // first Id seeks.
            long testPosition = -1;
            try
            {
                lock (this)
                {
                    pRows = new List<PseudoRow>(ids.Count);
                    testPosition = -1;
                    LANDETROLog.LogInfo("Fetching pseudo rows for table {0}, for {1} ids", this.Name, ids.Count);
                    foreach (long id in ids)
                    {
                        PseudoRow pRow = new PseudoRow(this);
                        pRow.Id = id;
                        if (-1 == testPosition)
                        {
                            m_prowsFile.Seek(id, SeekOrigin.Begin);
                            testPosition = id + PseudoRowSize;
                        }
                        else
                        {
                            if (id != testPosition)
                                m_prowsFile.Seek(id, SeekOrigin.Begin);
                            testPosition = id + PseudoRowSize;
                        }

                        for (int i = 0; i < NumFixedCols; i++)
                        {
                            pRow.ColValNo[i] = m_prowsReader.ReadUInt32();
                        }
                        pRow.VarColPos = m_prowsReader.ReadInt64();
                        // The dynamic file is a separate stream, so reading a block here does not
                        // move the record-file position that testPosition tracks.
                        if (pRow.VarColPos >= 0)
                        {
                            m_dynFile.Seek(pRow.VarColPos, SeekOrigin.Begin);
                            Int32 colCount = m_dynReader.ReadInt32();
                            for (int i = 0; i < colCount; i++)
                            {
                                short ckey = m_dynReader.ReadInt16();
                                UInt32 index = m_dynReader.ReadUInt32();
                                pRow.DynColValNo[ckey] = index;
                            }
                        }
                        pRows.Add(pRow);
                    }
                }
            }
            catch (Exception ex)
            {
                LANDETROLog.LogException(ex);
            }
            return pRows;
        }

        /// <summary>
        /// Get pseudo rows matching the data row, these rows only contain the index value of column data files, 
        ///   that is why datarows are returned.
        /// </summary>
        /// <param name="pRows"></param>
        /// <returns></returns>
        public List<DRow> GetRows(List<PseudoRow> pRows)
        {
            List<DRow> rows = null;
            try
            {
                lock (this)
                {
                    LANDETROLog.LogInfo("Fetching rows for {0} pseudo rows", pRows.Count);

                    rows = new List<DRow>(pRows.Count);
                    /// Create dummy rows from pseudo rows
                    for (int i = 0; i < pRows.Count; i++)
                    {
                        DRow row = new DRow(this);
                        row.Id = pRows[i].Id;
                        rows.Add(row);
                    }

                    /// For each column try to fetch values
                    for (int col = 0; col < m_columns.Count; col++)
                    {
                        List<uint> indexs = new List<uint>();
                        for (int r = 0; r < pRows.Count; r++)
                        {
                            // Column numbers below NumFixedCols are fixed slots; higher numbers
                            // are looked up as dynamic keys.
                            if (col < NumFixedCols)
                                indexs.Add(pRows[r].ColValNo[(ushort)col]);
                            else
                            {
                                if (pRows[r].DynColValNo.ContainsKey((short)col))
                                    indexs.Add(pRows[r].DynColValNo[(short)col]);
                            }
                        }
                        List<byte[]> vals = m_columns[col].GetValues(indexs);

                        // Set found values in the rows
                        int v = 0;
                        for (int r = 0; r < pRows.Count; r++)
                        {
                            DRow row = rows[r];
                            if (col < NumFixedCols)
                            {
                                row.Values[col] = vals[v];
                                v++;
                            }
                            else if (pRows[r].DynColValNo.ContainsKey((short)col))
                            {
                                row.DynValues[(short)col] = vals[v];
                                v++;

                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LANDETROLog.LogException(ex);
            }
            return rows;
        }
        #endregion

        #region Increaments
        /// <summary>
        /// One uint per fixed column plus the 8-byte VarColPos; for example, 5 fixed columns give
        /// 5*4+8 = 28 bytes.
        /// </summary>
        internal int PseudoRowSize
        {
            get
            {
                return NumFixedCols * 4 + 8;
            }
        }
        public long RowCount
        {
            get
            {
                return GetRowCount();
            }
        }

        /// <summary>
        /// The row count is the file length divided by the record size, so 280 bytes of 28-byte
        /// records is 10 rows. In read-only mode the first result is cached and reused.
        /// </summary>
        private long GetRowCount()
        {
            if (DBase.ReadOnly)
            {
                if (-1 == m_rowCount)
                    m_rowCount = ((long)m_prowsFile.Length) / (long)PseudoRowSize;
                return m_rowCount;
                
            }
                return ((long)m_prowsFile.Length) / (long)PseudoRowSize;
        }


        /// <summary>
        /// first and last are inclusive row numbers, clamped to 0 and RowCount-1, and each number
        /// is turned into a byte offset. With 20-byte records and 10 rows, GetRowIds(-5, 2) gives
        /// 0, 20 and 40. If first is past the clamped last the list is empty. This method takes no
        /// lock.
        /// </summary>
        public List<long> GetRowIds(long first, long last)
        {
            List<long> ids = null;
            try
            {
                LANDETROLog.LogInfo("Fetching rows from {0} to {1}", first, last);
                ids = new List<long>();
                for (long i = (long)Math.Max(0, first); i <= (long)Math.Min(last, RowCount - 1); i++)
                {
                    ids.Add(i * (long)PseudoRowSize);
                }
            }
            catch (Exception ex)
            {
                LANDETROLog.LogException(ex);
            }
            return ids;
        }

        public List<long> GetSortedRowIds(long first, long last, int colId)
        { 
            List<long> ids = null;
            try
            {
                ids = new List<long>();
            }
            catch (Exception ex)
            {
                LANDETROLog.LogException(ex);
            }
            return ids;
        }
        /// <summary>
        /// Gets rows (pseudo rows) that comply to given keys for specified column (id).
        /// </summary>
        /// <param name="keys">Column values that resulting rows have to comply to</param>
        /// <param name="first"> First resulting row in the result set </param>
        /// <param name="last"> Last resulting row int the result set </param>
        /// <param name="colId"></param>
        /// <returns></returns>
        public List<long> GetRowIdsForKeys(List<int> keys, long first, long last, int colId)
        { 
            List<long> ids = null;
            try
            {
                ids = new List<long>();

            }
            catch (Exception ex)
            {
                LANDETROLog.LogException(ex);
            }
            return ids;
        }

        /// <summary>
        /// Chains three steps: row numbers to byte Ids, Ids to records, and records to values. Each
        /// step locks on its own, so rows inserted after the Ids are computed are not included.
        /// </summary>
        public List<DRow> GetRows(long first, long last)
        {
            List<DRow> rows = null;
            try
            {
                List<long> ids = GetRowIds(first, last);
                List<PseudoRow> pRows = GetPseudoRowsByIds(ids);
                rows = GetRows(pRows);
            }
            catch (Exception ex)
            {
                LANDETROLog.LogException(ex);
            }
            return rows;
        }

        public List<DRow> GetSortedRows(long first, long last, int sDim)
        {
            List<DRow> rows = null;
            try
            {
                List<long> ids = GetSortedRowIds(first, last, sDim);
                List<PseudoRow> pRows = GetPseudoRowsByIds(ids);
                rows = GetRows(pRows);
            }
            catch (Exception ex)
            {
                LANDETROLog.LogException(ex);
            }
            return rows;
        }
        #endregion

        #region Properties
        public List<DColumn> Columns
        {
            get
            {
                return m_columns;
            }
            set
            {
                m_columns = value;
            }
        }

        public DBase DBase
        {
            get
            {
                return m_dBase;
            }
        }
        internal string Path
        {
            get
            {
                return m_path;
            }
        }

        public string Name
        {
            get
            {
                return m_name;
            }
        }
        public int NumFixedCols
        {
            get
            {
                return Info.NumFixedCols;
            }
        }
        internal CompactValuesFile ValFile
        {
            get
            {
                return m_valuesFile;
            }
        }
        /// <summary>
        /// Found on first use by matching this table's name against the database metadata, then
        /// cached. If no entry matches, null is returned and the search runs again on the next
        /// call.
        /// </summary>
        public DTableInfo Info
        {
            get
            {
                if (m_tableInfo == null)
                {
                    for (int i = 0; i < DBase.Metadata.TablesInfo.Count; i++)
                    {
                        if (Name == DBase.Metadata.TablesInfo[i].Name)
                        {
                            m_tableInfo = DBase.Metadata.TablesInfo[i];
                            break;
                        }
                    }
                }
                return m_tableInfo;
            }
        }
        #endregion
    }
}
