/*
 * Stores one table on disk and serves inserts, range reads and cached queries over it. The files
 * are a fixed-width pseudo-row file, a side file for dynamic columns, per-column value stores, a
 * shared values file and an index that maps keys to rows. Init must run before any other member:
 * it replays the transaction log, repairs files left by an interrupted insert, opens every stream
 * and column, and reloads cached queries; ShutDown closes them again. Insert turns DRows into
 * pseudo rows whose slots hold value keys returned by the columns, writes them in a logged
 * sequence of commits, then adds (column, value key) pairs to the index. Reads go the other way:
 * row ids, which are byte offsets into the pseudo-row file, become pseudo rows, and each column
 * resolves their keys back to values. Queries are stored both by ID and by equivalence, so
 * matching requests share one cached result; deleting data flags rows in a virtual column and
 * drops every cached query.
 */
using System;
using System.Collections.Generic;
using System.IO;

using DLib.Common;
using DLib.v2.Storage;
using DLib.v2.Filter;

using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Xml.Serialization;
using selmcrmi;
using System.Threading;
using System.Globalization;
using System.Linq;
using CmdLineCommon;
using System.Runtime.Remoting.Lifetime;
using System.Security.Permissions;

namespace DLib.v2
{
	/// <summary>
	/// A MarshalByRefObject, so remote callers get a proxy to this one instance. Structural changes
	/// lock the instance itself. Stream reads and writes lock m_prowsStream, because each stream's
	/// reader and writer share one position. Query maps are guarded by locking m_queriesByGUID.
	/// </summary>
	public class DTable : MarshalByRefObject
	{
		#region Fields
		/// <summary>
		/// Pseudo-row file. Each record is NumFixedCols uint keys followed by a long offset into
		/// the dyn file, and a record's byte offset serves as its row id.
		/// </summary>
		private Stream m_prowsStream;
		/// <summary>
		/// Header view of the pseudo-row stream; Commit on it marks a completed write, and Init
		/// checks its integrity before use.
		/// </summary>
		private HeaderStream m_prowsHeaderStream;
		private BinaryWriter m_prowsWriter;
		private BinaryReader m_prowsReader;
		/// <summary>
		/// Dynamic-column file. Each entry is an int count followed by that many (short column
		/// number, uint value key) pairs, and pseudo rows point to entries by byte offset.
		/// </summary>
		private Stream m_dynStream;
		private HeaderStream m_dynHeaderStream;
		private BinaryWriter m_dynWriter;
		private BinaryReader m_dynReader;
		/// <summary>
		/// Column objects, indexed by column number; negative numbers hold virtual columns, so the
		/// range runs from Min up to AbsCount.
		/// </summary>
		private ColumnCollection<DColumn> m_columns;
		private Index3File m_indexFile;
		/// <summary>
		/// Shared values file read at Init to preload the values of standard columns as (column,
		/// value number, bytes) tuples.
		/// </summary>
		private ValuesFile m_valuesFile;
		/// <summary>
		/// Table name, used to find this table's entry in the database metadata and as part of
		/// every file name.
		/// </summary>
		private string m_name;
		/// <summary>
		/// Prefix for every file of this table: DataPath + name + "_", so the pseudo-row file
		/// becomes DataPath + name + "_prows.dat".
		/// </summary>
		private string m_path;
		private string m_queryCacheDir;
		private DBase m_dBase;
		private DTableInfo m_tableInfo;
		/// <summary>
		/// Query ID to query. Every add and remove also updates m_queriesByQueryComparer so that
		/// the two maps stay in step.
		/// </summary>
		private Dictionary<string, DQuery> m_queriesByGUID;
		/// <summary>
		/// Query to ID, ordered by DQueryComparer, so a new query equivalent to a cached one finds
		/// that query's ID instead of being added again.
		/// </summary>
		private SortedDictionary<DQuery, string> m_queriesByQueryComparer;
		/// <summary>
		/// Log of the current insert. Init reads it to recover from an interrupted insert.
		/// </summary>
		private TransactionLog m_transactionLog;
		/// <summary>
		/// Lets only the first blocked Insert send an alert mail; nothing in this class sets it
		/// back to true.
		/// </summary>
		private bool m_sendEmail = true;
		/// <summary>
		/// Index pairs (column * Const.KEY_MULTIPLIER + value key, row id) gathered while an Insert
		/// stores values, then written to the index in one call.
		/// </summary>
		private List<KeyValuePair<uint, long>> m_indexValues = new List<KeyValuePair<uint, long>>();
		#endregion //Fields

        [SecurityPermissionAttribute(SecurityAction.Demand, Flags=SecurityPermissionFlag.Infrastructure)]
        public override object InitializeLifetimeService()
        {
            // Under .NET remoting, an InitialLeaseTime of zero makes the lease never expire, so
            // the remote table is not collected while clients still hold a proxy. The time can
            // only be set while the lease is still in its initial state.
            ILease lease = (ILease)base.InitializeLifetimeService();
            if (lease.CurrentState == LeaseState.Initial)
            {
                lease.InitialLeaseTime = TimeSpan.Zero;
            }
            return lease;
        }
        
		#region Constructor
		/// <summary>
		/// Only stores the name, paths and empty query maps; no file is opened until Init.
		/// Exceptions are logged and not rethrown.
		/// </summary>
		internal DTable(string name, DBase dBase)
		{
			try
			{
				m_name = name;
				m_dBase = dBase;
				m_path =  dBase.DataPath + name + "_";

				// All cached query files (metadata, data and bitfield) live in this directory;
				// Init creates it or loads queries from it.
				m_queryCacheDir = m_path + "QueryCache\\";

				m_queriesByGUID = new Dictionary<string, DQuery>();
				m_queriesByQueryComparer = new SortedDictionary<DQuery, string>(new DQueryComparer());
                LANDETROLog.LogInfo("Table class constructed for {0}, {1}", name, dBase.DataPath);
			}
			catch (Exception exc)
			{
				LANDETROLog.LogException(exc);
			}
		}
		#endregion //Constructor

		#region Cache_handling
		private const string m_metaFileSuffix = "_meta.xml";
		/// <summary>
		/// Rebuilds the query maps from the "*_meta.xml" files in the cache directory. Each file
		/// holds one serialized DQuery, and its ID is the file name minus the suffix. Files that
		/// fail to deserialize are logged and left in place.
		/// </summary>
		private void LoadQueriesFromCache()
		{
			string[] cacheMetaFiles = Directory.GetFiles(m_queryCacheDir, "*" + m_metaFileSuffix);

			if (cacheMetaFiles != null)
			{
				foreach (string filePath in cacheMetaFiles)
				{
					// The file name alone: the separator GetFiles puts after the directory varies
					// by platform.
					string fileName = System.IO.Path.GetFileName(filePath);
					// Example: "abc_meta.xml" has 12 characters and the suffix has 9, so removing
					// the last 9 leaves the query ID "abc".
					string queryID = fileName.Remove(fileName.Length - m_metaFileSuffix.Length, m_metaFileSuffix.Length);

					DQuery query = null;

					try
					{
						StreamReader reader = new StreamReader(filePath);
						XmlSerializer xmlSerializer = new XmlSerializer(typeof(DQuery));
						query = (DQuery)xmlSerializer.Deserialize(reader);
						reader.Close();
					}
					catch (Exception exc)
					{
						LANDETROLog.LogWarning("Exception while loading query object from metadata file: {0}", exc.ToString() );
						query = null;
					}

					if (query != null)
					{
						// Deserialization does not restore the table link or the ID, so both are
						// set before validating the cache files and registering the query.
						query.Table = this;
						query.ID = queryID;

						// A query whose data cache files are missing or invalid is not registered,
						// and its metadata file is deleted so it is not tried again at the next
						// Init.
						if (query.HasValidCacheFiles())
						{
							int errorCode;
							string errorMessage;

							// Goes through the normal AddQuery path. Because the query now has an
							// ID, an equivalent query already loaded is replaced only when this
							// one was cached at a higher table row count.
							AddQuery(query, out errorCode, out errorMessage);

							if (errorCode != 0)
							{
								LANDETROLog.LogWarning("Query {0} was not loaded from cache - {1}.", queryID, errorMessage);
							}
						}
						else
						{
							LANDETROLog.LogWarning("Query {0} does not have valid data cache files. Metadata file will be deleted.", queryID);
							File.Delete(filePath);
						}
					}
				}
			}	
		}
		#endregion //Cache_handling

