/*
 * Keeps one shared writable and one shared read-only handle to the main internal database, and
 * picks which numbered database file those handles open. Names follow a prefix plus an optional
 * "#n" suffix, and the chosen name is written back to the connection info held by DbConnsMgr. When
 * running as the service process, opening moves forward to later numbered databases while the
 * current one is at or above its rotation threshold. Otherwise the next unused number is looked up
 * on disk. The writable handle also creates any missing log tables. CloseAllDbs drops both
 * handles, so the next getter call opens a database again, possibly under a new name chosen by
 * CreateNewDb or AdjustDbPath.
 */
using System;
using System.Linq;
using selmcrmi.DbConnections;
using selmcrmi;
using System.Diagnostics;
using System.Globalization;

namespace DLib.Misc
{
    /// <summary>
    /// Static holder, so every caller in the process shares the two cached handles and the
    /// connection info that DbConnsMgr stores.
    /// </summary>
    public static class DBaseMgr
    {
        /// <summary>
        /// Writable handle, created on first request by either GetMainDBase overload and cleared by
        /// CloseAllDbs. Only this handle gets the table set up in InitializeMainDBase.
        /// </summary>
        static DBase m_mainDBase = null;
        /// <summary>
        /// Read-only handle, kept apart from the writable one. Setting it up runs the same name
        /// selection but never creates tables.
        /// </summary>
        static DBase m_mainDBaseRo = null;

        /// <summary>
        /// Returns the writable main database and opens it on first use from the stored connection
        /// info, or from default folder and name values when those are empty. Later calls return
        /// the cached instance until CloseAllDbs clears it.
        /// </summary>
        public static DBase GetMainDBase()
        {
            // Locking on the type object makes a check-then-create race impossible here, so
            // concurrent first callers share one instance. C# locks are reentrant, which is why
            // IsDbOkForAnon can call this while already holding the same lock.
            lock (typeof(DBaseMgr))
            {
                // The database is only opened when nothing is cached. A handle that is already
                // open is returned as is, even if the connection info has changed since.
                if (m_mainDBase == null)
                {
                    LANDETROLog.LogInfo("Intializing main database");
                    InitializeMainDBase(false);
                }

                return m_mainDBase;
            }
        }

        /// <summary>
        /// Same as the parameterless overload, but the first open uses the given path and name.
        /// Once the handle is cached, later arguments are ignored until CloseAllDbs runs.
        /// </summary>
        public static DBase GetMainDBase(String path, String dName)
        {
            lock (typeof(DBaseMgr))
            {
                if (m_mainDBase == null)
                {
                    LANDETROLog.LogInfo("Intializing main database");
                    InitializeMainDBase(false, path, dName);
                }

                return m_mainDBase;
            }
        }

        /// <summary>
        /// Lazily opens the read-only handle, with the same locking and caching as the writable
        /// getter. It shares the log text with the writable path, so the log does not show which
        /// handle was opened.
        /// </summary>
        public static DBase GetMainDBaseReadOnly()
        {
            lock (typeof(DBaseMgr))
            {
                if (m_mainDBaseRo == null)
                {
                    LANDETROLog.LogInfo("Intializing main database");
                    InitializeMainDBase(true);
                }

                return m_mainDBaseRo;
            }
        }

        /// <summary>
        /// Moves the stored connection name to a higher "#n" number than any found on disk, without
        /// opening anything. The change takes effect on the next getter call after CloseAllDbs.
        /// PrepareDbForAnon uses this pair of calls.
        /// </summary>
        public static void CreateNewDb()
        {
            DbConnInfo conn = DbConnsMgr.MainInternalDbConn;

            // If either the path or the name is empty, both are replaced together with the default
            // name and the FileStorage folder under Config.DataFolder.
            if (String.IsNullOrEmpty(conn.Path) || String.IsNullOrEmpty(conn.DbName))
            {
                conn.DbName = "esmstg";
                conn.Path = Config.DataFolder + "\\FileStorage";
            }

            // Starting at -1 means the first loop pass checks index 0 when the name has no "#"
            // suffix.
            int dbIndex = -1;

            string prefix = conn.DbName;

            // For a name like "esmstg#3", the split gives prefix "esmstg" and index 3. int.Parse
            // throws if the text after "#" is not an integer. With more than one "#", only the
            // segment between the first two is read.
            if (DbConnsMgr.MainInternalDbConn.DbName.Contains("#"))
            {
                String[] items = conn.DbName.Split(new Char[] { '#' });
                dbIndex = int.Parse(items[1]);
                prefix = items[0];
            }

            // The do-while always advances at least once and stops at the first index whose
            // database does not exist. Example: from "esmstg" with "esmstg#0" present and
            // "esmstg#1" absent, the loop stops at 1.
            do
            {
                dbIndex++;
            }
            while (DBase.CheckIfDbExists(conn.Path, prefix + "#" + dbIndex.ToString()) == true);

            // The index is advanced once more past the first free one. In the example above, the
            // stored name becomes "esmstg#2".
            dbIndex++;

            conn.DbName = prefix + "#" + dbIndex.ToString();
            // Writes the modified connection info back, so later InitializeMainDBase calls read
            // the new name.
            DbConnsMgr.MainInternalDbConn = conn;
        }

