using System;
using System.Collections; // for ArrayList
using System.Collections.Generic; // for SortedDictionary
using System.Globalization; // for CompareOptions
using System.IO;
using System.Linq;
using System.Xml.Serialization;

using DLibCommon;
using DLibCommon.Query;
using DLibCommon.Row;
using DLibCommon.ColumnDescription;

using Filtering;
using MiscUtils;
using MiscUtils.Common;

namespace DLib.v2.Query {
	/// <summary>
	/// Represents the result of an operation expression
	/// </summary>
	public class DOperationalResultSet {
		private const int maxLongArrayLength = 4 * 1024 * 1024;
		private Object m_data; //colNo*131072u+colKey --  list of record ids
		private DTable m_table;
		private Int64 m_cachedCount;

		private int m_colNo; // this has temporary uses only. Could contain -32768 if unknown.

		/// <summary>
		/// Constructor with pseudo empty result set
		/// </summary>
		/// <param name="table"></param>
		/// <param name="colNo"></param>
		public DOperationalResultSet(DTable table, int colNo) {
			m_table = table;
			m_data = null;
			m_colNo = colNo;
			m_cachedCount = -1;
		}

		/// <summary>
		///  Constructor with datapoints depending on column length
		/// </summary>
		/// <param name="table"></param>
		/// <param name="colNo"></param>
		public DOperationalResultSet(DTable table, int colNo,
										SortedDictionary<uint, Byte[]> resultKeys) {
			m_table = table;
			m_data = resultKeys;
			m_colNo = colNo;
			m_cachedCount = -1;
		}

		internal DOperationalResultSet(DTable table, int colNo, BitFieldEx idsBitField) {
			m_table = table;
			m_data = idsBitField;
			m_colNo = colNo;
			m_cachedCount = idsBitField.Count;
		}

		/// <summary>
		/// Constructor with datapoints from another resultset
		/// </summary>
		/// <param name="other"></param>
		public DOperationalResultSet(DOperationalResultSet other) {
			m_data = other.m_data;
			m_table = other.m_table;
			m_cachedCount = other.m_cachedCount;
			m_colNo = other.m_colNo;
		}

		/// <summary>
		/// Access data table. There is no .Set(Table table) because this should be done in the constructor,
		/// only once
		/// </summary>
		public DTable Table {
			get {
				return m_table;
			}
		}

		/// <summary>
		/// Empty the result set and set a flag to mean it has not been constructed.
		/// Must be reconstructed before being used.
		/// Use for the "filter" left operand cache ahead of And-ing with right operand.
		/// </summary>
		public void Reset() {
			m_data = null;
			m_cachedCount = -1;
		}

		/// <summary>
		/// Should only be called in the event of absolutely necessary unprogrammed behavior against the DOperationalResultSet interface specification.
		/// Currently this is only in the case of call by the QuickColNoValueToDRowList in DQuery testing code.
		/// </summary>
		/// <returns></returns>
		internal BitFieldEx GetBitFieldData() {
			// Returns the bitfield directly, or converts a copy of a key list result so that this
			// set keeps its key list form. Returns null when neither form is present or the
			// conversion fails.
			if (m_data != null) {
				if (m_data is BitFieldEx) {
					return (BitFieldEx)m_data;
				} else if (m_data is SortedDictionary<uint, Byte[]>) {
					DOperationalResultSet copy = new DOperationalResultSet(this);
					DQueryProgressNode dummyNode = new DQueryProgressNode(DQueryOperationType.Evaluate, 1, null);
					copy.ToOperational(dummyNode);

					if (copy.m_data != null && copy.m_data is BitFieldEx) {
						return (BitFieldEx)copy.m_data;
					}
				}
			}
			return null;
		}

		public bool IsSmallBitField {
			get {
				// Rare (sparse) bitfields are the only ones evaluated row by row against filter
				// lines.
				return m_data is BitFieldEx && ((BitFieldEx)m_data).IsRare;
			}
		}

		public bool IsBitField {
			get {
				return m_data is BitFieldEx;
			}
		}

		internal BitFieldEx EvaluateSmallCollection(List<FilterLine> filterLines, DTable table) {
			if (IsSmallBitField) {
				return ((BitFieldEx)m_data).EvaluateSmallCollection(filterLines, table); // does the inversion
			} else {
				LANDETROLog.LogWarning("BitFieldEx evaluation should only be applied to small id sets.");
			}
			return null;
		}


		public void ToCompactBitField(DQueryProgressNode expressionProgressInfo) {
			// Make sure the cached local structures are operational
			ToOperational(expressionProgressInfo);

			// Compact bit field
			if (m_data is BitFieldEx) {
				((BitFieldEx)m_data).Compact();
			}
		}

