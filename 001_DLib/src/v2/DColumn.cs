/*
 * Represents one table column and forwards its work to one of three storage variants chosen from
 * the column metadata: virtual, flat (fixed-size or variable-size file) or standard. Every call
 * that touches the data runs under one lock object. Each method checks the mode first, and calls
 * that don't apply log a message and return an empty result or a failure value. After a standard
 * AddValue, the column may rebuild itself as a flat file from the table's index file. The new
 * storage replaces the old only if the rebuild succeeds, and the metadata is then saved.
 */
using System;
using System.Collections.Generic;
using DLib.v2.Column;
using DLib.Common;
using DLib.v2.Storage;
using DLib.v2.Filter;

namespace DLib.v2 {
	public class DColumn {
		/// <summary>
		/// Holds exactly one of the three variants. The accessors below cast it, so using the wrong
		/// accessor for the current variant throws InvalidCastException.
		/// </summary>
		private DColumnData m_columnData;
		// ConvertToFlat replaces m_columnData, so the column locks on an object that stays.
		private readonly object m_lock = new object();

		private DTable m_table;
		private Int16 m_no;

		private bool m_isFlat;
		private bool m_isVirtual;
		private bool m_isStandard;
		internal DFlatColumnData FlatColData {
			get {
				return (DFlatColumnData)m_columnData;
			}
		}
		internal DStandardColumnData StdColData {
			get {
				return (DStandardColumnData)m_columnData;
			}
		}

		internal DVirtualColumnData VirtColData {
			get {
				return (DVirtualColumnData)m_columnData;
			}
		}

		public DColumn(Int16 no, DTable table) {
			m_table = table;
			m_no = no;
			try {
				IsFlat = table.Info.Columns[m_no].IsFlat;
				IsVirtual = table.Info.Columns[m_no].IsVirtual;
				// Virtual takes precedence over flat when choosing storage. A column is standard
				// only when it is neither flat nor virtual.
				IsStandard = !IsFlat && !IsVirtual;
				Byte size = ByteConverter.GetTypeSize(table.Info.Columns[m_no].Type);
				if (IsFlat || IsVirtual) {
					if (IsVirtual) {
						m_columnData = new DVirtualColumnData(no, table);
					} else {
						m_columnData = new DFlatColumnData(size,
							size != 0 ?
								new FlatFileWrapper(size, Table.GetFlatFilePartialPath(m_no), m_table) :
								new FlatFileWrapper(Table.GetFlatFilePartialPath(m_no), m_table));
						LANDETROLog.LogInfo("Created new Wrapper for size {0}", size);
					}
				}
				else {
					m_columnData = new DStandardColumnData(no, table);
				}
				LANDETROLog.LogInfo("Created column number {0}, named {1}, type {2}, size {3}, flat {4}  - table {5}.", m_no, m_table.Info.Columns[m_no].Name, m_table.Info.Columns[m_no].Type.ToString(), size, table.Info.Columns[m_no].IsFlat.ToString(), m_table.Name);
			}
			catch (Exception e) {
				LANDETROLog.LogException(e);
			}
		}

		public long GetSize() {
			return m_columnData.GetSize();
		}

		public UInt32 AddValue(byte[] val, Int64 id) {
			lock(m_lock) {
				// Only flat columns store a value together with a record id. Other columns log an
				// error and get UInt32.MaxValue back.
				if (IsFlat) {
					return FlatColData.AddValue(val, id);
				} else {
					LANDETROLog.LogError("Cannot write id and val in non flat file!!!");
					return UInt32.MaxValue;
				}
			}
		}

		public UInt32 AddValue(byte[] val) {
			// UInt32.MaxValue stays the result whenever the column is not standard or an exception
			// occurs.
			UInt32 valIndex = UInt32.MaxValue;
			try {
				lock(m_lock) {
					if (IsStandard) {
						valIndex = StdColData.AddValue(val);
						// The conversion check runs after the value is added, inside the same
						// lock, so the index already returned stays valid.
						if (StdColData.ShoudConvertToFlat()) {
							ConvertToFlat();
						}

					} else {
						LANDETROLog.LogError("Attempted to write simple value in non standard column!!!");
					}
				}
			}
			catch (Exception e) {
				LANDETROLog.LogException(e);
			}
			return valIndex;
		}

