/*
 * Tests that the storage layer keeps only committed data across a close and reopen. Open creates a
 * stream from the factory and runs EnsureIntegrity on its header stream before returning it.
 * WriteCommitWriteReopen writes and commits a marker, appends bytes that are never committed,
 * closes the stream, and reopens it to check the length and contents. The ValuesFile test writes
 * three values, commits them, adds a fourth, then reopens the file and reads back only the first
 * three.
 */
using System.IO;
using System.Text;
using DLib.v2;
using DLib.v2.Storage;
using Xunit;

namespace Tests
{
    public class StorageTests
    {
        private static Stream Open(StreamFactory factory, string file)
        {
            Stream s = factory.CreateFlatNumericPosStream(file);
            StreamFactory.ExtractHeaderStream(s).EnsureIntegrity(s);
            return s;
        }

        private static void WriteCommitWriteReopen(StreamFactory factory, string file)
        {
            // The marker is 24 bytes, and HeaderStreamKeepsOnlyCommittedData later searches the
            // disk for its PLAINTEXT part.
            byte[] committed = Encoding.ASCII.GetBytes("committed-data:PLAINTEXT");
            using (Stream s = Open(factory, file))
            {
                s.Write(committed, 0, committed.Length);
                StreamFactory.ExtractHeaderStream(s).Commit();
                s.Seek(0, SeekOrigin.End);
                // These 100 zero bytes must be gone after the reopen.
                s.Write(new byte[100], 0, 100);      // never committed
            }
            using (Stream s = Open(factory, file))
            {
                // Length, the end seek and a 64-byte read all give 24, so no byte past the commit
                // is read back.
                Assert.Equal(committed.Length, s.Length);
                Assert.Equal(committed.Length, s.Seek(0, SeekOrigin.End));
                s.Seek(0, SeekOrigin.Begin);
                byte[] back = new byte[64];
                Assert.Equal(committed.Length, s.Read(back, 0, back.Length));
                Assert.Equal("committed-data:PLAINTEXT", Encoding.ASCII.GetString(back, 0, committed.Length));
            }
        }

        [Fact]
        public void HeaderStreamKeepsOnlyCommittedData()
        {
            string dir = TestUtil.NewFolder();
            WriteCommitWriteReopen(new StreamFactory(), dir + "plain.dat");
            // With a plain StreamFactory, the marker text must appear unencoded in some file in
            // the folder.
            Assert.True(TestUtil.OnDisk(dir, "PLAINTEXT"));
        }

        [Fact]
        public void ValuesFileReadsBackCommittedValuesInOrder()
        {
            string dir = TestUtil.NewFolder();
            // The ValuesFile is built on a table taken from a real database.
            DTable table = DBMgr.GetDatabase(dir, "vals").GetTable("events");
            var file = new ValuesFile(dir + "test_values.dat", table);
            file.Open();
            file.WriteVal(3, 0, Encoding.UTF8.GetBytes("first"));
            // The read below must return all 70 000 bytes.
            file.WriteVal(4, 1, new byte[70000]);     // longer than 64 KiB
            file.WriteVal(3, 2, Encoding.UTF8.GetBytes("third"));
            file.Commit();
            // This value comes after the last commit, so it must not be read back.
            file.WriteVal(3, 3, Encoding.UTF8.GetBytes("uncommitted"));
            file.Close();

            file.Open();
            file.InitRead();
            // ReadVal fills in the column, the number and the value through its ref arguments.
            short col = 0; uint no = 0; byte[] val = null;
            file.ReadVal(ref col, ref no, ref val);
            Assert.Equal("first", Encoding.UTF8.GetString(val));
            file.ReadVal(ref col, ref no, ref val);
            Assert.Equal(4, col);
            Assert.Equal(70000, val.Length);
            file.ReadVal(ref col, ref no, ref val);
            // The third value kept the number 2 it was written with.
            Assert.Equal(2u, no);
            Assert.Equal("third", Encoding.UTF8.GetString(val));
            // End of file after three values shows the uncommitted fourth value was dropped.
            Assert.True(file.IsEof());
            file.Close();
            // Shuts down the database opened by DBMgr.GetDatabase above.
            DBMgr.ShutdownAllDBases();
        }
    }
}