        #region Validation
        /// <summary>
        /// Checks one tuple read from the values file before it is loaded into a column. The column
        /// number must exist, it must not be a virtual column, and the value length must suit the
        /// column's type. Each failed check logs a warning and returns false.
        /// </summary>
        private bool IsValueFile3TupleValid(short colNo, uint valNo, byte[] val, int valIndex)
        {
            bool result = false;
            if (m_columns.HasIndex(colNo))
            {
                if (!m_columns[colNo].IsVirtual)
                {
                    if (TypeUtils.CorrectLength(Info.Columns[colNo].Type, val.Length))
                    {
                        result = true;  
                    }
                    else
                    {
                        LANDETROLog.LogWarning("Unexpected value length {0}, for type {1} - at colNo {2}, valNo {3}, val index {4}.", val.Length, Info.Columns[colNo].Type.ToString(), colNo, valNo, valIndex);      
                    }
                }
                else
                {
                    LANDETROLog.LogWarning("Virtual column number found {0}, with value number {1}, at value index {2}", colNo, valNo, valIndex);  
                }
            }
            else
            {
                LANDETROLog.LogWarning("Invalid column number found {0}, with value number {1}, at value index {2}", colNo, valNo, valIndex);
            }
            return result;
        }
        #endregion //Validation

		#region Init_and_Shutdown

		/// <summary>
		/// Opens the table and recovers from an interrupted insert. The order of steps matters: the
		/// transaction log is replayed before the files are opened, the dyn file is truncated
		/// before it is used, and the index is rebuilt only after the index file is open.
		/// Exceptions are logged and swallowed, so a failed Init leaves fields null.
		/// </summary>
		internal void Init()
		{
			try
			{
				Stopwatch w = new Stopwatch();
				LANDETROLog.LogInfo("Initializing table {0} ...", m_name);
				w.Start();

				lock (this)
				{
                    // Recovery state gathered from the log. dynFileSize stays -1 unless the log
                    // recorded the dyn file's size before the insert.
                    long recordCount = 0;
                    long dynFileSize = -1;
                    bool fixIndex = false;
                    bool wasUpdated = false;
                    bool wasCommitedDyn = false;
                    bool wasCommitedProws = false;
                    bool wasCommitedIndex = false;
                    m_transactionLog = new TransactionLog(m_path + "log.dat", this);
                    // An unfinished transaction means an Insert stopped between BeginTransaction
                    // and EndTransaction. The entries read below show which of its commits
                    // happened.
                    if (m_transactionLog.HasUnfinishedTransaction)
                    {
                        LANDETROLog.LogError("Unfinished transaction detected, attempting recovery");
                        m_transactionLog.OpenFile();
                        wasUpdated = true;
                        TransactionLog.ValueType v = TransactionLog.ValueType.None;
                        List<TransactedFlatFilesInfo> ffiList = new List<TransactedFlatFilesInfo>();
                        // Reads typed entries until the log returns None. Entry types that are not
                        // handled here still carry a long value, which is read and discarded to
                        // stay in step.
                        do
                        {
                            v = m_transactionLog.ReadValueType();
                            LANDETROLog.LogInfo("Read transaction info type {0}", v);
                            switch (v)
                            {
                                case TransactionLog.ValueType.RecordCount:
                                {
                                    recordCount = m_transactionLog.ReadLong();
                                    break;
                                }
                                case TransactionLog.ValueType.DynFileSize:
                                {
                                    dynFileSize = m_transactionLog.ReadLong();
                                    break;
                                }
                                case TransactionLog.ValueType.IndexUpdateStart:
                                {
                                    // Seeing this entry means some index pairs may already have
                                    // been written, so the rebuild below must skip pairs that are
                                    // already present.
                                    fixIndex = true;
                                    m_transactionLog.ReadLong();
                                    break;
                                }
                                case TransactionLog.ValueType.IndexCommited:
                                {
                                    wasCommitedIndex = true;
                                    m_transactionLog.ReadLong();
                                    break;
                                }
                                case TransactionLog.ValueType.DynFileCommited:
                                {
                                    wasCommitedDyn = true;
                                    m_transactionLog.ReadLong();
                                    break;
                                }
                                case TransactionLog.ValueType.ProwsFileCommited:
                                {
                                    wasCommitedProws = true;
                                    m_transactionLog.ReadLong();
                                    break;
                                }
                                case TransactionLog.ValueType.FlatFileInfo:
                                {
                                    TransactedFlatFilesInfo ffi = m_transactionLog.ReadTransactedFile();
                                    if (ffi != null)
                                    {
                                        ffiList.Add(ffi);
                                    }
                                    break;
                                }  
                                default:
                                {
                                     m_transactionLog.ReadLong();
                                    break;
                                }
                            }
                        } while (v != TransactionLog.ValueType.None);
                        // Once the index commit is logged, every file is complete and only the log
                        // needs closing. Otherwise the rows may exist without index entries, or
                        // the insert may need undoing.
                        if (wasCommitedIndex)
                        {
                            LANDETROLog.LogInfo("Transaction completed, ending");
                            m_transactionLog.EndTransaction();
                            wasUpdated = false;
                        }
                        else if (!wasCommitedProws)
                        {
                            // Otherwise, unless its rows were committed (only the index is then
                            // rebuilt), each flat file touched by the interrupted insert is
                            // restored to its logged state.
                            foreach (TransactedFlatFilesInfo ffi in ffiList)
                            {
                                ffi.RollbackFile(m_path, this);
                            }
                        }
                    }
                    // The pseudo-row file is opened only after the rollback above, so the stream
                    // sees the restored file.
                    m_prowsStream = DBase.StreamFactory.CreatePRowsStream(m_path + "prows.dat");
                    m_prowsHeaderStream = StreamFactory.ExtractHeaderStream(m_prowsStream);
                    // Checks the file against its header before any reader or writer is built on
                    // the stream.
                    m_prowsHeaderStream.EnsureIntegrity(m_prowsStream);
					m_prowsWriter = new BinaryWriter(m_prowsStream);
					m_prowsReader = new BinaryReader(m_prowsStream);

                    m_dynStream = DBase.StreamFactory.CreatePRowsDynStream(m_path + "dyn.dat");
                    m_dynHeaderStream = StreamFactory.ExtractHeaderStream(m_dynStream);
                    m_dynHeaderStream.EnsureIntegrity(m_dynStream);
                    // rollback for dyn file
                    if ((wasCommitedDyn) && (!wasCommitedProws))
                    {
                        // The dyn file was committed but the pseudo rows that point into it were
                        // not. The dyn file is therefore cut back to its logged size before the
                        // insert, and the header is committed to match.
                        LANDETROLog.LogError("Dyn file commited but prows file not commited, rolling back");
                        if (dynFileSize >= 0)
                        {
                            m_dynStream.SetLength(dynFileSize);
                        }
                        else
                        {
                            LANDETROLog.LogError("Invalid previous dyn file size, transaction log is probably corrupted.");
                        }
                        m_dynHeaderStream.Commit();
                    }
					m_dynWriter = new BinaryWriter(m_dynStream);
					m_dynReader = new BinaryReader(m_dynStream);



					// The values file must be open before the columns are filled from it.
					m_valuesFile = new ValuesFile(m_path + "values.dat", this);
					m_valuesFile.Open();

					m_columns = new ColumnCollection<DColumn>();
                    // Builds one DColumn per column number in the metadata, from Min (the negative
                    // virtual columns) up to AbsCount; negative numbers go in as virtual.
                    for (int i = Info.Columns.Min; i < Info.Columns.AbsCount; i++)
					{
                        if (i < 0)
                        {
                            m_columns.AddVirtual(new DColumn((short)i, this));
                        }
                        else
                        {
                            m_columns.Add(new DColumn((short)i, this));
                        }
					}
                    LANDETROLog.LogInfo("Reading column values ...");
                    int readCounter = 0;
					// Streams every (column, value number, bytes) tuple from the values file into
					// the in-memory value table of its column. Invalid tuples and those of columns
					// that are not standard are skipped, but they still count in readCounter.
					m_valuesFile.InitRead();
					while (!m_valuesFile.IsEof())
					{
                        short colNo = 0;
                        uint valNo = 0;
                        byte[] val = null;
                        m_valuesFile.ReadVal(ref colNo, ref valNo, ref val);
                        if (IsValueFile3TupleValid(colNo, valNo, val, readCounter) &&
                            m_columns[colNo].IsStandard)
                        {
						    m_columns[colNo].StdColData.InitAddValue(valNo, val);
                        }
                        readCounter++;
                    }
                    LANDETROLog.LogInfo("Read {0} values ...", readCounter);

                    LANDETROLog.LogInfo("Opening index file ...");
					m_indexFile = new Index3File();
					m_indexFile.Open(m_path, "index");
                    // The pseudo rows are on disk but the index commit is missing. The index
                    // entries of the logged number of trailing rows are rebuilt, and any entries
                    // already written are skipped if the index update had started.
                    if (wasCommitedProws && (!wasCommitedIndex))
                    {
                        LANDETROLog.LogError("Index not commited, fixing");
                        FixIndexFile(recordCount, fixIndex);
                    }
                    // Closes the log of the recovered transaction; the early EndTransaction above
                    // clears wasUpdated so the log is not closed twice.
                    if (wasUpdated)
                    {
                        LANDETROLog.LogInfo("Finishing transaction");
                        m_transactionLog.EndTransaction();
                    }
					LANDETROLog.LogInfo("Table {0} initalization took {1} milliseconds.", m_name, w.ElapsedMilliseconds);
					// A missing cache directory is created empty; an existing one holds queries
					// from earlier runs and is loaded.
					if (!Directory.Exists(m_queryCacheDir))
					{
						Directory.CreateDirectory(m_queryCacheDir);
					}
					else
					{
						LoadQueriesFromCache();
					}
				}
			}
			catch (Exception exc)
			{
				LANDETROLog.LogException(exc);
			}
		}

