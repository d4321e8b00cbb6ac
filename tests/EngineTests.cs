using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DLib.Common;
using DLib.v2;
using Xunit;

namespace Tests
{
    public class EngineTests
    {
        /// <summary>
        /// Builds count unsaved rows for table, numbered first to first + count - 1, with every
        /// value derived from the number i so that tests can predict counts and values. For i = 6
        /// the row has date 7 January 2024, importance 0, rule name "rule 1", event id 4606, hash
        /// "hash-6", session id 6000 and type 0. The caller does the insert.
        /// </summary>
        internal static List<DRow> MakeRows(DTable table, int count, int first = 0)
        {
            var rows = new List<DRow>();
            for (int i = first; i < first + count; i++)
            {
                DRow row = table.NewRow();
                // i % 28 keeps the day between 1 and 28, so every date is a valid January day.
                row.SetValue("date", new DateTime(2024, 1, 1 + i % 28));
                row.SetValue("importance", i % 3);
                row.SetValue("rule name", "rule " + (i % 5));
                row.SetValue("event id", 4600 + i);
                row.SetValue("internal hash", "hash-" + i);           // flat String, dynamic
                row.SetValue("session id", (long)i * 1000);           // flat numeric, dynamic
                row.SetValue("type", i % 2);                          // standard, dynamic
                rows.Add(row);
            }
            return rows;
        }

        [Fact]
        public void CreateInsertReadBackAndReopen()
        {
            string dir = TestUtil.NewFolder();
            DBase db = DBMgr.GetDatabase(dir, "engine");
            Assert.NotNull(db);
            DTable table = db.GetTable("events");
            // Rows 0 to 4 go in through Insert and rows 5 to 7 through InsertPacked with the bytes
            // from Utils.PackRows, so both paths must add to the same table, giving 8 rows.
            Assert.True(table.Insert(MakeRows(table, 5)));
            Assert.True(table.InsertPacked(Utils.PackRows(MakeRows(table, 3, 5))));
            Assert.Equal(8, table.RowCount);
            // a packed insert takes more rows than a client gets from CreateNRows at once
            Assert.Equal(10001, Utils.RowsDataToRows(Enumerable.Range(0, 10001).Select(i => table.NewRow().Data).ToList(), table).Count);
            Assert.Equal(8, db.RowsCount);

            // GetRowIds(0, 7) takes an inclusive range, as the 8 rows expected back show; the
            // pseudo rows are resolved both by the table and by the database through the table
            // name.
            List<DRow> rows = table.GetRows(table.GetPseudoRowsByIds(table.GetRowIds(0, 7)));
            Assert.Equal(8, rows.Count);
            Assert.Equal(8, db.RowsFromPRows("events", table.GetPseudoRowsByIds(table.GetRowIds(0, 7))).Count);
            // Read order is not asserted, so the hashes are sorted before comparing; values come
            // back as byte arrays that ByteConverter turns into strings.
            var hashes = rows.Select(r => ByteConverter.ToString(r.GetValue("internal hash"))).OrderBy(x => x).ToList();
            Assert.Equal(Enumerable.Range(0, 8).Select(i => "hash-" + i).OrderBy(x => x), hashes);

            // Closing every database and opening it again checks that rows and values were
            // persisted and not only held in memory.
            DBMgr.ShutdownAllDBases();
            db = DBMgr.GetDatabase(dir, "engine");
            table = db.GetTable("events");
            Assert.Equal(8, table.RowCount);
            rows = table.GetRows(0, 7);
            // Row 6 is picked by its hash: 4600 + 6 is 4606, 6 * 1000 is 6000 (read with ToInt64
            // because MakeRows stored a long), and 6 % 5 gives "rule 1".
            DRow r6 = rows.Single(r => ByteConverter.ToString(r.GetValue("internal hash")) == "hash-6");
            Assert.Equal(4606, BitConverter.ToInt32(r6.GetValue("event id"), 0));
            Assert.Equal(6000L, BitConverter.ToInt64(r6.GetValue("session id"), 0));
            Assert.Equal("rule 1", ByteConverter.ToString(r6.GetValue("rule name")));
            DBMgr.ShutdownAllDBases();
        }

