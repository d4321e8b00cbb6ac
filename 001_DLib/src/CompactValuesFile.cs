/*
 * Appends fixed-layout records to one file and reads them back in order, each record being a
 * column number, a value number and a byte value prefixed by its length. Open must run before any
 * other call. A read pass is InitRead followed by ReadVal until IsEof. WriteVal always seeks to
 * the end first, and reads and writes share one stream position, so a write between reads moves
 * the read position to the end of the file. The instance lock covers Open, IsOpened, Close,
 * WriteVal and Flush, but not InitRead, IsEof or ReadVal.
 */
using System;
using System.IO;

namespace DLib
{
    public class CompactValuesFile
    {
        string m_fileName;
        FileStream m_stream;
        BinaryReader m_reader;
        BinaryWriter m_writer;

        public CompactValuesFile(string fileName)
        {
            m_fileName = fileName;
        }

        public void Open()
        {
            lock (this)
            {
                // OpenOrCreate makes an empty file when none exists. FileShare.ReadWrite lets
                // other handles read and write the same file while this one is open.
                m_stream = new FileStream(m_fileName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                m_reader = new BinaryReader(m_stream);
                m_writer = new BinaryWriter(m_stream);
            }
        }

        public bool IsOpened()
        {
            lock (this)
            {
                // Close sets the stream to null, so this is false both before the first Open and
                // after Close.
                return null != m_stream;
            }
        }

        public void Close()
        {
            lock (this)
            {
                m_stream.Close();
                m_stream = null;
            }
        }

        public void InitRead()
        {
            // Rewinds to the first record; call before each read pass.
            m_stream.Seek(0, SeekOrigin.Begin);
        }

        public bool IsEof()
        {
            // Also true straight after a WriteVal, because a write leaves the position at the end.
            return m_stream.Length == m_stream.Position;
        }

        /// <summary>
        /// Reads one record in the layout WriteVal produces: 2 bytes of column, 4 bytes of value
        /// number, 2 bytes of length, then that many bytes. At the end of the file ReadBytes can
        /// return fewer bytes than the length says.
        /// </summary>
        public void ReadVal(ref Int16 colNo, ref uint valNo, ref byte[] val)
        {
            colNo = m_reader.ReadInt16();
            valNo = m_reader.ReadUInt32();
            UInt16 valLength = m_reader.ReadUInt16();
            val = m_reader.ReadBytes(valLength);
        }

        public void WriteVal(UInt16 colNo, uint valNo, byte[] val)
        {
            // the record keeps the length in 16 bits: a longer value is refused, not cut
            if (val.Length > UInt16.MaxValue)
                throw new ArgumentException("A value of more than 65535 bytes does not fit a values record.");
            lock (this)
            {
                // Seeking to the end before each record makes it an append wherever a read left
                // the position.
                m_stream.Seek(0, SeekOrigin.End);
                m_writer.Write(colNo);
                m_writer.Write(valNo);
                // For example, a 3-byte value takes 2 + 4 + 2 + 3 = 11 bytes in the file.
                m_writer.Write((UInt16)val.Length);
                m_writer.Write(val);
            }
        }

        public void Flush()
        {
            lock (this)
            {
                m_stream.Flush();
            }
        }
    }
}
