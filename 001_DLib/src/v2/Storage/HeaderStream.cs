using System;
using System.IO;

namespace DLib.v2.Storage
{
    /// <summary>
    /// Reserves a fixed header at the start of a file and shows only the data region after it
    /// (data offset 0 is file offset HEADER_LENGTH). The header holds the committed data length
    /// (data written after the last Commit is cut at the next open by EnsureIntegrity) and the
    /// file's random nonce for the cipher layer above.
    /// </summary>
    public class HeaderStream : Stream
    {
        public const int HEADER_LENGTH = Const.PROWS_FILE_HEADER_LENGTH;
        private const long SIGNATURE = 0x315244484249_4C44; // "DLIBHDR1"

        private readonly Stream m_inner;
        private byte[] m_nonce;

        public HeaderStream(Stream inner)
        {
            m_inner = inner;
        }

        /// <summary>
        /// 8 random bytes made with the file, known once EnsureIntegrity has run.
        /// </summary>
        internal byte[] Nonce { get { return m_nonce; } }

        /// <summary>
        /// Reads the committed length from the header (writing an empty header into a new file) and
        /// cuts any uncommitted tail through the outermost stream, so every layer follows.
        /// </summary>
        public void EnsureIntegrity(Stream outermost)
        {
            long committed = 0;
            if (m_inner.Length >= HEADER_LENGTH)
            {
                m_inner.Seek(0, SeekOrigin.Begin);
                BinaryReader reader = new BinaryReader(m_inner);
                if (reader.ReadInt64() == SIGNATURE)
                {
                    committed = reader.ReadInt64();
                    m_nonce = reader.ReadBytes(8);
                }
            }
            if (m_nonce == null)
            {
                m_nonce = new byte[8];
                using (System.Security.Cryptography.RandomNumberGenerator random = System.Security.Cryptography.RandomNumberGenerator.Create())
                    random.GetBytes(m_nonce);
                m_inner.SetLength(0);
                WriteHeader(0);
            }
            if (Length != committed)
                outermost.SetLength(committed);
            outermost.Seek(0, SeekOrigin.Begin);
        }

        /// <summary>
        /// Flushes the data, then records its length in the header.
        /// </summary>
        public void Commit()
        {
            m_inner.Flush();
            WriteHeader(Length);
        }

        /// <summary>
        /// Commit for a file whose upper layer writes whole cipher blocks of blockSize bytes.
        /// </summary>
        public void CommitBlockFile(int blockSize)
        {
            Commit();
        }

        private void WriteHeader(long committedLength)
        {
            long pos = m_inner.Position;
            byte[] header = new byte[HEADER_LENGTH];
            BitConverter.GetBytes(SIGNATURE).CopyTo(header, 0);
            BitConverter.GetBytes(committedLength).CopyTo(header, 8);
            m_nonce.CopyTo(header, 16);
            m_inner.Seek(0, SeekOrigin.Begin);
            m_inner.Write(header, 0, HEADER_LENGTH);
            m_inner.Flush();
            m_inner.Seek(Math.Max(pos, HEADER_LENGTH), SeekOrigin.Begin);
        }

        public override bool CanRead { get { return m_inner.CanRead; } }
        public override bool CanSeek { get { return m_inner.CanSeek; } }
        public override bool CanWrite { get { return m_inner.CanWrite; } }
        public override void Flush() { m_inner.Flush(); }
        public override long Length { get { return Math.Max(0, m_inner.Length - HEADER_LENGTH); } }

        public override long Position
        {
            get { return m_inner.Position - HEADER_LENGTH; }
            set { Seek(value, SeekOrigin.Begin); }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return m_inner.Read(buffer, offset, count);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            if (origin == SeekOrigin.Current)
                offset += Position;
            else if (origin == SeekOrigin.End)
                offset += Length;
            return m_inner.Seek(offset + HEADER_LENGTH, SeekOrigin.Begin) - HEADER_LENGTH;
        }

        public override void SetLength(long value)
        {
            m_inner.SetLength(value + HEADER_LENGTH);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            m_inner.Write(buffer, offset, count);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                m_inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