        [Fact]
        public void UnfinishedInsertIsRolledBackOnOpen()
        {
            string dir = TestUtil.NewFolder();
            DTable table = DBMgr.GetDatabase(dir, "crash").GetTable("events");
            // Four rows are committed and the database closed, so the files hold a clean state
            // before the crash is staged by hand.
            Assert.True(table.Insert(MakeRows(table, 4)));
            DBMgr.ShutdownAllDBases();

            // a crash after the dyn file was committed and before the prows file was
            string prefix = dir + "crash_events_";
            long dynSize;
            using (var dyn = new FileStream(prefix + "dyn.dat", FileMode.Open))
            {
                // dynSize is the data length past a 512-byte header, as the test lays the file
                // out. With 40 zero bytes appended and dynSize + 40 written at offset 8, the file
                // claims more data than the log will accept.
                dynSize = dyn.Length - 512;
                dyn.Seek(0, SeekOrigin.End);
                dyn.Write(new byte[40], 0, 40);
                dyn.Seek(8, SeekOrigin.Begin);
                dyn.Write(BitConverter.GetBytes(dynSize + 40), 0, 8);   // its header committed the new data
            }
            File.AppendAllText(prefix + "prows.dat", new string('x', 44));  // not committed
            // The log keeps the dyn size from before the appended bytes and marks only the dyn
            // file committed, with no prows commit, so opening must roll both files back to the
            // logged state.
            var log = new DLib.v2.Storage.TransactionLog(prefix + "log.dat", null);
            log.BeginTransaction(1);
            log.WriteValue(DLib.v2.Storage.TransactionLog.ValueType.DynFileSize, dynSize);
            log.WriteValue(DLib.v2.Storage.TransactionLog.ValueType.DynFileCommited, 0);
            log.Close();
            File.AppendAllText(prefix + "log.dat", "xx");            // a torn entry

            // Reopening runs recovery: the extra 40 dyn bytes and 44 prows bytes must not become
            // rows, and the torn tail of the log must not stop the open.
            table = DBMgr.GetDatabase(dir, "crash").GetTable("events");
            Assert.Equal(4, table.RowCount);
            Assert.False(log.HasUnfinishedTransaction);
            // Rows 4 and 5 are inserted after the rollback to show the files were cut back to a
            // usable state; GetRows(0, 5) then returns all six.
            Assert.True(table.Insert(MakeRows(table, 2, 4)));
            List<DRow> rows = table.GetRows(0, 5);
            Assert.Equal(new[] { 0, 1, 2, 3, 4, 5 }.Select(i => "hash-" + i),
                rows.Select(r => ByteConverter.ToString(r.GetValue("internal hash"))).OrderBy(x => x));
            // Sorted by hash, the type read back must follow i % 2 = 0, 1, 0, 1, 0, 1, including
            // the rows written after recovery.
            Assert.Equal(new[] { 0, 1, 0, 1, 0, 1 }, rows.OrderBy(r => ByteConverter.ToString(r.GetValue("internal hash")))
                .Select(r => BitConverter.ToInt32(r.GetValue("type"), 0)));
            DBMgr.ShutdownAllDBases();
        }

        [Fact]
        public void InsertCommittedButNotIndexedIsCompletedOnOpen()
        {
            string dir = TestUtil.NewFolder();
            DTable table = DBMgr.GetDatabase(dir, "crash").GetTable("events");
            Assert.True(table.Insert(MakeRows(table, 3)));
            // The column number of "internal hash" names its flat positions file in the
            // transaction written below.
            short hashColumn = table.Info.GetColNoByName("internal hash");
            DBMgr.ShutdownAllDBases();

            // the log of that insert as a crash before its index commit leaves it
            var log = new DLib.v2.Storage.TransactionLog(dir + "crash_events_log.dat", null);
            // The staged transaction lists every commit step up to IndexUpdateStart and nothing
            // after it. The data files are therefore complete while the index update is not, and
            // opening must finish that update rather than drop the rows.
            log.BeginTransaction(3);
            log.WriteValue(DLib.v2.Storage.TransactionLog.ValueType.DynFileSize, 0);
            log.WriteValue(DLib.v2.Storage.TransactionLog.ValueType.ProwsFileSize, 0);
            log.WriteTransactedFileInfo(new DLib.v2.Storage.TransactedFlatFilesInfo { fileID = hashColumn, fileType = DLib.v2.Storage.FlatFileType.Positions });
            log.WriteValue(DLib.v2.Storage.TransactionLog.ValueType.ValuesCommited, 0);
            log.WriteValue(DLib.v2.Storage.TransactionLog.ValueType.DynFileCommited, 0);
            log.WriteValue(DLib.v2.Storage.TransactionLog.ValueType.ProwsFileCommited, 0);
            log.WriteValue(DLib.v2.Storage.TransactionLog.ValueType.IndexUpdateStart, 0);
            log.Close();

            // All 3 rows must be counted and every hash must read back, which needs the index work
            // to have been completed.
            table = DBMgr.GetDatabase(dir, "crash").GetTable("events");
            Assert.Equal(3, table.RowCount);
            Assert.Equal(new[] { "hash-0", "hash-1", "hash-2" },
                table.GetRows(0, 2).Select(r => ByteConverter.ToString(r.GetValue("internal hash"))).OrderBy(x => x));
            DBMgr.ShutdownAllDBases();
        }

