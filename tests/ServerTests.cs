/*
 * Tests that drive the server process through the client library. The constructor runs before each
 * test and the Dispose method after it. The constructor waits until nothing listens on localhost
 * port 12345, then writes a settings file into the test's own folder and points the settings
 * variable at it. Dispose stops whatever server is running, waits for the port to close, and
 * clears the variable. PortOpen probes the port with a plain TCP connect, and WaitForPort polls
 * it, so each test starts and ends with no server listening.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using DLib;
using DLib.Common;
using DLib.v2;
using Xunit;

namespace Tests
{
    /// <summary>
    /// DLibServer runs as its own process, started by the client library as a user's program does;
    /// each test has its own data folder (the server inherits SELMCRMI_SETTINGS).
    /// </summary>
    public class ServerTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets a new folder, and NewFolder deletes the folders of earlier
        /// tests.
        /// </summary>
        private readonly string m_dir = TestUtil.NewFolder();

        public ServerTests()
        {
            // A server left from an earlier test would otherwise answer this test's calls with the
            // old settings.
            WaitForPort(false);
            TestUtil.UseSettings(m_dir, "DataFolder = " + m_dir, "MainDbName = main");
        }

        public void Dispose()
        {
            // There may be no server to stop, so any exception from Stop is swallowed.
            try { ServerMgr.GetServerInterface().Stop(); } catch (Exception) { }
            WaitForPort(false);
            // Clearing the variable keeps later code in this process from reading a deleted
            // folder's settings.
            Environment.SetEnvironmentVariable(selmcrmi.Config.SETTINGS_VARIABLE, null);
        }

        private static bool PortOpen()
        {
            try { using (new TcpClient("localhost", 12345)) return true; }
            catch (SocketException) { return false; }
        }

        private static void WaitForPort(bool open)
        {
            // Polls at most 100 times with 100 ms sleeps, about 10 s in all, and stops early once
            // the port state matches.
            for (int i = 0; i < 100 && PortOpen() != open; i++)
                Thread.Sleep(100);
            Assert.Equal(open, PortOpen());
        }

        [Fact]
        public void ServerStartsAnswersAndStops()
        {
            // the README's start command
            var start = new ProcessStartInfo("mono", "\"" + selmcrmi.Config.HomeFolder + "/DLibServer.exe\"") { UseShellExecute = false };
            // Three runs make a fault that shows only in some runs likelier to be caught.
            for (int run = 0; run < 3; run++)      // a fault at exit may show in one run of two
                using (Process server = Process.Start(start))
                {
                    // The server must be listening before the client calls it.
                    WaitForPort(true);
                    ServerMgr.GetServerInterface().Ping();
                    ServerMgr.GetServerInterface().Stop();
                    // The server must exit within 10 000 ms of Stop, with exit code 0.
                    Assert.True(server.WaitForExit(10000));
                    Assert.Equal(0, server.ExitCode);
                    // Without this wait, the next run's WaitForPort(true) could pass on the old
                    // server.
                    WaitForPort(false);
                }
            // no server: the client starts one
            ServerMgr.GetServerInterface().Ping();
            // The server the client started stays running until Dispose stops it.
            Assert.True(PortOpen());
        }

        [Fact]
        public void MainDatabaseIsCreatedAndFollowsRotation()
        {
            DBase main = DLibAPI.GetMainDBase();
            Assert.True(main.HasTable("events") && main.HasTable("descriptions"));
            Assert.Equal(0, DLibAPI.GetMainDBaseTable("events").RowCount);
            string firstId = main.Id;

            // A record limit of 1 means the single insert below reaches the limit.
            TestUtil.UseSettings(m_dir, "DataFolder = " + m_dir, "MainDbName = main", "Rotation.Enabled = true",
                "Rotation.RotateOnRecordLimit = true", "Rotation.RecordLimit = 1");
            DRow row = DLibAPI.MainDBaseGetRow("events");
            row.SetValue("rule name", "r");
            Assert.True(DLibAPI.MainDBaseInsertNRows("events", new List<DRow> { row }));
            // the server reads the settings file again: the next call rotates
            DBase rotated = DLibAPI.GetMainDBase();
            Assert.NotEqual(firstId, rotated.Id);
            Assert.EndsWith("main#1", rotated.Id);
            // The rotated database starts with an empty events table.
            Assert.Equal(0, DLibAPI.GetMainDBaseTable("events").RowCount);
        }

        [Fact]
        public void ActiveDatabaseFollowsTheConnection()
        {
            string mainId = DLibAPI.GetMainDBase().Id;
            var other = selmcrmi.DbConnections.DbConnsMgr.LookupOrCreateConnInfo(m_dir, "other");
            Assert.EndsWith("_other", DLibAPI.GetActiveDB(other.Id).Id);
            // Asking for the active database also makes that connection the active one.
            Assert.Equal(other.Id, selmcrmi.DbConnections.DbConnsMgr.ActiveConnId);
            // An unknown connection id and a null id both fall back to the main database.
            Assert.Equal(mainId, DLibAPI.GetActiveDB(Guid.NewGuid()).Id);
            Assert.Equal(mainId, DLibAPI.GetActiveDB(null).Id);
        }

        [Fact]
        public void InsertedRowsAreSeenThroughTheServer()
        {
            // Rows come from three calls (2 + 1 + 1), so four rows are inserted.
            List<DRow> rows = DLibAPI.MainDBaseGetNRows("events", 2);
            rows.Add(DLibAPI.MainDBaseGetRow("events"));
            rows.AddRange(DLibAPI.MainDBaseCreateNRows("events", 1));
            for (int i = 0; i < rows.Count; i++)
            {
                rows[i].SetValue("rule name", "rule " + i);
                rows[i].SetValue("event id", 100 + i);
                rows[i].SetValue("internal hash", "h" + i);
            }
            Assert.True(DLibAPI.MainDBaseInsertNRows("events", rows));

            // Reads go straight through the server interface rather than through DLibAPI.
            DTable seen = ServerMgr.GetServerInterface().GetDBase(m_dir, "main").GetTable("events");
            Assert.Equal(4, seen.RowCount);
            // The asserts expect four rows back, so rows 0 to 3 are all returned.
            List<DRow> back = seen.GetRows(0, 3);
            // Sorting makes the check independent of the order the rows come back in.
            Assert.Equal(new[] { "h0", "h1", "h2", "h3" }, back.Select(r => ByteConverter.ToString(r.GetValue("internal hash"))).OrderBy(x => x));
            // The event id is read back as four bytes and decoded with BitConverter.ToInt32 at
            // offset 0.
            Assert.Equal(new[] { 100, 101, 102, 103 }, back.Select(r => BitConverter.ToInt32(r.GetValue("event id"), 0)).OrderBy(x => x));
        }

        [Fact]
        public void FailedInsertReturnsFalseAndServerKeepsRunning()
        {
            List<DRow> rows = DLibAPI.MainDBaseGetNRows("events", 1);
            // An unknown table gives false rather than an exception, and the Ping and the second
            // insert show the server still works.
            Assert.False(DLibAPI.MainDBaseInsertNRows("no such table", rows));
            ServerMgr.GetServerInterface().Ping();
            Assert.True(DLibAPI.MainDBaseInsertNRows("events", rows));
        }
    }
}
