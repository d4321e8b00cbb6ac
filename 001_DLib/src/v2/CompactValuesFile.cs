using System.IO;

namespace DLib.v2
{
	/// <summary>
	/// Append-only file of records laid out as column number (2 bytes), value number (4 bytes),
	/// length (2 bytes) and the value bytes.
	/// </summary>
	public class CompactValuesFile
	{
		private string m_fileName;

		private FileStream m_stream;
		private BinaryReader m_reader;
		private BinaryWriter m_writer;

		public CompactValuesFile(string fileName)
		{
			m_fileName = fileName;
		}

		public void Open()
		{
            lock (this)
            {
			m_stream = new FileStream(m_fileName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
			m_reader = new BinaryReader(m_stream);
			m_writer = new BinaryWriter(m_stream);
			}
		}

		public bool IsOpened()
		{
            bool isOpened;
            lock (this)
            {
                isOpened = !(null == m_stream);
            }
            return isOpened;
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
			// Reads go forward from here with ReadVal until IsEof.
			m_stream.Seek(0, SeekOrigin.Begin);
		}

		public bool IsEof()
		{
			return m_stream.Length == m_stream.Position;
		}

		public void ReadVal(ref ushort colNo, ref uint valNo, ref byte[] val)
		{
			colNo = m_reader.ReadUInt16();
			valNo = m_reader.ReadUInt32();
			ushort len = m_reader.ReadUInt16();
			val = m_reader.ReadBytes(len);
		}

		public void WriteVal(ushort colNo, uint valNo, byte[] val)
		{
            lock (this)
            {
			// Seeks to the end so an append lands after all records even if a read has moved the
			// position.
			m_stream.Seek(0, SeekOrigin.End);
			m_writer.Write(colNo);
            m_writer.Write(valNo);
            // The length is written as ushort: a 3-byte value makes an 11-byte record.
            m_writer.Write((ushort)val.Length);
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