        /// <summary>
        /// Deletion is shown as enabled once the metadata has a column named "is deleted";
        /// DeleteData adds it on first use.
        /// </summary>
        public bool IsDeletionEnabled()
        {
            return Info.HasCol("is deleted");
        }

        /// <summary>
        /// Adds the "is deleted" virtual flag column to the metadata, then creates its DColumn
        /// through UpdateColumns.
        /// </summary>
        private void EnableDeletion()
        {
            AddVirtualColumn("is deleted", TypeCode.Byte, DColInfo.SubTypeCode.Flag, true);
            UpdateColumns();
        }

        /// <summary>
        /// Re-adds index pairs for the last recordCount rows after an interrupted insert. When
        /// checkForExistingValues is set, pairs already in the index are removed from the list
        /// first. The remaining pairs are sorted by row id within each key and inserted.
        /// </summary>
        private void FixIndexFile(long recordCount, bool checkForExistingValues)
        {
            // GetRowIds clamps the inclusive upper bound to RowCount - 1. With 100 rows and
            // recordCount 5, this takes rows 95 to 99; Math.Max keeps the start at 0 when more
            // records are logged than exist.
            List<long> ids = GetRowIds(Math.Max(0, RowCount - recordCount), RowCount);
            List<PseudoRow> rows = GetPseudoRowsByIds(ids);
            Dictionary<uint, List<long>> indexes = new Dictionary<uint, List<long>>();
            foreach (PseudoRow pr in rows)
            {
                for (uint colNo = 0; colNo < pr.FixedColValKeys.Length; colNo++)
                {
                    if (!Columns[(int)colNo].IsFlat)
                    {
                        // The index key packs the column and value key as colNo *
                        // Const.KEY_MULTIPLIER + valueKey; e.g. column 2 and value key 7 give 2 *
                        // 131072 + 7. Flat columns are never indexed.
                        uint key = colNo * Const.KEY_MULTIPLIER + pr.FixedColValKeys[colNo];
                        if (!indexes.ContainsKey(key))
                        {
                            indexes[key] = new List<long>();
                        }
                        indexes[key].Add(pr.Id);
                    }
                }
                foreach (short colNo in pr.DynColValKeys.Keys)
                {
                    if (!Columns[colNo].IsFlat)
                    {
                        uint key = (uint)(colNo * Const.KEY_MULTIPLIER + pr.DynColValKeys[colNo]);
                        if (!indexes.ContainsKey(key))
                        {
                            indexes[key] = new List<long>();
                        }
                        indexes[key].Add(pr.Id);
                    }
                }
            }
            // New rows are appended at the end, so any of their pairs already present are the last
            // ones under each key. For a key with 40 stored ids and 3 ids here, ids 37 to 39 are
            // read back and dropped from the list.
            if (checkForExistingValues)
            {
                foreach (uint key in indexes.Keys)
                {
                    long totalRecsForKey = 0;
                    long recsToCheck = indexes[key].Count();
                    IndexFile.GetRecordsCountForKey(key, out totalRecsForKey);
                    List<long> existingVals;
                    IndexFile.GetRecordsForKey(key, Math.Max(0, totalRecsForKey - recsToCheck), Math.Min(totalRecsForKey, recsToCheck) , out existingVals);
                    if (existingVals != null)
                    {
                        foreach (long val in existingVals)
                        {
                            indexes[key].Remove(val);
                        }
                    }
                }
            }
            List<KeyValuePair<uint, long>> toInsert = new List<KeyValuePair<uint, long>>();
            foreach (uint key in indexes.Keys)
            {
                // Row ids grow with file position, so sorting gives the same order that an
                // uninterrupted insert produces.
                indexes[key].Sort();
                foreach (long val in indexes[key])
                {
                    toInsert.Add(new KeyValuePair<uint, long>(key, val));
                }
            }
            m_indexFile.InsertValues(toInsert);
        }

		/// <summary>
		/// Closes every column, both row streams, the values file and the index under the table
		/// lock. The prows lock waits for any read in progress to finish before the streams are
		/// closed.
		/// </summary>
		internal void ShutDown()
		{
			try
			{
				Stopwatch w = new Stopwatch();
				LANDETROLog.LogInfo("Shuting down table {0} ...", m_name);
				w.Start();

				lock (this)
				{
					foreach (DColumn c in m_columns)
					{
						c.Close();
					}

					lock (m_prowsStream)
					{
						m_prowsStream.Close();
                        m_dynStream.Close();
					}
					m_valuesFile.Close();
                    
					m_indexFile.CloseFile();
				}

				w.Stop();
				LANDETROLog.LogInfo("Table {0} shut down took {1} milliseconds.", m_name, w.ElapsedMilliseconds);
			}
			catch (Exception exc)
			{
				LANDETROLog.LogException(exc);
			}
		}
		#endregion //Init_and_Shutdown

		#region Indexing
		/// <summary>
		/// Deletes the index file and rebuilds it from every pseudo row, in batches of 10000 rows.
		/// Flat columns are skipped here as they are on insert.
		/// </summary>
		public void RebuildIndex()
		{
			lock (IndexFile)
			{
				IndexFile.CloseFile();
				IndexFile.DeleteFile();
				IndexFile.ReOpen();
			}
			long first = 0;
			List<long> rowIds;
			do
			{
				// GetRowIds includes both bounds, so first..first + 9999 is 10000 rows. A shorter
				// batch means the end of the table was reached and ends the loop.
				rowIds = GetRowIds(first, first + 9999);
				first = first + 10000;
				List<PseudoRow>  rows =  GetPseudoRowsByIds(rowIds);
				// Each batch gets a new list with room for about a million pairs, so memory stays
				// bounded by one batch.
				List<KeyValuePair<uint, long>> indexValues = new List<KeyValuePair<uint, long>>(1024 * 1024);
				foreach (PseudoRow r in rows)
				{
					for (uint i = 0; i < r.FixedColValKeys.Length; i++)
					{
						if (!Info.Columns[(int)i].IsFlat)
						{
							indexValues.Add(new KeyValuePair<uint, long>((uint)(i * Const.KEY_MULTIPLIER + r.FixedColValKeys[i]), r.Id));
						}
					}
					// Dynamic columns are keyed by their own column number, packed the same way as
					// fixed columns.
					foreach (short colNo in r.DynColValKeys.Keys)
					{
						uint i = (uint)colNo;
						if (!Info.Columns[(int)i].IsFlat)
						{
							indexValues.Add(new KeyValuePair<uint, long>((uint)(i * Const.KEY_MULTIPLIER + r.DynColValKeys[(short)i]), r.Id));
						}
					}
				}
				IndexFile.InsertValues(indexValues);
				LANDETROLog.LogInfo("Processed {0} rows", first);
			}
			while (rowIds.Count == 10000);
		}
		#endregion //Indexing