        /// <summary>
        /// Sets the stored name to the first unused "#n" after the current one. Unlike CreateNewDb,
        /// it does not add the extra step and does not change the name when the search ends at
        /// index 0.
        /// </summary>
        public static void AdjustDbPath()
        {
            DbConnInfo conn = DbConnsMgr.MainInternalDbConn;

            if (String.IsNullOrEmpty(conn.Path) || String.IsNullOrEmpty(conn.DbName))
            {
                conn.DbName = "esmstg";
                conn.Path = Config.DataFolder + "\\FileStorage";
            }

            int dbIndex = -1;

            string prefix = conn.DbName;

            if (DbConnsMgr.MainInternalDbConn.DbName.Contains("#"))
            {
                String[] items = conn.DbName.Split(new Char[] { '#' });
                dbIndex = int.Parse(items[1]);
                prefix = items[0];
            }

            do
            {
                dbIndex++;
            }
            while (DBase.CheckIfDbExists(conn.Path, prefix + "#" + dbIndex.ToString()) == true);

            // A result of 0 only happens for an unsuffixed name whose "#0" database does not
            // exist. In that case the plain name is kept. Example: "esmstg" with no numbered
            // databases stays "esmstg", while "esmstg" with "esmstg#0" present becomes "esmstg#1".
            if (dbIndex > 0)
            {
                conn.DbName = prefix + "#" + dbIndex.ToString();
            }

            DbConnsMgr.MainInternalDbConn = conn;
        }

        /// <summary>
        /// True only when the running process's main module is the service executable. This is read
        /// anew on every access because it is computed, not cached.
        /// </summary>
        private static bool IsService
        {
            get
            {
                Process curProc = Process.GetCurrentProcess();
                // The invariant-culture lowercase makes the comparison ignore the casing of the
                // module name.
                return curProc.MainModule.ModuleName.ToLower(CultureInfo.InvariantCulture) == "esmproc.exe";
            }
        }