        [Fact]
        public void EncryptedDatabaseHidesValuesAndNeedsItsPassword()
        {
            string dir = TestUtil.NewFolder();
            // The connection info for this folder and name is set up before the database opens;
            // GetDatabase follows its EncryptDb and EncryptionPassword. Later steps therefore set
            // these fields to match the state on disk before each reopen.
            selmcrmi.DbConnections.DbConnInfo conn = selmcrmi.DbConnections.DbConnsMgr.LookupOrCreateConnInfo(dir, "secure");
            conn.EncryptDb = true;
            conn.EncryptionPassword = "pw1";
            DTable table = DBMgr.GetDatabase(dir, "secure").GetTable("events");
            List<DRow> rows = MakeRows(table, 3);
            // Two rows get marker values so the raw files can be searched for them after shutdown.
            rows[0].SetValue("rule name", "SECRETRULE");
            rows[1].SetValue("internal hash", "SECRETHASH");
            Assert.True(table.Insert(rows));
            DBMgr.ShutdownAllDBases();
            // After shutdown neither marker may appear in any file of the folder, while the folder
            // still holds a database that reports itself encrypted.
            Assert.False(TestUtil.OnDisk(dir, "SECRETRULE"));
            Assert.False(TestUtil.OnDisk(dir, "SECRETHASH"));
            Assert.True(DBMgr.DoesDbExists(dir, "secure"));
            Assert.True(DBUtils.IsDbEncrypted(dir, "secure"));
            // Password checks are made through both DBMgr and DBUtils.
            Assert.True(DBMgr.IsPasswordOK(dir, "secure", "pw1"));
            Assert.False(DBUtils.IsPasswordOK(dir, "secure", "bad"));

            // With a wrong password in the connection info, GetDatabase returns null instead of a
            // database.
            conn.EncryptionPassword = "bad";
            Assert.Null(DBMgr.GetDatabase(dir, "secure"));
            DBMgr.ShutdownAllDBases();

            // readBack opens the named database and collects rule name and hash of all rows
            // (GetRows takes an inclusive range, hence RowCount - 1). It then shuts everything
            // down, so each call reopens from disk with the current connection settings.
            Func<string, List<string>> readBack = name =>
            {
                DTable t = DBMgr.GetDatabase(dir, name).GetTable("events");
                var values = t.GetRows(0, t.RowCount - 1).SelectMany(r => new[] { r.GetValue("rule name"), r.GetValue("internal hash") })
                    .Select(ByteConverter.ToString).ToList();
                DBMgr.ShutdownAllDBases();
                return values;
            };
            conn.EncryptionPassword = "pw1";
            Assert.Contains("SECRETHASH", readBack("secure"));

            // After decryption the marker is visible on disk, and EncryptDb is cleared before the
            // next read so the settings match the unencrypted files.
            DBUtils.DecryptDatabase(dir, "secure", "pw1");
            Assert.False(DBMgr.IsDbEncrypted(dir, "secure"));
            Assert.True(TestUtil.OnDisk(dir, "SECRETHASH"));
            conn.EncryptDb = false;
            Assert.Contains("SECRETRULE", readBack("secure"));

            // Encryption and decryption each run once through DBMgr and once through DBUtils, with
            // a new password each time: pw2, then pw3.
            DBMgr.EncryptDatabase(dir, "secure", "pw2");
            Assert.False(TestUtil.OnDisk(dir, "SECRETHASH"));
            conn.EncryptDb = true;
            conn.EncryptionPassword = "pw2";
            Assert.Contains("SECRETHASH", readBack("secure"));

            DBMgr.DecryptDatabase(dir, "secure", "pw2");
            DBUtils.EncryptDatabase(dir, "secure", "pw3");
            conn.EncryptionPassword = "pw3";
            Assert.Contains("SECRETRULE", readBack("secure"));

            // a database that another process holds is left as it is
            using (var other = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("sleep", "30") { UseShellExecute = false }))
            {
                // A child "sleep" process stands in as the holder named in the lock file, so a
                // program named sleep must be startable without the shell. The loop waits at most
                // 50 * 100 ms = 5 s for its process name to read "sleep", so the lock file names
                // what is actually running.
                for (int i = 0; i < 50 && System.Diagnostics.Process.GetProcessById(other.Id).ProcessName != "sleep"; i++)
                    System.Threading.Thread.Sleep(100); // until the child has exec'd
                File.WriteAllLines(dir + "secure_" + DBLock.LOCK_FILE_NAME, new[] { other.Id.ToString(), "sleep" });
                // DecryptDatabase returns false while the lock names a live process, and the
                // database must still report encrypted after the holder is killed.
                Assert.False(DBUtils.DecryptDatabase(dir, "secure", "pw3"));
                other.Kill();
            }
            Assert.True(DBMgr.IsDbEncrypted(dir, "secure"));
        }

