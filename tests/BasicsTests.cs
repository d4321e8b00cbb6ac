/*
 * Checks two parts of the engine. First, the default settings are written to dlibsrv.ini beside
 * the engine's assembly and can be read back. Second, the database lock file refuses a new holder
 * while it names a live process.
 */
using System.Diagnostics;
using System.IO;
using DLib.Common;
using DLib.Settings;
using Xunit;

namespace Tests
{
    public class BasicsTests
    {
        [Fact]
        public void SettingsMgrWritesDefaultsWhenMissingAndReadsThemBack()
        {
            string ini = Path.Combine(Path.GetDirectoryName(typeof(SettingsMgr).Assembly.Location), "dlibsrv.ini");
            // the static constructor ran at most once per process: read what it left on disk
            Assert.Equal(SettingsMgr.DEFAULT_PORT, SettingsMgr.Settings.Port);
            Assert.True(File.Exists(ini));
            // The test parses the file itself, so it checks the XML on disk and not only the
            // settings held in memory.
            var read = ObjectUtils.ObjectFromXMLStr<DLibSrvSettings>(File.ReadAllText(ini));
            Assert.Equal(SettingsMgr.DEFAULT_HOSTNAME, read.Hostname);
            Assert.Equal(SettingsMgr.DEFAULT_URI, read.Uri);
            Assert.Equal(SettingsMgr.DEFAULT_PORT, read.Port);
        }

        [Fact]
        public void DBLockRefusesAnotherHolderAndFreesOnUnlock()
        {
            string dir = TestUtil.NewFolder();
            // The lock path is the folder plus the prefix "db_", and the lock file name is added
            // to that.
            var dbLock = new DBLock(dir + "db_");
            Assert.True(dbLock.Lock());
            Assert.True(dbLock.HasLock());
            dbLock.Unlock();
            Assert.False(dbLock.LockFileExists());

            // A real child process is started so that the lock file can name a process that is
            // still running.
            using (Process other = Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false }))
            {
                for (int i = 0; i < 50 && Process.GetProcessById(other.Id).ProcessName != "sleep"; i++)
                    System.Threading.Thread.Sleep(100); // until the child has exec'd
                // The lock file is written by hand with the child's id and process name, as
                // another holder would leave it.
                File.WriteAllLines(dir + "db_" + DBLock.LOCK_FILE_NAME, new[] { other.Id.ToString(), "sleep" });
                Assert.True(dbLock.OtherProcessHasLock());
                Assert.False(dbLock.Lock());
                // The child is killed so that it does not outlive the test.
                other.Kill();
            }
        }
    }
}