        /// <summary>
        /// Opens the main database from the stored connection info, picks the numbered database as
        /// described for the two process kinds, creates missing tables when writable, and stores
        /// the result in the matching cached field. Callers hold the type lock around it.
        /// </summary>
        private static void InitializeMainDBase(Boolean rOnly)
        {
             DbConnInfo conn = DbConnsMgr.MainInternalDbConn;

            // Both path and name fall back to defaults if either is empty, matching CreateNewDb
            // and AdjustDbPath.
            if (String.IsNullOrEmpty(conn.Path) || String.IsNullOrEmpty(conn.DbName))
            {
                conn.DbName = "esmstg";
                conn.Path = Config.DataFolder + "\\FileStorage";
            }

            // The database under the current name is opened and initialized first. Its row count
            // and metadata are needed for the rotation check below.
            DBase newDb = new DBase(conn.Path, conn.DbName, rOnly);
            newDb.Initialize();

            int dbIndex = -1;
            string prefix = conn.DbName;

            // Same prefix and index split as in CreateNewDb. An unsuffixed name gives index -1 and
            // the whole name as prefix.
            if (DbConnsMgr.MainInternalDbConn.DbName.Contains("#"))
            {
                String[] items = conn.DbName.Split(new Char[] { '#' });
                dbIndex = int.Parse(items[1]);
                prefix = items[0];
            }

            // The service process decides by the row count of databases it actually opens. Other
            // processes only look at which numbered databases exist on disk.
            if (IsService == true)
            {
                // While the open database has reached its own ROTATE_THRESHOLD, it is shut down
                // and the next numbered one is opened and checked. Example: "esmstg#2" at the
                // threshold leads to "esmstg#3". An unsuffixed "esmstg" leads to "esmstg#0". In
                // this branch the stored connection name is left unchanged.
                while (newDb.RowsCount >= newDb.Metadata.Params.ROTATE_THRESHOLD)
                {
                    dbIndex++;
                    newDb.ShutDown();
                    newDb = new DBase(conn.Path, prefix + "#" + dbIndex.ToString(), rOnly);
                    newDb.Initialize();
                }
            }
            else
            {
                // Outside the service, newDb stays the database opened above. The search below
                // only changes the name recorded in the connection info, as in AdjustDbPath.
                do
                {
                    dbIndex++;
                }
                while (DBase.CheckIfDbExists(conn.Path, prefix + "#" + dbIndex.ToString()) == true);

                // The suffix is rewritten only for an index above 0. So an unsuffixed name stays
                // plain when "#0" does not exist. Example: "esmstg#1" with "esmstg#2" absent
                // becomes "esmstg#2".
                if (dbIndex > 0)
                {
                    conn.DbName = prefix + "#" + dbIndex.ToString();
                }

                // The read-only path also reaches this write-back, so opening either handle can
                // change the stored name.
                DbConnsMgr.MainInternalDbConn = conn;

            }

            // Tables are only created through the writable handle. The read-only handle depends on
            // them already being present.
            if (!rOnly)
            {
                // Each table is created only when missing. An existing database keeps its old
                // column layout, so adding columns here does not change databases created earlier.
                // The same definitions are repeated in the other InitializeMainDBase overload and
                // must be kept identical.
                if (!newDb.HasTable("syslog"))
                {
                    // The count passed to CreateTable must equal the number of SetColParams calls,
                    // with indexes running from 0 to count-1. Here there are 14 columns, 0 through
                    // 13.
                    DTable sysLogTable = newDb.CreateTable("syslog", 14);
                    sysLogTable.SetColParams(0, "raw message", false, TypeCode.String);
                    sysLogTable.SetColParams(1, "message", false, TypeCode.String);
                    sysLogTable.SetColParams(2, "facility", false, TypeCode.Byte);
                    sysLogTable.SetColParams(3, "severity", false, TypeCode.Byte);
                    sysLogTable.SetColParams(4, "date", false, TypeCode.DateTime);
                    sysLogTable.SetColParams(5, "time", false, TypeCode.DateTime);
                    sysLogTable.SetColParams(6, "source pid", false, TypeCode.Int32);
                    sysLogTable.SetColParams(7, "source process", false, TypeCode.String);
                    sysLogTable.SetColParams(8, "rule name", false, TypeCode.String);
                    sysLogTable.SetColParams(9, "source computer", false, TypeCode.String);
                    sysLogTable.SetColParams(10, "pc alert level", false, TypeCode.Byte);
                    sysLogTable.SetColParams(11, "esm instance id", false, TypeCode.String);
                    sysLogTable.SetColParams(12, "in work hours", false, TypeCode.Byte);
                    sysLogTable.SetColParams(13, "esm id", false, TypeCode.String);
                }

                // 20 columns, 0 through 19, holding parsed log entries together with rule, alert
                // and instance fields.
                if (!newDb.HasTable("w3c"))
                {
                    DTable w3cTable = newDb.CreateTable("w3c", 20);
                    w3cTable.SetColParams(0, "w3celf id", false, TypeCode.String);
                    w3cTable.SetColParams(1, "date", false, TypeCode.DateTime);
                    w3cTable.SetColParams(2, "time", false, TypeCode.DateTime);
                    w3cTable.SetColParams(3, "c-ip", false, TypeCode.String);
                    w3cTable.SetColParams(4, "cs-username", false, TypeCode.String);
                    w3cTable.SetColParams(5, "s-port", false, TypeCode.Int32);
                    w3cTable.SetColParams(6, "cs-method", false, TypeCode.String);
                    w3cTable.SetColParams(7, "cs-uri-stem", false, TypeCode.String);
                    w3cTable.SetColParams(8, "cs-uri-query", false, TypeCode.String);
                    w3cTable.SetColParams(9, "sc-status", false, TypeCode.Int32);
                    w3cTable.SetColParams(10, "cs(user-agent)", false, TypeCode.String);
                    w3cTable.SetColParams(11, "extra fields", false, TypeCode.String);
                    w3cTable.SetColParams(12, "rule name", false, TypeCode.String);
                    w3cTable.SetColParams(13, "pc alert level", false, TypeCode.Byte);
                    w3cTable.SetColParams(14, "file name", false, TypeCode.String);
                    w3cTable.SetColParams(15, "esm instance id", false, TypeCode.String);
                    w3cTable.SetColParams(16, "in work hours", false, TypeCode.Byte);
                    w3cTable.SetColParams(17, "computer", false, TypeCode.String);
                    w3cTable.SetColParams(18, "s-computername", false, TypeCode.String);
                    w3cTable.SetColParams(19, "esm id", false, TypeCode.String);
                }

                // Per-file details for the entries in the "w3c" table, linked to it through the
                // shared "w3celf id" column.
                if (!newDb.HasTable("w3c files"))
                {
                    DTable w3cfileTable = newDb.CreateTable("w3c files", 6);
                    w3cfileTable.SetColParams(0, "w3celf id", false, TypeCode.String);
                    w3cfileTable.SetColParams(1, "file name", false, TypeCode.String);
                    w3cfileTable.SetColParams(2, "version", false, TypeCode.String);
                    w3cfileTable.SetColParams(3, "software", false, TypeCode.String);
                    w3cfileTable.SetColParams(4, "computer", false, TypeCode.String);
                    w3cfileTable.SetColParams(5, "disk date", false, TypeCode.DateTime);
                }

                // Two-column lookup pairing a field name with its id.
                if (!newDb.HasTable("w3c fields"))
                {
                    DTable w3cfieldsTable = newDb.CreateTable("w3c fields", 2);
                    w3cfieldsTable.SetColParams(0, "field name", false, TypeCode.String);
                    w3cfieldsTable.SetColParams(1, "field id", false, TypeCode.String);
                }

                if (!newDb.HasTable("snmp traps"))
                {
                    DTable snmpTable = newDb.CreateTable("snmp traps", 14);
                    snmpTable.SetColParams(0, "pc alert level", false, TypeCode.Byte);
                    snmpTable.SetColParams(1, "in work hours", false, TypeCode.Byte);
                    snmpTable.SetColParams(2, "esm instance id", false, TypeCode.String);
                    snmpTable.SetColParams(3, "rule name", false, TypeCode.String);
                    snmpTable.SetColParams(4, "date", false, TypeCode.DateTime);
                    snmpTable.SetColParams(5, "time", false, TypeCode.DateTime);
                    snmpTable.SetColParams(6, "source computer", false, TypeCode.String);
                    snmpTable.SetColParams(7, "comunity string", false, TypeCode.String);
                    snmpTable.SetColParams(8, "snmp version", false, TypeCode.Byte);
                    snmpTable.SetColParams(9, "trap data", false, TypeCode.String);
                    snmpTable.SetColParams(10, "trap oid", false, TypeCode.String);
                    snmpTable.SetColParams(11, "type generic", false, TypeCode.Int32);
                    snmpTable.SetColParams(12, "type specific", false, TypeCode.Int32);
                    snmpTable.SetColParams(13, "esm id", false, TypeCode.String);
                }

                // Column 27, "anon fields", is the column IsDbOkForAnon looks for. A database
                // created before it was added lacks it, which causes PrepareDbForAnon to switch to
                // a new database.
                if (!newDb.HasTable("evt"))
                {
                    DTable evtTable = newDb.CreateTable("evt", 28);
                    evtTable.SetColParams(0, "event id", false, TypeCode.Int32);
                    evtTable.SetColParams(1, "type", false, TypeCode.Int32);
                    evtTable.SetColParams(2, "date", false, TypeCode.DateTime);
                    evtTable.SetColParams(3, "category", false, TypeCode.String);
                    evtTable.SetColParams(4, "username", false, TypeCode.String);
                    evtTable.SetColParams(5, "computer", false, TypeCode.String);
                    evtTable.SetColParams(6, "source", false, TypeCode.String);
                    evtTable.SetColParams(7, "time", false, TypeCode.DateTime);
                    evtTable.SetColParams(8, "in work hours", false, TypeCode.Byte);
                    evtTable.SetColParams(9, "pc alert level", false, TypeCode.Byte);
                    evtTable.SetColParams(10, "ext tags", false, TypeCode.String);
                    evtTable.SetColParams(11, "scanned computer", false, TypeCode.String);
                    evtTable.SetColParams(12, "rule name", false, TypeCode.String);
                    evtTable.SetColParams(13, "description id", false, TypeCode.Int32);
                    evtTable.SetColParams(14, "logon key", false, TypeCode.String);
                    evtTable.SetColParams(15, "process key", false, TypeCode.String);
                    evtTable.SetColParams(16, "resource name", false, TypeCode.String);
                    evtTable.SetColParams(17, "resource type", false, TypeCode.String);
                    evtTable.SetColParams(18, "others", false, TypeCode.String);
                    evtTable.SetColParams(19, "rel exttags", false, TypeCode.String);
                    evtTable.SetColParams(20, "esm instance id", false, TypeCode.String);
                    evtTable.SetColParams(21, "level", false, TypeCode.String);
                    evtTable.SetColParams(22, "opcode", false, TypeCode.String);
                    evtTable.SetColParams(23, "keywords", false, TypeCode.String);
                    evtTable.SetColParams(24, "sys tags", false, TypeCode.String);
                    evtTable.SetColParams(25, "log name", false, TypeCode.String);
                    evtTable.SetColParams(26, "selm id", false, TypeCode.String);
                    evtTable.SetColParams(27, "anon fields", false, TypeCode.Int64);
                }

                // 26 columns, 0 through 25. The last one is "anon fields", as in "evt".
                if (!newDb.HasTable("sql"))
                {
                    DTable sqlTable = newDb.CreateTable("sql", 26);
                    sqlTable.SetColParams(0, "pc alert level", false, TypeCode.Byte);
                    sqlTable.SetColParams(1, "in work hours", false, TypeCode.Byte);
                    sqlTable.SetColParams(2, "esm instance id", false, TypeCode.String);
                    sqlTable.SetColParams(3, "rule name", false, TypeCode.String);
                    sqlTable.SetColParams(4, "date", false, TypeCode.DateTime);
                    sqlTable.SetColParams(5, "time", false, TypeCode.DateTime);
                    sqlTable.SetColParams(6, "server", false, TypeCode.String);
                    sqlTable.SetColParams(7, "event class", false, TypeCode.String);
                    sqlTable.SetColParams(8, "text data", false, TypeCode.String);
                    sqlTable.SetColParams(9, "application name", false, TypeCode.String);
                    sqlTable.SetColParams(10, "nt user name", false, TypeCode.String);
                    sqlTable.SetColParams(11, "login name", false, TypeCode.String);
                    sqlTable.SetColParams(12, "client pid", false, TypeCode.Int32);
                    sqlTable.SetColParams(13, "spid", false, TypeCode.Int32);
                    sqlTable.SetColParams(14, "start time", false, TypeCode.DateTime);
                    sqlTable.SetColParams(15, "duration", false, TypeCode.Int64);
                    sqlTable.SetColParams(16, "database id", false, TypeCode.Int32);
                    sqlTable.SetColParams(17, "database name", false, TypeCode.String);
                    sqlTable.SetColParams(18, "transaction id", false, TypeCode.Int32);
                    sqlTable.SetColParams(19, "file name", false, TypeCode.String);
                    sqlTable.SetColParams(20, "error", false, TypeCode.Int32);
                    sqlTable.SetColParams(21, "severity", false, TypeCode.Int32);
                    sqlTable.SetColParams(22, "state", false, TypeCode.Int32);
                    sqlTable.SetColParams(23, "ext tags", false, TypeCode.String);
                    sqlTable.SetColParams(24, "selm id", false, TypeCode.String);
                    sqlTable.SetColParams(25, "anon fields", false, TypeCode.Int64);
                }

                // Largest table: 51 columns, 0 through 50. Here "pc alert level" is Int32, while
                // the other tables store it as Byte.
                if (!newDb.HasTable("oracle"))
                {
                    DTable oracleTable = newDb.CreateTable("oracle", 51);
                    oracleTable.SetColParams(0, "esm id", false, TypeCode.String);
                    oracleTable.SetColParams(1, "pc alert level", false, TypeCode.Int32);
                    oracleTable.SetColParams(2, "in work hours", false, TypeCode.Byte);
                    oracleTable.SetColParams(3, "esm instance id", false, TypeCode.String);
                    oracleTable.SetColParams(4, "rule name", false, TypeCode.String);
                    oracleTable.SetColParams(5, "date", false, TypeCode.DateTime);
                    oracleTable.SetColParams(6, "time", false, TypeCode.DateTime);
                    oracleTable.SetColParams(7, "source computer", false, TypeCode.String);
                    oracleTable.SetColParams(8, "os username", false, TypeCode.String);
                    oracleTable.SetColParams(9, "username", false, TypeCode.String);
                    oracleTable.SetColParams(10, "userhost", false, TypeCode.String);
                    oracleTable.SetColParams(11, "terminal", false, TypeCode.String);
                    oracleTable.SetColParams(12, "timestamp", false, TypeCode.DateTime);
                    oracleTable.SetColParams(13, "owner", false, TypeCode.String);
                    oracleTable.SetColParams(14, "obj name", false, TypeCode.String);
                    oracleTable.SetColParams(15, "action", false, TypeCode.Int32);
                    oracleTable.SetColParams(16, "action name", false, TypeCode.String);
                    oracleTable.SetColParams(17, "new owner", false, TypeCode.String);
                    oracleTable.SetColParams(18, "new name", false, TypeCode.String);
                    oracleTable.SetColParams(19, "obj privilege", false, TypeCode.String);
                    oracleTable.SetColParams(20, "sys privilege", false, TypeCode.String);
                    oracleTable.SetColParams(21, "admin option", false, TypeCode.String);
                    oracleTable.SetColParams(22, "grantee", false, TypeCode.String);
                    oracleTable.SetColParams(23, "audit option", false, TypeCode.String);
                    oracleTable.SetColParams(24, "ses actions", false, TypeCode.String);
                    oracleTable.SetColParams(25, "logoff time", false, TypeCode.DateTime);
                    oracleTable.SetColParams(26, "logoff lread", false, TypeCode.Int32);
                    oracleTable.SetColParams(27, "logoff pread", false, TypeCode.Int32);
                    oracleTable.SetColParams(28, "logoff lwrite", false, TypeCode.Int32);
                    oracleTable.SetColParams(29, "logoff dlock", false, TypeCode.String);
                    oracleTable.SetColParams(30, "comment text", false, TypeCode.String);
                    oracleTable.SetColParams(31, "sessionid", false, TypeCode.Int32);
                    oracleTable.SetColParams(32, "entryid", false, TypeCode.Int32);
                    oracleTable.SetColParams(33, "statementid", false, TypeCode.Int32);
                    oracleTable.SetColParams(34, "returncode", false, TypeCode.Int32);
                    oracleTable.SetColParams(35, "priv used", false, TypeCode.String);
                    oracleTable.SetColParams(36, "client id", false, TypeCode.String);
                    oracleTable.SetColParams(37, "econtext id", false, TypeCode.String);
                    oracleTable.SetColParams(38, "session cpu", false, TypeCode.Int32);
                    oracleTable.SetColParams(39, "extended timestamp", false, TypeCode.DateTime);
                    oracleTable.SetColParams(40, "proxy sessionid", false, TypeCode.Int32);
                    oracleTable.SetColParams(41, "global uid", false, TypeCode.String);
                    oracleTable.SetColParams(42, "instance number", false, TypeCode.Int32);
                    oracleTable.SetColParams(43, "os process", false, TypeCode.String);
                    oracleTable.SetColParams(44, "transactionid", false, TypeCode.String);
                    oracleTable.SetColParams(45, "scn", false, TypeCode.Int32);
                    oracleTable.SetColParams(46, "sql bind", false, TypeCode.String);
                    oracleTable.SetColParams(47, "sql text", false, TypeCode.String);
                    oracleTable.SetColParams(48, "obj edition name", false, TypeCode.String);
                    oracleTable.SetColParams(49, "dbid", false, TypeCode.Int32);
                    oracleTable.SetColParams(50, "anon fields", false, TypeCode.Int64);
                }

                // Text table that "evt" refers to through "description id".
                if (!newDb.HasTable("descriptions"))
                {
                    DTable descriptionsTable = newDb.CreateTable("descriptions", 6);
                    descriptionsTable.SetColParams(0, "description id", false, TypeCode.Int32);
                    descriptionsTable.SetColParams(1, "event id", false, TypeCode.Int32);
                    descriptionsTable.SetColParams(2, "description", false, TypeCode.String);
                    descriptionsTable.SetColParams(3, "source hash", false, TypeCode.String);
                    descriptionsTable.SetColParams(4, "template", false, TypeCode.String);
                    descriptionsTable.SetColParams(5, "flags", false, TypeCode.Int32);
                }
            }

            // The handle is published only after setup finishes. If an exception is thrown
            // earlier, the field stays null and the next getter call tries again.
            if (rOnly)
                m_mainDBaseRo = newDb;
            else
                m_mainDBase = newDb;
        }

