/*
 * Opens, caches, rotates, deletes, encrypts and decrypts file-based DBase databases, with a lock
 * on the DBMgr type guarding the shared cache and reference count. Callers reach an open database
 * through GetDatabase, which keys each instance by a normalized path-and-name id so that repeated
 * requests share one DBase. GetMainDatabase adds rotation on top: when the current main database
 * asks to rotate, it opens the next numbered sibling and, if configured, removes the oldest ones.
 * OpenDBase checks the password and creates the "events" and "descriptions" tables when a database
 * lacks them. AddRef and Release count users, and the release that brings the count to zero shuts
 * every cached database.
 */
using System;
using System.Collections.Generic;

using selmcrmi.DatabaseMaintenance;
using selmcrmi.DbConnections;

namespace DLib.v2
{
    public static class DBMgr
    {
        /// <summary>
        /// Returns the main database, or a rotated successor when the current one reports
        /// ShouldRotate and rotation is enabled in the loaded settings. The lock is the same one
        /// GetDatabase takes, and C# locks are reentrant, so the nested calls do not block. Any
        /// exception during the rotation checks is logged, and whichever database was obtained by
        /// then is returned.
        /// </summary>
        public static DBase GetMainDatabase()
        {
            lock (typeof(DBMgr))
            {
                LANDETROLog.LogInfo("Attempting to get main dbase ...");
                DBase dbase = GetDatabase(DbConnsMgr.MainFileStorage.Path,
                    DbConnsMgr.MainFileStorage.DbName);

                try
                {
                    LANDETROLog.LogInfo("Checking to see if db should be rotated ...");
                    RotationSettings rSettings = MaintenanceSettingsMgr.LoadRotationSettings();

                    // If rotation is wanted but none of the three conditions below holds (count
                    // already at a non-zero limit and deletion off), the current database keeps
                    // being returned.
                    if (dbase.ShouldRotate && rSettings.Enabled)
                    {
                        LANDETROLog.LogInfo("Rotating database ...");
                        string databaseName = DbConnsMgr.GetDbName(DbConnsMgr.MainFileStorage.DbName);
                        List<string> existingDbs = DbConnsMgr.GetExistingDbs(DbConnsMgr.MainFileStorage.Path,
                            databaseName);

                        if (existingDbs.Count < rSettings.Databases ||
                           rSettings.Databases == 0 ||
                           rSettings.DeleteDatabases)
                        {
                            // Sibling names have the form base#N. For example, if the largest
                            // existing number is 2, the new database is base#3.
                            long biggestDbNumber = DbConnsMgr.GetBiggestDbNumber(existingDbs);
                            string nextDbName = string.Format("{0}#{1}", databaseName, biggestDbNumber + 1);

                            // GetDatabase caches this instance, so later calls for the same name
                            // reuse it.
                            dbase = GetDatabase(DbConnsMgr.MainFileStorage.Path, nextDbName);
                        }

                        LANDETROLog.LogInfo("Checking to see if databases should be deleted ...");

                        // A limit of zero is unlimited: nothing is deleted then.
                        if (rSettings.DeleteDatabases && rSettings.Databases > 0)
                        {
                            // The list is read again because a database may have been added since
                            // the first read.
                            existingDbs = DbConnsMgr.GetExistingDbs(DbConnsMgr.MainFileStorage.Path,
                            databaseName);
                            LANDETROLog.LogInfo("Deleting databases ...");

                            // Only runs when rotation fired above.
                            while (existingDbs.Count > rSettings.Databases)
                            {
                                long smallestDbNumber = DbConnsMgr.GetSmallestDbNumber(existingDbs);
                                string dbToDelete = databaseName;

                                // A negative number marks the entry without a numeric suffix, so
                                // the plain base name is the one deleted.
                                if (smallestDbNumber >= 0)
                                {
                                    dbToDelete += "#" + smallestDbNumber;
                                }

                                // Stopping on a failed delete keeps the loop from running forever,
                                // because the list would not shrink. For example, with a limit of
                                // 3 and 5 databases, the two smallest numbers are deleted, one per
                                // pass.
                                if (!DeleteDatabase(DbConnsMgr.MainFileStorage.Path, dbToDelete))
                                {
                                    break;
                                }

                                existingDbs = DbConnsMgr.GetExistingDbs(DbConnsMgr.MainFileStorage.Path,
                                    databaseName);
                            }
                        }
                    }

                    LANDETROLog.LogInfo("Checking completed ...");
                }
                catch (Exception e)
                {
                    LANDETROLog.LogException(e);
                }

                return dbase;
            }
        }