		/// <summary>
		/// Get the count of the result
		/// </summary>
		public Int64 Count {
			get {
				// -1 marks an unknown count. It is also returned when the count cannot be computed
				// from a key list.
				if (m_cachedCount != -1) {
					return m_cachedCount;
				}

				if (m_data is BitFieldEx) {
					ComputeCachedCountFromBitField();
				}

				if (m_data is SortedDictionary<uint, Byte[]>) {
					//KeysCount within range 
					if (m_colNo != Int16.MinValue && m_colNo >= 0 && m_colNo < m_table.Columns.Count) {
						// Flat columns are only ever represented as bitfields, never as key lists.
						if (m_table.Info.Columns[m_colNo].IsFlat) {
							LANDETROLog.LogError("Flat column queries cannot have key lists results, only bitfield.");
							return -1;
						} else {
							Boolean resultContainsNull;
							ComputeCachedCountFromKeyList(out resultContainsNull);
						}
					} else {
						// Operation between two BitFields is needed.
						return -1;
					}
				}
				return m_cachedCount;
			}
		}

		public void And(DOperationalResultSet rs, DQueryProgressNode expressionProgressInfo) {
			// A null m_data means "not constructed" and acts as all rows, so And with it leaves
			// the other operand unchanged.
			if (m_data == null) return; // a == null & b is { A & B = ~0 & A = A }
			// If the operand is unconstructed (all rows), this set is already the result of the
			// And.
			if (rs.m_data == null) { // b == null
				return; // a & b = { a & !(lstComplement) = a } 
					// { a & !(A & !(lstB)) = a & !A | a & lstB = 0 | a & lstB = a & lstB }
			}

			DQueryProgressNode operationalAndInfo = new DQueryProgressNode(DQueryOperationType.Evaluate, 
				(m_data is SortedDictionary<uint, Byte[]>)?1000000 : 1, expressionProgressInfo);
			DQueryProgressNode operationalOperandInfo = new DQueryProgressNode(DQueryOperationType.Evaluate, 
				(rs.m_data is SortedDictionary<uint, Byte[]>) ? 1000000 : 1, expressionProgressInfo);
			DQueryProgressNode bitFieldAndInfo = new DQueryProgressNode(DQueryOperationType.And, 100000, expressionProgressInfo);
			
			expressionProgressInfo.Start();
			ToOperational(operationalAndInfo);
			rs.ToOperational(operationalOperandInfo);

			// The results might be cached results
				if (m_data == null) return;
				if (rs.m_data == null) return;

			bitFieldAndInfo.Start();
			((BitFieldEx)m_data).And((BitFieldEx)rs.m_data);
			bitFieldAndInfo.Stop();
			expressionProgressInfo.Stop();

			// After combining, the count is stale, so it is recomputed lazily by Count.
			m_cachedCount = -1;
			if (m_colNo != rs.m_colNo) {
				// Once the operands come from different columns, -32768 marks the column as
				// unknown. Count and ToOperational then refuse key-list work for this set.
				m_colNo = -32768;// single column queries only
			}
		}


		public void Or(DOperationalResultSet rs, DQueryProgressNode expressionProgressInfo) {
			
			// With a null m_data acting as all rows, Or returns without change when either side is
			// unconstructed.
			if (m_data == null) return; // a == null | b is { A & B = ~0 & A = A }
			if (rs.m_data == null) return; // b == null

			DQueryProgressNode operationalOrInfo = new DQueryProgressNode(DQueryOperationType.Evaluate, 
				(m_data is SortedDictionary<uint, Byte[]>) ? 1000000 : 1, expressionProgressInfo);
			DQueryProgressNode operationalOperandInfo = new DQueryProgressNode(DQueryOperationType.Evaluate, 
				(rs.m_data is SortedDictionary<uint, Byte[]>) ? 1000000 : 1, expressionProgressInfo);
			DQueryProgressNode bitFieldOrInfo = new DQueryProgressNode(DQueryOperationType.Or, 100000, expressionProgressInfo);
			
			expressionProgressInfo.Start();
			ToOperational(operationalOrInfo);			
			rs.ToOperational(operationalOperandInfo);
				
			// rs may not be null after ToOperational if empty
			if (m_data == null) return;
			if (rs.m_data == null) return;

			bitFieldOrInfo.Start();
			((BitFieldEx)m_data).Or((BitFieldEx)rs.m_data);
			bitFieldOrInfo.Stop();
			expressionProgressInfo.Stop();

			m_cachedCount = -1;
			if (m_colNo != rs.m_colNo) {
				m_colNo = -32768;// single column queries only
			}
		}
		

