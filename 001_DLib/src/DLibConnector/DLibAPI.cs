/*
 * Static gateway between callers and the database server interface. OpenDBase is the hub: for the
 * configured main storage it may rotate to a new numbered database and delete the oldest ones,
 * then it creates the events and descriptions tables if they are absent and switches anonymization
 * on or off from the current setting. ShouldRotateMainDBase decides from the rotation settings
 * whether a rotation is due, and RotateMainDBase performs one through OpenDBase. GetMainDBase
 * reopens the main database on every call and clears the per-table cache of preallocated rows when
 * its Id changes; MainDBaseGetRow hands rows out of that cache and MainDBaseInsertNRows stores
 * filled rows. The cache and the remembered main Id are shared static state, guarded by a lock on
 * the DLibAPI type object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DLib;
using DLib.v2;
using DLib.Common;
using selmcrmi.DatabaseMaintenance;
using selmcrmi.DbConnections;
using v2Filter = DLib.v2.Filter;

namespace DLibConnector
{
    /// <summary>
    /// A static class that is used to connect to DLIb.
    /// </summary>
    public static class DLibAPI
    {
        /// <summary>
        /// Returns the database for connInfo, or null when the server interface returns none. If
        /// rotation happens during this call, the returned instance is a different, newly numbered
        /// database, so the result, not connInfo, tells which database was opened.
        /// </summary>
        public static DBase OpenDBase(DConnectionInfo connInfo)
        {
            LANDETROLog.LogInfo("Opening dbase");
            DBase dbase = ServerMgr.GetServerInterface().GetDBase(connInfo);
            if (dbase == null)
                return null;
            
            // Rotation and deletion errors are logged and swallowed, so opening still completes
            // with whichever database dbase refers to at that point.
            try
            {
                LANDETROLog.LogInfo("Checking to see if db should be rotated ...");

                // Rotation applies only when connInfo matches the configured main storage on both
                // path and name (exact string equality); any other database is opened as it is.
                if (DbConnsMgr.MainFileStorage.Path == connInfo.Path && DbConnsMgr.MainFileStorage.DbName == connInfo.Name)
                {
                    RotationSettings s = MaintenanceSettingsMgr.LoadRotationSettings();
                    // Both the database's own ShouldRotate flag and the Enabled setting must be
                    // true.
                    if (dbase.ShouldRotate && s.Enabled == true)
                    {
                        LANDETROLog.LogInfo("Rotating database ...");
                        string prefName = DbConnsMgr.GetDbName(DbConnsMgr.MainFileStorage.DbName);
                        List<string> existingDatabases = DbConnsMgr.GetExistingDbs(DbConnsMgr.MainFileStorage.Path, prefName);
                        // A new database is created when fewer than s.Databases exist, when
                        // s.Databases is 0, or when deletion of old databases is enabled. Example:
                        // Databases = 3 with 3 existing and DeleteDatabases true creates a fourth,
                        // which the deletion loop below trims back to 3.
                        bool createNewDB = existingDatabases.Count < s.Databases;
                        if (createNewDB == false)
                            createNewDB = s.Databases == 0;
                        if (createNewDB == false)
                            createNewDB = s.DeleteDatabases == true;
                        if (createNewDB == true)
                        {
                            long maxDbNumber = DbConnsMgr.GetBiggestDbNumber(existingDatabases);
                            // The new name is the prefix, a '#' and one more than the largest
                            // existing number; with prefName#1 and prefName#2 present this yields
                            // prefName#3.
                            string dbName = string.Format("{0}#{1}", prefName, maxDbNumber + 1);
                                                        
                            DConnectionInfo tmpConnInfo = new DConnectionInfo(DbConnsMgr.MainFileStorage.Path, dbName, DbConnsMgr.MainFileStorage.EncryptDb, DbConnsMgr.MainFileStorage.EncryptionPassword);
                            // From here on dbase refers to the new database, so the table setup
                            // and anonymization below apply to it.
                            dbase = ServerMgr.GetServerInterface().GetDBase(tmpConnInfo);
                        }
                        LANDETROLog.LogInfo("Checking to see if databases should be deleted ...");
                        if (s.DeleteDatabases == true)
                        {
                            // The list is read again so it includes the database just created.
                            existingDatabases = DbConnsMgr.GetExistingDbs(DbConnsMgr.MainFileStorage.Path, prefName);

                            LANDETROLog.LogInfo("Deleting databases ...");
                            // Deletes the lowest-numbered database one at a time until no more
                            // than s.Databases remain.
                            while (existingDatabases.Count > s.Databases)
                            {
                                long minDbNumber = DbConnsMgr.GetSmallestDbNumber(existingDatabases);
                                string dbName = prefName;
                                // When the smallest number is negative the name stays the bare
                                // prefix, so the database without a '#' suffix is the one passed
                                // to DeleteDatabase.
                                if(minDbNumber >= 0)
                                  dbName += "#" + minDbNumber.ToString();
                                                                                          
                                if (DBMgr.DeleteDatabase(DbConnsMgr.MainFileStorage.Path, dbName))
                                {
                                    existingDatabases = DbConnsMgr.GetExistingDbs(DbConnsMgr.MainFileStorage.Path, prefName);
                                }
                                else
                                {
                                    // A failed delete leaves the list unchanged, so the loop stops
                                    // instead of retrying the same name forever.
                                    break;
                                }
                                
                            }
                        }
                    }
                }
                else
                {
                    LANDETROLog.LogInfo("Database {0} - {1} is not the Main Database. Rotation will not be executed!", connInfo.Path, connInfo.Name);
                }
                
                LANDETROLog.LogInfo("Checking completed ...");
            }
            catch (Exception e)
            {
                LANDETROLog.LogException(e);
            }
            
            // Tables are created only when missing, so the schema below reaches only new
            // databases; an existing events table keeps its columns.
            if (dbase.HasTable("events") == false)
            {
                // The events table gets 9 fixed columns, set by index 0 to 8 with SetColParams;
                // every other column is added afterwards as a dynamic column.
                DTable t = dbase.CreateTable("events", 9);
                t.SetColParams(0, "date", false, TypeCode.DateTime, DColInfo.SubTypeCode.Date, true);
                t.SetColParams(1, "time", false, TypeCode.DateTime, DColInfo.SubTypeCode.Time, true);
                t.SetColParams(2, "importance", false, TypeCode.Int32, DColInfo.SubTypeCode.None, true);
                t.SetColParams(3, "rule name", false, TypeCode.String, DColInfo.SubTypeCode.None, true);
                t.SetColParams(4, "monitored machine", false, TypeCode.String, DColInfo.SubTypeCode.None, true);
                t.SetColParams(5, "log format", false, TypeCode.String, DColInfo.SubTypeCode.None, true);
                t.SetColParams(6, "log name", false, TypeCode.String, DColInfo.SubTypeCode.None, true);
                t.SetColParams(7, "event id", false, TypeCode.Int32, DColInfo.SubTypeCode.None, true);
                t.SetColParams(8, "in work hours", false, TypeCode.Int32, DColInfo.SubTypeCode.None, true);
                t.AddDynamicColumn("internal timestamp", TypeCode.DateTime, true);
                t.AddDynamicColumn("internal hash", TypeCode.String, true);
                t.AddDynamicColumn("type", TypeCode.Int32, false);
                t.AddDynamicColumn("isadmin", TypeCode.Byte, false);
                t.AddDynamicColumn("description id", TypeCode.Int32, false);
                t.AddDynamicColumn("timestamp", TypeCode.DateTime, true);
                t.AddDynamicColumnWithSubtype("logoff time", TypeCode.DateTime, DColInfo.SubTypeCode.Time, true);
                t.AddDynamicColumn("logoff lread", TypeCode.Int64, false);
                t.AddDynamicColumn("logoff pread", TypeCode.Int64, false);
                t.AddDynamicColumn("logoff lwrite", TypeCode.Int64, false);
                t.AddDynamicColumn("session id", TypeCode.Int64, true);
                t.AddDynamicColumn("entry id", TypeCode.Int64, false);
                t.AddDynamicColumn("statement id", TypeCode.Int64, true);
                t.AddDynamicColumn("return code", TypeCode.Int64, false);
                t.AddDynamicColumn("session cpu", TypeCode.Int64, false);
                t.AddDynamicColumn("extended timestamp", TypeCode.DateTime, true);
                t.AddDynamicColumn("proxy session id", TypeCode.Int64, true);
                t.AddDynamicColumn("instance number", TypeCode.Int64, false);
                t.AddDynamicColumn("scn", TypeCode.Int64, false);
                t.AddDynamicColumn("snmp version", TypeCode.Int32, false);
                t.AddDynamicColumn("type generic", TypeCode.Int32, false);
                t.AddDynamicColumn("type specific", TypeCode.Int32, false);
                t.AddDynamicColumn("client pid", TypeCode.Int32, false);
                t.AddDynamicColumn("duration", TypeCode.Int64, false);
                t.AddDynamicColumn("start time", TypeCode.DateTime, true);
                t.AddDynamicColumn("database id", TypeCode.Int64, false);
                t.AddDynamicColumn("transaction id", TypeCode.Int64, true);
                t.AddDynamicColumn("error", TypeCode.Int32, false);
                t.AddDynamicColumn("severity", TypeCode.Int32, false);
                t.AddDynamicColumn("state", TypeCode.Int32, false);
                t.AddDynamicColumn("facility", TypeCode.Int32, false);
                t.AddDynamicColumn("source pid", TypeCode.Int32, false);
                t.AddDynamicColumn("s-port", TypeCode.Int32, false);
                t.AddDynamicColumn("sc-status", TypeCode.Int32, false);
                t.AddDynamicColumn("source", TypeCode.String, true);
                t.AddDynamicColumn("system time", TypeCode.String, true);
                t.AddDynamicColumn("event record id", TypeCode.String, true);
                t.AddDynamicColumn("target logon id", TypeCode.String, true);
                t.AddDynamicColumn("destination", TypeCode.String, true);
                t.AddDynamicColumn("bytes sent", TypeCode.String, true);
                t.AddDynamicColumn("bytes sent intermediate", TypeCode.String, true);
                t.AddDynamicColumn("bytes received", TypeCode.String, true);
                t.AddDynamicColumn("bytes received intermediate", TypeCode.String, true);
                t.AddDynamicColumn("original client ip", TypeCode.String, true);
                t.AddDynamicColumn("connection time intermediate", TypeCode.String, true);
                t.AddDynamicColumn("connection id", TypeCode.String, true);
                t.AddDynamicColumn("gmt time", TypeCode.String, true);
                t.AddDynamicColumn("ip header", TypeCode.String, true);
                t.AddDynamicColumn("protocol payload", TypeCode.String, true);
                t.AddDynamicColumn("r-host", TypeCode.String, true);
                t.AddDynamicColumn("r-ip", TypeCode.String, true);
                t.AddDynamicColumn("time-taken", TypeCode.String, true);
                t.AddDynamicColumn("cs-bytes", TypeCode.String, true);
                t.AddDynamicColumn("sc-bytes", TypeCode.String, true);
                t.AddDynamicColumn("cs-uri", TypeCode.String, true);
                t.AddDynamicColumn("filterinfo", TypeCode.String, true);
                t.AddDynamicColumn("end time", TypeCode.DateTime, true);
                t.AddDynamicColumn("message", TypeCode.String, true);
                t.AddDynamicColumn("message id", TypeCode.String, false);
                // Adds 28 string columns named with a two-digit index, from "field 00" to "field
                // 27".
                for (int i = 0; i < 28; i++)
                {
                    t.AddDynamicColumn(string.Format("field {0:D2}", i), TypeCode.String, false);
                }
                t.AddDynamicColumn("trap data", TypeCode.String, false);
                t.AddDynamicColumn("trap data 00", TypeCode.String, false);
                t.AddDynamicColumn("trap data 01", TypeCode.String, false);
                t.AddDynamicColumn("trap data 02", TypeCode.String, false);
                t.AddDynamicColumn("check status", TypeCode.Byte, false);
                t.AddDynamicColumn("check size", TypeCode.UInt64, false);
                t.AddDynamicColumn("check used space", TypeCode.UInt64, false);
                t.AddDynamicColumn("check free space", TypeCode.UInt64, false);
                t.AddDynamicColumn("check exist", TypeCode.Byte, false);
                t.AddDynamicColumn("check cpu usage", TypeCode.UInt32, false);
            }
            // The descriptions table has 7 fixed columns and no dynamic ones.
            if (dbase.HasTable("descriptions") == false)
            {
                DTable t = dbase.CreateTable("descriptions", 7);
                t.SetColParams(0, "description id", false, TypeCode.Int32, DColInfo.SubTypeCode.None, true);
                t.SetColParams(1, "event id", false, TypeCode.Int32, DColInfo.SubTypeCode.None, true);
                t.SetColParams(2, "description", false, TypeCode.String, DColInfo.SubTypeCode.None, true);
                t.SetColParams(3, "source hash", false, TypeCode.String, DColInfo.SubTypeCode.None, true);
                t.SetColParams(4, "template", false, TypeCode.String, DColInfo.SubTypeCode.None, true);
                t.SetColParams(5, "flags", false, TypeCode.Int32, DColInfo.SubTypeCode.None, true);
                t.SetColParams(6, "os version", false, TypeCode.String, DColInfo.SubTypeCode.None, true);
            }
            // The setting is applied on every open, so a changed setting reaches an existing
            // database the next time it is opened.
            if (selmcrmi.EncryptionSettings.AnonymizeData == true)
            {
                dbase.EnableAnonymization(ANON_KEYWORDS, ANON_EXCLUDE_FIELDS);
            }
            else
            {
                dbase.DisableAnonymization();
            }
            return dbase;
        }

        /// <summary>
        /// Forwards to the server interface and returns whatever it reports; the next two methods
        /// do the same.
        /// </summary>
        public static bool CloseDBase(string path, string name)
        {
            return ServerMgr.GetServerInterface().CloseDBase(path, name);
        }

        public static bool DeleteDBase(string path, string name)
        {
            return ServerMgr.GetServerInterface().DeleteDBase(path, name);
        }

        public static bool RenameDBase(string path, string name, string newName)
        {
            return ServerMgr.GetServerInterface().RenameDBase(path, name, newName);
        }

        /// <summary>
        /// Unlike its neighbours this bypasses the server interface: DBUtils.DoesDbExists builds a
        /// fresh DBase from path and name, loads its metadata and asks whether it was already
        /// created.
        /// </summary>
        public static bool ExistsDBase(string path, string name)
        {
            return DBUtils.DoesDbExists(path, name);
        }

        /// <summary>
        /// Returns false when rotation is disabled; otherwise each check can only set retVal to
        /// true, so any one satisfied criterion is enough. Each check calls GetMainDBase, which
        /// reopens the main database through OpenDBase.
        /// </summary>
        public static bool ShouldRotateMainDBase()
        {
            RotationSettings s = MaintenanceSettingsMgr.LoadRotationSettings();

            bool retVal = false;
            if (s.Enabled == true)
            {
                if (s.RotateOnRecordLimit == true && (GetMainDBase().RowsCount >= s.RecordLimit))
                {
                    retVal = true;
                }

                // SpaceLimit is scaled by 1024 three times with long literals, so an integer
                // setting is multiplied in 64 bits; SpaceLimit = 2 compares Size against
                // 2,147,483,648.
                if (s.RotateOnSpaceLimit == true && (GetMainDBase().Size >= (s.SpaceLimit * 1024L * 1024L * 1024L)))
                {
                    retVal = true;
                }

                if (s.RotateAfterXWeeks == true)
                {
                    TimeSpan diff = DateTime.UtcNow - GetMainDBase().Metadata.Params.CREATION_DATE;
                    // Age runs from CREATION_DATE to DateTime.UtcNow; AfterXWeeks = 3 rotates once
                    // 21 or more days have passed.
                    if (diff.TotalDays >= (s.AfterXWeeks * 7))
                    {
                        retVal = true;
                    }
                }

                if (s.RotateEachXMonths == true)
                {
                    TimeSpan diff = DateTime.UtcNow - GetMainDBase().Metadata.Params.CREATION_DATE;
                    // A month counts as 30 days, and once EachXMonths * 30 days have passed
                    // rotation still waits for day 1 of a UTC month. Example: EachXMonths = 2
                    // needs at least 60 days and today being the 1st.
                    if (diff.TotalDays >= (s.EachXMonths * 30))
                    {
                        if (1 == DateTime.UtcNow.Day)
                        {
                            retVal = true;
                        }
                    }
                    else
                    {
                        // Before that age is reached, a database created on any day other than the
                        // 1st still rotates on a 1st; created on the 15th with EachXMonths = 1, it
                        // rotates on the following 1st after about 17 days.
                        if (GetMainDBase().Metadata.Params.CREATION_DATE.Day != 1)
                        {
                            if (DateTime.UtcNow.Day == 1)
                            {
                                retVal = true;
                            }
                        }
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Runs the same create-and-trim steps as the rotation inside OpenDBase, without checking
        /// ShouldRotate or Enabled.
        /// </summary>
        public static void RotateMainDBase()
        {
            LANDETROLog.LogInfo("Rotating database ...");

            RotationSettings s = MaintenanceSettingsMgr.LoadRotationSettings();

            string prefName = DbConnsMgr.GetDbName(DbConnsMgr.MainFileStorage.DbName);
            List<string> existingDatabases = DbConnsMgr.GetExistingDbs(DbConnsMgr.MainFileStorage.Path, prefName);
            // Same rule as in OpenDBase: create when under the count, when the count is 0, or when
            // deletion is enabled.
            bool createNewDB = existingDatabases.Count < s.Databases;
            if (createNewDB == false)
                createNewDB = s.Databases == 0;
            if (createNewDB == false)
                createNewDB = s.DeleteDatabases == true;
            if (createNewDB == true)
            {
                long maxDbNumber = DbConnsMgr.GetBiggestDbNumber(existingDatabases);
                string dbName = string.Format("{0}#{1}", prefName, maxDbNumber + 1);

                // OpenDBase creates the numbered database together with its tables and
                // anonymization setting; the returned instance is not kept.
                OpenDBase(new DConnectionInfo(DbConnsMgr.MainFileStorage.Path, dbName, DbConnsMgr.MainFileStorage.EncryptDb, DbConnsMgr.MainFileStorage.EncryptionPassword));
            }

            LANDETROLog.LogInfo("Checking to see if databases should be deleted ...");

            if (s.DeleteDatabases == true)
            {
                existingDatabases = DbConnsMgr.GetExistingDbs(DbConnsMgr.MainFileStorage.Path, prefName);

                LANDETROLog.LogInfo("Deleting databases ...");
                while (existingDatabases.Count > s.Databases)
                {
                    long minDbNumber = DbConnsMgr.GetSmallestDbNumber(existingDatabases);
                    string dbName = prefName;
                    if (minDbNumber >= 0)
                        dbName += "#" + minDbNumber.ToString();

                    // The database is closed through the server before deletion, whereas the loop
                    // in OpenDBase deletes through DBMgr without closing.
                    CloseDBase(DbConnsMgr.MainFileStorage.Path, dbName);
                    if (DeleteDBase(DbConnsMgr.MainFileStorage.Path, dbName))
                    {
                        existingDatabases = DbConnsMgr.GetExistingDbs(DbConnsMgr.MainFileStorage.Path, prefName);
                    }
                    else
                    {
                        // Stops on the first failed delete, since the list would otherwise stay
                        // the same and the loop never end.
                        break;
                    }
                }
            }
        }


        /// <summary>
        /// Id of the main database seen by the last GetMainDBase call; read and written only under
        /// the type lock, and a change triggers ResetCache.
        /// </summary>
        private static string MainDbId = "";
        public static DBase GetMainDBase()
        {
            // The main database is reopened through OpenDBase on every call, so each call also
            // runs the rotation check and table setup, and after a rotation it may return a
            // database with a different Id.
            DBase db = DLibAPI.OpenDBase(new DConnectionInfo(DbConnsMgr.MainFileStorage));
            // the lock of the cached rows' readers
            lock (typeof(DLibAPI))
            {
                // Cached rows were built from the previous main database's tables, so they are
                // dropped whenever the Id changes.
                if (db.Id != MainDbId)
                {
                    LANDETROLog.LogInfo("Main database changed, resetting cache");
                    MainDbId = db.Id;
                    ResetCache();
                }
            }
            return db;
        }

        /// <summary>
        /// Returns the main database unless connId names a known connection; then that connection
        /// becomes DbConnsMgr.ActiveConnId and its database is opened instead. A null or unknown id
        /// falls back to the main database.
        /// </summary>
        public static DBase GetActiveDB(Guid? connId)
        {
            try
            {
                // GetMainDBase runs in every case, so the row cache is checked against the current
                // main database even when another database is returned.
                var dbs = GetMainDBase();

                if (connId.HasValue)
                {
                    var dbConnInfo = DbConnsMgr.GetDbConnById(connId.Value);
                    if (dbConnInfo != null)
                    {
                        DbConnsMgr.ActiveConnId = dbConnInfo.Id;
                        dbs = DLibAPI.OpenDBase(new DConnectionInfo(dbConnInfo));
                    }
                }
                return dbs;
            }
            catch (Exception exc)
            {
                LANDETROLog.LogException(exc);
                // Errors are logged here and passed on to the caller.
                throw exc;
            }
        }

        public static DTable GetMainDBaseTable(string tableName)
        {
            return GetMainDBase().GetTable(tableName);
        }

        /// <summary>
        /// Builds count fresh rows shaped by the table's column info and fixed-column count,
        /// bypassing the row cache.
        /// </summary>
        public static List<DRow> MainDBaseGetNRows(string tableName, int count)
        {
            DTable table = GetMainDBaseTable(tableName);
            return Utils.CreateNRows(count, table, table.Info, table.NumFixedCols);
        }

        /// <summary>
        /// Returns true when the rows are stored and false when preparing a row throws or the
        /// insert fails twice; errors are logged, not thrown.
        /// </summary>
        public static bool MainDBaseInsertNRows(string tableName, List<DRow> rows)
        {
            try
            {
                foreach (DRow r in rows)
                {
                    // Every row is prepared before packing; a failure here skips the insert and
                    // returns false.
                    r.PrepareForInsert();
                }

                try
                {
                    GetMainDBaseTable(tableName).InsertPacked(Utils.PackRows(rows));
                }
                catch (Exception internalExc)
                {
                    // The retry packs the rows again and inserts them against a freshly fetched
                    // table; a second failure goes to the outer catch.
                    LANDETROLog.LogExceptionEx("Exception when inserting row, a retry will be made:", internalExc);
                    //retry insert !!!
                    GetMainDBaseTable(tableName).InsertPacked(Utils.PackRows(rows));
                }
                return true;
            }
            catch (Exception exc)
            {
                LANDETROLog.LogException(exc);
                return false;
            }
        }

        /// <summary>
        /// Hands out one preallocated row for a table of the main database from the shared cache;
        /// rows are built in chunks of ROWS_CHUNK, so most calls build none.
        /// </summary>
        public static DRow MainDBaseGetRow(string tableName)
        {
            DRow rowRetVal = null;
            // Lowercasing makes the cache key case-insensitive, so "Events" and "events" share one
            // list.
            tableName = tableName.ToLowerInvariant();

            lock (typeof(DLibAPI))
            {
                List<DRow> rowsList;
                // A missing or emptied list is refilled with a new chunk, built while the lock is
                // held. Example: the first call for "events" creates 10,000 rows, returns one and
                // leaves 9,999; the 10,001st call builds the next chunk.
                if (m_rowCache.TryGetValue(tableName, out rowsList) == false)
                {
                    rowsList = MainDBaseCreateNRows(tableName, ROWS_CHUNK);
                    m_rowCache[tableName] = rowsList;
                }
                else if (rowsList.Count == 0)
                {
                    rowsList = MainDBaseCreateNRows(tableName, ROWS_CHUNK);
                    m_rowCache[tableName] = rowsList;
                }

                // Taking the last element lets RemoveAt run without shifting the rest of the list.
                rowRetVal = rowsList[rowsList.Count - 1];
                rowsList.RemoveAt(rowsList.Count - 1);
            }

            return rowRetVal;
        }

        public static List<DRow> MainDBaseCreateNRows(string tableName, int rowCount)
        {
            DTable table = GetMainDBaseTable(tableName);
            return Utils.CreateNRows(rowCount, table, table.Info, table.NumFixedCols);
        }

        /// <summary>
        /// Per-table lists of preallocated rows, keyed by lowercased table name; filled by
        /// MainDBaseGetRow and cleared by ResetCache when the main database changes.
        /// </summary>
        private static Dictionary<string, List<DRow>> m_rowCache = new Dictionary<string, List<DRow>>();
        private const int ROWS_CHUNK = 10000;

        /// <summary>
        /// Its only caller is GetMainDBase, which calls it while holding the type lock.
        /// </summary>
        private static void ResetCache()
        {
            m_rowCache.Clear();
        }

        /// <summary>
        /// Passed to EnableAnonymization on each open while anonymization is enabled; entries are
        /// used exactly as written, including the trailing spaces in "field " and "login ".
        /// </summary>
        public static List<string> ANON_KEYWORDS = new List<string>() { "computer", "server", "machine", "ip", "address", "user", "sid", "field ", "login ", "domain", "terminal", "workstation", "client id" };
        public static List<string> ANON_EXCLUDE_FIELDS = new List<string>() { "description", "description_id" };

        /// <summary>
        /// Returns the events table's standard columns whose names appear in columns; matching is
        /// exact and case-sensitive, results follow the table's column order, and names with no
        /// such column are dropped.
        /// </summary>
        public static List<DColInfo> GetListDColInfo(List<string> columns)
        {
            var listColInfoRetVal = new List<DColInfo>();
            var standardCols = GetMainDBase().GetTable("events").Info.Columns.StandardColumns;
            listColInfoRetVal.AddRange(standardCols.Where(n => columns.Contains(n.Name)));

            return listColInfoRetVal;
        }
    }
}
