/*
 * Reads and writes fixed-size blocks of one file by index, with block n starting at byte n times
 * the block size. Open must run first. Each call locks the instance because the seek and the read
 * or write share one stream position. New indexes continue after the whole blocks already in the
 * file.
 */
using System.IO;

namespace DLib
{
    public class BlockFile
    {
        private string m_fileName;
        private uint m_blockSize;
        private uint m_nextBlockIndex;

        private FileStream m_stream;
        private BinaryReader m_reader;
        private BinaryWriter m_writer;

        public void Open(string fileName, uint blockSize)
        {
            lock (this)
            {
            m_stream = new FileStream(fileName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            m_reader = new BinaryReader(m_stream);
            m_writer = new BinaryWriter(m_stream);

            m_blockSize = blockSize;
            m_fileName = fileName;

            // A 1024-byte file with 256-byte blocks gives 4; a trailing partial block is not
            // counted.
            m_nextBlockIndex = (uint)(m_stream.Length / m_blockSize);
            }
        }

        public void Close()
        {
            lock (this)
            {
                m_reader.Close();
                m_writer.Close();
                m_stream.Close();
            }
        }

        public byte[] ReadBlock(uint blockIndex)
        {
            byte[] data;

            lock (this)
            {
                m_stream.Seek(blockIndex * m_blockSize, SeekOrigin.Begin);

                data = new byte[m_blockSize];
                // Bytes the read does not fill, such as those past the end of the file, stay zero.
                m_reader.Read(data, 0, (int)m_blockSize);
            }

            return data;
        }

        public void WriteBlock(uint blockIndex, byte[] blockData)
        {
            lock (this)
            {
                m_stream.Seek(blockIndex * m_blockSize, SeekOrigin.Begin);
                m_writer.Write(blockData);
            }
        }

        public uint AllocateBlock()
        {
            uint allocated;

            lock (this)
            {
                // Only hands out the next index; the file grows when a block is written there.
                m_nextBlockIndex++;
                allocated = m_nextBlockIndex - 1;
            }

            return allocated;
        }
    }
}