        /// <summary>
        /// Removes a database's files and any cached instance, returning false after logging if
        /// anything throws. Files deleted before a failure stay deleted.
        /// </summary>
        internal static bool DeleteDatabase(string path, string name)
        {
            try
            {
                LANDETROLog.LogInfo("Deleting database {0}, {1}", path, name);
                string dbId = GetDatabaseId(path, name);

                // The cached instance is shut down and removed first, so its files are released
                // and GetDatabase will not hand out a closed instance.
                if (m_openDatabases.ContainsKey(dbId))
                {
                    m_openDatabases[dbId].ShutDown();
                    m_openDatabases.Remove(dbId);
                }

                // Matches every file or directory in path whose name starts with the database name
                // followed by an underscore. Directories are removed recursively.
                string[] files = System.IO.Directory.GetFileSystemEntries(path, name + "_*");

                foreach (string fileName in files)
                {
                    if (System.IO.Directory.Exists(fileName))
                    {
                        System.IO.Directory.Delete(fileName, true);
                    }
                    else
                    {
                        System.IO.File.Delete(fileName);
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                LANDETROLog.LogException(e);
                return false;
            }
        }

        /// <summary>
        /// Number of AddRef calls not yet matched by Release. It is only changed under the DBMgr
        /// lock.
        /// </summary>
        private static int m_refCount = 0;
        /// <summary>
        /// Open databases keyed by the id from GetDatabaseId. Its entries are shut down when
        /// removed by DeleteDatabase or ShutdownAllDBases.
        /// </summary>
        private static Dictionary<string, DBase> m_openDatabases = new Dictionary<string, DBase>();

        /// <summary>
        /// Builds a cache key that does not depend on slash direction, trailing separators or
        /// letter case. For example, "C:/Data/" with "Main" and "c:\Data" with "main" both give
        /// "c:\data_main". A null path or name throws here.
        /// </summary>
        public static string GetDatabaseId(string path, string name)
        {
            path = path.Replace('/', '\\');

            // The loop removes every trailing backslash, not just one. A path of only separators
            // ends up empty, which gives "_name".
            while (path.EndsWith("\\"))
            {
                path = path.Substring(0, path.Length - 1);
            }

            return path.ToLowerInvariant() + "_" + name.ToLowerInvariant();
        }

        /// <summary>
        /// Returns the cached DBase for this path and name, opening and caching it on first use.
        /// Errors are logged and null is returned.
        /// </summary>
        public static DBase GetDatabase(string path, string name)
        {
            try
            {
                string dbId = GetDatabaseId(path, name);

                LANDETROLog.LogInfo("Opening database for {0}, {1} - Database id is: {2}", path, name, dbId);

                // The check and the insert run under one lock, so two threads asking for the same
                // id at once do not open it twice.
                lock (typeof(DBMgr))
                {
                    if (!m_openDatabases.ContainsKey(dbId))
                    {
                        LANDETROLog.LogInfo("Database id {0} not found. Opening a new database.", dbId);

                        DBase opened = OpenDBase(DbConnsMgr.LookupOrCreateConnInfo(path, name));
                        opened.Id = dbId;
                        m_openDatabases[dbId] = opened;
                    }
                    else
                    {
                        LANDETROLog.LogInfo("Database id {0} found. Returning an already opened database.", dbId);
                    }

                    return m_openDatabases[dbId];
                }
            }
            catch (Exception e)
            {
                LANDETROLog.LogException(e);
                return null;
            }
        }

        /// <summary>
        /// Builds a separate DBase outside the cache and only loads its metadata to decide whether
        /// the database was created. It neither initializes nor shuts the instance down.
        /// </summary>
        public static bool DoesDbExists(string path, string name)
        {
            DBase dbase = new DBase(path, name);

            dbase.LoadMeta();

            return dbase.ArleadyCreated();
        }

        /// <summary>
        /// Reads the encryption flag from metadata through an uncached instance, in the same way as
        /// DoesDbExists.
        /// </summary>
        public static bool IsDbEncrypted(string path, string name)
        {
            DBase dbase = new DBase(path, name);

            dbase.LoadMeta();

            return dbase.Metadata.Encrypted;
        }

        /// <summary>
        /// Checks a password against the stored encrypted test data. A database that does not exist
        /// yet accepts any password.
        /// </summary>
        public static bool IsPasswordOK(string path, string name, string password)
        {
            DBase dbase = new DBase(path, name);

            dbase.LoadMeta();

            if (!dbase.ArleadyCreated())
                return true;

            dbase.Metadata.Password = password;

            return dbase.Metadata.TestEncryptedData();
        }
        /// <summary>
        /// Rewrites an encrypted database in plain form. The password is set before Initialize so
        /// the existing data can be read. After that, the flag is cleared and stream decryption is
        /// disabled before EncryptDecrypt, and SaveMeta persists the new flag. It works on its own
        /// DBase instance, not on one cached by GetDatabase, and returns true whatever Initialize
        /// reports.
        /// </summary>
        public static bool DecryptDatabase(string path, string name, string password)
        {
            DBase dbase = new DBase(path, name);

            dbase.LoadMeta();
            dbase.Metadata.Password = password;
            dbase.Initialize();

            dbase.Metadata.Encrypted = false;
            dbase.StreamFactory.DisableDecryption();
            dbase.EncryptDecrypt();
            dbase.SaveMeta();
            dbase.ShutDown();

            return true;
        }
        /// <summary>
        /// Encrypts an existing database with the given password. EncryptTestData stores the check
        /// data that IsPasswordOK and OpenDBase later test. Encryption is enabled on the stream
        /// factory before EncryptDecrypt rewrites the data, and SaveMeta then persists the flag and
        /// test data. It always returns true.
        /// </summary>
        public static bool EncryptDatabase(string path, string name, string password)
        {
            DBase dbase = new DBase(path, name);

            dbase.LoadMeta();
            dbase.Metadata.Password = password;
            dbase.Initialize();

            dbase.Metadata.Encrypted = true;
            dbase.Metadata.Password = password;
            dbase.Metadata.EncryptTestData();
            dbase.StreamFactory.EnableEncryption(password);
            dbase.EncryptDecrypt();
            dbase.SaveMeta();
            dbase.ShutDown();

            return true;
        }

        /// <summary>
        /// Opens and prepares one database from its connection info. It returns null when the
        /// password check fails or Initialize fails.
        /// </summary>
        private static DBase OpenDBase(DbConnInfo connInfo)
        {
            LANDETROLog.LogInfo("Opening dbase");
            DBase retVal = new DBase(connInfo.Path, connInfo.DbName);

            retVal.LoadMeta();

            // For a new database that should be encrypted, the flag, password and test data are
            // saved first, so the password check just below passes on first creation.
            if (!retVal.ArleadyCreated() && connInfo.EncryptDb)
            {
                retVal.Metadata.Encrypted = connInfo.EncryptDb;
                retVal.Metadata.Password = connInfo.EncryptionPassword;
                retVal.Metadata.EncryptTestData();
                retVal.SaveMeta();
            }

            if (connInfo.EncryptDb)
            {
                retVal.Metadata.Password = connInfo.EncryptionPassword;

                // For an existing encrypted database, a wrong password stops the open before
                // Initialize runs.
                if (!retVal.Metadata.TestEncryptedData())
                {
                    LANDETROLog.LogError("Password is not ok for encrypted database - preventing opening!!!");
                    return null;
                }
            }

            if (!retVal.Initialize())
            {
                return null;
            }

            // The schema is created only when the table is missing, so edits to these column lists
            // affect new databases only. The column count passed to CreateTable (9) has to match
            // the fixed indexes 0 to 8 set next.
            if (!retVal.HasTable("events"))
            {
                DTable eventsTable = retVal.CreateTable("events", 9);

                eventsTable.SetColParams(0, "date", false, TypeCode.DateTime, DColInfo.SubTypeCode.Date, true);
                eventsTable.SetColParams(1, "time", false, TypeCode.DateTime, DColInfo.SubTypeCode.Time, true);

                eventsTable.SetColParams(2, "importance", false, TypeCode.Int32, DColInfo.SubTypeCode.None, true);
                eventsTable.SetColParams(3, "rule name", false, TypeCode.String, DColInfo.SubTypeCode.None, true);
                eventsTable.SetColParams(4, "monitored machine", false, TypeCode.String, DColInfo.SubTypeCode.None, true);

                eventsTable.SetColParams(5, "log format", false, TypeCode.String, DColInfo.SubTypeCode.None, true);
                eventsTable.SetColParams(6, "log name", false, TypeCode.String, DColInfo.SubTypeCode.None, true);
                eventsTable.SetColParams(7, "event id", false, TypeCode.Int32, DColInfo.SubTypeCode.None, true);
                eventsTable.SetColParams(8, "in work hours", false, TypeCode.Int32, DColInfo.SubTypeCode.None, true);

                // DYNAMIC COLUMNS
                eventsTable.AddDynamicColumn("internal timestamp", TypeCode.DateTime, true);
                eventsTable.AddDynamicColumn("internal hash", TypeCode.String, true);
                eventsTable.AddDynamicColumn("type", TypeCode.Int32, false);
                eventsTable.AddDynamicColumn("isadmin", TypeCode.Byte, false);
                eventsTable.AddDynamicColumn("description id", TypeCode.Int32, false);
                eventsTable.AddDynamicColumn("timestamp", TypeCode.DateTime, true);
                eventsTable.AddDynamicColumnWithSubtype("logoff time", TypeCode.DateTime, DColInfo.SubTypeCode.Time, true);
                eventsTable.AddDynamicColumn("logoff lread", TypeCode.Int64, false);
                eventsTable.AddDynamicColumn("logoff pread", TypeCode.Int64, false);
                eventsTable.AddDynamicColumn("logoff lwrite", TypeCode.Int64, false);
                eventsTable.AddDynamicColumn("session id", TypeCode.Int64, true);
                eventsTable.AddDynamicColumn("entry id", TypeCode.Int64, false);
                eventsTable.AddDynamicColumn("statement id", TypeCode.Int64, true);
                eventsTable.AddDynamicColumn("return code", TypeCode.Int64, false);
                eventsTable.AddDynamicColumn("session cpu", TypeCode.Int64, false);
                eventsTable.AddDynamicColumn("extended timestamp", TypeCode.DateTime, true);
                eventsTable.AddDynamicColumn("proxy session id", TypeCode.Int64, true);
                eventsTable.AddDynamicColumn("instance number", TypeCode.Int64, false);
                eventsTable.AddDynamicColumn("scn", TypeCode.Int64, false);
                eventsTable.AddDynamicColumn("snmp version", TypeCode.Int32, false);
                eventsTable.AddDynamicColumn("type generic", TypeCode.Int32, false);
                eventsTable.AddDynamicColumn("type specific", TypeCode.Int32, false);
                eventsTable.AddDynamicColumn("client pid", TypeCode.Int32, false);
                eventsTable.AddDynamicColumn("duration", TypeCode.Int64, false);
                eventsTable.AddDynamicColumn("start time", TypeCode.DateTime, true);
                eventsTable.AddDynamicColumn("database id", TypeCode.Int64, false);
                eventsTable.AddDynamicColumn("transaction id", TypeCode.Int64, true);
                eventsTable.AddDynamicColumn("error", TypeCode.Int32, false);
                eventsTable.AddDynamicColumn("severity", TypeCode.Int32, false);
                eventsTable.AddDynamicColumn("state", TypeCode.Int32, false);
                eventsTable.AddDynamicColumn("facility", TypeCode.Int32, false);
                eventsTable.AddDynamicColumn("source pid", TypeCode.Int32, false);
                eventsTable.AddDynamicColumn("s-port", TypeCode.Int32, false);
                eventsTable.AddDynamicColumn("sc-status", TypeCode.Int32, false);
                eventsTable.AddDynamicColumn("source", TypeCode.String, true);
                eventsTable.AddDynamicColumn("system time", TypeCode.String, true);
                eventsTable.AddDynamicColumn("event record id", TypeCode.String, true);
                eventsTable.AddDynamicColumn("target logon id", TypeCode.String, true);
                eventsTable.AddDynamicColumn("destination", TypeCode.String, true);
                eventsTable.AddDynamicColumn("bytes sent", TypeCode.String, true);
                eventsTable.AddDynamicColumn("bytes sent intermediate", TypeCode.String, true);
                eventsTable.AddDynamicColumn("bytes received", TypeCode.String, true);
                eventsTable.AddDynamicColumn("bytes received intermediate", TypeCode.String, true);
                eventsTable.AddDynamicColumn("original client ip", TypeCode.String, true);
                eventsTable.AddDynamicColumn("connection time intermediate", TypeCode.String, true);
                eventsTable.AddDynamicColumn("connection id", TypeCode.String, true);
                eventsTable.AddDynamicColumn("gmt time", TypeCode.String, true);
                eventsTable.AddDynamicColumn("ip header", TypeCode.String, true);
                eventsTable.AddDynamicColumn("protocol payload", TypeCode.String, true);
                eventsTable.AddDynamicColumn("r-host", TypeCode.String, true);
                eventsTable.AddDynamicColumn("r-ip", TypeCode.String, true);
                eventsTable.AddDynamicColumn("time-taken", TypeCode.String, true);
                eventsTable.AddDynamicColumn("cs-bytes", TypeCode.String, true);
                eventsTable.AddDynamicColumn("sc-bytes", TypeCode.String, true);
                eventsTable.AddDynamicColumn("cs-uri", TypeCode.String, true);
                eventsTable.AddDynamicColumn("filterinfo", TypeCode.String, true);
                eventsTable.AddDynamicColumn("end time", TypeCode.DateTime, true);
                eventsTable.AddDynamicColumn("message", TypeCode.String, true);
                eventsTable.AddDynamicColumn("message id", TypeCode.String, false);
                // Adds "field 00" to "field 27". The D2 format pads each number to two digits.
                for (int i = 0; i < 28; i++)
                {
                    eventsTable.AddDynamicColumn(string.Format("field {0:D2}", i), TypeCode.String, false);
                }
                eventsTable.AddDynamicColumn("trap data", TypeCode.String, false);
                eventsTable.AddDynamicColumn("trap data 00", TypeCode.String, false);
                eventsTable.AddDynamicColumn("trap data 01", TypeCode.String, false);
                eventsTable.AddDynamicColumn("trap data 02", TypeCode.String, false);
            }

            if (!retVal.HasTable("descriptions"))
            {
                // The 7 here matches column indexes 0 to 6.
                DTable descriptionsTable = retVal.CreateTable("descriptions", 7);

                descriptionsTable.SetColParams(0, "description id", false, TypeCode.Int32, DColInfo.SubTypeCode.None, true);
                descriptionsTable.SetColParams(1, "event id", false, TypeCode.Int32, DColInfo.SubTypeCode.None, true);
                descriptionsTable.SetColParams(2, "description", false, TypeCode.String, DColInfo.SubTypeCode.None, true);
                descriptionsTable.SetColParams(3, "source hash", false, TypeCode.String, DColInfo.SubTypeCode.None, true);
                descriptionsTable.SetColParams(4, "template", false, TypeCode.String, DColInfo.SubTypeCode.None, true);
                descriptionsTable.SetColParams(5, "flags", false, TypeCode.Int32, DColInfo.SubTypeCode.None, true);
                descriptionsTable.SetColParams(6, "os version", false, TypeCode.String, DColInfo.SubTypeCode.None, true);
            }

            return retVal;
        }

        /// <summary>
        /// Each caller that uses the databases should call this once and pair it with one Release.
        /// </summary>
        public static void AddRef()
        {
            lock (typeof(DBMgr))
            {
                m_refCount++;
            }
        }

        /// <summary>
        /// Decrements the count and returns the new value. Reaching zero shuts every cached
        /// database. For example, after two AddRef calls, the second Release returns 0 and triggers
        /// the shutdown. A Release with no matching AddRef takes the count to -1, which is logged
        /// and reset to 0 without a shutdown. Because of that reset, the count never drops below
        /// -1.
        /// </summary>
        public static int Release()
        {
            lock (typeof(DBMgr))
            {
                m_refCount--;

                if (m_refCount == 0)
                {
                    LANDETROLog.LogInfo("Zero references, releasing all DBases");

                    ShutdownAllDBases();
                }

                if (-1 == m_refCount)
                {
                    LANDETROLog.LogError("Negative reference count! ");
                    m_refCount = 0;
                }

                return m_refCount;
            }
        }

        /// <summary>
        /// Each cached database is shut down and the cache is emptied, so the next GetDatabase
        /// opens a fresh instance. This does not change the reference count.
        /// </summary>
        public static void ShutdownAllDBases()
        {
            lock (typeof(DBMgr))
            {
                foreach (KeyValuePair<string, DBase> kvp in m_openDatabases)
                {
                    kvp.Value.ShutDown();
                }

                m_openDatabases.Clear();
            }
        }
    }
}