		public void Not(DQueryProgressNode expressionProgressInfo) {
			if (m_data == null) {
					return; // ~0
			}

			DQueryProgressNode operationalNotInfo = new DQueryProgressNode(DQueryOperationType.Evaluate, 
				(m_data is SortedDictionary<uint, Byte[]>) ? 1000000 : 1, expressionProgressInfo);
			DQueryProgressNode bitFieldNotInfo = new DQueryProgressNode(DQueryOperationType.Not, 100000, expressionProgressInfo);
			
			expressionProgressInfo.Start();
			ToOperational(operationalNotInfo);			

			// The results might be cached results
				if (m_data == null) return;

			bitFieldNotInfo.Start();
			((BitFieldEx)m_data).Not();
			bitFieldNotInfo.Stop();
			expressionProgressInfo.Stop();

			// Not keeps a known count valid: the new count is Length minus the old one. For
			// example, a length of 100 with 30 set gives 70.
			if (m_cachedCount != -1) {
				m_cachedCount = ((BitFieldEx)m_data).Length - m_cachedCount;
			}
		}

		/// <summary>
		/// Converts a key list result into a row bitfield. A set that is already a bitfield only
		/// refreshes its cached count.
		/// </summary>
		internal void ToOperational(DQueryProgressNode expressionProgressInfo) {
			expressionProgressInfo.Start();
			if (m_data is SortedDictionary<uint, Byte[]>) { // convert all dictionaries to id bitfields
				if (m_colNo != -32768 && m_colNo >= 0 && m_colNo < m_table.Columns.Count) {
					if (m_table.Info.Columns[m_colNo].IsFlat) {
						LANDETROLog.LogError("Flat column queries cannot have key lists results, only bitfield.");
					} else {
						Int64 rowCount = m_table.RowCount; // some static fields could be used for optimisation.
						
						SortedDictionary<uint, Byte[]> resultDict = null;
						bool resultContainsNull = false;
						ComputeCachedCountFromKeyList(out resultContainsNull);
						// The bitfield is built as a complement when the key list contains the
						// null value key, or when a non-dynamic column matches more than half the
						// rows. In that case only the complement keys are read from the index and
						// their rows are cleared, so fewer records are fetched.
						bool isComplement = (resultContainsNull || (!m_table.Info.Columns[m_colNo].Dynamic && m_cachedCount > rowCount/2));
						if (isComplement) { 
							m_table.Columns[m_colNo].GetComplementKeys((SortedDictionary<uint, Byte[]>)m_data, out resultDict, null);
						} else {
							resultDict = (SortedDictionary<uint, Byte[]>)m_data;
						}
						
						// This is the number of records expected to be fetched. It is used only as
						// the progress denominator, and the progress fraction is
						// progressIterativeCount divided by it.
						Int64 looperCount = ((isComplement)?(rowCount - m_cachedCount):m_cachedCount); // m_cachedCount
						Int64 progressIterativeCount = 0;
						BitFieldEx bitFieldResult = new BitFieldEx((Int64)rowCount, isComplement);
						Int64 pseudoRowSize = m_table.PseudoRowSize;
						if (looperCount > 0) {
							// Index file reads are serialised on the IndexFile object, and the
							// whole key loop holds the lock.
							lock (m_table.IndexFile) {
								foreach (KeyValuePair<uint, Byte[]> pair in resultDict) {
									Int64 recordCount;
									// Index keys combine the column and the value key as colNo *
									// 131072 + key. For example, column 3 with value key 5 gives
									// index key 393221.
									if (!m_table.IndexFile.GetRecordsCountForKey((uint)(m_colNo * 131072) + pair.Key, out recordCount)) {
										LANDETROLog.LogError("Cannot get record count for key {0}, on column {1}, table {2}.", pair.Key, m_colNo, m_table.Name);
										// On a failed index read, Reset leaves the set in the null
										// state. And, Or and Not treat that state as "all rows"
										// and return without combining.
										Reset();
										return;
									}

									Int64 minmalIteratedRecords;
									// Records for one key are read in chunks of at most
									// maxLongArrayLength (4,194,304), so no single list grows past
									// that size. For example, 10,000,000 records are read in
									// chunks of 4,194,304, 4,194,304 and 1,611,392.
									for (Int64 iteratedRecords = 0; iteratedRecords < recordCount; iteratedRecords = minmalIteratedRecords) {
										// In case the original recordCount was close to MaxValue and adding the maxLongArrayLength would cause
										// overflow, take the Min of the two as end value to iterate to.
										minmalIteratedRecords = Math.Min(iteratedRecords + maxLongArrayLength, recordCount);

										List<Int64> records;
										if (m_table.IndexFile.GetRecordsForKey((uint)(m_colNo * 131072) + pair.Key, iteratedRecords, minmalIteratedRecords - iteratedRecords, out records)) {
											foreach (Int64 record in records) {
												// Record ids are positions scaled by PseudoRowSize,
												// so dividing gives the bit index. In complement
												// mode, matching rows are cleared instead of set.
												bitFieldResult.Set(record / pseudoRowSize, !isComplement);
											}
										} else {
											LANDETROLog.LogError("Cannot get records for key {0}, on column {1}, table {2}.", pair.Key, m_colNo, m_table.Name);
											Reset();
											return;
										}

										// Iterative progress measurement
										progressIterativeCount += (Int64)(minmalIteratedRecords - iteratedRecords);
										String progressDescription = String.Concat("Fetched ", progressIterativeCount, " from ", looperCount, " rec IDs so far. ");
										expressionProgressInfo.SetProgress((double)progressIterativeCount / looperCount, progressDescription);
									}
								}
							}
						}
						// The bitfield replaces the key list only after every key was read
						// successfully.
						m_data = bitFieldResult;
					}
				} else {
					// A column of -32768 or out of range cannot be resolved, so the set falls back
					// to the unconstructed state.
					LANDETROLog.LogError("Unexpected column number {0} for table {1} when transforming result from key collection.", m_colNo, m_table.Name);
					Reset();
					return;
				}
			} else {
				if (m_data is BitFieldEx) {
					m_cachedCount = ((BitFieldEx)m_data).Count;
				}

				expressionProgressInfo.SetProgress(1.0, "Already set to bitfield.");				
			}

			expressionProgressInfo.Stop();
		}