		#region Columns
		/// <summary>
		/// Makes sure every named column exists: unknown names, lowercased, are added as dynamic
		/// non-flat string columns, then DColumn objects are created for them.
		/// </summary>
		private void UpdateColumns(List<string> columnNames)
		{
			foreach (string colName in columnNames)
			{
				string trueColName = colName.ToLowerInvariant();
				if (!Info.HasCol(trueColName))
				{
					AddDynamicColumn(colName.ToLowerInvariant(), TypeCode.String, false);
				}
			}
			UpdateColumns();
		}

		/// <summary>
		/// Creates DColumn objects for metadata columns that have none yet. This is needed because
		/// the Add*Column methods change only the metadata. Nothing happens if the collection
		/// already has as many columns as the metadata. The metadata is saved if it changed.
		/// </summary>
		private void UpdateColumns()
		{
			try
			{
				LANDETROLog.LogInfo("Updating columns");
				lock (this)
				{
					if (Info.Columns.TotalCount > m_columns.TotalCount)
					{
                        // Walks every number from Min up to AbsCount and fills only the gaps, so
                        // existing column objects and their open files are kept.
                        for (int i = Info.Columns.Min; i < Info.Columns.AbsCount; i++)
                        {
						    if (!m_columns.HasIndex(i))
						    {
                                if (i < 0)
                                {
                                    m_columns.AddVirtual(new DColumn((short)i, this));
                                }
                                else
                                {
                                    m_columns.Add(new DColumn((short)i, this));
                                }
						    }
                        }
					}
					DBase.SaveMetaIfChanged();
				}
			}
			catch (Exception exc)
			{
				LANDETROLog.LogException(exc);
			}
		}

		/// <summary>
		/// Redefines a column: its pending data is committed and its files are closed, its metadata
		/// is rewritten and saved, and then a new DColumn is built from the new settings.
		/// </summary>
		internal void SetColParams(short colNo, string colName, bool isFlat, 
			TypeCode type, DColInfo.SubTypeCode subType, bool isIndexed)
		{
			try
			{
				lock (this)
				{
					Columns[colNo].Commit(m_transactionLog);
					Columns[colNo].Close();
					// Column names are kept lowercase, in line with the lowercase lookups in
					// UpdateColumns.
					Info.Columns[colNo].Name = colName.ToLower(CultureInfo.InvariantCulture);
					Info.Columns[colNo].IsFlat = isFlat;
					Info.Columns[colNo].Type = type;
					Info.Columns[colNo].SubType = subType;
					Info.Columns[colNo].IsIndexed = isIndexed;
					Info.Columns[colNo].Number = colNo;
					DBase.SaveMetaIfChanged();
					Columns[colNo] = new DColumn(colNo, this);
				}
			}
			catch (Exception exc)
			{
				LANDETROLog.LogException(exc);
			}
		}

		/// <summary>
		/// Registers a dynamic column in the metadata and returns its number. No DColumn is made
		/// here; the next UpdateColumns, such as the one at the start of Insert, creates it.
		/// Exceptions are logged and rethrown.
		/// </summary>
		public int AddDynamicColumn(string colName, TypeCode type, bool isFlat)
		{
			try
			{
				lock (this)
				{
					short newColNo = Info.AddDynamicCol(colName, type, isFlat);
					DBase.SaveMetaIfChanged();
					return newColNo;
				}
			}
			catch (Exception exc)
			{
				LANDETROLog.LogException(exc);
				throw;
			}
		}

        /// <summary>
        /// Same as AddDynamicColumn but for a virtual (negative-numbered) column with a subtype.
        /// </summary>
        public int AddVirtualColumn(string colName, TypeCode type, DColInfo.SubTypeCode subType, bool isFlat)
        {
            try
            {
                lock (this)
                {
                    short newColNo = Info.AddVirtualColumn(colName, type, subType, isFlat);
                    DBase.SaveMetaIfChanged();
                    return newColNo;
                }
            }
            catch (Exception exc)
            {
                LANDETROLog.LogException(exc);
                throw;
            }
        }

		public int AddDynamicColumnWithSubtype(string colName, TypeCode type, DColInfo.SubTypeCode subType, bool isFlat)
		{
			try
			{
				lock (this)
				{
					short newColNo = Info.AddDynamicCol(colName, type, isFlat);
					// The subtype is set after the column is added, so it goes into the same
					// metadata save.
					Info.Columns[newColNo].SubType = subType;
					DBase.SaveMetaIfChanged();
					return newColNo;
				}
			}
			catch (Exception exc)
			{
				LANDETROLog.LogException(exc);
				throw;
			}
		}

		#endregion //Columns

		#region Inserting_Rows
		public DRow NewRow()
		{
			return new DRow(this);
		}

        /// <summary>
        /// Unpacks a compressed batch of rows and inserts it. Any exception is logged and then the
        /// current process is killed, so false is returned only if the kill call returns.
        /// </summary>
        public bool InsertPacked(byte[] compressedRows)
        {
            try
            {
                List<DRow> rows = DLib.Common.Utils.UnpackRows(compressedRows, this);
                return Insert(rows);
            }
            catch (Exception exc)
            {
                LANDETROLog.LogException(exc);
                Process.GetCurrentProcess().Kill();
            }
            return false;
        }

        #region Free_space
		[DllImport("kernel32.dll", EntryPoint = "GetDiskFreeSpaceExA")]
		static extern long GetDiskFreeSpaceEx(
			string lpDirectoryName,
			out long lpFreeBytesAvailableToCaller,
			out long lpTotalNumberOfBytes,
			out long lpTotalNumberOfFreeBytes);

        /// <summary>
        /// Returns the bytes free to the calling user on the volume holding the table files.
        /// </summary>
        internal long GetFreeSpace()
		{
			return new DriveInfo(System.IO.Path.GetDirectoryName(m_path)).AvailableFreeSpace;
		}

        /// <summary>
        /// Bytes used by this table: both row files, the values file, the index and every column's
        /// own files.
        /// </summary>
        public long GetSize()
        {
            long size = 0;
            size += m_prowsStream.Length;
            size += m_dynStream.Length;
            size += m_valuesFile.GetSize();
            size += m_indexFile.GetSize();
            foreach (DColumn c in Columns)
            {
                size += c.GetSize();
            }
            return size;
        }

        /// <summary>
        /// Blocks inserts when free space on the table's volume is at or below
        /// Const.LIMIT_DISK_SPACE, or when the row count exceeds int.MaxValue.
        /// </summary>
        public bool CanInsert()
        {
            bool result = true;
            if (GetFreeSpace() <= Const.LIMIT_DISK_SPACE)
            {
                LANDETROLog.LogError("Insufficient disk space!");
                result = false;
            }
            else if (RowCount > int.MaxValue)
            {
                LANDETROLog.LogError("Record limit reached, blocking all inserts!");
                result = false;
            }
            return result;
        }
		#endregion //Free_space

