using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using DLib.v2.Storage;
using DLib.Common;

namespace DLib.v2 {
	// Data manager configuration - to be given the first time it is created
	public class DBMeta {
		/// <summary>
		/// Only the setters of Encrypted, Params, TablesInfo and Version set m_changed. Changes
		/// made inside those objects, such as TablesInfo.Add, are not tracked.
		/// </summary>
		private Boolean m_encrypted = false;
		private Boolean m_changed = false;
		public Params m_params = new Params();

		public void ClearChangeFlag() {
			m_changed = false;
		}

		public Boolean IsChanged() {
			return m_changed;
		}

		public Boolean Encrypted {
			set {
				m_encrypted = value;
				m_changed = true;
			}
			get {
				return m_encrypted;
			}
		}

		/// <summary>
		/// Password does not set m_changed, so it is only persisted when something else triggers
		/// SaveMeta.
		/// </summary>
		public string Password { set; get; }

		public Params Params {
			set {
				m_params = value;
				m_changed = true;
			}
			get {
				return m_params;
			}
		}

		// List containing the data about the tables
		List<DTableInfo> m_tablesInfo = new List<DTableInfo>();
		public List<DTableInfo> TablesInfo {
			set {
				m_tablesInfo = value;
				m_changed = true;
			}
			get {
				return m_tablesInfo;
			}
		}
		public DLib.Common.Version m_version = new DLib.Common.Version();
		public DLib.Common.Version Version {
			set {
				m_version = value;
				m_changed = true;
			}
			get {
				return m_version;
			}
		}
	}

	[Serializable]
	public class Params {
		public Int32 FILE_BUFFER = 10240;
		public Int32 NUM_THREADS = 8;
		/// <summary>
		/// 2^30 = 1073741824.
		/// </summary>
		public UInt32 MAX_ROWS_PER_TABLE = 1073741824; // Max 2^30 per table
		public UInt32 MAX_ROWS_PER_DB = 1073741824;
		/// <summary>
		/// 1048576000 = 1000 * 2^20.
		/// </summary>
		public UInt32 ROTATE_THRESHOLD = 1048576000;
		public Int32 FF_THRESHOLD = 86500; // Max number of allocated indexes that no longer keeps us in memory
		/// <summary>
		/// This is set when the object is constructed and is then overwritten by the deserialised
		/// value, so it only holds "now" for a new database.
		/// </summary>
		public DateTime CREATION_DATE = DateTime.UtcNow;
    }
}