		private void ComputeCachedCountFromKeyList(out bool resultContainsNull) {
			resultContainsNull = false;
			if (m_data == null) {
				return;
			}

			if (m_data is SortedDictionary<uint, Byte[]>) {
				m_cachedCount = 0;
				SortedDictionary<uint, Byte[]> resultDict = (SortedDictionary<uint, Byte[]>)m_data;
				lock (m_table.IndexFile) {
					if (m_table.Info.Columns[m_colNo].Dynamic) {
						foreach (KeyValuePair<uint, Byte[]> pair in resultDict) {
							Int64 cashedAdd;
							// The null value key has no index records of its own. Its rows are
							// counted as all rows minus the rows that hold any complement key.
							if (pair.Key != 4294967294u) { // null value key
								if (m_table.IndexFile.GetRecordsCountForKey((uint)(m_colNo * 131072) + pair.Key, out cashedAdd)) {
									m_cachedCount += (long)cashedAdd;
								}
							} else {
								resultContainsNull = true;
							}
						}
						if (resultContainsNull) {
							// Starts from the records already counted, so that listed keys and
							// complement keys together are subtracted from RowCount.
							Int64 complementRecords = m_cachedCount;
							SortedDictionary<uint, Byte[]> resultComplementDict = null;
							m_table.Columns[m_colNo].GetComplementKeys((SortedDictionary<uint, Byte[]>)m_data, out resultComplementDict, null);
							foreach (KeyValuePair<uint, Byte[]> pair in resultComplementDict) {
								Int64 cashedAdd;
								if (m_table.IndexFile.GetRecordsCountForKey((uint)(m_colNo * 131072) + pair.Key, out cashedAdd)) {
									complementRecords += (long)cashedAdd;
								}
							}
							// For example, with RowCount 100, complement keys holding 70 records
							// and listed keys holding 10, the null rows come to 100 - 80 = 20, so
							// the count becomes 30.
							m_cachedCount += m_table.RowCount - complementRecords;
						}
					} else {
						foreach (KeyValuePair<uint, Byte[]> pair in resultDict) {
							Int64 cashedAdd;
							if (m_table.IndexFile.GetRecordsCountForKey((uint)(m_colNo * 131072) + pair.Key, out cashedAdd)) {
								m_cachedCount += (long)cashedAdd;
							}
						}
					}
				}
			}
		}

		private void ComputeCachedCountFromBitField() {
			if (m_data == null) {
				return;
			}

			if (m_data is BitFieldEx) {
				m_cachedCount = ((BitFieldEx)m_data).Count;
			}
		}