        [Fact]
        public void MainDatabaseRotatesAndOldOnesAreDeleted()
        {
            string dir = TestUtil.NewFolder();
            // The settings rotate the main database after 2 records, keep 2 databases and delete
            // older ones; they travel through the settings environment variable, which the finally
            // block clears.
            TestUtil.UseSettings(dir, "DataFolder = " + dir, "MainDbName = main", "Rotation.Enabled = true",
                "Rotation.RotateOnRecordLimit = true", "Rotation.RecordLimit = 2", "Rotation.Databases = 2", "Rotation.DeleteDatabases = true");
            try
            {
                // ServerTests follows one rotation through the server; here the oldest goes
                DBase db = DBMgr.GetMainDatabase();
                Assert.EndsWith("_main", db.Id);
                // Each pass fills the current main database to its limit of 2 rows, so the next
                // GetMainDatabase rotates. After two passes main, main#1 and main#2 have existed,
                // and with a keep count of 2 the oldest, main, is deleted.
                for (int i = 0; i < 2; i++)
                {
                    DTable t = db.GetTable("events");
                    t.Insert(MakeRows(t, 2));
                    db = DBMgr.GetMainDatabase();
                }
                Assert.False(DBMgr.DoesDbExists(dir, "main"));
                Assert.Equal(new[] { "main#1", "main#2" }, selmcrmi.DbConnections.DbConnsMgr.GetExistingDbs(dir, "main").OrderBy(x => x));
                // Without new rows there is no rotation, and GetMainDatabase returns the same
                // instance.
                Assert.Same(db, DBMgr.GetMainDatabase());

                // a limit of zero keeps every database
                TestUtil.UseSettings(dir, "DataFolder = " + dir, "MainDbName = main", "Rotation.Enabled = true",
                    "Rotation.RotateOnRecordLimit = true", "Rotation.RecordLimit = 2", "Rotation.Databases = 0", "Rotation.DeleteDatabases = true");
                // Filling main#2 to its limit rotates to main#3, and with Databases = 0 main#1
                // survives as well.
                DTable last = db.GetTable("events");
                last.Insert(MakeRows(last, 2));
                Assert.NotSame(db, DBMgr.GetMainDatabase());
                Assert.Equal(new[] { "main#1", "main#2", "main#3" }, selmcrmi.DbConnections.DbConnsMgr.GetExistingDbs(dir, "main").OrderBy(x => x));
            }
            finally
            {
                Environment.SetEnvironmentVariable(selmcrmi.Config.SETTINGS_VARIABLE, null);
                DBMgr.ShutdownAllDBases();
            }
        }

        [Fact]
        public void DeleteDatabaseRemovesAllItsFiles()
        {
            string dir = TestUtil.NewFolder();
            DTable t = DBMgr.GetDatabase(dir, "gone").GetTable("events");
            t.Insert(MakeRows(t, 2));
            // A second database in the same folder shows that deletion removes only the files
            // prefixed with the deleted name.
            DBMgr.GetDatabase(dir, "kept");
            Assert.True(DBMgr.DeleteDatabase(dir, "gone"));
            Assert.Empty(Directory.GetFileSystemEntries(dir, "gone_*"));
            Assert.NotEmpty(Directory.GetFileSystemEntries(dir, "kept_*"));
            // Opening the deleted name again gives an empty database rather than the old rows.
            Assert.Equal(0, DBMgr.GetDatabase(dir, "gone").RowsCount);
            DBMgr.ShutdownAllDBases();
        }