		/// <summary>
		/// Appends rows as one logged transaction. Each step is followed by a log entry, and Init
		/// uses those entries to decide what to roll back or rebuild. Row ids are assigned to the
		/// passed DRows as a side effect. Exceptions are logged and rethrown.
		/// </summary>
		public bool Insert(List<DRow> rows)
		{
            // check free space
            if (!CanInsert())
            {
                LANDETROLog.LogError("Unable to insert records");
                // Blocked inserts always return false, but only the first one sends a mail.
                if (m_sendEmail)
                {
                    AlertUtils alerter = new AlertUtils ();
                    alerter.SendMail("Unable to insert records into database.", "Please see logs for details", false);
                    m_sendEmail = false;
                }
				return false;
            }
			List<PseudoRow> pRows = null;
			try
			{
				LANDETROLog.LogInfo("Inserting rows in table {0}", m_name);
				Stopwatch w = new Stopwatch();
				w.Start();
				lock (this)
				{
					// The prows lock keeps readers off the streams while ids are taken from the
					// end of the file and the new records are written.
					lock (m_prowsStream)
					{
						// prepare columns
						UpdateColumns(); 
						LANDETROLog.LogInfo("Columns updated: {0}", w.ElapsedMilliseconds);

                        // The log records the sizes of both row files before anything is written,
                        // so Init can cut the dyn file back if a later step fails.
                        m_transactionLog.BeginTransaction(rows.Count);
                        m_transactionLog.WriteValue(TransactionLog.ValueType.DynFileSize, m_dynStream.Length);
                        m_transactionLog.WriteValue(TransactionLog.ValueType.ProwsFileSize, m_prowsStream.Length);

						// create pseudo rows collection
						pRows = new List<PseudoRow>(rows.Count);
						for (int i = 0; i < rows.Count; i++)
						{
							pRows.Add(new PseudoRow(NumFixedCols));
						}
						LANDETROLog.LogInfo("Rows allocated, allocating ids");

						// allocate obj Ids
						m_prowsStream.Seek(0, SeekOrigin.End);
						// Ids are the byte offsets the rows will occupy. With a 48-byte record and
						// a 480-byte file, three rows get ids 480, 528 and 576.
						long ptr = m_prowsStream.Position;
						int maxColCount = 0;
						for (int i = 0; i < pRows.Count; i++)
						{
							pRows[i].Id = ptr;
							rows[i].Id = ptr;
							ptr += PseudoRowSize;
							maxColCount = Math.Max(maxColCount, (rows[i].DynValues.Count + rows[i].Values.Count));

						}
						LANDETROLog.LogInfo("Ids allocated, storing values");

						// save column values, row ids get stored
						m_indexValues = new List<KeyValuePair<uint, long>>(rows.Count * 50);
						StoreAllColumnValues(rows, pRows);
						LANDETROLog.LogInfo("Values stored: {0}", w.ElapsedMilliseconds);
                        // Column files and the values file are committed before any pseudo row is
                        // written, so committed rows never point at values that were not saved.
                        foreach (DColumn c in Columns)
                        {
                            c.Commit(m_transactionLog);
                        }
						ValFile.Commit();
                        m_transactionLog.WriteValue(TransactionLog.ValueType.ValuesCommited, 0);
						LANDETROLog.LogInfo("Values commited: {0}", w.ElapsedMilliseconds);

						LANDETROLog.LogInfo("Values stored, storing prows");


						// save p rows
						for (int rowInd = 0; rowInd < pRows.Count; rowInd++)
						{
							PseudoRow r = pRows[rowInd];
							// Writes the fixed keys in column order; this layout must match the
							// reads in GetPseudoRowsByIds.
							for (int i = 0; i < pRows[rowInd].FixedColValKeys.Length; i++)
							{
								m_prowsWriter.Write(r.FixedColValKeys[i]);
							}
							if (r.DynColValKeys.Count > 0)
							{
								// The dyn entry goes at the current end of the dyn file, and its
								// offset is stored as the last field of the pseudo row. Rows
								// without dynamic values keep their default position.
								r.DynColValPos = m_dynStream.Length;
								m_dynStream.Seek(0, SeekOrigin.End);
								m_dynWriter.Write(r.DynColValKeys.Count);
								foreach (short k in r.DynColValKeys.Keys)
								{
									m_dynWriter.Write(k);
									m_dynWriter.Write(r.DynColValKeys[k]);
								}
							}
							m_prowsWriter.Write(r.DynColValPos);
						}
						LANDETROLog.LogInfo("Prows stored: {0}", w.ElapsedMilliseconds);

                        // The dyn file is committed before the pseudo-row file, so a row that
                        // refers to a dyn entry is never committed before that entry.
                        m_dynHeaderStream.Commit();
                        m_transactionLog.WriteValue(TransactionLog.ValueType.DynFileCommited, 0);

                        m_prowsHeaderStream.Commit();
                        m_transactionLog.WriteValue(TransactionLog.ValueType.ProwsFileCommited, 0);
						LANDETROLog.LogInfo("Flush completed for table {0}", m_name);


						// add values to index (only supported single threaded)
                        m_transactionLog.WriteValue(TransactionLog.ValueType.IndexUpdateStart, 0);
                        // Index pairs are written last. If this is interrupted, Init rebuilds them
                        // from the committed rows because IndexUpdateStart was logged.
                        IndexFile.InsertValues(m_indexValues);
						LANDETROLog.LogInfo("Index updated: {0}", w.ElapsedMilliseconds);
                        m_transactionLog.WriteValue(TransactionLog.ValueType.IndexCommited, 0);
                        m_transactionLog.EndTransaction();
                    }
				}
				w.Stop();
				LANDETROLog.LogInfo("Insert took {0} milliseconds, {1} records of {2}", w.ElapsedMilliseconds, rows.Count, RowCount);
                
                return true;
			}
			catch (Exception exc)
			{
				LANDETROLog.LogException(exc);
				throw exc;
			}
		}


		#region Column_Value_Writing

		/// <summary>
		/// For each row, asks every column to store the row's value and puts the returned key into
		/// the pseudo row. Flat columns get the row id along with the value; the others return a
		/// value key, which is also added to m_indexValues. Exceptions are logged and rethrown.
		/// </summary>
		private void StoreAllColumnValues(List<DRow> rows, List<PseudoRow> pRows)
		{
			try
			{
				LANDETROLog.LogInfo("Storing column values.");
				for (int i = 0; i < rows.Count; i++)
				{
					PseudoRow pr = pRows[i];
					DRow r = rows[i];
					// The position in r.Values is the fixed column number, so the value at
					// position j goes to column j.
					for (int j = 0; j < r.Values.Count; j++)
					{
						lock (pr)
						{
                            if (Info.Columns[j].IsFlat)
                            {
                                pr.FixedColValKeys[j] = m_columns[j].AddValue(r.Values[j], pr.Id);
                            }
                            else
                            {
							    pr.FixedColValKeys[j] = m_columns[j].AddValue(r.Values[j]);
                            }
                        }
						// Flat columns are never added to the index, so queries on them cannot
						// look rows up by key.
						if (!(Info.Columns[j].IsFlat))
						{
							m_indexValues.Add(new KeyValuePair<uint, long>((uint)(j * Const.KEY_MULTIPLIER + pr.FixedColValKeys[j]),r.Id));
						}
					}
					foreach (short j in r.DynValues.Keys)
					{
						lock (pr)
						{
                            if (Info.Columns[j].IsFlat)
                            {
                                pr.DynColValKeys[j] = m_columns[j].AddValue(r.DynValues[j], pr.Id);
                            }
                            else
                            {
							    pr.DynColValKeys[j] = m_columns[j].AddValue(r.DynValues[j]);
                            }
						}
						if (!Info.Columns[j].IsFlat)
						{
							uint key = (uint)(j * Const.KEY_MULTIPLIER + pr.DynColValKeys[j]);
							m_indexValues.Add(new KeyValuePair<uint, long>(key, r.Id));
						}
					}
				}
			}
			catch (Exception exc)
			{
				LANDETROLog.LogException(exc);
				throw exc;
			}
		}
		#endregion //Column_Value_Writing
		#endregion //Inserting_Rows

        #region ExportImport
        /// <summary>
        /// Runs EncryptDecrypt on the values file and on every column under the table lock.
        /// </summary>
        internal void EncryptDecrypt()
        {
            lock (this)
            {
                m_valuesFile.EncryptDecrypt();
                foreach (DColumn c in Columns)
                {
                    c.EncryptDecrypt();
                }
            }
        }


        #endregion //ExportImport

		#region Filepaths
		/// <summary>
		/// Prefix for a flat column's files, e.g. Path + "5_flat" for column 5.
		/// </summary>
		internal string GetFlatFilePartialPath(int colNo)
		{
            return string.Format("{0}{1}_flat", Path, colNo);
		}

        /// <summary>
        /// Virtual columns have negative numbers, so the sign is flipped: column -3 gives Path +
        /// "_virt_3.dat".
        /// </summary>
        internal string GetVirtualFilePath(int colNo)
        {
            return string.Format("{0}_virt_{1}.dat", Path, -colNo);
        }

		#endregion //Filepaths
				
        #region Row_Fetching


