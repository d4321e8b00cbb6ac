/*
 * Buffers logon, critical-event, network-filtering, service and check records in memory and writes
 * them to a SQL Server Compact database, while pruning old rows in the background. The constructor
 * opens one shared connection. If that fails, it recreates the database file from a blank copy. It
 * then creates one GraphicsCacheObject per table on that connection and starts a thread running
 * MaintainCaches. Each Add method locks its cache object, appends a row through AddRow and fills
 * the columns, splitting the event time into a noon-dated date part and a time part on a fixed
 * 1980 day. The thread saves all caches in a transaction every 30 seconds and, every six hours,
 * deletes week-old rows from four tables; StopCache ends that loop.
 */
using System;
using System.Collections;
using System.IO;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlServerCe;
using System.Threading;
using System.Net;
using System.Globalization;
using selmcrmi;
using selmcrmi.ComputersSettings;
using System.Xml.Xsl;

namespace EvtMgrs
{
    public class GraphicsCacheMgr
    {
        /// <summary>
        /// Seconds between prune passes: 6*3600 = 21600, six hours, compared against TotalSeconds
        /// since lastMaintenanceTime.
        /// </summary>
        protected const int MAINTENANCE_INTERVAL = 6*3600;
        /// <summary>
        /// Days of rows kept; a prune pass deletes rows whose EVENT_DATE is earlier than the
        /// current time minus this many days.
        /// </summary>
        protected const int MAINTENANCE_TIMEFRAME = 7;
        /// <summary>
        /// Seconds after which GetComputerGroupForComputer looks up the group of every computer
        /// already in cacheComputerGroupInfo again.
        /// </summary>
        protected const int CRMI_CACHE_REFRESH_INTERVAL = 60;

        /// <summary>
        /// Shared by every cache object and the maintenance thread; null when both the first open
        /// and the recovery fail, which also leaves every cache entry null and starts no thread.
        /// </summary>
        protected SqlCeConnection conn;
        /// <summary>
        /// Single command reused for each DELETE of a prune pass.
        /// </summary>
        protected SqlCeCommand cmd;
        /// <summary>
        /// Table name to GraphicsCacheObject; the Add methods read their entry and return false
        /// when it is null.
        /// </summary>
        protected Hashtable cacheObjects;
        /// <summary>
        /// Upper-cased computer name to group name; only non-empty group names are stored.
        /// </summary>
        protected Hashtable cacheComputerGroupInfo;
        /// <summary>
        /// Static, so the refresh timing is shared by all instances; the 1980 start makes the first
        /// lookup pass the interval test.
        /// </summary>
        protected static DateTime lastCRMICheck = new DateTime(1980, 1, 1);

        /// <summary>
        /// Loop condition of MaintainCaches; only StopCache clears it.
        /// </summary>
        protected bool maintainCache = true;
        /// <summary>
        /// The 1980 start makes the first loop pass of the thread prune at once.
        /// </summary>
        protected DateTime lastMaintenanceTime = new DateTime(1980, 1, 1);

        /// <summary>
        /// Source of computer and group records for group lookups.
        /// </summary>
        ComputersManager computerMgr = new ComputersManager();