		/// <summary>
		/// Requires m_data to already be a bitfield. Rows are loaded in id order and saved as
		/// (column-scaled sort key, row id) pairs.
		/// </summary>
		internal void MemorySortToIndex3Cache(DSorter sort, Index3File index3Stream, DQueryProgressNode saveToFileProgress) {
			saveToFileProgress.Start();
						
			BitFieldEx idList = (BitFieldEx)m_data;
			
			// Make the row IDs enumerable by converting the bit field
			SortedSet<Int64> sortedIds = idList.ToSortedSet();

			// Series of transformations applied in memory
			long pseudoRowSize = m_table.PseudoRowSize;
			
			// Convert to full row IDs.
			List<long> rowIds = new List<long>(sortedIds.Count);
			foreach (Int64 rowId in sortedIds) {
				rowIds.Add(rowId * pseudoRowSize);
			}
			
			// Get all rows from scratch
			List<PseudoRow> pseudoRows = m_table.GetPseudoRowsByIds(rowIds);
			
			// Load the actual column values
			List<DRow> rows = m_table.GetRows(pseudoRows);

			// Make into KeyValuePairs of strings and row IDs
			List<KeyValuePair<uint, long>> moduloKeysAndRowIds = new List<KeyValuePair<uint, long>>(rows.Count);
			uint keyNo;
			foreach (DRow row in rows) {
				keyNo = m_table.Columns[sort.ColumnNo].GetValueIndex(row.GetValue(sort.ColumnNo));
				if (keyNo != 4294967294u) { // null value key
					// The null value key is stored unscaled. Other keys get the sort column
					// offset, to match index keys.
					keyNo = keyNo + (uint)sort.ColumnNo * 131072; // Matching flat index value pair, no row-id applied.
				}
				moduloKeysAndRowIds.Add(new KeyValuePair<uint, long>(keyNo, row.Id));
			}

			// Insert all these data in cache file
			index3Stream.InsertValues(moduloKeysAndRowIds, null);
			
			m_cachedCount = Count;

			saveToFileProgress.Stop();
		}

		internal void ToLinearStream(FastSeekStream stream, DQueryProgressNode saveToFileProgress) {
			// Requires a bitfield. The three counts are compared only for logging, and the
			// bitfield count is the one kept.
			Int64 checkCount = ((BitFieldEx)m_data).Count;
			Int64 fetchCount = 0;

			// Save sorted by unique integer key: row ID
			Int64 count = ((BitFieldEx)m_data).ToFastStream(stream, 
							m_table.PseudoRowSize, 
							saveToFileProgress,
							m_table.RowCount,
							out fetchCount
						);

			if (checkCount == count && count == fetchCount) {
				LANDETROLog.LogInfo("Consistent linear cache save {0} == {1} == {2}", checkCount, count, fetchCount);
			} else {
				LANDETROLog.LogWarning("Inconsistent linear cache save - expected {0}, counted {1}, fetched {2}", checkCount, count, fetchCount);
			}

			m_cachedCount = checkCount;
		}

		internal void ToIndex3Stream(Index3File index3Stream, 
						List<uint> sortedIDsList, 
						DQueryProgressNode saveToFileProgress) {
			// Requires a bitfield. The save runs under the IndexFile lock, like all other index
			// reads.
			Int64 checkCount = ((BitFieldEx)m_data).Count;
			Int64 fetchCount = 0;

			// Save sorted by user column values. Warning: this validates result cache data keys
			lock (m_table.IndexFile) {
				BitFieldEx localCopy = ((BitFieldEx)m_data);
				fetchCount = m_table.IndexFile.BitFieldToRecordStreamInKeyOrder(
									ref localCopy, 
									sortedIDsList, 
									index3Stream,
									m_table.PseudoRowSize, 
									saveToFileProgress,
									m_table.RowCount
								);
			}

			if (checkCount == fetchCount) {
				LANDETROLog.LogInfo("Consistent index3 cache save {0} == {1}", checkCount, fetchCount);
			} else {
				LANDETROLog.LogInfo("Inconsistent cache save - expected {0}, fetched {1}", checkCount, fetchCount);
			}

			m_cachedCount = checkCount;
		}