		/// <summary>
		/// Reads the pseudo rows at the given byte offsets, in the order given. For each row it
		/// reads the fixed keys and the dyn offset, then the dyn entry when the offset is not
		/// negative. If an exception occurs, it is logged and the rows read so far are returned.
		/// </summary>
		public List<PseudoRow> GetPseudoRowsByIds(List<long> ids)
		{
		    List<PseudoRow> rows = null;
            try
			{
				lock (m_prowsStream)
				{
					rows = new List<PseudoRow>(ids.Count);
                    long prevId = -1;
					LANDETROLog.LogInfo("Fetching pseudo rows for table {0}, for {1} ids", Name, ids.Count);
					foreach (long id in ids)
					{
						PseudoRow pr = new PseudoRow(NumFixedCols);
						pr.Id = id;
                        // Seeks only when an id is not directly after the previous record. With
                        // 48-byte rows, ids 0, 48 and 96 need a single seek, while 0 and 480 need
                        // two.
                        if (-1== prevId)
                        {
                            m_prowsStream.Seek(id, SeekOrigin.Begin);
                            prevId = id + PseudoRowSize;
                        }
                        else
                        {
                            if (id != prevId)
                            {
					            m_prowsStream.Seek(id, SeekOrigin.Begin);
                            }
                            prevId = id + PseudoRowSize;
                        }
						for (int i = 0; i < NumFixedCols; i++)
						{
							pr.FixedColValKeys[i] = m_prowsReader.ReadUInt32();
						}
						pr.DynColValPos = m_prowsReader.ReadInt64();
						// A negative offset means the row has no dynamic values, so nothing is
						// read from the dyn file.
						if (pr.DynColValPos >= 0)
						{
							m_dynStream.Seek(pr.DynColValPos, SeekOrigin.Begin);
							int count = m_dynReader.ReadInt32();
							for (int i = 0; i < count; i++)
							{
								short colKeyedNo = m_dynReader.ReadInt16();
								uint colVal = m_dynReader.ReadUInt32();
								pr.DynColValKeys[colKeyedNo] = colVal;
							}
						}
						rows.Add(pr);
					}
				}
			}
			catch (Exception exc)
			{
				LANDETROLog.LogException(exc);
			}			
			return rows;
		}

		/// <summary>
		/// Turns pseudo rows into DRows, one column at a time. For each column it gathers the keys
		/// of the rows that have that column, asks the column for all their values in one call, and
		/// hands them back out in the same order. Values of virtual columns are then filled in by
		/// row index. Exceptions are logged and whatever was built is returned.
		/// </summary>
		public List<DRow> GetRows(List<PseudoRow> pRows)
		{
			List<DRow> rows = null;
			try
			{
				LANDETROLog.LogInfo("Fetching rows for {0} pseudo rows", pRows.Count);
				rows = new List<DRow>(pRows.Count);
				for (int i = 0; i < pRows.Count; i++)
				{
					DRow r = new DRow(this);
					r.Id = pRows[i].Id;
					rows.Add(r);
				}
                for (int colNo = m_columns.Min; colNo < m_columns.AbsCount; colNo++)
				{
					List<uint> ids = new List<uint>();
					for (int j = 0; j < pRows.Count; j++)
					{
                        // Columns 0 to NumFixedCols - 1 have a key in every row. Other columns,
                        // dynamic or negative virtual ones, add a key only for rows that have one.
                        if (colNo < NumFixedCols && colNo >= 0)
                        {
                            ids.Add(pRows[j].FixedColValKeys[(uint)colNo]);
                        }
                        else if (pRows[j].DynColValKeys.ContainsKey((short)colNo))
                        {
                            ids.Add(pRows[j].DynColValKeys[(short)colNo]);
                        }
                    }
					List<byte[]> vals = m_columns[colNo].GetValues(ids);
                    // vali walks the returned values in request order. It advances only for rows
                    // that contributed a key, which keeps each value lined up with its row.
                    int vali = 0;
					for (int j = 0; j < pRows.Count; j++)
					{
						DRow r = rows[j];
						if (colNo < NumFixedCols && colNo >=0)
						{
                            // Values of fields that the database marks as anonymized are replaced
                            // by the bytes of "[encrypted]", but vali still advances past the real
                            // value.
                            if (DBase.IsFieldAnonymized(Info.Columns[colNo].Name))
                            {
                                r.Values[colNo] = ByteConverter.ToByteArray("[encrypted]");
                            }
                            else
                            {
                                r.Values[colNo] = vals[vali];
                            }
                            vali++;
						}
						else if (pRows[j].DynColValKeys.ContainsKey((short)colNo))
						{
                            if (DBase.IsFieldAnonymized(Info.Columns[colNo].Name))
                            {
                                r.DynValues[(short)colNo] = ByteConverter.ToByteArray("[encrypted]");
                            }
                            else
                            {
                                r.DynValues[(short)colNo] = vals[vali];
                            }
                            vali++;
						}
					}
				}
                int pRowSize = PseudoRowSize;
                foreach (DRow r in rows)
                {
                    foreach (DColumn col in this.Columns.VirtualColumns)
                    {
                        // Virtual column data is addressed by row index, the byte offset divided
                        // by the record size: row id 96 with 48-byte records is index 2.
                        r.DynValues[col.No] = col.VirtColData.GetValue(r.Id / pRowSize);
                    }
                }
			}
			catch (Exception exc)
			{
				LANDETROLog.LogException(exc);
			}
			return rows;
		}


