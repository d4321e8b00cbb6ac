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
        internal static List<DRow> MakeRows(DTable table, int count, int first = 0)
        {
            var rows = new List<DRow>();
            for (int i = first; i < first + count; i++)
            {
                DRow row = table.NewRow();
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
            Assert.True(table.Insert(MakeRows(table, 5)));
            Assert.True(table.InsertPacked(Utils.PackRows(MakeRows(table, 3, 5))));
            Assert.Equal(8, table.RowCount);
            Assert.Equal(8, db.RowsCount);

            List<DRow> rows = table.GetRows(table.GetPseudoRowsByIds(table.GetRowIds(0, 7)));
            Assert.Equal(8, rows.Count);
            var hashes = rows.Select(r => ByteConverter.ToString(r.GetValue("internal hash"))).OrderBy(x => x).ToList();
            Assert.Equal(Enumerable.Range(0, 8).Select(i => "hash-" + i).OrderBy(x => x), hashes);

            DBMgr.ShutdownAllDBases();
            db = DBMgr.GetDatabase(dir, "engine");
            table = db.GetTable("events");
            Assert.Equal(8, table.RowCount);
            rows = table.GetRows(0, 7);
            DRow r6 = rows.Single(r => ByteConverter.ToString(r.GetValue("internal hash")) == "hash-6");
            Assert.Equal(4606, BitConverter.ToInt32(r6.GetValue("event id"), 0));
            Assert.Equal(6000L, BitConverter.ToInt64(r6.GetValue("session id"), 0));
            Assert.Equal("rule 1", ByteConverter.ToString(r6.GetValue("rule name")));
            DBMgr.ShutdownAllDBases();
        }
    }
}