        /// <summary>
        /// Variant used by GetMainDBase(path, dName). It follows the same steps, but the given
        /// values override the stored path and name, and there is no fallback to defaults.
        /// </summary>
        private static void InitializeMainDBase(Boolean rOnly, String path, String dName)
        {
            DbConnInfo conn = DbConnsMgr.MainInternalDbConn;

            // If either argument is non-empty, both overwrite the stored values. Passing only one
            // therefore sets the other to the null or empty value given. When both are empty, the
            // stored connection info is used as is.
            if (!String.IsNullOrEmpty(path) || !String.IsNullOrEmpty(dName))
            {
                conn.DbName = dName;
                conn.Path = path;
            }

            // The process check is read once into a local here, while the other overload reads the
            // property directly.
            bool runsAsService = IsService;

            // Opened under the possibly overridden name, before the rotation or name-search step.
            DBase newDb = new DBase(conn.Path, conn.DbName, rOnly);
            newDb.Initialize();

            int dbIndex = -1;
            string prefix = conn.DbName;

            // The suffix check reads DbConnsMgr.MainInternalDbConn, while the split below reads
            // the local conn.
            if (DbConnsMgr.MainInternalDbConn.DbName.Contains("#"))
            {
                String[] items = conn.DbName.Split(new Char[] { '#' });
                dbIndex = int.Parse(items[1]);
                prefix = items[0];
            }

            // Service rotation, as in the other overload: advance while the open database is at
            // its ROTATE_THRESHOLD, without touching the stored name.
            if (runsAsService == true)
            {
                while (newDb.RowsCount >= newDb.Metadata.Params.ROTATE_THRESHOLD)
                {
                    dbIndex++;
                    newDb.ShutDown();
                    newDb = new DBase(conn.Path, prefix + "#" + dbIndex.ToString(), rOnly);
                    newDb.Initialize();
                }
            }
            else
            {
                // Outside the service, the open database is kept and only the stored name moves to
                // the first unused "#n".
                do
                {
                    dbIndex++;
                }
                while (DBase.CheckIfDbExists(conn.Path, prefix + "#" + dbIndex.ToString()) == true);

                if (dbIndex > 0)
                {
                    conn.DbName = prefix + "#" + dbIndex.ToString();
                }

                DbConnsMgr.MainInternalDbConn = conn;
            }

            // Table creation for the writable handle. Each definition must stay identical to the
            // matching block in the other overload.
            if (!rOnly)
            {
                if (!newDb.HasTable("syslog"))
                {
                    DTable sysLogTable = newDb.CreateTable("syslog", 14);
                    sysLogTable.SetColParams(0, "raw message", false, TypeCode.String);
                    sysLogTable.SetColParams(1, "message", false, TypeCode.String);
                    sysLogTable.SetColParams(2, "facility", false, TypeCode.Byte);
                    sysLogTable.SetColParams(3, "severity", false, TypeCode.Byte);
                    sysLogTable.SetColParams(4, "date", false, TypeCode.DateTime);
                    sysLogTable.SetColParams(5, "time", false, TypeCode.DateTime);
                    sysLogTable.SetColParams(6, "source pid", false, TypeCode.Int32);
                    sysLogTable.SetColParams(7, "source process", false, TypeCode.String);
                    sysLogTable.SetColParams(8, "rule name", false, TypeCode.String);
                    sysLogTable.SetColParams(9, "source computer", false, TypeCode.String);
                    sysLogTable.SetColParams(10, "pc alert level", false, TypeCode.Byte);
                    sysLogTable.SetColParams(11, "esm instance id", false, TypeCode.String);
                    sysLogTable.SetColParams(12, "in work hours", false, TypeCode.Byte);
                    sysLogTable.SetColParams(13, "esm id", false, TypeCode.String);
                }

                if (!newDb.HasTable("w3c"))
                {
                    DTable w3cTable = newDb.CreateTable("w3c", 20);
                    w3cTable.SetColParams(0, "w3celf id", false, TypeCode.String);
                    w3cTable.SetColParams(1, "date", false, TypeCode.DateTime);
                    w3cTable.SetColParams(2, "time", false, TypeCode.DateTime);
                    w3cTable.SetColParams(3, "c-ip", false, TypeCode.String);
                    w3cTable.SetColParams(4, "cs-username", false, TypeCode.String);
                    w3cTable.SetColParams(5, "s-port", false, TypeCode.Int32);
                    w3cTable.SetColParams(6, "cs-method", false, TypeCode.String);
                    w3cTable.SetColParams(7, "cs-uri-stem", false, TypeCode.String);
                    w3cTable.SetColParams(8, "cs-uri-query", false, TypeCode.String);
                    w3cTable.SetColParams(9, "sc-status", false, TypeCode.Int32);
                    w3cTable.SetColParams(10, "cs(user-agent)", false, TypeCode.String);
                    w3cTable.SetColParams(11, "extra fields", false, TypeCode.String);
                    w3cTable.SetColParams(12, "rule name", false, TypeCode.String);
                    w3cTable.SetColParams(13, "pc alert level", false, TypeCode.Byte);
                    w3cTable.SetColParams(14, "file name", false, TypeCode.String);
                    w3cTable.SetColParams(15, "esm instance id", false, TypeCode.String);
                    w3cTable.SetColParams(16, "in work hours", false, TypeCode.Byte);
                    w3cTable.SetColParams(17, "computer", false, TypeCode.String);
                    w3cTable.SetColParams(18, "s-computername", false, TypeCode.String);
                    w3cTable.SetColParams(19, "esm id", false, TypeCode.String);
                }

                if (!newDb.HasTable("w3c files"))
                {
                    DTable w3cfileTable = newDb.CreateTable("w3c files", 6);
                    w3cfileTable.SetColParams(0, "w3celf id", false, TypeCode.String);
                    w3cfileTable.SetColParams(1, "file name", false, TypeCode.String);
                    w3cfileTable.SetColParams(2, "version", false, TypeCode.String);
                    w3cfileTable.SetColParams(3, "software", false, TypeCode.String);
                    w3cfileTable.SetColParams(4, "computer", false, TypeCode.String);
                    w3cfileTable.SetColParams(5, "disk date", false, TypeCode.DateTime);
                }

                if (!newDb.HasTable("w3c fields"))
                {
                    DTable w3cfieldsTable = newDb.CreateTable("w3c fields", 2);
                    w3cfieldsTable.SetColParams(0, "field name", false, TypeCode.String);
                    w3cfieldsTable.SetColParams(1, "field id", false, TypeCode.String);
                }

                if (!newDb.HasTable("snmp traps"))
                {
                    DTable snmpTable = newDb.CreateTable("snmp traps", 14);
                    snmpTable.SetColParams(0, "pc alert level", false, TypeCode.Byte);
                    snmpTable.SetColParams(1, "in work hours", false, TypeCode.Byte);
                    snmpTable.SetColParams(2, "esm instance id", false, TypeCode.String);
                    snmpTable.SetColParams(3, "rule name", false, TypeCode.String);
                    snmpTable.SetColParams(4, "date", false, TypeCode.DateTime);
                    snmpTable.SetColParams(5, "time", false, TypeCode.DateTime);
                    snmpTable.SetColParams(6, "source computer", false, TypeCode.String);
                    snmpTable.SetColParams(7, "comunity string", false, TypeCode.String);
                    snmpTable.SetColParams(8, "snmp version", false, TypeCode.Byte);
                    snmpTable.SetColParams(9, "trap data", false, TypeCode.String);
                    snmpTable.SetColParams(10, "trap oid", false, TypeCode.String);
                    snmpTable.SetColParams(11, "type generic", false, TypeCode.Int32);
                    snmpTable.SetColParams(12, "type specific", false, TypeCode.Int32);
                    snmpTable.SetColParams(13, "esm id", false, TypeCode.String);
                }

                // Must keep column 27 as "anon fields" for IsDbOkForAnon to accept databases
                // created through this overload.
                if (!newDb.HasTable("evt"))
                {
                    DTable evtTable = newDb.CreateTable("evt", 28);
                    evtTable.SetColParams(0, "event id", false, TypeCode.Int32);
                    evtTable.SetColParams(1, "type", false, TypeCode.Int32);
                    evtTable.SetColParams(2, "date", false, TypeCode.DateTime);
                    evtTable.SetColParams(3, "category", false, TypeCode.String);
                    evtTable.SetColParams(4, "username", false, TypeCode.String);
                    evtTable.SetColParams(5, "computer", false, TypeCode.String);
                    evtTable.SetColParams(6, "source", false, TypeCode.String);
                    evtTable.SetColParams(7, "time", false, TypeCode.DateTime);
                    evtTable.SetColParams(8, "in work hours", false, TypeCode.Byte);
                    evtTable.SetColParams(9, "pc alert level", false, TypeCode.Byte);
                    evtTable.SetColParams(10, "ext tags", false, TypeCode.String);
                    evtTable.SetColParams(11, "scanned computer", false, TypeCode.String);
                    evtTable.SetColParams(12, "rule name", false, TypeCode.String);
                    evtTable.SetColParams(13, "description id", false, TypeCode.Int32);
                    evtTable.SetColParams(14, "logon key", false, TypeCode.String);
                    evtTable.SetColParams(15, "process key", false, TypeCode.String);
                    evtTable.SetColParams(16, "resource name", false, TypeCode.String);
                    evtTable.SetColParams(17, "resource type", false, TypeCode.String);
                    evtTable.SetColParams(18, "others", false, TypeCode.String);
                    evtTable.SetColParams(19, "rel exttags", false, TypeCode.String);
                    evtTable.SetColParams(20, "esm instance id", false, TypeCode.String);
                    evtTable.SetColParams(21, "level", false, TypeCode.String);
                    evtTable.SetColParams(22, "opcode", false, TypeCode.String);
                    evtTable.SetColParams(23, "keywords", false, TypeCode.String);
                    evtTable.SetColParams(24, "sys tags", false, TypeCode.String);
                    evtTable.SetColParams(25, "log name", false, TypeCode.String);
                    evtTable.SetColParams(26, "selm id", false, TypeCode.String);
                    evtTable.SetColParams(27, "anon fields", false, TypeCode.Int64);
                }

                if (!newDb.HasTable("sql"))
                {
                    DTable sqlTable = newDb.CreateTable("sql", 26);
                    sqlTable.SetColParams(0, "pc alert level", false, TypeCode.Byte);
                    sqlTable.SetColParams(1, "in work hours", false, TypeCode.Byte);
                    sqlTable.SetColParams(2, "esm instance id", false, TypeCode.String);
                    sqlTable.SetColParams(3, "rule name", false, TypeCode.String);
                    sqlTable.SetColParams(4, "date", false, TypeCode.DateTime);
                    sqlTable.SetColParams(5, "time", false, TypeCode.DateTime);
                    sqlTable.SetColParams(6, "server", false, TypeCode.String);
                    sqlTable.SetColParams(7, "event class", false, TypeCode.String);
                    sqlTable.SetColParams(8, "text data", false, TypeCode.String);
                    sqlTable.SetColParams(9, "application name", false, TypeCode.String);
                    sqlTable.SetColParams(10, "nt user name", false, TypeCode.String);
                    sqlTable.SetColParams(11, "login name", false, TypeCode.String);
                    sqlTable.SetColParams(12, "client pid", false, TypeCode.Int32);
                    sqlTable.SetColParams(13, "spid", false, TypeCode.Int32);
                    sqlTable.SetColParams(14, "start time", false, TypeCode.DateTime);
                    sqlTable.SetColParams(15, "duration", false, TypeCode.Int64);
                    sqlTable.SetColParams(16, "database id", false, TypeCode.Int32);
                    sqlTable.SetColParams(17, "database name", false, TypeCode.String);
                    sqlTable.SetColParams(18, "transaction id", false, TypeCode.Int32);
                    sqlTable.SetColParams(19, "file name", false, TypeCode.String);
                    sqlTable.SetColParams(20, "error", false, TypeCode.Int32);
                    sqlTable.SetColParams(21, "severity", false, TypeCode.Int32);
                    sqlTable.SetColParams(22, "state", false, TypeCode.Int32);
                    sqlTable.SetColParams(23, "ext tags", false, TypeCode.String);
                    sqlTable.SetColParams(24, "selm id", false, TypeCode.String);
                    sqlTable.SetColParams(25, "anon fields", false, TypeCode.Int64);
                }

                if (!newDb.HasTable("oracle"))
                {
                    DTable oracleTable = newDb.CreateTable("oracle", 51);
                    oracleTable.SetColParams(0, "esm id", false, TypeCode.String);
                    oracleTable.SetColParams(1, "pc alert level", false, TypeCode.Int32);
                    oracleTable.SetColParams(2, "in work hours", false, TypeCode.Byte);
                    oracleTable.SetColParams(3, "esm instance id", false, TypeCode.String);
                    oracleTable.SetColParams(4, "rule name", false, TypeCode.String);
                    oracleTable.SetColParams(5, "date", false, TypeCode.DateTime);
                    oracleTable.SetColParams(6, "time", false, TypeCode.DateTime);
                    oracleTable.SetColParams(7, "source computer", false, TypeCode.String);
                    oracleTable.SetColParams(8, "os username", false, TypeCode.String);
                    oracleTable.SetColParams(9, "username", false, TypeCode.String);
                    oracleTable.SetColParams(10, "userhost", false, TypeCode.String);
                    oracleTable.SetColParams(11, "terminal", false, TypeCode.String);
                    oracleTable.SetColParams(12, "timestamp", false, TypeCode.DateTime);
                    oracleTable.SetColParams(13, "owner", false, TypeCode.String);
                    oracleTable.SetColParams(14, "obj name", false, TypeCode.String);
                    oracleTable.SetColParams(15, "action", false, TypeCode.Int32);
                    oracleTable.SetColParams(16, "action name", false, TypeCode.String);
                    oracleTable.SetColParams(17, "new owner", false, TypeCode.String);
                    oracleTable.SetColParams(18, "new name", false, TypeCode.String);
                    oracleTable.SetColParams(19, "obj privilege", false, TypeCode.String);
                    oracleTable.SetColParams(20, "sys privilege", false, TypeCode.String);
                    oracleTable.SetColParams(21, "admin option", false, TypeCode.String);
                    oracleTable.SetColParams(22, "grantee", false, TypeCode.String);
                    oracleTable.SetColParams(23, "audit option", false, TypeCode.String);
                    oracleTable.SetColParams(24, "ses actions", false, TypeCode.String);
                    oracleTable.SetColParams(25, "logoff time", false, TypeCode.DateTime);
                    oracleTable.SetColParams(26, "logoff lread", false, TypeCode.Int32);
                    oracleTable.SetColParams(27, "logoff pread", false, TypeCode.Int32);
                    oracleTable.SetColParams(28, "logoff lwrite", false, TypeCode.Int32);
                    oracleTable.SetColParams(29, "logoff dlock", false, TypeCode.String);
                    oracleTable.SetColParams(30, "comment text", false, TypeCode.String);
                    oracleTable.SetColParams(31, "sessionid", false, TypeCode.Int32);
                    oracleTable.SetColParams(32, "entryid", false, TypeCode.Int32);
                    oracleTable.SetColParams(33, "statementid", false, TypeCode.Int32);
                    oracleTable.SetColParams(34, "returncode", false, TypeCode.Int32);
                    oracleTable.SetColParams(35, "priv used", false, TypeCode.String);
                    oracleTable.SetColParams(36, "client id", false, TypeCode.String);
                    oracleTable.SetColParams(37, "econtext id", false, TypeCode.String);
                    oracleTable.SetColParams(38, "session cpu", false, TypeCode.Int32);
                    oracleTable.SetColParams(39, "extended timestamp", false, TypeCode.DateTime);
                    oracleTable.SetColParams(40, "proxy sessionid", false, TypeCode.Int32);
                    oracleTable.SetColParams(41, "global uid", false, TypeCode.String);
                    oracleTable.SetColParams(42, "instance number", false, TypeCode.Int32);
                    oracleTable.SetColParams(43, "os process", false, TypeCode.String);
                    oracleTable.SetColParams(44, "transactionid", false, TypeCode.String);
                    oracleTable.SetColParams(45, "scn", false, TypeCode.Int32);
                    oracleTable.SetColParams(46, "sql bind", false, TypeCode.String);
                    oracleTable.SetColParams(47, "sql text", false, TypeCode.String);
                    oracleTable.SetColParams(48, "obj edition name", false, TypeCode.String);
                    oracleTable.SetColParams(49, "dbid", false, TypeCode.Int32);
                    oracleTable.SetColParams(50, "anon fields", false, TypeCode.Int64);
                }

                if (!newDb.HasTable("descriptions"))
                {
                    DTable descriptionsTable = newDb.CreateTable("descriptions", 6);
                    descriptionsTable.SetColParams(0, "description id", false, TypeCode.Int32);
                    descriptionsTable.SetColParams(1, "event id", false, TypeCode.Int32);
                    descriptionsTable.SetColParams(2, "description", false, TypeCode.String);
                    descriptionsTable.SetColParams(3, "source hash", false, TypeCode.String);
                    descriptionsTable.SetColParams(4, "template", false, TypeCode.String);
                    descriptionsTable.SetColParams(5, "flags", false, TypeCode.Int32);
                }
            }

            // Stores the result in the field that matches the requested mode. A read-only request
            // never replaces the writable handle.
            if (rOnly)
                m_mainDBaseRo = newDb;
            else
                m_mainDBase = newDb;
        }

