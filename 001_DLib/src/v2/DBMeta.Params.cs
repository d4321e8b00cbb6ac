using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using DLib.v2.Storage;
using DLib.Common;

namespace DLib.v2 {
	// Data manager configuration - to be given the first time it is created; its members are in DBMeta.cs.
	public partial class DBMeta {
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