		/// <summary>
		/// Returns index keys scaled by columnNo * 131072. The null value key stays unscaled.
		/// Returns null for a bitfield result, or when sort evaluation yields no keys.
		/// </summary>
		internal List<UInt32> GetMultipliedKeys(DSorter sortParams, UInt32 columnNo, out BitFieldEx unindexedValuesBitField) {
			unindexedValuesBitField = null;

			if (m_data is SortedDictionary<uint, Byte[]>) {
				SortedDictionary<uint, Byte[]> result = (SortedDictionary<uint, Byte[]>)m_data;

 				List<UInt32> retVal = new List<UInt32>(result.Count);

				if (sortParams == null) {
					
					bool hasUndefiedValues = false;
					foreach (KeyValuePair<uint, Byte[]> pair in result) {
						if (4294967294u == pair.Key) { // null value key
							// The null value key is shared across columns, so adding a column
							// offset would produce a wrong key.
							retVal.Add(pair.Key); // don't multiply + columnNo * 131072.
							hasUndefiedValues = true;
						} else {
							retVal.Add(columnNo * 131072 + pair.Key);
						}
					}
					

					// Null rows have no index keys. They are collected as rows not covered by any
					// non-null key of the column.
					if (hasUndefiedValues) {
						List<UInt32> multipliedNotNullKeys = Table.Columns[(int)columnNo].GetAllMultipliedNotNullKeysForNonFlat();
						m_table.IndexFile.GetUnfilteredBitField(m_table.RowCount, multipliedNotNullKeys, out unindexedValuesBitField, m_table.PseudoRowSize);
					}
					
				} else {
					// The schema of this method differs slightly from the other scenario because of build in method GetUnfilteredBitField
					// which only accepts File sources.
					bool hasNulls = false;
					foreach (KeyValuePair<uint, Byte[]> pair in result) {
						if (4294967294u == pair.Key) { // null value key
							hasNulls = true;
							break;
						}
					}

					// Sorting here performed for all values (indexed, unindexed and empty)
					// normally this should be a Evaluate() indexed only and a 
					// GetUnfilteredBitField() for partial and empty
					List<UInt32> retrievedKeys = sortParams.Evaluate(ResultSetType.SingleColumnQuery, 
								out unindexedValuesBitField, 
								
								//the bool parameter might be considered only for replacing if explicitly checking
								//for nulls if the function was called with a null parameter. Not passing the parameter
								//only if all null columns must be returned as result for scenarios such as GUID.
								hasNulls);

					if (retrievedKeys == null) {
						return null;
					}
					
					// Convert the keys from original unmodified indexes to multiplied
					foreach (UInt32 multipliedKey in retrievedKeys) {
						// Sorted keys are scaled, so modulo 131072 recovers the value key to look
						// up in this result. For example, 393221 % 131072 = 5.
						if (result.ContainsKey((4294967294u == multipliedKey) 
									? 4294967294u : (multipliedKey % 131072))) {
							retVal.Add(multipliedKey);
						}
					}
				}
				return retVal;
			}
			return null;
		}
	}

	/// <summary>
 /// Represents the sorting order
 /// </summary>
	[Serializable]
	public class DSorter {
		public String m_columnName;
		public ComparerDirection m_direction;

		// for performance do: int colNo = m_lower.GetColNoByName(m_param1.m_columnName), wrapped inside Return if it exists code.
		// (don't use Info.GetColNoByName since it creates new col if none)
		//+uniqueness of string and color are guaranteed
		[NonSerialized]
		private short m_columnNo;
		[NonSerialized]
		private DTable m_table;

