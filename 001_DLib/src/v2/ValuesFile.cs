using System.IO;
using DLib.v2.Storage;

namespace DLib.v2
{
	/// <summary>
	/// The value dictionary of a table's standard columns: an append-only file of records laid out
	/// as column number (2 bytes), value number (4 bytes), length (4 bytes) and the value bytes,
	/// behind the file header; an uncommitted tail is cut at the next open.
	/// </summary>
	public class ValuesFile
	{
		private string m_fileName;
		private DTable m_table;

		private Stream m_stream;
		private HeaderStream m_headerStream;
		private BinaryReader m_reader;
		private BinaryWriter m_writer;

		public ValuesFile(string fileName, DTable table)
		{
			m_fileName = fileName;
			m_table = table;
		}

		public void Open()
		{
            lock (this)
            {
			m_stream = m_table.DBase.StreamFactory.CreateValuesStream(m_fileName);
			m_headerStream = StreamFactory.ExtractHeaderStream(m_stream);
			m_headerStream.EnsureIntegrity(m_stream);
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

		public void ReadVal(ref short colNo, ref uint valNo, ref byte[] val)
		{
			colNo = m_reader.ReadInt16();
			valNo = m_reader.ReadUInt32();
			int len = m_reader.ReadInt32();
			val = m_reader.ReadBytes(len);
		}

		public void WriteVal(short colNo, uint valNo, byte[] val)
		{
            lock (this)
            {
			// Seeks to the end so an append lands after all records even if a read has moved the
			// position.
			m_stream.Seek(0, SeekOrigin.End);
			m_writer.Write(colNo);
            m_writer.Write(valNo);
            // A 3-byte value makes a 13-byte record.
            m_writer.Write(val.Length);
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

		/// <summary>
		/// Makes the values written so far durable.
		/// </summary>
		public void Commit()
		{
            lock (this)
            {
			m_headerStream.Commit();
            }
		}

		public long GetSize()
		{
			return m_stream.Length;
		}

		/// <summary>
		/// Rewrites the file through a new stream of the factory, under its current encryption
		/// setting, then reopens it.
		/// </summary>
		public void EncryptDecrypt()
		{
            lock (this)
            {
			m_table.DBase.StreamFactory.RewriteValuesFile(m_stream, m_fileName);
			Open();
            }
		}
	}
}
