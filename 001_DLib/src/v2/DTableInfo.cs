/*
 * Describes a table's columns and maps lowercased column names to column numbers. Columns added by
 * AddDynamicCol are numbered with the collection's Count, and virtual ones one below its current
 * minimum, so they go negative. The name map is filled lazily by InitDictionary whenever it holds
 * fewer entries than the collection. Adding a column, or a change reported by any column, marks
 * the table as changed until ClearChangeFlag.
 */
using System;
using System.Collections.Generic;


namespace DLib.v2
{
    [Serializable]
	public class DTableInfo
	{
		public DTableInfo()
		{

		}

		/// <summary>
		/// Creates numFixedCols placeholder columns named by position: "0", "1" and so on.
		/// </summary>
		public DTableInfo(string name, int numFixedCols)
		{
			NumFixedCols = numFixedCols;
			Name = name;
			for (int colNo = 0; colNo < numFixedCols; colNo++)
			{
				DColInfo col = new DColInfo();
				col.Name = colNo.ToString();
				m_columns.Add(col);
			}
		}

		/// <summary>
		/// Rebuilds the column order after loading, where a negative Number marks a virtual column.
		/// Each virtual one is inserted at the front, which reverses their loaded order, while
		/// standard ones keep theirs.
		/// </summary>
		public void AdjustAfterLoad()
		{
			// make sure all virtual columns are before the first standard column!
			List<DColInfo> cols = new List<DColInfo>(this.Columns);
			Columns.Clear();
			foreach (DColInfo ci in cols)
			{
				if (ci.Number < 0)
				{
					Columns.VirtualColumns.Insert(0, ci);
				}
				else
				{
					Columns.StandardColumns.Add(ci);
				}
			}
		}

		public string Name
		{
			get
			{
				return m_name;
			}
			set
			{
				m_name = value;
			}
		}

		public int NumFixedCols
		{
			get
			{
				return m_numFixedCols;
			}
			set
			{
				m_numFixedCols = value;
			}
		}
		
		public ColumnCollection<DColInfo> Columns
		{
			get
			{
				return m_columns;
			}
		}

		public bool HasCol(string name)
		{
			InitDictionary();
			short result;
			return m_nameToNoMap.TryGetValue(name.ToLowerInvariant(), out result);
		}

		public System.Int16 GetColNoByName(string name)
		{
			name = name.ToLowerInvariant();
			InitDictionary();
			// A missing name is logged and reported as short.MaxValue instead of throwing.
			short result = short.MaxValue;
			if (!m_nameToNoMap.TryGetValue(name, out result))
			{
				LANDETROLog.LogError("Attempting to get a column index for non existing column {0}", name);
				return short.MaxValue;
			}
			return result;
		}

		public System.Int16 AddDynamicCol(string name, System.TypeCode type, bool isFlat)
		{
			name = name.ToLowerInvariant();
			InitDictionary();
			short result;
			// An existing name returns its number unchanged, so re-adding keeps the original type
			// and flags.
			if (!m_nameToNoMap.TryGetValue(name, out result))
			{
				DColInfo col = new DColInfo();
				col.Name = name;
				col.Type = type;
				col.IsIndexed = true;
				// allows us to skip this column in saving
				col.Dynamic = true;
				col.IsFlat = isFlat;

				// Numbered with Count taken before the add.
				result = (short)m_columns.Count;
				col.Number = result;
				m_columns.Add(col);
				m_nameToNoMap[name] = result;
				MarkAsChanged();
			}
			return result;
		}

        public short AddVirtualColumn(string name, System.TypeCode type, DColInfo.SubTypeCode subType, bool isFlat)
        {
            name = name.ToLowerInvariant();
            InitDictionary();
            short result;
            if (!m_nameToNoMap.TryGetValue(name, out result))
            {
                DColInfo col = new DColInfo();
                col.Name = name;
                col.Type = type;
                col.SubType = subType;
                col.IsIndexed = false;
                // allows us to skip this column in saving
                col.Dynamic = true;
                col.IsFlat = isFlat;
                col.IsVirtual = true;

                // One below the lowest existing number: with virtual columns -1 and -2 present,
                // Min is -2 and the new column gets -3.
                result = (short)(m_columns.Min - 1);
                col.Number = result;
                m_columns.AddVirtual(col);
                m_nameToNoMap[name] = result;
                MarkAsChanged();
            }
            return result;
        }

		public string GetColumnName(System.Int16 colNo)
		{
			return m_columns[colNo].Name;
		}

		public System.TypeCode GetColumnType(System.Int16 colNo)
		{
			return m_columns[colNo].Type;
		}


		/// <summary>
		/// Once set, the flag stays true. Column flags are only polled while it is false, so a
		/// single changed column latches the whole table until ClearChangeFlag.
		/// </summary>
		public bool IsChanged()
		{
			if (!m_isChanged)
			{
				foreach (DColInfo column in m_columns)
				{
					m_isChanged |= column.IsChanged();
				}
			}
			return m_isChanged;
		}

		public void MarkAsChanged()
		{
			m_isChanged = true;
		}

		public void ClearChangeFlag()
		{
			m_isChanged = false;
			foreach (DColInfo column in m_columns)
			{
				column.ClearChangeFlag();
			}
		}

		private void InitDictionary()
		{
			// don't initialize it if no new columns have been re-added
			if (m_nameToNoMap.Count < m_columns.TotalCount)
			{
				// Walks from Min up to AbsCount - 1, so negative virtual numbers are mapped along
				// with standard ones.
				for (int colNo = m_columns.Min; colNo < m_columns.AbsCount; colNo++)
				{
					m_nameToNoMap[m_columns[colNo].Name] = (short)colNo;
				}
			}
		}

		private bool m_isChanged = false;

		private string m_name = "";
		/// <summary>
		/// Stays -1 unless the two-argument constructor or the property sets it.
		/// </summary>
		private int m_numFixedCols = -1;

		private ColumnCollection<DColInfo> m_columns = new ColumnCollection<DColInfo>();

		private Dictionary<string, short> m_nameToNoMap = new Dictionary<string, short>();

	}
}
