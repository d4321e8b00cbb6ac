/*
 * Manages one database as a remote object: its data directory and file prefix, the on-disk lock,
 * the XML metadata file, and the set of tables. Initialize sets up the stream factory, takes the
 * lock, loads the metadata and builds one DTable per table entry. ShutDown saves the metadata,
 * shuts down every table and releases the lock. SaveMeta writes through a temporary file, and
 * LoadMeta recovers from a save that stopped part-way. The class also decides whether the database
 * should be rotated and whether a field name falls under anonymization.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using System.Security.Permissions;
using System.Threading;
using System.Globalization;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;
using DLib.v2.Storage;
using System.Runtime.ConstrainedExecution;
using selmcrmi.DatabaseMaintenance;
using selmcrmi;

namespace DLib.v2 {
	public class DBase : MarshalByRefObject {
		
		/// <summary>
		/// These are matched as case-sensitive substrings of the field name. The entries with a
		/// trailing space only match when a space follows the word.
		/// </summary>
		private static List<string> ANON_KEYWORDS = new List<string>() {
			"computer",
			"server",
			"machine",
			"ip",
			"address",
			"user",
			"sid",
			"field ",
			"login ",
			"domain",
			"terminal",
			"workstation",
			"client id"
		};

		//Exclude - description might contain keywords in connection with field names but should not be anonymized
		private static List<string> ANON_EXCLUDE_FIELDS = new List<string>() { "description", "description id" };

		private StreamFactory m_streamFactory;

		private string m_dataPath;
		private string m_dbName;
		private string m_metaPath;
		private Dictionary<string, DTable> m_tables = new Dictionary<string, DTable>();
		private DBMeta m_metadata;
		private bool m_initialized = false;
		private Common.DBLock m_lock;
		
		[SecurityPermission(SecurityAction.Demand, Flags = SecurityPermissionFlag.Infrastructure)]
		public override Object InitializeLifetimeService()
		{
			// For .NET remoting, an initial lease time of zero means the lease never expires, so
			// this remote object is not collected for lease timeout.
			ILease lease = (ILease)base.InitializeLifetimeService();
			if (lease.CurrentState == LeaseState.Initial)
			{
				lease.InitialLeaseTime = TimeSpan.Zero;
			}
			return lease;
		}
		
		public string Id
		{
			set;
			get;
		}
		
		internal DBase(string dataPath, string dbName) {
			LANDETROLog.LogInfo("Creating database: {0} - {1}", dataPath, dbName);
			// Only the stored name is lowercased here. CreateDataPath below also lowercases the
			// whole combined path.
			m_dbName = dbName.ToLower(CultureInfo.InvariantCulture);

			// Make sure the given path always ends with a "\"
			if (!dataPath.EndsWith("\\")) {
				dataPath += "\\";
			}

			// Create the data directory if it doesn't exist
			if (!Directory.Exists(dataPath)) {
				Directory.CreateDirectory(dataPath);
			}
			// For example, "C:\Data" and "Main" give the prefix "c:\data\main_", and the metadata
			// file becomes "c:\data\main_meta.xml".
			m_dataPath = CreateDataPath(dataPath, dbName);
			m_metaPath = m_dataPath + "meta.xml";
			m_initialized = false;
			m_lock = new Common.DBLock(m_dataPath);
		}

		public static string CreateDataPath(string dataPath, string dbName) {
			return Path.Combine(dataPath, dbName + "_").ToLowerInvariant();
		}

		internal bool ArleadyCreated() {
			return File.Exists(m_metaPath);
		}

		internal static bool CheckIfDbExists(string dataPath, string dbName) {
			// The arguments are concatenated as given, so dataPath must already end with a
			// separator to find the file that the constructor's prefix produces.
			return File.Exists(dataPath + dbName + "_meta.xml");
		}

		public bool Lock() {
			// An unclean shutdown is only logged. Locking still goes ahead.
			if (!m_lock.CleanShutdown()) {
				LANDETROLog.LogError("Unclean shutdown of database detected!!!");
			}
			if (!m_lock.Lock()) {
				LANDETROLog.LogError("Cannot lock database");
				return false;
			}
			return true;
		}

		public void Unlock() {
			m_lock.Unlock();
		}

		public bool HasTable(string tableName) {
			// Table names are stored lowercased, so all lookups are case-insensitive.
			tableName = tableName.ToLower(CultureInfo.InvariantCulture);
			return m_tables.ContainsKey(tableName);
		}

		public DTable GetTable(string tableName) {
			tableName = tableName.ToLower(CultureInfo.InvariantCulture);
			DTable t = null;
			m_tables.TryGetValue(tableName, out t);
			return t;
		}

		public DTable CreateTable(string name, int numCols) {
			DTable t = null;
			name = name.ToLower(CultureInfo.InvariantCulture);
			// Add table to
			DTableInfo tableInfo = new DTableInfo(name, numCols);
			// The metadata is saved before the table object exists. If saving fails, the entry is
			// removed again and null is returned, so memory and disk stay in step.
			Metadata.TablesInfo.Add(tableInfo);
			if (!SaveMeta()) {
				Metadata.TablesInfo.Remove(tableInfo);
				return null;
			}
			// Create and init the table
			t = new DTable(name, this);
			// A name that is already present replaces the map entry, while another DTableInfo is
			// appended to the metadata.
			m_tables[name] = t;
			t.Init();
			Flush();
			return t;
		}

		internal void LoadMeta() {
			lock (this) {
				DBMeta tempMeta = null;
				String metaPathTemp = m_metaPath + ".tmp";
				// A crash between the delete and the move in SaveMeta leaves only meta.xml.tmp,
				// which is then taken as meta.xml.
				if (!File.Exists(m_metaPath) && File.Exists(metaPathTemp)) {
					File.Move(metaPathTemp, m_metaPath);
				}
				if (File.Exists(m_metaPath)) {
					try {
						XmlSerializer serializer = new XmlSerializer(typeof(DBMeta));
						FileStream fs = new FileStream(m_metaPath, FileMode.Open);
						tempMeta = (DBMeta)serializer.Deserialize(fs);
						foreach (DTableInfo dti in tempMeta.TablesInfo) {
							// Each table entry gets its post-deserialization adjustment before the
							// tables are built from it.
							dti.AdjustAfterLoad();
						}
						fs.Close();
					}
					catch (Exception e) {
						LANDETROLog.LogInfo("Unexpected exception: {0}", new object[] { e.Message });
					}
					// If deserialization threw, tempMeta is still null, so m_metadata becomes
					// null.
					m_metadata = tempMeta;
				}
				else {
					m_metadata = new DBMeta();
				}
			}
		}

		internal bool SaveMeta() {
			lock (this) {
				try {
					if (m_metadata == null) {
						m_metadata = new DBMeta();
					}
					// Save to temporary file first
					string metaPathTemp = m_metaPath + ".tmp";
					// The temporary file is deleted first, so OpenOrCreate below starts from an
					// empty file and no old bytes remain past the new content.
					if (File.Exists(metaPathTemp))
						File.Delete(metaPathTemp);

					XmlSerializer serializer = new XmlSerializer(typeof(DBMeta));
					FileStream fs = new FileStream(metaPathTemp, FileMode.OpenOrCreate);
					serializer.Serialize(fs, m_metadata);
					fs.Close();


					// Then delete old file
					if (File.Exists(m_metaPath))
						File.Delete(m_metaPath);

					// Move the new file to meta.xml
					File.Move(metaPathTemp, m_metaPath);
					return true;
				}
				catch (Exception e) {
					LANDETROLog.LogInfo("Unexpected exception: {0}", new object[] { e.Message });
					return false;
				}
			}
		}

		internal void SaveMetaIfChanged() {
			// The change flag stays after a failed save, so the next call tries again.
			if (m_metadata.IsChanged() && SaveMeta()) {
				m_metadata.ClearChangeFlag();
			}
		}

		public bool IsFieldAnonymized(string fieldName) {
			if (selmcrmi.EncryptionSettings.AnonymizeData) {
				foreach (string key in ANON_KEYWORDS) {
					// Exclusions match only whole names. "description" contains "ip" but is still
					// not anonymized, while "user name" is.
					if (fieldName.Contains(key) && !ANON_EXCLUDE_FIELDS.Contains(fieldName))
						return true;
				}
			}

			return false;
		}

		public bool Initialize() {
			lock (this) {
				if (!m_initialized) {
					StreamFactory = new StreamFactory();
					// Metadata is read before LoadMeta runs in this method, so m_metadata must
					// already be set when Initialize is called.
					if (Metadata.Encrypted) {
						StreamFactory.EnableEncryption(Metadata.Password);
					}
					// If the lock cannot be taken, the method returns false with m_initialized
					// still false, so a later call tries the whole setup again.
					if (!Lock()) {
						return false;
					}
					// Load meta
					LoadMeta();
					// Load tables
					for (int i = 0; i < Metadata.TablesInfo.Count; i++) {
						DTableInfo dti = Metadata.TablesInfo[i];
						DTable t = new DTable(dti.Name, this);
						t.Init();
						m_tables[dti.Name] = t;
					}
					m_initialized = true;
				}
				return m_initialized;
			}
		}

		public void Flush() {
			SaveMeta();
		}

		public void ShutDown() {
			lock (this) {
				if (m_initialized) {
					// Metadata is saved before the tables shut down and the lock is released.
					SaveMeta();
					LANDETROLog.LogInfo("Shuting down data mgr ...");
					foreach (DTable t in m_tables.Values) {
						t.ShutDown();
					}
					Unlock();
					m_initialized = false;
				}
			}
		}

		internal void EncryptDecrypt() {
			foreach (DTable t in m_tables.Values) {
				t.EncryptDecrypt();
			}
		}

		internal Boolean ShouldRotate {
			get {
				RotationSettings settings = MaintenanceSettingsMgr.LoadRotationSettings();
				bool result = false;

				// Each enabled condition is checked on its own, and any one of them is enough to
				// set result to true.
				if (settings.Enabled) {
					if (settings.RotateOnRecordLimit && RowsCount >= settings.RecordLimit) {
						result = true;
					}
					// SpaceLimit is in GiB. A limit of 2 compares Size against 2147483648 bytes.
					if (settings.RotateOnSpaceLimit && Size >= settings.SpaceLimit * 1024L * 1024L * 1024L) {
						result = true;
					}
					if (settings.RotateAfterXWeeks) {
						// With AfterXWeeks set to 3, rotation becomes due once 21 days have passed
						// since creation.
						if ((DateTime.UtcNow - Metadata.Params.CREATION_DATE).TotalDays >= settings.AfterXWeeks * 7L) {
							result = true;
						}
					}
					if (settings.RotateEachXMonths) {
						TimeSpan timeEllapsed = DateTime.UtcNow - Metadata.Params.CREATION_DATE;
						LANDETROLog.LogInfo("Metadata Params CREATION_DATE: {0}, TimePassed TotalDays: {1}",
							Metadata.Params.CREATION_DATE.ToString(), timeEllapsed.TotalDays.ToString());

						//if the database wasn't made recently, check if it's time to rotate now
						if (timeEllapsed.TotalDays >= settings.EachXMonths * 30L) {
							LANDETROLog.LogInfo("The {0} 'th day o this mounth", DateTime.UtcNow.Day.ToString());
							if(1 == DateTime.UtcNow.Day)
							{
								result = true;
							}
						}
						//if the database was made recently, but not today, rotate now
						else if (timeEllapsed.TotalDays >= 2)
						{
							if (Metadata.Params.CREATION_DATE.Day != 1)
							{
								if (DateTime.UtcNow.Day == 1)
								{
									result = true;
								}
							}
						}
						//if the database was created this day, there should be no rotation
						else
						{
							LANDETROLog.LogWarning("Less than two days passed since the DB creation date. Rotation will not be made.");
						}
					}

					LANDETROLog.LogInfo("Should Rotate: {0}", result.ToString());
				}

				return result;
			}
		}

		public long RowsCount {
			get {
				long r = 0;
				foreach (DTable t in m_tables.Values) {
					r += t.RowCount;
				}
				return r;
			}
		}

		public long Size {
			get {
				long size = 0;
				foreach (DTable t in m_tables.Values) {
					size += t.GetSize();
				}
				return size;
			}
		}

		public List<DRow> RowsFromPRows(String tableName, List<PseudoRow> pRows) {
			// The name is not lowercased here, and an unknown name makes the dictionary lookup
			// throw.
			return m_tables[tableName].GetRows(pRows);
		}

		public String DataPath {
			get {
				return m_dataPath;
			}
		}

		public DBMeta Metadata {
			get {
				return m_metadata;
			}
		}

		internal StreamFactory StreamFactory {
			get {
				return m_streamFactory;
			}
			set {
				m_streamFactory = value;
			}
		}
	}
}