        public GraphicsCacheMgr()
        {
            LANDETROLog.LogInfo("GraphicsCacheMgr ctor.");
            try
            {
                LANDETROLog.LogInfo("GraphicsCacheMgr ctor - DashboardCacheConnectionString == {0}", Config.DashboardCacheConnectionString);
                conn = new SqlCeConnection(Config.DashboardCacheConnectionString);
                conn.Open();
                LANDETROLog.LogInfo("GraphicsCacheMgr ctor - Connection opened...");
                // An Open that returns without reaching the Open state is treated as a failure,
                // leading to null caches.
                if (conn.State == ConnectionState.Open)
                {
                    cmd = conn.CreateCommand();
                }
                else
                {
                    conn = null;
                }
            }
            catch (Exception ex)
            {
                LANDETROLog.LogError("Error establishing database connection {0}, {1}. Connection string: {2}",
                    ex.Message, ex.InnerException != null ? ex.InnerException.Message : "", Config.DashboardCacheConnectionString);

                // Try to recover
                LANDETROLog.LogInfo("Attempting recovery");
                try
                {
                    // Recovery discards the existing database file and copies the blank database
                    // over it; it is deleted first because File.Copy without the overwrite flag
                    // throws when the target exists.
                    if (File.Exists(Config.DataFolder_OperationalDashboard + "\\" + Config.DashboardDbName))
                    {
                        File.Delete(Config.DataFolder_OperationalDashboard + "\\" + Config.DashboardDbName);
                    }
                    File.Copy(Config.DataFolder_OperationalDashboard + "\\" + Config.DashboardBlankDbName,
                        Config.DataFolder_OperationalDashboard + "\\" + Config.DashboardDbName);

                    // Reopens with the same connection string as the first attempt.
                    conn = new SqlCeConnection(Config.DashboardCacheConnectionString);
                    conn.Open();
                    cmd = conn.CreateCommand();
                }
                catch (Exception ex1)
                {
                    LANDETROLog.LogError("Error opening cache database: {0}", ex1.ToString());
                    conn = null;
                }
            }
            // Synchronized wrappers, because the Add methods, the group lookup and the maintenance
            // thread reach these tables from different threads.
            cacheObjects = Hashtable.Synchronized(new Hashtable());
            cacheComputerGroupInfo = Hashtable.Synchronized(new Hashtable());
            if (conn != null)
            {
                LANDETROLog.LogInfo("GraphicsCacheMgr ctor 1.");
                // All five cache objects are created before the thread starts, so MaintainCaches
                // never finds a missing entry.
                cacheObjects["cache_logons"] = new GraphicsCacheObject("cache_logons", conn);
                LANDETROLog.LogInfo("GraphicsCacheMgr ctor 2.");
                cacheObjects["cache_critical_events"] = new GraphicsCacheObject("cache_critical_events", conn);
                LANDETROLog.LogInfo("GraphicsCacheMgr ctor 3.");
                cacheObjects["cache_netfiltering"] = new GraphicsCacheObject("cache_netfiltering", conn);
                LANDETROLog.LogInfo("GraphicsCacheMgr ctor 4.");
                cacheObjects["cache_services"] = new GraphicsCacheObject("cache_services", conn);
                cacheObjects["cache_checks"] = new GraphicsCacheObject("cache_checks", conn);
                LANDETROLog.LogInfo("GraphicsCacheMgr ctor - Cache rowsets created");

                // A thread created this way is a foreground thread; it is started only when a
                // connection exists and loops until StopCache clears maintainCache.
                Thread maintenanceThread = new Thread(MaintainCaches);
                maintenanceThread.Start();
                LANDETROLog.LogInfo("GraphicsCacheMgr ctor - Maintenance thread created. Initialization done.");
                return;
            }
            // Keys are kept with null values so each Add method finds its entry, logs a warning
            // and returns false.
            cacheObjects["cache_logons"] = null;
            cacheObjects["cache_critical_events"] = null;
            cacheObjects["cache_netfiltering"] = null;
            cacheObjects["cache_services"] = null;
            cacheObjects["cache_checks"] = null;
            LANDETROLog.LogInfo("GraphicsCacheMgr ctor - since a database connection could not be created, cache objects will be null and no maintenance thread is required.");
        }

