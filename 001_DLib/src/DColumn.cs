/*
 * Keeps the distinct byte values of one table column and hands out a uint index for each. The
 * column works in one of two modes, chosen from the table's column metadata. In list mode every
 * value sits in memory in a forward and a reverse dictionary, and new values are also written
 * through the table's value file. Once the distinct count passes the database's FF_THRESHOLD,
 * ConvertToFlat switches the column to flat mode. In flat mode the values live in a ValuesFile,
 * and m_values becomes a bounded cache: reads fill it on demand and AdjustCache evicts entries
 * first in, first out.
 */
using System;
using System.Collections.Generic;
using CmdLineCommon;
using ce = CmdLineCommon.Errors;
using System.Security;
using DLib.Common;
using System.IO;

namespace DLib {
	public class DColumn {
		private ValuesFile m_valuesFile;
		private bool m_isFlat = false;
		private DTable m_table;
		private ushort m_no;

		/// <summary>
		/// Index-to-value map. In list mode it holds every value. In flat mode it only caches
		/// values read from or written to the file.
		/// </summary>
		private SortedDictionary<uint, byte[]> m_values;
		/// <summary>
		/// Reverse map used only in list mode. ByteArrayComparer makes equal contents match as the
		/// same key. ConvertToFlat sets it to null.
		/// </summary>
		private SortedDictionary<byte[], uint> m_revValues;
		/// <summary>
		/// Flat-mode indexes in the order they entered m_values. AdjustCache dequeues from the
		/// front, so the oldest cached entries are evicted first.
		/// </summary>
		private Queue<uint> m_cachedValues;

		public DColumn(ushort no, DTable table) {
			try {
				m_no = no;
				m_table = table;
				m_isFlat = table.Info.Columns[no].IsFlat;
				if (m_isFlat)
					InitValuesFile();
				else
					InitLists();
			}
			catch (Exception e) {
				LANDETROLog.LogException(e);
			}
		}

		private void InitValuesFile() {
			try {
				m_valuesFile = new ValuesFile(m_table.Path + m_no.ToString() + "_values.dat");
				m_valuesFile.Open();
				// The existing map is kept when ConvertToFlat calls this, so the values already in
				// memory become the first cache contents.
				if (m_values == null)
					m_values = new SortedDictionary<uint, byte[]>();
				m_cachedValues = new Queue<uint>();
			}
			catch (Exception e) {
				LANDETROLog.LogException(e);
			}
		}

		private void InitLists() {
			try {
				m_values = new SortedDictionary<uint, byte[]>();
				m_revValues = new SortedDictionary<byte[], uint>(new ByteArrayComparer());
			}
			catch (Exception e) {
				LANDETROLog.LogException(e);
			}
		}

		public void Init_AddValue(uint valNo, byte[] val) {
			try {
				if (!m_isFlat) {
					// Loads values that were already persisted back into both maps. Flat columns
					// ignore the call and read from their file instead.
					m_values[valNo] = val;
					m_revValues[val] = valNo;
				}
			}
			catch (Exception e) {
				LANDETROLog.LogException(e);
			}
		}

		public uint AddValue(byte[] val) {
			try {
				// Locking on the type serialises AddValue across every column of every table; the
				// lock(this) also keeps GetValue and GetValues of this column out meanwhile.
				lock (typeof(DColumn)) lock (this) {
					if (val == null)
						val = ByteConverter.NullValue();

					if (m_isFlat) {
						return m_valuesFile.AddValue(val);
					}
					else {
						uint valIndex;
						if (!m_revValues.TryGetValue(val, out valIndex)) {
							// New indexes equal the current count, so they stay dense from 0. With
							// three values stored, the next distinct value gets index 3.
							valIndex = (uint)m_values.Count;
							m_values[valIndex] = val;
							m_revValues[val] = valIndex;

							m_table.ValFile.WriteVal(m_no, valIndex, val);
						}

						// The check runs after the value is stored, so the index returned below is
						// still valid after conversion. With a threshold of 86500, the 86501st
						// distinct value triggers it.
						if (m_revValues.Count > m_table.DBase.Metadata.Params.FF_THRESHOLD)
							ConvertToFlat();

						return valIndex;
					}
				}
			}
			catch (Exception e) {
				LANDETROLog.LogException(e);
				// uint.MaxValue is the failure result callers receive.
				return uint.MaxValue;
			}
		}