        internal int PseudoRowSize
        {
            get
            {
                // Each pseudo row holds NumFixedCols 4-byte keys and an 8-byte dyn offset. With 10
                // fixed columns that is 48 bytes.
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
		/// The row count is the pseudo-row file length divided by the record size, taken under the
		/// prows lock so that an Insert in progress is not seen halfway through.
		/// </summary>
		private long GetRowCount()
		{
            long result = 0;
            lock (m_prowsStream)
            {
                long length = (m_prowsStream.Length);
                result = length / PseudoRowSize;
            }
            return result;
        }


		/// <summary>
		/// Returns the byte offsets of rows first to last, inclusive and clamped to 0..RowCount -
		/// 1. With 48-byte rows, 5..7 gives 240, 288 and 336; a range that lies fully outside gives
		/// an empty list.
		/// </summary>
		public List<long> GetRowIds(long first, long last)
		{
			List<long> ids = null;
			try
			{
				LANDETROLog.LogInfo("Fetching rows from {0} to {1}", first, last);
				ids = new List<long>();
				for (long i = Math.Max(0, first); i <= Math.Min(last, RowCount - 1); i++)
				{
					ids.Add(i * PseudoRowSize);
				}
			}
			catch (Exception exc)
			{
				LANDETROLog.LogException(exc);
			}
			return ids;
		}

		/// <summary>
		/// Reads rows first to last, inclusive, by their position in the file, going through ids,
		/// then pseudo rows, then DRows. The logged count is last - first + 1, even when the range
		/// was clamped.
		/// </summary>
		public List<DRow> GetRows(long first, long last)
		{
            List<long> ids;
            List<PseudoRow> pRows;
			List<DRow> rows = null;
		    try
		    {
                LANDETROLog.LogInfo("Fetching from {0} to {1}, measuring time.", first, last);
                Stopwatch w = new Stopwatch();
                w.Start();
                ids = GetRowIds(first, last);
                pRows = GetPseudoRowsByIds(ids);
                rows = GetRows(pRows);
                w.Stop();
                LANDETROLog.LogInfo("Fetched {0} rows in {1} miliseconds.", last - first + 1, w.ElapsedMilliseconds);
            }
			catch (Exception exc)
			{
				LANDETROLog.LogException(exc);
			}
			return rows;
		}

		/// <summary>
		/// Counts positions from the newest row back. With 100 rows, first 0 and last 9 become rows
		/// 90 to 99, which are then reversed so the newest row comes first.
		/// </summary>
		public List<DRow> GetRevRows(long first, long last)
		{
			long toLast;
			long toFirst = toLast = RowCount - 1;

			toFirst -= first;
			toLast -= last;

			List<DRow> rows = GetRows(toLast, toFirst);

			rows.Reverse();

			return rows;
		}


		/// <summary>
		/// For a string column that is indexed and not flat, maps each distinct value in the
		/// column's value table to its number of rows in the index. Values without an index count,
		/// and every other column or unknown name, give no entries.
		/// </summary>
		public Dictionary<string, long> GetCountsForColumn(string columnName)
		{
			lock (this)
			{
				Dictionary<string, long> res = new Dictionary<string, long>();
				if (Info.HasCol(columnName))
				{
					short colNo = Info.GetColNoByName(columnName);
					if (Info.Columns[colNo].IsIndexed && !Info.Columns[colNo].IsFlat && Info.Columns[colNo].Type == TypeCode.String)
					{
						foreach (uint k in Columns[colNo].StdColData.Values.Keys)
						{
							uint key = (uint)(colNo * Const.KEY_MULTIPLIER + k);
							string value = ByteConverter.ToString(Columns[colNo].StdColData.Values[k]);
							long count = 0;
							if (IndexFile.GetRecordsCountForKey(key, out count))
							{
								res[value] = count;
							}

						}
					}
				}
				return res;
			}
		}
		#endregion //Row_Fetching

        #region Query_handling
		/// <summary>
		/// Compiles a query and returns its ID, or "" with a nonzero error code when the query
		/// failed to build from its filter lines or failed to compile. An equivalent query that is
		/// already cached is reused rather than added again.
		/// </summary>
		public string AddQuery(DQuery query, out int errorCode, out string errorMessage)
		{
            if (query.m_internalErrorCode != 0)
            {
                errorCode = query.m_internalErrorCode;
                errorMessage = DLib.Common.Utils.ErrorCodeToString(errorCode);

                LANDETROLog.LogError("The invoked query was not properly transformed from filter lines.");
                return "";
            }

            // Field names the query uses but the table lacks are added as columns first, so that
            // compiling the query can resolve them.
            UpdateColumns(query.GetFieldNames());

            lock (m_queriesByGUID)
            {
                query.Table = this;
                errorCode = query.Compile();
                errorMessage = DLib.Common.Utils.ErrorCodeToString(errorCode);
                if (errorCode != 0)
                {
                    LANDETROLog.LogError("The invoked query contains syntax errors.");
					LANDETROLog.LogError(DLib.Settings.ObjectUtils.ObjectToXMLStr(query));
                    return "";
                }
                
                string foundQueryID = "";

                // An equivalent query already registered supplies its ID. Otherwise the query is
                // added, getting a new ID if it has none.
                if (!m_queriesByQueryComparer.TryGetValue(query, out foundQueryID))
                {
                    AddQueryInternal(query, out foundQueryID);
                }
                else
                {
                    // A query with an ID comes from the cache on disk. It replaces the registered
                    // one only if it was cached at a higher table row count, which makes its
                    // results the more recent.
                    if (query.ID.Length > 0)
                    {
                        DQuery existingQuery = null;
                        m_queriesByGUID.TryGetValue(foundQueryID, out existingQuery);
                        if (existingQuery != null)
                        {
                            if (existingQuery.m_lastTableCountWhenCached < query.m_lastTableCountWhenCached)
                            {
                                RemoveQuery(foundQueryID);
                                AddQueryInternal(query, out foundQueryID);
                            }
                        }
                    }
                    else
                    {
                        LANDETROLog.LogInfo("For new query found match in cache - ID: {0}", foundQueryID);
                    }
                }

                return foundQueryID;
            }
		}

        /// <summary>
        /// Registers a query under its own ID, or under a new GUID that is not in use. Before it is
        /// added, the query looks through the existing queries for a partial filter query and, if
        /// it still has no base query, for an unsorted base query.
        /// </summary>
        private void AddQueryInternal(DQuery query, out string queryID)
        {
			if (query.ID.Length == 0)
			{
				do
				{
					Guid guid = Guid.NewGuid();
					queryID = guid.ToString();
				} while (m_queriesByGUID.ContainsKey(queryID));
                query.ID = queryID;
			}
			else
			{
				queryID = query.ID;
			}

			query.SearchPartialFilterQuery(m_queriesByGUID);

            if (!query.HasBaseQuery)
            {
                query.SearchFilterUnsortedBaseQuery(m_queriesByGUID);
            }

            m_queriesByGUID.Add(queryID, query);
			m_queriesByQueryComparer.Add(query, queryID);

			LANDETROLog.LogInfo("Added query to cache - ID: {0}", queryID);
        }

        /// <summary>
        /// Looks the query up, links its base query by ID if that link is not made yet, and then
        /// runs Evaluate outside the lock. An unknown ID is logged and ignored.
        /// </summary>
        public void RunQuery(string queryID, bool synchronous)
        {
            DQuery query = null;
            lock (m_queriesByGUID)
            {
                m_queriesByGUID.TryGetValue(queryID, out query);
                if (query == null)
                {
                    LANDETROLog.LogWarning("Request to run with unknown query ID \"{0}\"", queryID);
                    return;
                }
                else
                {
                    if (!query.HasBaseQuery && (query.m_baseQueryID != null) && (query.m_baseQueryID.Length > 0))
                    {
                        DQuery baseQuery = null;
                        m_queriesByGUID.TryGetValue(query.m_baseQueryID, out baseQuery);
                        if (baseQuery != null)
                        {
                            query.SetBaseQuery(baseQuery);
                        }
                    }
                }
            }

            query.Evaluate(synchronous);
        }

		/// <summary>
		/// Marks the rows selected by a query as deleted, then drops every cached query. It returns
		/// 0 on success or a delete error code.
		/// </summary>
		public int DeleteData(string queryID)
        {
            DQuery query = null;
            bool removeAll = false;
            lock (m_queriesByGUID)
            {
                m_queriesByGUID.TryGetValue(queryID, out query);
                if (query == null)
                {
                    LANDETROLog.LogWarning("Request to run delete with unknown query ID \"{0}\"", queryID);
                    return (int)ErrorCode.DeleteError_InvalidQueryID;
                }
                else if (query.m_resultSetType == DLib.v2.Filter.ResultSetType.Invalid)
                {
                    LANDETROLog.LogWarning("Request to run delete on invalid or unprepared query - query ID \"{0}\"", queryID);
                    return (int)ErrorCode.DeleteError_InvalidResultSetType;
                }
                else
                {
                    // These result types cover the whole table, so every row is marked and no
                    // cached bitfield is needed.
                    if ((query.m_resultSetType == DLib.v2.Filter.ResultSetType.FullTable)
                        || (query.m_resultSetType == DLib.v2.Filter.ResultSetType.SortedNotFiltered))
                    {
                        removeAll = true;
                    }
                    else
                    {
                        // Walks down to a query without sorting whose cached bitfield holds the
                        // selected rows. Along the way it links missing base queries, and a
                        // FilteredAndSorted query is swapped for its base. It fails if no base
                        // query can be found.
                        do
                        {
                            if (!query.HasBaseQuery && (query.m_baseQueryID != null) && (query.m_baseQueryID.Length > 0))
                            {
                                DQuery baseQuery = null;
                                m_queriesByGUID.TryGetValue(query.m_baseQueryID, out baseQuery);
                                if (baseQuery != null)
                                {
                                    query.SetBaseQuery(baseQuery);
                                }
                            }
                            if (query.m_resultSetType == DLib.v2.Filter.ResultSetType.FilteredAndSorted)
                            {
                                query = query.BaseQuery;
                                if (query == null)
                                {
                                    LANDETROLog.LogWarning("Request to run delete for query ID \"{0}\" failed - could not find unsorted base query.", queryID);
                                    return (int)ErrorCode.DeleteError_InvalidResultSetType;
                                }
                            }
                        } while (query.HasSort);
                    }
                }
            }

            BitFieldEx bf = null;
            int res = 0;
            if (removeAll)
            {
                // Full-table deletion uses a bitfield of RowCount bits, all set.
                bf = new BitFieldEx(RowCount, true);
            }
            else
            {
                res = query.GetCachedBitfield(out bf);
            }
            if (res == 0)
            {
                // The "is deleted" flag column is created first, because the bitfield is stored in
                // that column's virtual data.
                EnableDeletion();
                lock (m_queriesByGUID)
                {
                    if (Columns[Info.GetColNoByName("is deleted")].VirtColData.AddRecords(bf))
                    {
                        // Every cached result may now include deleted rows, so all queries are
                        // dropped.
                        InvalidateCache();
                    }
                    else
                    {
                        res = (int)ErrorCode.DeleteError_AddRecordsFailed;
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Drops every query, retrying until each one's DeleteCache returns 0. Queries that fail
        /// stay for the next pass after a 250 ms sleep. The query lock is held throughout, so other
        /// query calls wait until all caches are gone.
        /// </summary>
        private void InvalidateCache()
        {
            lock (m_queriesByGUID)
            {
                while (m_queriesByGUID.Count > 0)
                {
                    List<KeyValuePair<string, DQuery>> toRemove = new List<KeyValuePair<string, DQuery>>(m_queriesByGUID.Count);
                    foreach (KeyValuePair<string, DQuery> kvp in m_queriesByGUID)
                    {
                        DQuery q = kvp.Value;
                        if (q.DeleteCache() == 0)
                        {
                            toRemove.Add(kvp);
                        }
                    }
                    foreach (KeyValuePair<string, DQuery> kvp in toRemove)
                    {
                        m_queriesByGUID.Remove(kvp.Key);
                        m_queriesByQueryComparer.Remove(kvp.Value);
                    }
                    if (m_queriesByGUID.Count > 0)
                    {
                        System.Threading.Thread.Sleep(250);
                    }
                }
            }
        }

        /// <summary>
        /// Asks a running query to stop and removes it only if EvaluationStop reports success.
        /// Unknown IDs are ignored.
        /// </summary>
        public void StopQuery(string queryID)
        {
            DQuery query = null;
            lock (m_queriesByGUID)
            {
                if (!m_queriesByGUID.TryGetValue(queryID, out query))
                {
                    return;
                }}
            if (query.EvaluationStop())
            {
                RemoveQuery(queryID);}
        }
        
		/// <summary>
		/// Removes a query and its cache files unless its first progress node reports progress
		/// strictly between 0 and 1. A query that has not started, has finished or reports no
		/// progress is removed; one in progress is kept and its progress is logged.
		/// </summary>
		public void RemoveQuery(string queryID)
		{
            DQuery query = null;
            lock (m_queriesByGUID)
            {
                if (!m_queriesByGUID.TryGetValue(queryID, out query))
                {
                    return;
                }

                List<DQueryProgressNodeSummary> curProgress;
                query.GetCurrentOperationProgress(out curProgress);

                if (curProgress == null || curProgress.Count == 0 || curProgress[0].m_progress <= 0 || curProgress[0].m_progress >= 1)
                {
                    m_queriesByGUID.Remove(queryID);
                    m_queriesByQueryComparer.Remove(query);
                    query.DeleteCache();
                }
                else
                {
                    LANDETROLog.LogInfo(curProgress[0].m_progress.ToString());        
                }
            }
		}

		/// <summary>
		/// Returns the query's result count, or Const.QUERY_NOT_FOUND for an unknown ID.
		/// </summary>
		public long GetResultsCountForQuery(string queryID)
		{
			DQuery query;
			lock (m_queriesByGUID)
			{
				if (!m_queriesByGUID.TryGetValue(queryID, out query))
				{
					return Const.QUERY_NOT_FOUND;
				}
			}
			return query.GetRecIDsCount();
		}

		/// <summary>
		/// Reads the DRows of a query's results, first to last. It returns an empty list for an
		/// unknown ID and an empty or partial list on exceptions.
		/// </summary>
		public List<DRow> GetResultsForQuery(string queryID, long first, long last)
		{
			List<DRow> rows = new List<DRow>();
			try
			{
				DQuery query;
				bool found = false;
				lock (m_queriesByGUID)
				{
					found = m_queriesByGUID.TryGetValue(queryID, out query);
				}
				if (found)
				{
					bool reverse;
					// The query returns byte offsets of rows and a flag telling whether they come
					// in reverse order.
					List<long> recIds = query.GetRecIDsInterval(first, last, out reverse);
					if (recIds != null)
					{
                        long ptrL = RowCount;
                        bool goodRecords = true;
                        foreach (long ptr in recIds)
                        {
                            // Every offset must fall within the current file. If any offset
                            // divided by the record size is at or above RowCount, nothing is
                            // fetched and the list stays empty.
                            long recId = ptr / PseudoRowSize;
                            if (recId >= ptrL)
                            {
                                LANDETROLog.LogWarning("Record id {0}, file pos {1} - inconsistent with total row count {2}. No rows will be fetched.", recId, ptr, ptrL);
                                goodRecords = false;
                                break;
                            }
                        }
                        if (goodRecords)
                        {
                            List<PseudoRow> pRows = GetPseudoRowsByIds(recIds);
                            rows = GetRows(pRows);
                            if (rows != null)
                            {
                                if (reverse)
                                {
                                    rows.Reverse();
                                }
                            }
                        }
					}
				}
			}
			catch (Exception exc)
			{
				LANDETROLog.LogException(exc);
			}
			return rows;
		}

        /// <summary>
        /// Copies a query's operation summary; it stays null for an unknown ID.
        /// </summary>
        public void GetOperationsSummary(string queryID, out DQueryProgressOperationSummary operationsSummary)
        {
            operationsSummary = null;

            DQuery query = null;
            lock (m_queriesByGUID)
            {
                if (!m_queriesByGUID.TryGetValue(queryID, out query))
                {
                    return;
                }
            }
            query.GetOperationsSummary(out operationsSummary);
        }

        #endregion //Query_handling

        #region Properties
        /// <summary>
        /// Counts the columns in the collection; whether virtual columns are included depends on
        /// ColumnCollection.Count.
        /// </summary>
        public int ColumnCount
		{
			get
			{
				return m_columns.Count;
			}
		}

		public ColumnCollection<DColumn> Columns
		{
			get
			{
				return m_columns;
			}
		}
		internal Index3File IndexFile
		{
			get
			{
				return m_indexFile;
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

		internal string QueryCacheDir
		{
			get
			{
				return m_queryCacheDir;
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

		internal ValuesFile ValFile
		{
			get
			{
				return m_valuesFile;
			}
		}

        /// <summary>
        /// Finds this table's metadata entry by name on first use and keeps it. Until an entry with
        /// this name exists, every call searches again and returns null.
        /// </summary>
        public DTableInfo Info
        {
            get
            {
                if (m_tableInfo == null)
                {
                    for (int i = 0; i < DBase.Metadata.TablesInfo.Count; i++)
                    {
                        if (m_name == DBase.Metadata.TablesInfo[i].Name)
                        {
                            m_tableInfo = DBase.Metadata.TablesInfo[i];
                            break;
                        }
                    }
                }
                return m_tableInfo;
            }
        }

		#endregion //Properties


		#region Small_utils
		/// <summary>
		/// Names of string columns, taken from the metadata rather than from the DColumn objects,
		/// so columns that have no DColumn yet are also listed.
		/// </summary>
		public List<string> GetAllTextColumnNames()
		{
			List<string> result = new List<string>(m_columns.Count);
			foreach (DColInfo ci in Info.Columns)
			{
				if (ci.Type == TypeCode.String)
				{
					result.Add(ci.Name);
				}
			}
			return result;
		}


		public List<KeyValuePair<string, TypeCode>> GetColumnNamesAndTypes()
		{
			List<KeyValuePair<string, TypeCode>> result = new List<KeyValuePair<string, TypeCode>>(m_columns.Count);
			foreach (DColInfo ci in Info.Columns)
			{
				result.Add(new KeyValuePair<string, TypeCode>(ci.Name, ci.Type));
			}
			return result;
		}

		/// <summary>
		/// Cache file names all start with the query ID, so every file of a query ends up in the
		/// cache directory under the same prefix.
		/// </summary>
		public string GetQueryCacheMetaFileName(string queryID)
		{
			return m_queryCacheDir + queryID + m_metaFileSuffix;
		}

		public string GetQueryCacheMetaInfoFileName(string queryID)
		{
			return m_queryCacheDir + queryID + "_info_meta.xml";
		}

		public string GetQueryCacheDataFileName(string queryID)
		{
            return m_queryCacheDir + queryID + ".dat";
		}

        /// <summary>
        /// Name of the bitfield file in the query cache, next to the ".dat" data file.
        /// </summary>
        public string GetQueryCacheBitFieldFileName(string queryID)
        {
            return m_queryCacheDir + queryID + ".dat2";
        }
		#endregion //Small_utils

	}
}