        /// <summary>
        /// {0} is the table name and {1} the cutoff timestamp read with CONVERT style 120; rows
        /// with a null EVENT_DATE or EVENT_TIME are deleted as well, whatever their age.
        /// </summary>
        protected const string SQL_MAINTENANCE = "DELETE FROM {0} WHERE (EVENT_DATE < CONVERT(datetime, '{1}', 120)) OR (EVENT_DATE IS NULL) OR (EVENT_TIME IS NULL)";
        /// <summary>
        /// Codes stored in the FLAGS column of cache_services by AddServiceEvent.
        /// </summary>
        protected const int SERVICE_STARTED = 1;
        protected const int SERVICE_FAILED_TO_START = 2;
        protected const int SERVICE_STOPPED = 3;
        protected const int SERVICE_STOPPED_UNEXPECTEDLY = 4;
        protected const int SERVICE_HUNG_ON_START = 5;
        /// <summary>
        /// Returns the group name of a computer from the cache or from ComputersManager, or "" when
        /// none is found or a lookup throws. Example: with "PC1" cached and the last refresh 70
        /// seconds ago, a call for "pc1" refreshes every cached computer, then returns the new name
        /// for PC1, or the old one if the new lookup came back empty.
        /// </summary>
        protected string GetComputerGroupForComputer(string _computer)
        {
            string groupName = "";
            try
            {
                // When the interval has passed, the computers already in the cache are looked up
                // again; a computer not yet cached is then looked up as between refreshes.
                if ((DateTime.Now - lastCRMICheck).TotalSeconds > CRMI_CACHE_REFRESH_INTERVAL)
                {
                    string info = "";
                    // Set before the loop, so callers arriving during the next minute skip the
                    // refresh even while this one is still running.
                    lastCRMICheck = DateTime.Now;
                    lock (cacheComputerGroupInfo)
                    {
                        // a copy of the keys, as the loop stores the values it refreshes
                        foreach (string computer in new ArrayList(cacheComputerGroupInfo.Keys))
                        {
                            info = GetComputerInfoFromCRMI(computer);
                            // On an empty lookup result the previous cached value is kept and
                            // returned.
                            if (!string.IsNullOrEmpty(info))
                            {
                                cacheComputerGroupInfo[computer] = info;
                            }
                            // Keys are stored upper-cased, so the argument is upper-cased before
                            // comparing.
                            if (computer == _computer.ToUpper())
                            {
                                groupName = info;
                                if (string.IsNullOrEmpty(groupName))
                                {
                                    groupName = (string) cacheComputerGroupInfo[computer];
                                }
                            }
                        }
                    }
                }
                // Reached when no refresh ran or the computer is not yet cached.
                if (string.IsNullOrEmpty(groupName))
                {
                    // Between refreshes a cached computer is answered without calling
                    // ComputersManager.
                    if (cacheComputerGroupInfo.ContainsKey(_computer.ToUpper()))
                        return (string) cacheComputerGroupInfo[_computer.ToUpper()];

                    // The lookup uses the name as passed, while the cache key is its upper-cased
                    // form.
                    groupName = GetComputerInfoFromCRMI(_computer);
                    // An empty result is not cached, so a computer without a group is looked up
                    // again on every call.
                    if (!string.IsNullOrEmpty(groupName))
                    {
                        lock (cacheComputerGroupInfo)
                        {
                            cacheComputerGroupInfo[_computer.ToUpper()] = groupName;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // After an error, whatever groupName held so far is returned, "" if nothing was
                // found.
                LANDETROLog.LogException(ex);
            }
            return groupName;
        }
        /// <summary>
        /// Two lookups, the computer by name and then its group by GroupId; returns "" when either
        /// is not found or a call throws, and logs the exception.
        /// </summary>
        protected string GetComputerInfoFromCRMI(string computer)
        {
            try
            {
                ComputerInfo theComputer = computerMgr.GetComputerByName(computer);
                if (theComputer != null)
                {
                    ComputerGroupInfo theParent = computerMgr.GetGroup(theComputer.GroupId);
                    if (theParent != null)
                    {
                        return theParent.Name;
                    }
                }
            }
            catch (Exception ex)
            {
                LANDETROLog.LogException(ex);
            }
            return "";
        }

        /// <summary>
        /// Writes one logon row for the listed event IDs; returns true when a row was written.
        /// </summary>
        public bool AddLogonEvent(int _eventID, DateTime _eventTime, string _computer, bool _inWorkHours, List<string> _extTags)
        {
            // With anonymization on, no logon rows are written and false is returned.
            if (EncryptionSettings.AnonymizeData)
                return false;

            bool result = false;
            try
            {
                GraphicsCacheObject cache = (GraphicsCacheObject) cacheObjects["cache_logons"];

                if (cache == null)
                {
                    LANDETROLog.LogWarning("Cannot get cache for logons");
                    return false;
                }

                LANDETROLog.LogInfo("Processing logon event {0}", _eventID);
                bool success = false;
                string username = "";
                string domain = "";
                // The event ID decides which tags hold user and domain and whether the logon
                // succeeded. IDs 528 and 540 are successes and 529 to 539 failures, with user and
                // domain at tags 0 and 1. For 4624 (success) and 4625 (failure) they are at tags 5
                // and 6. A too-short tag list throws into the catch and returns false.
                switch (_eventID)
                {
                case 528:
                case 540:
                    success = true;
                    username = _extTags[0];
                    domain = _extTags[1];
                    break;
                case 529:
                case 530:
                case 531:
                case 532:
                case 533:
                case 534:
                case 535:
                case 536:
                case 537:
                case 539:
                    username = _extTags[0];
                    domain = _extTags[1];
                    break;
                // 538 and any unlisted ID write nothing and return false.
                case 538:
                    return result;
                case 4624:
                    username = _extTags[5];
                    domain = _extTags[6];
                    success = true;
                    break;
                case 4625:
                    username = _extTags[5];
                    domain = _extTags[6];
                    break;
                default:
                {
                    return result;
                }
                }
                if (domain.Length > 0)
                {
                    username = domain + "\\" + username;
                }
                // AddRow may return null, and then the event is dropped without an error.
                // The row is added and filled under the cache object's lock, so that a save
                // does not take it half filled.
                lock (cache)
                {
                    DataRow dataRow = cache.AddRow();
                    if (dataRow != null)
                    {
                        dataRow["EVENTID"] = _eventID;
                        dataRow["IN_WORK_HOURS"] = _inWorkHours ? 1 : 0;
                        // 1 for the success IDs, 0 for the failure IDs.
                        dataRow["CATEGORY"] = success ? 1 : 0;
                        dataRow["SCANNED_COMPUTER"] = _computer;
                        if (username.Length > 0)
                        {
                            dataRow["USERNAME"] = username;
                        }
                        else
                        {
                            dataRow["USERNAME"] = "N/A";
                        }
                        // Date and time go into separate columns: EVENT_DATE keeps the day with
                        // the clock set to 12:00:00, EVENT_TIME keeps hour, minute and second on a
                        // fixed 1980 day, so 17:42:09 on any day stores 17:42:09 in EVENT_TIME.
                        DateTime eventDate = new DateTime(_eventTime.Year, _eventTime.Month, _eventTime.Day,
                            12, 0, 0);
                        DateTime eventTime = new DateTime(1980, 1, 1, _eventTime.Hour, _eventTime.Minute, _eventTime.Second);
                        dataRow["EVENT_DATE"] = eventDate;
                        dataRow["EVENT_TIME"] = eventTime;
                        result = true;
                    
                    }
                }
            }
            catch (Exception ex)
            {
                LANDETROLog.LogError("ERROR: unexpected error adding logon event to cache {0}, {1}", ex.Message,
                    ex.InnerException != null ? ex.InnerException.Message : "");
            }
            return result;
        }

        /// <summary>
        /// Writes one row per event; returns true when a row was written.
        /// </summary>
        public bool AddImportantEvent(int _eventID, DateTime _eventTime, string _computer, string _ruleName,
            string _tableSource, int _securityLevel)
        {
            // Anonymization suppresses critical-event rows as well.
            if (EncryptionSettings.AnonymizeData)
                return false;

            bool result = false;
            try
            {
                GraphicsCacheObject cache = (GraphicsCacheObject) cacheObjects["cache_critical_events"];

                if (cache == null)
                {
                    LANDETROLog.LogWarning("Cannot get cache for important events");
                    return false;
                }

                LANDETROLog.LogInfo("Processing critical event {0}", _eventID);
                lock (cache)
                {
                    DataRow dataRow = cache.AddRow();
                    if (dataRow != null)
                    {
                        dataRow["EVENTID"] = _eventID;
                        dataRow["PC_ALERT_LEVEL"] = _securityLevel;

                        int dot = _computer.IndexOf('.');
                        if (dot < 0)
                        {
                            dataRow["COMPUTER_NAME"] = _computer;
                        }
                        else
                        {
                            IPAddress ipAddress;

                            if (IPAddress.TryParse(_computer, out ipAddress))
                            {
                                dataRow["COMPUTER_NAME"] = _computer;
                            }
                            else
                            {
                                dataRow["COMPUTER_NAME"] = _computer.Substring(0, dot);
                            }
                        }
                        dataRow["TABLE_SOURCE"] = _tableSource;
                        dataRow["RULE_NAME"] = _ruleName;

                        // The lookup result replaces "N/A", including an empty string when no
                        // group is found; the lookup uses the full name passed in and runs while
                        // the cache lock is held.
                        dataRow["COMPUTER_GROUP"] = "N/A";
                        dataRow["COMPUTER_GROUP"] = GetComputerGroupForComputer(_computer);
                        DateTime eventDate = new DateTime(_eventTime.Year, _eventTime.Month, _eventTime.Day,
                            12, 0, 0);
                        DateTime eventTime = new DateTime(1980, 1, 1, _eventTime.Hour, _eventTime.Minute, _eventTime.Second);
                        dataRow["EVENT_DATE"] = eventDate;
                        dataRow["EVENT_TIME"] = eventTime;
                        result = true;
                    }
                }
            }
            catch (Exception ex)
            {
                LANDETROLog.LogError("ERROR: unexpected error adding important event to cache {0}, {1}", ex.Message,
                    ex.InnerException != null ? ex.InnerException.Message : "");
            }
            return result;
        }

        public bool AddNetworkEvent(int _eventID, DateTime _eventTime, string _computer, string _userName,
            List<string> _relExtTags)
        {
            if (EncryptionSettings.AnonymizeData)
                return false;

            bool result = false;
            try
            {
                // Only event 5156 is recorded; any other ID returns false before the cache is
                // touched.
                if (_eventID != 5156)
                {
                    return false;
                }
                GraphicsCacheObject cache = (GraphicsCacheObject) cacheObjects["cache_netfiltering"];

                if (cache == null)
                {
                    LANDETROLog.LogWarning("Cannot get cache for network events");
                    return false;
                }

                LANDETROLog.LogInfo("Processing network event {0}", _eventID);
                lock (cache)
                {
                    DataRow dataRow = cache.AddRow();
                    if (dataRow != null)
                    {
                        int value = 0;
                        dataRow["EVENTID"] = _eventID;
                        // Tag 2 beginning with "I" stores DIRECTION 0, anything else 1; tag
                        // positions used: 1 app, 2 direction, 3 source, 5 destination, 6 port, 7
                        // protocol.
                        dataRow["DIRECTION"] = _relExtTags[2].StartsWith("I") ? 0 : 1;
                        // A failed TryParse sets value to 0, so unparsable port or protocol text
                        // is stored as 0.
                        int.TryParse(_relExtTags[6], out value);
                        dataRow["PORT"] = value; // destPort
                        int.TryParse(_relExtTags[7], out value);
                        dataRow["PROTOCOL"] = value; // protocol
                        dataRow["COMPUTER"] = _computer;
                        dataRow["USERNAME"] = _userName;
                        dataRow["SOURCEADDR"] = _relExtTags[3]; // sourceAddr
                        dataRow["DESTADDR"] = _relExtTags[5]; // destAddr
                        dataRow["APPNAME"] = _relExtTags[1]; // appName

                        DateTime eventDate = new DateTime(_eventTime.Year, _eventTime.Month, _eventTime.Day,
                            12, 0, 0);
                        DateTime eventTime = new DateTime(1980, 1, 1, _eventTime.Hour, _eventTime.Minute, _eventTime.Second);
                        dataRow["EVENT_DATE"] = eventDate;
                        dataRow["EVENT_TIME"] = eventTime;
                        result = true;
                    
                    }
                }
            }
            catch (Exception ex)
            {
                LANDETROLog.LogError("ERROR: unexpected error adding network event to cache {0}, {1}", ex.Message,
                    ex.InnerException != null ? ex.InnerException.Message : "");
            }
            return result;
        }

        /// <summary>
        /// Maps service event IDs to a state; unknown IDs leave serviceName empty, so no row is
        /// written. Returns true when a row was written.
        /// </summary>
        public bool AddServiceEvent(int _eventID, DateTime _eventTime, string _computer,
            List<string> _relExtTags)
        {
            // Anonymization suppresses service rows as well.
            if (EncryptionSettings.AnonymizeData)
                return false;

            LANDETROLog.LogInfo("Processing service event {0}", _eventID);
            bool result = false;
            try
            {
                GraphicsCacheObject cache = (GraphicsCacheObject) cacheObjects["cache_services"];

                if (cache == null)
                {
                    LANDETROLog.LogWarning("Cannot get cache for service events");
                    return false;
                }

                int serviceState = 0;
                string serviceName = "";
                // Each listed ID maps to a state code with the service name at tag 0; any other ID
                // leaves serviceName empty.
                switch (_eventID)
                {
                case 7000:
                case 7001:
                case 7002:
                case 7003:
                case 7019:
                case 7020:
                case 7038:
                case 7039:
                case 7041:
                    serviceName = _relExtTags[0];
                    serviceState = SERVICE_FAILED_TO_START;
                    LANDETROLog.LogInfo("Service {0} failed to start", serviceName);
                    break;
                case 7023:
                case 7024:
                case 7031:
                case 7034:
                    serviceName = _relExtTags[0];
                    serviceState = SERVICE_STOPPED_UNEXPECTEDLY;
                    LANDETROLog.LogInfo("Service {0} failed to start", serviceName);
                    break;
                case 7022:
                    serviceName = _relExtTags[0];
                    serviceState = SERVICE_HUNG_ON_START;
                    break;
                case 7036:
                    serviceName = _relExtTags[0];
                    // Tag 1 carries the state text for 7036; example: "running" gives
                    // SERVICE_STARTED (1), "stopped" or any text not starting with R gives
                    // SERVICE_STOPPED (3).
                    string state = _relExtTags[1];
                        //Is either "running" (SERVICE_RUNNING) or "stopped" (SERVICE_STOPPED)
                    LANDETROLog.LogInfo("Got service name {0}, state {1} from {2}", serviceName, state, _relExtTags[0]);
                    if (state.ToUpper(CultureInfo.InvariantCulture).StartsWith("R"))
                    {
                        serviceState = SERVICE_STARTED;
                    }
                    else
                    {
                        serviceState = SERVICE_STOPPED;
                    }
                    break;
                };
                // An empty name, from an unlisted ID or an empty tag 0, writes no row.
                if (serviceName.Length > 0)
                {
                    lock (cache)
                    {
                        DataRow dataRow = cache.AddRow();
                        if (dataRow != null)
                        {
                            dataRow["EVENTID"] = _eventID;
                            dataRow["FLAGS"] = serviceState;
                            dataRow["SCANNED_COMPUTER"] = _computer;
                            dataRow["SERVICENAME"] = serviceName;
                            DateTime eventDate = new DateTime(_eventTime.Year, _eventTime.Month, _eventTime.Day,
                                12, 0, 0);
                            DateTime eventTime = new DateTime(1980, 1, 1, _eventTime.Hour, _eventTime.Minute,
                                _eventTime.Second);
                            dataRow["EVENT_DATE"] = eventDate;
                            dataRow["EVENT_TIME"] = eventTime;
                            result = true;
                        
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LANDETROLog.LogError("ERROR: unexpected error adding service event to cache {0}, {1}", ex.Message,
                    ex.InnerException != null ? ex.InnerException.Message : "");
            }
            return result;
        }

        /// <summary>
        /// Unlike the other Add methods, this one is not gated by AnonymizeData, and the group
        /// comes from the caller instead of a lookup; returns true when a row was written.
        /// </summary>
        public bool AddCheckData(ulong _checks, ulong _checksResults, int _flags, DateTime _checkTime,
            string _computer, string _computerGroup, string _extTags)
        {
            bool result = false;
            try
            {
                GraphicsCacheObject cache = (GraphicsCacheObject)cacheObjects["cache_checks"];

                if (cache == null)
                {
                    LANDETROLog.LogWarning("Cannot get cache for checks");
                    return false;
                }

                lock (cache)
                {
                    DataRow dataRow = cache.AddRow();
                    if (dataRow != null)
                    {
                        // Cast from ulong to long; in an unchecked context a value above
                        // long.MaxValue keeps its bits and reads back as negative.
                        dataRow["CHECKS_EXECUTED"] = (long)_checks;
                        dataRow["CHECKS_RESULT"] = (long)_checksResults;
                        dataRow["FLAGS"] = _flags;
                        dataRow["COMPUTER"] = _computer;
                        dataRow["COMPUTER_GROUP"] = _computerGroup;
                        DateTime eventDate = new DateTime(_checkTime.Year, _checkTime.Month, _checkTime.Day,
                            12, 0, 0);
                        DateTime eventTime = new DateTime(1980, 1, 1, _checkTime.Hour, _checkTime.Minute, _checkTime.Second);
                        dataRow["EVENT_DATE"] = eventDate;
                        dataRow["EVENT_TIME"] = eventTime;

                        result = true;
                    }
                }
            }
            catch (Exception ex)
            {
                LANDETROLog.LogError("ERROR: unexpected error adding checks {0}, {1}", ex.Message,
                    ex.InnerException != null ? ex.InnerException.Message : "");
            }

            return result;
        }

        /// <summary>
        /// Saves every cache in turn. Returns whether every cache saved its rows.
        /// </summary>
        protected bool SaveEventsIntoDB()
        {
            bool result = false;
            try
            {
                result = true;
                // Starts true and is ANDed with each result; any exception turns the result to
                // false.
                foreach (GraphicsCacheObject cache in cacheObjects.Values)
                {
                    // The &= operator does not short-circuit, so SaveData runs for every cache
                    // even after one returns false.
                    result &= cache.SaveData();
                }
                LANDETROLog.LogInfo("Saved data for all caches");
            }
            catch (Exception ex)
            {
                LANDETROLog.LogError("ERROR: unexpected error saving event into db, error: {0}, {1}",
                    ex.Message, ex.InnerException != null ? ex.InnerException.Message : "");
            }
            return result;
        }

        /// <summary>
        /// Thread body. Each pass either prunes, when six hours have passed, or saves every cache
        /// and then sleeps 30 seconds. After a prune, the next pass therefore saves.
        /// </summary>
        protected void MaintainCaches()
        {
            while (maintainCache)
            {
                try
                {
                    if ((DateTime.Now - lastMaintenanceTime).TotalSeconds >= MAINTENANCE_INTERVAL)
                    {
                        if (conn != null)
                        {
                            LANDETROLog.LogInfo("Performing maintenance - last time was on {0}", lastMaintenanceTime.ToLongTimeString());
                            // Updated before the deletes, so a failed prune is not retried until
                            // the next six-hour interval.
                            lastMaintenanceTime = DateTime.Now;
                            // Cutoff is the current time minus seven days, with the clock time
                            // kept.
                            DateTime dateToCompare = lastMaintenanceTime.AddDays(-MAINTENANCE_TIMEFRAME);

                            // The four DELETEs share one serializable transaction and are
                            // committed or rolled back together; cache_checks is not pruned here.
                            SqlCeTransaction transaction = conn.BeginTransaction(IsolationLevel.Serializable);
                            try
                            {
                                // Fields are formatted without zero padding, so month 3, hour 9
                                // and minute 7 appear as "3", "9" and "7".
                                cmd.CommandText = string.Format(SQL_MAINTENANCE,
                                    "cache_logons", string.Format("{0}-{1}-{2} {3}:{4}:{5}",
                                    dateToCompare.Year,
                                    dateToCompare.Month,
                                    dateToCompare.Day,
                                    dateToCompare.Hour,
                                    dateToCompare.Minute,
                                    dateToCompare.Second));
                                cmd.ExecuteNonQuery();
                                cmd.CommandText = string.Format(SQL_MAINTENANCE,
                                    "cache_critical_events", string.Format("{0}-{1}-{2} {3}:{4}:{5}",
                                    dateToCompare.Year,
                                    dateToCompare.Month,
                                    dateToCompare.Day,
                                    dateToCompare.Hour,
                                    dateToCompare.Minute,
                                    dateToCompare.Second));
                                cmd.ExecuteNonQuery();
                                cmd.CommandText = string.Format(SQL_MAINTENANCE,
                                    "cache_netfiltering", string.Format("{0}-{1}-{2} {3}:{4}:{5}",
                                    dateToCompare.Year,
                                    dateToCompare.Month,
                                    dateToCompare.Day,
                                    dateToCompare.Hour,
                                    dateToCompare.Minute,
                                    dateToCompare.Second));
                                cmd.ExecuteNonQuery();
                                cmd.CommandText = string.Format(SQL_MAINTENANCE, 
                                    "cache_services", string.Format("{0}-{1}-{2} {3}:{4}:{5}",
                                    dateToCompare.Year,
                                    dateToCompare.Month,
                                    dateToCompare.Day,
                                    dateToCompare.Hour,
                                    dateToCompare.Minute,
                                    dateToCompare.Second));
                                cmd.ExecuteNonQuery();
                                // CommitMode.Immediate flushes the changes to the database file at
                                // commit.
                                transaction.Commit(CommitMode.Immediate);
                                LANDETROLog.LogInfo("Cache tables maintenance done.");
                            }
                            catch(Exception ex)
                            {
                                LANDETROLog.LogError("Could not perform maintenance on the cache database, error: {0}, {1}",
                                    ex.Message, ex.InnerException != null ? ex.InnerException.Message : "");

                                transaction.Rollback();
                            }
                        }
                    }
                    else
                    {
                        // SaveEventsIntoDB catches its own errors and returns false, so the commit
                        // still runs when a cache fails to save; Rollback runs only if an
                        // exception reaches this catch.
                        SqlCeTransaction transaction = conn.BeginTransaction(IsolationLevel.Serializable);
                        try
                        {
                            SaveEventsIntoDB();
                            transaction.Commit(CommitMode.Immediate);
                        }
                        catch (Exception ex)
                        {
                            LANDETROLog.LogError("Could not save to cache database, error: {0}, {1}",
                                ex.Message, ex.InnerException != null ? ex.InnerException.Message : "");
                            transaction.Rollback();
                        }
                        // A forced full collection follows each save pass; the 30-second sleep
                        // sets the save cadence.
                        GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
                        Thread.Sleep(30000);
                    }
                }
                catch (Exception ex)
                {
                    // The outer catch keeps the thread alive; the loop continues with the next
                    // pass.
                    LANDETROLog.LogError("ERROR: unexpected maintaining cache, error: {0}, {1}",
                        ex.Message, ex.InnerException != null ? ex.InnerException.Message : "");
                }
            }
            LANDETROLog.LogInfo("Maintenance thread finished");
        }

        /// <summary>
        /// Closes the shared connection if it is open, then clears the loop flag; errors while
        /// closing are logged and the flag is still cleared.
        /// </summary>
        public void StopCache()
        {
            try
            {
                if ((conn != null) && (conn.State == ConnectionState.Open))
                {
                    conn.Close();
                    LANDETROLog.LogInfo("Connection disconnected");
                }
            }
            catch (Exception ex)
            {
                LANDETROLog.LogError("Unexpected error when closing cache database: {0}", ex.ToString());
            }

            // The thread sees the flag only when it next tests the loop condition, which can be
            // after a 30-second sleep.
            maintainCache = false; // Thread will stop when execution finishes
        }

        /// <summary>
        /// Finalizer routes to StopCache, closing the connection and clearing the loop flag.
        /// </summary>
        ~GraphicsCacheMgr()
        {
            StopCache();
        }
    }
}