		public List<byte[]> GetValues(List<uint> indexes) {
			try {
				lock(m_lock) {
					return m_columnData.GetValues(indexes);
				}
			}
			catch (Exception e) {
				LANDETROLog.LogException(e);
				return new List<byte[]>();
			}
		}

		// return true if succesfull
		public bool GetComplementKeys(SortedDictionary<uint, byte[]> keys, out SortedDictionary<uint, byte[]> complementKeys, SortedDictionary<uint, byte[]> currentSubset = null) {
			if (IsFlat) {
				LANDETROLog.LogWarning("DColumn.GetComplementKeys does not apply to flat columns.");
				complementKeys = new SortedDictionary<uint, byte[]>();
				return false;
			}
			lock(m_lock) {
				return StdColData.GetComplementKeys(keys, out complementKeys, currentSubset);
			}
		}

		// valuesToTest - not null mean we have list with values for each number - use them with the filter
		// valuesToTest - null mean we do not have space to store the all numbers - get the wanted columns from disk
		// return true if successfull
		public bool GetKeys(DLib.v2.Filter.FilterColumnData filterColumnData, SortedDictionary<uint, byte[]> valuesToTest, out SortedDictionary<uint, byte[]> resultKeys) {
			resultKeys = new SortedDictionary<uint, byte[]>();
			// A flat column with valuesToTest still goes on to GetKeysFromLists, which returns
			// false for it with an error log.
			if (IsFlat && valuesToTest == null) {
				LANDETROLog.LogWarning("DColumn.GetKeys does not apply to flat columns.");
				return false;
			}
			return GetKeysFromLists(filterColumnData, valuesToTest, out resultKeys);
		}

		internal bool GetConditionBitFieldForFlatColumn(DLib.v2.Filter.FilterColumnData filterColumnData, out DLib.v2.Filter.BitFieldEx resultBitField, DLib.v2.Filter.DQueryProgressNode progress) {
			resultBitField = null;
			if (!IsFlat) {
				LANDETROLog.LogError("DColumn.GetConditionBitFieldForFlatColumn does not apply to non-flat columns.");
				return false;
			}
			lock(m_lock) {
				// The virtual branch is reached only when the column is also marked flat, because
				// of the check above.
				if (IsVirtual) {
					return VirtColData.GetConditionBitFieldForFlatColumn(filterColumnData, out resultBitField, progress);
				} else {
					return FlatColData.GetConditionBitFieldForFlatColumn(filterColumnData, out resultBitField, progress, m_table, m_no);
				}
			}
		}

		// returns true if successfull
		private bool GetKeysFromLists(DLib.v2.Filter.FilterColumnData filterColumnData, SortedDictionary<uint, byte[]> valuesToTest, out SortedDictionary<uint, byte[]> resultKeys) {
			if (IsStandard) {
				lock(m_lock) {
					return StdColData.GetKeysFromLists(filterColumnData, valuesToTest, out resultKeys);
				}
			} else {
				LANDETROLog.LogError("Attepting to get keys for a non standard column");
				resultKeys = new SortedDictionary<uint, byte[]>();
				return false;
			}
		}

		public List<UInt32> GetAllMultipliedNotNullKeysForNonFlat() {
			if (IsFlat) {
				LANDETROLog.LogWarning("GetAllMultipliedNotNullKeysForNonFlat does not apply to flat columns.");
				return new List<uint>();
			}
			lock(m_lock) {
				return StdColData.GetAllMultipliedNotNullKeysForNonFlat();
			}
		}

		// sort the keys according to the values of the column
		public void GetSortedKeys(ComparerDirection direction, out List<uint> orderedKeys) {
			if (!IsStandard) {
				LANDETROLog.LogWarning("Sorting does not apply to flat columns.");
				orderedKeys = new List<uint>();
				return;
			}
			lock(m_lock) {
				StdColData.GetSortedKeys(direction, out orderedKeys);
			}
		}