		public DSorter() {
			// -2 means the column is not yet resolved. Compile must run before Evaluate or
			// ColumnKeysCount.
			m_columnNo = -2;
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="table"></param>
		/// <param name="direction"></param>
		/// <param name="columnName"></param>
		public DSorter(DTable table, ComparerDirection direction, String columnName) {
			m_table = table;
			m_direction = direction;
			m_columnName = columnName;
			m_columnNo = -2;
		}


		internal short GetColumnNumber(String columnName) {
			// An unknown column name creates a dynamic string column, so the lookup that follows
			// always finds the column.
			if (m_table.Info.HasCol(columnName) == false) {
				m_table.AddDynamicColumn(columnName, TypeCode.String, false);
			}
			return m_table.Info.GetColNoByName(columnName);
		}

		/// <summary>
		/// Compiles the resource by executing its columnNo object evaluation and extracting
		/// other child object data by evaluation or linking.
		/// </summary>
		public int Compile() { // uncompiled
			if (m_table == null) {
				LANDETROLog.LogError("Sorting object with unspecified table.");
				return -8;
			}

			// Load column reference
			m_columnNo = GetColumnNumber(m_columnName);

			if (m_table.Info.Columns[m_columnNo].IsFlat) {
				LANDETROLog.LogWarning("Column {0} of table {1} is flat. Sorting does not apply.", m_columnNo, m_table.Name);
				// Flat columns have no value index to take a sort order from.
				return -6; // never. when sorting flat columns must be done by searching through all data and not through index.
			}
			if (m_table.Columns[m_columnNo].ValuesCount == 0) {
				LANDETROLog.LogWarning("Column {0} of table {1} is empty. Sorting does not apply.", m_columnNo, m_table.Name);
				return -7;
			}

			return 0;
		}

		public int ColumnKeysCount() {
			return m_table.Columns[m_columnNo].ValuesCount;
		}

		internal List<uint> Evaluate(ResultSetType targetQueryType, out BitFieldEx unindexedValuesBitField, bool fillUnindexedBitfield = true) {
			List<UInt32> unfilteredKeys;
			m_table.Columns[m_columnNo].GetSortedKeys(m_direction, out unfilteredKeys);
			unindexedValuesBitField = null;

			// All indexed values
			long rowCount = m_table.RowCount;

			if (fillUnindexedBitfield) {
				// Rows without an indexed value exist only in dynamic columns. They are collected
				// only for these two result types.
				if (ResultSetType.SortedNotFiltered == targetQueryType || ResultSetType.SingleColumnQuery == targetQueryType) {
					// unindexed values (missing index3 keys, out of range 131,072 x column-no keys) must be included in the field
					if (m_table.Info.Columns[m_columnNo].Dynamic) {
						m_table.IndexFile.GetUnfilteredBitField(rowCount, unfilteredKeys, out unindexedValuesBitField, m_table.PseudoRowSize);
					}
				}
			}

			return unfilteredKeys;
		}

		[XmlIgnore]
		public DTable Table {
			get { return m_table; }
			set { m_table = value;  }
		}

		[XmlIgnore]
		public ComparerDirection Direction {
			get { return m_direction; }
		}

		[XmlIgnore]
		public short ColumnNo {
			get { return m_columnNo; }
		}
	}



	/// <summary>
	/// Represents a filter expression
	/// </summary>
	[Serializable]
	public class FilterColumnData {
		public Boolean m_negation;
		public Byte[] m_val;
		public FieldOperator m_fieldOperator;

		public String m_columnName;
		
		public TypeCode m_columnType;
		public List<Byte[]> m_valList;

		[NonSerialized]
		private short m_columnNo;
		//+uniqueness of string and color are guaranteed
		[NonSerialized]
		private DTable m_table;

		public FilterColumnData() {
			m_negation = false;
			m_val = null;
			m_fieldOperator = FieldOperator.operatorUndefined;
			m_columnName = "";
			m_columnType = System.TypeCode.Empty;
			m_valList = null;
			// -2 means the column is not yet resolved, and Compile sets the real number.
			m_columnNo = -2; // means unmatched column, -1 denotes inexistent column, >0 denotes column index
			m_table = null;
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="negation"></param>
		/// <param name="val"></param>
		/// <param name="fieldOperator"></param>
		/// <param name="columnName"></param>
		public FilterColumnData(Boolean negation, Byte[] val, FieldOperator fieldOperator, String columnName) {
			m_negation = negation;
			m_val = val;
			m_fieldOperator = fieldOperator;

			m_columnName = columnName;


			m_columnType = System.TypeCode.Empty;
			m_valList = null;
			m_columnNo = -2; // means unmatched column, -1 denotes inexistent column, >0 denotes column index
			m_table = null;
		}

		public FilterColumnData(Boolean negation, Byte[] val, FieldOperator fieldOperator, String columnName, DTable table) {

			m_negation = negation;
			m_val = val;
			m_fieldOperator = fieldOperator;

			m_columnName = columnName;

			m_table = table;

			m_columnType = System.TypeCode.Empty;
			m_valList = null;
			m_columnNo = -2; // means unmatched column, -1 denotes inexistent column, >0 denotes column index
			
		}

		internal short GetColumnNumber(String columnName) {
			if (m_table.Info.HasCol(columnName) == false) {
				m_table.AddDynamicColumn(columnName, TypeCode.String, false);
			}
			return m_table.Info.GetColNoByName(columnName);
		}

		/// <summary>
		/// Compiles the evaluator class debugging error scenarios
		/// </summary>
		/// <returns>-8 when the table is unspecified,
		/// -11 for operator error operand type mismatch</returns>
		public int Compile() {
			if (m_table == null) {
				LANDETROLog.LogError("Filter column data object with unspecified table.");
				return -8;
			}

			// Load column reference and type
			m_columnNo = GetColumnNumber(m_columnName);
			m_columnType = m_table.Info.Columns[m_columnNo].Type;
			
			if (m_fieldOperator == FieldOperator.operatorSetMatch) {
				// the type of the filter value must always be the full type of the value or string,
				// Int32 values of sizes other than 4 cannot be used with operatorSetMatch.
				// Since string are the only non-trivial types, implement constraint that only integer and string
				// values are allowed in names of columns used with setMatch.
				if (!TypeUtils.IsIntegerOrString(m_columnType)) {
					LANDETROLog.LogError("Values in set operator not supported for type {0}.", m_columnType.ToString());
					return -11;
				}
				// Set match values arrive as a single ";" separated byte value, which is split
				// here by the column type.
				m_valList = ByteConverter.GetValuesList(m_val, (TypeCode)m_columnType, ";");
			}
			if (m_columnType == TypeCode.DateTime)
				{
				if (m_table.Info.Columns[m_columnNo].SubType == SubTypeCode.Time)
				{
					DateTime m_valAsDateTime = ByteConverter.ToDateTime(m_val);
					// Time columns compare only the time of day, so the date is fixed to
					// 1980-01-01.
					DateTime newVal = new DateTime(1980, 1, 1, m_valAsDateTime.Hour, m_valAsDateTime.Minute, m_valAsDateTime.Second);
					m_val = ByteConverter.ToByteArray(newVal);
				}
				else if (m_table.Info.Columns[m_columnNo].SubType == SubTypeCode.Date)
				{
					DateTime m_valAsDateTime = ByteConverter.ToDateTime(m_val);
					
					// Date columns compare only the day, so the time is fixed to noon.
					DateTime newVal = new DateTime(m_valAsDateTime.Year, m_valAsDateTime.Month, m_valAsDateTime.Day, 12, 0, 0);
					m_val = ByteConverter.ToByteArray(newVal);
				}
			}
			return 0;
		}


		/// <summary>
		/// Access data table. There is no .Set(Table table) because this should be done in the constructor,
		/// only once
		/// </summary>
		[XmlIgnore]
		public DTable Table {
			get { return m_table; }
			set { m_table = value; }
		}

		/// <summary>
		/// Get column number as matching the DTableInfo specified at construction
		/// </summary>
		[XmlIgnore]
		public short ColumnNo {
			get {
				return m_columnNo;
			}
		}

	}