        [Fact]
        public void AnonymizedColumnsAreHidden()
        {
            string dir = TestUtil.NewFolder();
            // With AnonymizeData on, "monitored machine" reads back as a placeholder, while
            // "description id" and "rule name" read back as stored.
            TestUtil.UseSettings(dir, "AnonymizeData = true");
            try
            {
                DTable t = DBMgr.GetDatabase(dir, "anon").GetTable("events");
                List<DRow> rows = MakeRows(t, 1);
                rows[0].SetValue("monitored machine", "PC-42");
                rows[0].SetValue("description id", 17);
                t.Insert(rows);
                DRow row = t.GetRows(0, 0)[0];
                Assert.Equal("[encrypted]", ByteConverter.ToString(row.GetValue("monitored machine")));
                Assert.Equal(17, BitConverter.ToInt32(row.GetValue("description id"), 0));
                Assert.Equal("rule 0", ByteConverter.ToString(row.GetValue("rule name")));
            }
            finally
            {
                Environment.SetEnvironmentVariable(selmcrmi.Config.SETTINGS_VARIABLE, null);
                DBMgr.ShutdownAllDBases();
            }
        }

        [Fact]
        public void DynamicFlatAndVirtualColumnsReadBack()
        {
            string dir = TestUtil.NewFolder();
            DBase db = DBMgr.GetDatabase(dir, "cols");
            // FF_THRESHOLD is set on the metadata to 5 before the table is fetched, so 12 distinct
            // values are enough to turn the dynamic column "extra" flat.
            db.Metadata.Params.FF_THRESHOLD = 5;
            DTable t = db.GetTable("events");
            t.AddDynamicColumn("extra", TypeCode.String, false);
            // flag is a virtual Byte column of the Flag subtype; MakeRows gives it no value, and
            // it reads back as 0 below.
            t.AddVirtualColumn("flag", TypeCode.Byte, DColInfo.SubTypeCode.Flag, true);
            List<DRow> rows = MakeRows(t, 12);
            for (int i = 0; i < rows.Count; i++)
                rows[i].SetValue("extra", "x" + i);      // past FF_THRESHOLD: becomes flat
            Assert.True(t.Insert(rows));
            Assert.True(t.Info.Columns[t.Info.GetColNoByName("extra")].IsFlat);
            // Row 12 carries no "extra" value, so after the switch to flat it must read back as an
            // empty string, which the expected list below adds.
            Assert.True(t.Insert(MakeRows(t, 1, 12)));
            // TotalCount must equal the number of columns that enumeration yields, with the new
            // dynamic, flat and virtual columns included.
            Assert.Equal(t.Info.Columns.TotalCount, t.Info.Columns.ToList().Count);
            DBMgr.ShutdownAllDBases();
            // a crash between the delete of the metadata and the move of its new copy
            File.Move(dir + "cols_meta.xml", dir + "cols_meta.xml.tmp");

            // Only the .tmp copy of the metadata is left, so opening must take the settings and
            // columns from it.
            t = DBMgr.GetDatabase(dir, "cols").GetTable("events");
            List<DRow> back = t.GetRows(0, 12);
            // The flag column is part of the row seen by filter evaluation but is left out of
            // ToDataRow.
            Assert.True(back[0].GetDataRowForEval().HasCol("flag"));
            Assert.False(back[0].ToDataRow().HasCol("flag"));
            // values loaded from a data row, one of them into a new column of its own type
            var loaded = new DLib.v2.DataRow();
            // AddValue takes value, position and column name. "new number" is not a column of the
            // table, so FromDataRow must add it with the Int64 type of its value, which is read
            // back with ToInt64.
            loaded.AddValue("changed", 0, "rule name");
            loaded.AddValue(42L, 1, "new number");
            back[0].FromDataRow(loaded, t.Info, t);
            Assert.Equal("changed", (string)back[0].GetDataRowForEval().GetValue("rule name"));
            Assert.Equal(42L, BitConverter.ToInt64(back[0].GetValue("new number"), 0));
            // The 12 values written before the switch and the empty value of row 12 all read back;
            // they are sorted because row order is not asserted.
            Assert.Equal(Enumerable.Range(0, 12).Select(i => "x" + i).Concat(new[] { "" }).OrderBy(x => x),
                back.Select(r => ByteConverter.ToString(r.GetValue("extra"))).OrderBy(x => x));
            Assert.All(back, r => Assert.Equal((byte)0, r.GetValue("flag")[0]));
            DBMgr.ShutdownAllDBases();
        }
    }
}
