/*
 * Tests the dashboard side of the event managers. GraphicsCacheMgr stores events in the SQLite
 * file dashboard_cache.db and purges old rows, and a broken cache file is replaced by the shipped
 * blank database. It also covers GraphicsCacheObject saving rows, the extended tag codec of
 * ExtTagsMgr and TagList, and LANDETROEventsMgr reading fields by event source. The constructor
 * points the data folders at this instance's folder through the settings environment variable, and
 * Dispose clears it. Count reads results straight from the SQLite file, so the assertions do not
 * depend on the classes under test.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using System.Threading;
using EvtMgrs;
using Mono.Data.Sqlite;
using Xunit;

namespace Tests
{
    public class EvtMgrsTests : IDisposable
    {
        private readonly string m_dir = TestUtil.NewFolder();

        public EvtMgrsTests()
        {
            UseSettings(false);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable(selmcrmi.Config.SETTINGS_VARIABLE, null);
        }

        /// <summary>
        /// The dashboard data folder and the blank database name both point into m_dir; anonymize
        /// sets AnonymizeData, which one test switches mid-test.
        /// </summary>
        private void UseSettings(bool anonymize)
        {
            TestUtil.UseSettings(m_dir, "DataFolder = " + m_dir, "DataFolder_OperationalDashboard = " + m_dir,
                "DashboardBlankDbName = blank.db", "AnonymizeData = " + anonymize);
        }

        /// <summary>The blank database as the build ships it, beside the live one.</summary>
        private void InstallBlankDatabase()
        {
            // The blank database is copied from the settings home folder, so the test needs that
            // file installed there.
            File.Copy(Path.Combine(selmcrmi.Config.HomeFolder, "dashboard_cache_blank.db"), m_dir + "blank.db");
        }

        /// <summary>
        /// Opens a new connection on the live cache file for each call and returns the first column
        /// of the first row as a long, which suits count queries.
        /// </summary>
        private long Count(string sql)
        {
            using (var c = new SqliteConnection("Data Source=" + m_dir + "dashboard_cache.db"))
            {
                c.Open();
                using (var cmd = new SqliteCommand(sql, c))
                    return Convert.ToInt64(cmd.ExecuteScalar());
            }
        }

        /// <summary>
        /// The subclass only reaches the protected maintainCache flag and connection: it counts as
        /// stopped once maintenance is off and the connection is closed.
        /// </summary>
        private class Manager : GraphicsCacheMgr
        {
            public bool Stopped { get { return !maintainCache && conn.State == ConnectionState.Closed; } }
        }

        [Fact]
        public void DashboardCacheStoresEventsAndPurgesOldOnes()
        {
            // The live cache starts as a copy of the blank database, and computers.txt maps PC1 to
            // the group Servers.
            InstallBlankDatabase();
            File.Copy(m_dir + "blank.db", m_dir + "dashboard_cache.db");
            File.WriteAllText(m_dir + "computers.txt", "PC1;Servers\n");
            using (var c = new SqliteConnection("Data Source=" + m_dir + "dashboard_cache.db"))
            {
                c.Open();
                // This logon row is dated eight days before the real clock, so the maintenance
                // pass must purge it; the events added below are dated in 2030 and must survive.
                var old = new SqliteCommand("INSERT INTO cache_logons (EVENTID, EVENT_DATE, EVENT_TIME) VALUES (4624, @d, @t)", c);
                old.Parameters.AddWithValue("@d", DateTime.Now.AddDays(-8));
                old.Parameters.AddWithValue("@t", new DateTime(1980, 1, 1));
                old.ExecuteNonQuery();
            }

            var mgr = new Manager();
            DateTime now = new DateTime(2030, 1, 15, 14, 15, 7);
            // Logon tags are read by position: index 5 is the user and index 6 the domain, which
            // the query below expects stored together as CORP\bob.
            var tags = new List<string> { "", "", "", "", "", "bob", "CORP", "" };
            Assert.True(mgr.AddLogonEvent(4624, now, "PC1", true, tags));
            Assert.True(mgr.AddImportantEvent(1, now, "PC1", "rule", "security", 2));
            // The same computer given as a dotted name is expected back as pc1 with alert level 3.
            Assert.True(mgr.AddImportantEvent(1, now, "pc1.corp.example", "rule", "security", 3));
            Assert.True(mgr.AddNetworkEvent(5156, now, "PC1", "bob", new List<string> { "", "app.exe", "Inbound", "10.0.0.1", "", "10.0.0.2", "443", "6" }));
            Assert.True(mgr.AddServiceEvent(7036, now, "PC1", new List<string> { "Spooler", "Running" }));
            Assert.True(mgr.AddCheckData(5, 4, 1, now, "PC1", "Servers", ""));
            // 538 is not accepted as a logon event. With AnonymizeData on, the second service
            // event is refused too, so only one service row is expected.
            Assert.False(mgr.AddLogonEvent(538, now, "PC1", true, tags));
            UseSettings(true);
            Assert.False(mgr.AddServiceEvent(7036, now, "PC1", new List<string> { "Spooler", "Running" }));
            UseSettings(false);

            // the maintenance thread saves every 30 s
            for (int i = 0; i < 45 && Count("SELECT count(*) FROM cache_checks") == 0; i++)
                Thread.Sleep(1000);
            // The loop above polls once a second for up to 45 s until the checks row appears,
            // which covers one 30 s save cycle.
            Assert.Equal(1, Count("SELECT count(*) FROM cache_logons WHERE USERNAME = 'CORP\\bob' AND CATEGORY = 1 AND EVENT_DATE > '2029-01-01'"));
            Assert.Equal(1, Count("SELECT count(*) FROM cache_critical_events WHERE COMPUTER_NAME = 'pc1' AND PC_ALERT_LEVEL = 3"));
            // the first group lookup of a process, which also refreshes the cache, finds the group too
            Assert.Equal(1, Count("SELECT count(*) FROM cache_critical_events WHERE COMPUTER_NAME = 'PC1' AND COMPUTER_GROUP = 'Servers'"));
            // The Inbound direction is expected as 0, and the port and app name as given in the
            // network tag list.
            Assert.Equal(1, Count("SELECT count(*) FROM cache_netfiltering WHERE DIRECTION = 0 AND PORT = 443 AND APPNAME = 'app.exe'"));
            Assert.Equal(1, Count("SELECT count(*) FROM cache_services"));
            // FLAGS = 1 is what the Running state of the service is expected to store.
            Assert.Equal(1, Count("SELECT count(*) FROM cache_services WHERE FLAGS = 1 AND SERVICENAME = 'Spooler'"));
            Assert.Equal(1, Count("SELECT count(*) FROM cache_checks WHERE CHECKS_EXECUTED = 5"));
            Assert.Equal(0, Count("SELECT count(*) FROM cache_logons WHERE EVENTID = 4624 AND EVENT_DATE < '2029-01-01'"));
            // StopCache must end maintenance and close the connection.
            mgr.StopCache();
            Assert.True(mgr.Stopped);
        }

        [Fact]
        public void BrokenCacheDatabaseIsReplacedByTheBlankOne()
        {
            InstallBlankDatabase();
            // Both a plain text file and an empty file must be treated as broken. The add still
            // succeeds, and after StopCache the file must hold the blank database's cache_logons
            // table with no rows; Count would fail if the table were missing.
            foreach (string content in new[] { "not a database", "" })
            {
                File.WriteAllText(m_dir + "dashboard_cache.db", content);
                var mgr = new GraphicsCacheMgr();
                Assert.True(mgr.AddLogonEvent(528, DateTime.Now, "PC2", false, new List<string> { "alice", "" }));
                mgr.StopCache();
                Assert.Equal(0, Count("SELECT count(*) FROM cache_logons"));
            }
        }

        [Fact]
        public void RowRefusedByTheDatabaseDoesNotBlockLaterSaves()
        {
            InstallBlankDatabase();
            File.Copy(m_dir + "blank.db", m_dir + "dashboard_cache.db");
            // The connection string from the settings must reach the same file that Count opens
            // with SQLite, since the row saved here is counted there.
            var conn = new System.Data.SqlServerCe.SqlCeConnection(selmcrmi.Config.DashboardCacheConnectionString);
            conn.Open();
            System.Data.SqlServerCe.SqlCeCommand create = conn.CreateCommand();
            // The CHECK constraint makes the database refuse any EVENTID of 100 or more.
            create.CommandText = "CREATE TABLE cache_small (EVENTID INT CHECK (EVENTID < 100))";
            create.ExecuteNonQuery();
            var cache = new GraphicsCacheObject("cache_small", conn);
            // The refused row makes SaveData return false, and the next save of a valid row must
            // still succeed, so the refused row must not block the queue.
            cache.AddRow()["EVENTID"] = 500;
            Assert.False(cache.SaveData());
            cache.AddRow()["EVENTID"] = 5;
            Assert.True(cache.SaveData());
            conn.Close();
            Assert.Equal(1, Count("SELECT count(*) FROM cache_small WHERE EVENTID = 5"));
        }

        [Fact]
        public void ExtendedTagsLoadAndTheTagCodecRoundTrips()
        {
            var list = new TagList();
            list.entries.Add(new TagEntry { eventID = 4624, osVersion = "6.1", tagID = "A1B2C3D4", tagName = "TargetUserName" });
            list.entries.Add(new TagEntry { eventID = 4624, osVersion = "6.1", tagID = "E5F6A7B8", tagName = "TargetDomainName" });
            // The tag file is written into the data folder before ExtTagsMgr is created, and
            // ExtTagsMgr is expected to load it there.
            Assert.True(list.SaveTags(m_dir + "extended_tags.xml"));
            Assert.Equal(2, TagList.LoadTags(m_dir + "extended_tags.xml").entries.Count);

            var tags = new ExtTagsMgr();
            Assert.True(tags.TagsAreLoaded);
            // Tags are looked up by event id, OS version and position: position 1 of event 4624 on
            // 6.1 is the domain entry's id, and an unknown event gives null.
            Assert.Equal("E5F6A7B8", tags.GetTag(4624, "6.1", 1));
            Assert.Equal("TargetUserName", tags.GetTagName(4624, "6.1", 0));
            Assert.Null(tags.GetTag(4625, "6.1", 0));

            var values = new List<string> { "bob", "CORP" };
            string extTags, relExtTags;
            // Each value is written as %@id@value~id~% with its tag id, and the values are joined
            // in list order.
            Assert.True(tags.RecomposeExtTags(values, new List<string> { "A1B2C3D4", "E5F6A7B8" }, out extTags, out relExtTags));
            Assert.Equal("%@A1B2C3D4@bob~A1B2C3D4~%%@E5F6A7B8@CORP~E5F6A7B8~%", extTags);
            List<string> back, ids;
            Assert.True(tags.GetExtTagsFromString(extTags, 8, out back, out ids));
            Assert.Equal(values, back);
            Assert.Equal(new List<string> { "A1B2C3D4", "E5F6A7B8" }, ids);

            var table = new DataTable();
            foreach (string col in new[] { "EXT_TAGS", "REL_EXT_TAGS", "SYS_TAGS" })
                table.Columns.Add(col, typeof(string));
            // The first row holds the new layout with system tags. The second holds an older one
            // with empty REL_EXT_TAGS and SYS_TAGS, whose values still load but with no ids and
            // null system tags.
            table.Rows.Add(extTags, relExtTags, tags.RecomposeSystTags(new List<string> { "x", "y" }));
            table.Rows.Add("%@01@alice~01~%", "", "");                 // a row of the older layout
            Assert.True(tags.GetExtTagsFromRow(new ODBCModuleWrapper.ODBCRowWr(table.Rows[0]), out back, out ids));
            Assert.Equal(values, back);
            Assert.Equal(new List<string> { "x", "y" }, tags.GetSysTagsFromRow(new ODBCModuleWrapper.ODBCRowWr(table.Rows[0])));
            Assert.True(tags.GetExtTagsFromRow(new ODBCModuleWrapper.ODBCRowWr(table.Rows[1]), out back, out ids));
            Assert.Equal(new List<string> { "alice" }, back);
            Assert.Empty(ids);
            Assert.Null(tags.GetSysTagsFromRow(new ODBCModuleWrapper.ODBCRowWr(table.Rows[1])));
            // written back without ids, as the older layout leaves them, it reads back the same
            string legacyExtTags, legacyRelExtTags;
            // Recomposing with the empty id list must give strings that load back to the same
            // value.
            Assert.True(tags.RecomposeExtTags(back, ids, out legacyExtTags, out legacyRelExtTags));
            table.Rows.Add(legacyExtTags, legacyRelExtTags, "");
            Assert.True(tags.GetExtTagsFromRow(new ODBCModuleWrapper.ODBCRowWr(table.Rows[2]), out back, out ids));
            Assert.Equal(new List<string> { "alice" }, back);

            var built = new StringBuilder();
            // AddReplacementString encodes a single value the same way, so the two-value string
            // must start with it.
            LANDETROEventsMgr.AddReplacementString(built, "bob", "A1B2C3D4");
            Assert.StartsWith(built.ToString(), extTags);
        }

        [Fact]
        public void EventsManagerRoutesBySource()
        {
            var mgr = new LANDETROEventsMgr();
            // Initialize is called before any lookup.
            mgr.Initialize();
            // The scan text is made of key: value lines; for the LANguard source the computer line
            // gives the computer name.
            string scan = "computer: PC7\nhighVulnerabilities: 2\nlowVulnerabilities: 1\nopenTCPDangerousPorts: 4";
            Assert.Equal("PC7", mgr.GetComputer("LANDETRO LANguard", scan));
            string important = "";
            // The expected tags are the computer, then 3, which is 2 + 1 from the two
            // vulnerability lines, then 4 from the open ports line, then two zeros; important
            // receives the computer name.
            List<string> tags = mgr.GetExtendedTags(1, "LANDETRO LANguard", scan, ref important);
            Assert.Equal(new[] { "PC7", "3", "4", "0", "0" }, tags);
            Assert.Equal("PC7", important);

            string check = "computer: PC8\ncheck: firewall\nresult: failed";
            Assert.Equal("PC8", mgr.GetComputer("LANDETRO EventsManager", check));
            // For the EventsManager source, category 2 reads as "Check failed", the tags are
            // computer, check and result, and the check name comes back through important.
            Assert.Equal("Check failed", mgr.GetCategory(2, "LANDETRO EventsManager", 2));
            Assert.Equal(new[] { "PC8", "firewall", "failed" }, mgr.GetExtendedTags(2, "LANDETRO EventsManager", check, ref important));
            Assert.Equal("firewall", important);

            // An unknown source gives empty strings and an empty tag list rather than an error.
            Assert.Equal("", mgr.GetComputer("other", scan));
            Assert.Equal("", mgr.GetDescription(1, "other", 1));
            Assert.Equal("", mgr.GetCategory(1, "other", 1));
            Assert.Empty(mgr.GetExtendedTags(1, "other", scan, ref important));
        }
    }
}