		public byte[] GetValue(uint valNo) {
			try {
				lock(this) {
					// A cache miss reads the single index from the file. If the file returns no
					// entry for it, the lookup throws, and the method logs the exception and
					// returns null.
					if (m_isFlat && !m_values.ContainsKey(valNo)) {
						List<uint> indexes = new List<uint>();
						indexes.Add(valNo);
						Dictionary<uint, byte[]> vals = m_valuesFile.GetValuesForIndexes(indexes);
						m_values[valNo] = vals[valNo];
						m_cachedValues.Enqueue(valNo);
					}
					byte[] val = m_values[valNo];
					AdjustCache();
					return val;
				}
			}
			catch (Exception e) {
				LANDETROLog.LogException(e);
				return null;
			}
		}

		public List<byte[]> GetValues(List<uint> indexes) {
			try {
				lock (this) {
					LANDETROLog.LogInfo("Getting values from column {0} for {1} indexes", m_no, indexes.Count);
					if (m_isFlat) {
						LANDETROLog.LogInfo("Column is flat");
						LANDETROLog.LogInfo("Preparing indexes to fetch");
						List<uint> indexesToFetch = new List<uint>();
						foreach (uint key in indexes) {
							// Duplicates are skipped, so each missing index is read from the file
							// once.
							if (!m_values.ContainsKey(key) && !indexesToFetch.Contains(key)) {
								indexesToFetch.Add(key);
							}
						}
						LANDETROLog.LogInfo("Fetching values");
						Dictionary<uint, byte[]> vals = m_valuesFile.GetValuesForIndexes(indexesToFetch);
						// Results are paired with requested indexes by position. The loop expects
						// one returned entry for each index that was fetched.
						for (int i = 0; i < vals.Count; i++) {
							m_values[indexesToFetch[i]] = vals[indexesToFetch[i]];
							m_cachedValues.Enqueue(indexesToFetch[i]);
						}
					}

					LANDETROLog.LogInfo("Getting values");
					List<byte[]> resultVals = new List<byte[]>();
					foreach (uint ind in indexes) {
						int index = (int)ind;
						byte[] val;
						if (m_values.TryGetValue((uint)index, out val)) {
							resultVals.Add(val);
						}
						else {
							LANDETROLog.LogError("Value not found for index {0} in column {1}, table {2} - adding null", index, m_no, m_table.Name);
							// An empty array takes the place of a missing value, so the result
							// keeps one entry per requested index, in the same order.
							resultVals.Add(new byte[0]);
						}
					}
					AdjustCache();
					return resultVals;
				}
			}
			catch (Exception e) {
				LANDETROLog.LogException(e);
				return new List<byte[]>();
			}
		}

		public void AdjustCache() {
			try {
				if (m_isFlat) {
					LANDETROLog.LogInfo("Adjusting cache for flat column");
					// Evicts oldest-first until at most FF_MAX_CACHE indexes remain cached.
					while (m_cachedValues.Count > m_table.DBase.Metadata.Params.FF_MAX_CACHE) {
						m_values.Remove(m_cachedValues.Dequeue());
					}
				}
			}
			catch (Exception e) {
				LANDETROLog.LogException(e);
			}
		}

		public void ConvertToFlat() {
			try {
				LANDETROLog.LogInfo("Converting column {0} to flat file ...", m_no);
				m_isFlat = true;
				InitValuesFile();
				// Copies values in index order 0..Count-1. This relies on the list-mode keys being
				// dense from 0.
				for (int i = 0; i < m_values.Count; i++) {
					m_valuesFile.AddValue(m_values[(uint)i]);
				}

				m_revValues = null;
				m_cachedValues = new Queue<uint>();
				// SortedDictionary enumerates keys in ascending order. After AdjustCache trims the
				// queue, the highest indexes stay cached.
				foreach (uint key in m_values.Keys) {
					m_cachedValues.Enqueue(key);
				}
				AdjustCache();

				m_table.Info.Columns[m_no].IsFlat = true;
				m_table.DBase.SaveMetaIfChanged();
			}
			catch (Exception e) {
				LANDETROLog.LogException(e);
			}
		}

		public void Flush() {
			try {
				if (m_isFlat) {
					m_valuesFile.Flush();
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
	}
}