		private void ConvertToFlat() {
			try {
				// Only a standard column can be converted. A second call after a successful
				// conversion stops here.
				if (IsFlat) {
					LANDETROLog.LogError("Attempted to convert to flat a flat file!!!");
					return;
				}
				LANDETROLog.LogInfo("Converting column {0} to flat file ...", this.m_no);
				DFlatColumnData newVal = null;
				try {
					byte size = ByteConverter.GetTypeSize(m_table.Info.Columns[m_no].Type);
					newVal = new DFlatColumnData(size,
						size != 0 ?
						new FlatFileWrapper(size, Table.GetFlatFilePartialPath(m_no), m_table) :
						new FlatFileWrapper(Table.GetFlatFilePartialPath(m_no), m_table));
					LANDETROLog.LogInfo("Created new Wrapper2 for size {0}, {1}, type: {2}", size, ByteConverter.GetTypeSize(m_table.Info.Columns[m_no].Type), m_table.Info.Columns[m_no].Type.ToString());
					// The target file is truncated first, so a conversion that runs again starts
					// from an empty flat file.
					newVal.Truncate();
					for (UInt32 i = 0; i < StdColData.Values.Count; i++) {
						// Standard values are keyed in the index file as column number times
						// KEY_MULTIPLIER plus the value index, so each column has its own key
						// range.
						UInt32 key = (UInt32)(m_no * Const.KEY_MULTIPLIER + i);
						List<Int64> rcdsNos;
						if (Table.IndexFile.GetRecordsForKey(key, out rcdsNos))
							newVal.AddValue(rcdsNos, StdColData.Values[i]);
                        else
                        {
							LANDETROLog.LogError("Get records for key failed, key: {0}, {1}",key,i);
                        }
					}
					// The flags change only after every value has been copied. An exception
					// earlier leaves IsFlat false, and the branch below then reports the failure.
					IsFlat = true;
					IsStandard = false;
				}
				catch (Exception e) {
					LANDETROLog.LogError("Exception while converting column {0} to flat file: {1}", m_no, e.ToString());
				}
				if (!IsFlat) {
					LANDETROLog.LogError("Unable to convert column {0} to flat file.", m_no);
				}
				else {
					// The new storage replaces the old only on success, and the flag is then
					// persisted through the database metadata.
					m_columnData = newVal;
					m_table.Info.Columns[m_no].IsFlat = true;
					m_table.DBase.SaveMetaIfChanged();
					LANDETROLog.LogInfo("Column {0} to flat file ...", this.m_no);
				}
			}
			catch (Exception e) {
				LANDETROLog.LogException(e);
			}
		}

		public DTable Table {
			get {
				return m_table;
			}
		}

		public Int32 ValuesCount {
			get {
				return m_columnData.Count;
			}
		}

		public void Commit(TransactionLog transactionLog) {
			lock(m_lock) {
				m_columnData.Commit(transactionLog);
			}
		}

		public void Close() {
			lock(m_lock) {
				m_columnData.Close();
			}
		}

		public Int16 No { set { m_no = value; } get { return m_no; } }

		public void EncryptDecrypt() {
			lock(m_lock) {
				m_columnData.EncryptDecrypt();
			}
		}

		public bool IsFlat {
			get {
				return m_isFlat;
			}
			private set {
				m_isFlat = value;
			}
		}

		public bool IsVirtual {
			get {
				return m_isVirtual;
			}
			set {
				m_isVirtual = value;
			}
		}

		public bool IsStandard {
			get {
				return m_isStandard;
			}
			set {
				m_isStandard = value;
			}
		}
		internal uint GetValueIndex(byte[] val) {
			// UInt32.MaxValue - 1 marks a flat column, which keeps it apart from the
			// UInt32.MaxValue that AddValue returns on failure.
			if(IsFlat) {//should not be called, it is only called for indexed columns(standard)
				return UInt32.MaxValue - 1;
			}
			lock(m_lock) {
				return StdColData.GetValueIndex(val);
			}
		}
	}
}