        /// <summary>
        /// Shuts down and forgets both handles. The next getter call reopens using whatever name is
        /// then stored in DbConnsMgr.
        /// </summary>
        public static void CloseAllDbs()
        {
            if (m_mainDBase != null)
            {
                m_mainDBase.ShutDown();
                m_mainDBase = null;
            }
            if (m_mainDBaseRo != null)
            {
                m_mainDBaseRo.ShutDown();
                m_mainDBaseRo = null;
            }
        }

        /// <summary>
        /// Returns true if the writable main database's "evt" table has a column named "anon
        /// fields", compared without regard to case. It opens the database if needed.
        /// </summary>
        public static bool IsDbOkForAnon()
        {
            // The type lock is held across opening and inspecting. GetMainDBase takes the same
            // lock again, which works because C# locks are reentrant.
            lock (typeof(DBaseMgr))
            {
                // check if main db has anon fields in evt table
                DBase mainDb = GetMainDBase();
                // Relies on the "evt" table existing, which holds when the database was set up by
                // InitializeMainDBase on the writable path.
                DTable evtTable = mainDb.GetTable("evt");
                bool anonCol = false;
                // A linear scan that stops at the first match. An "evt" table with no columns
                // gives false.
                foreach (DColInfo cInfo in evtTable.Info.Columns)
                {
                    if (String.Compare(cInfo.Name, "anon fields", StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        anonCol = true;
                        break;
                    }
                }
                return anonCol;
            }
        }


        /// <summary>
        /// When anonymization is turned on and the current database lacks the "anon fields" column,
        /// it closes both handles and moves the stored name past every existing numbered database.
        /// The next getter call then opens a fresh database that gets the full current schema. When
        /// anonymization is off, it does nothing.
        /// </summary>
        public static void PrepareDbForAnon()
        {
            if (EncryptionSettings.AnonymizeData == true)
            {
                lock (typeof(DBaseMgr))
                {
                    // The check and the switch run under one lock, so no other thread's getter can
                    // reopen the old database between them. CreateNewDb only changes the name and
                    // opens nothing.
                    if (DBaseMgr.IsDbOkForAnon() == false)
                    {
                        CloseAllDbs();
                        CreateNewDb();
                    }
                }
            }
        }

    }
}