	public class DFilterColumnDataComparer: IComparer<FilterColumnData> {
		public Int32 Compare(FilterColumnData filterColumnData1, FilterColumnData filterColumnData2) {
			// Null sorts before any instance, and two nulls are equal.
			if (filterColumnData1 == null) {
				if (filterColumnData2 == null) {
					return 0;
				}
				return -1;
			}
			
			if (filterColumnData2 == null) {
				return 1; //filterColumnData1 is greater as in ColumnNo2 on a null -> null sorter
			}
			
			// Order is column type, then operator, then non-negated before negated, then value,
			// then column number. Both items must already be compiled, because ColumnNo indexes
			// the table columns.
			TypeCode t1 = filterColumnData1.Table.Info.Columns[filterColumnData1.ColumnNo].Type;
			Int32 cmp = (Int32)t1 - (Int32)filterColumnData2.Table.Info.Columns[filterColumnData2.ColumnNo].Type;
			if (cmp != 0) {
				return cmp;
			}
			
			cmp = (Int32)filterColumnData1.m_fieldOperator - (Int32)filterColumnData2.m_fieldOperator;
			if (cmp != 0) {
				return cmp;
			}

			if (filterColumnData1.m_negation && (!filterColumnData2.m_negation)) {
				return 1;
			}
			if ((!filterColumnData1.m_negation) && filterColumnData2.m_negation) {
				return -1;
			}
			
			// Values are compared using the first item's column type. This follows from the type
			// check above, which ensures both types are equal at this point.
			if (ByteConverter.LessThan(filterColumnData1.m_val, filterColumnData2.m_val, t1)) {
				return -1;
			}
			
			if (ByteConverter.LessThan(filterColumnData2.m_val, filterColumnData1.m_val, t1)) {
				return 1;
			}
			
			return filterColumnData1.ColumnNo - filterColumnData2.ColumnNo;
		}
	}
	
	
	public class FilterExpressionEvaluation {
			public DOperationalResultSet evaluationResult; // if used this is part of a cached result of the query
			/// <summary>
			/// -2 means undefined, -1 means the whole query, and 0 or above is a column number.
			/// </summary>
			public short columnNo; // -2 is undefined, -1 is all query, 0 and above are columns
			public bool singleColumnExpression;

			public FilterExpressionEvaluation() {
				evaluationResult = null;
				columnNo = -2;
				singleColumnExpression = false;
			}
		}
}
