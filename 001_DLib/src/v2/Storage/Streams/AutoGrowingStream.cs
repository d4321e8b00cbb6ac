/*
 * Wraps a stream so that writes past the physical end grow it by the data size plus a padding
 * margin, while a separate logical length hides that padding from callers. Length, Read and
 * SeekOrigin.End use the logical length, which grows to the furthest write end or seek target and
 * is reset by SetLength. Disposing the wrapper also disposes the inner stream.
 */
using System.IO;

namespace DLib.v2.Storage.Streams
{
    /// <summary>
    /// Allows seemless growing of a stream.
    /// </summary>
    internal class AutoGrowingStream : Stream
    {
        /// <summary>
        /// Extra bytes reserved on each physical growth; a negative input becomes 0.
        /// </summary>
        private int m_paddingSize;
        private readonly Stream m_innerStream;
        /// <summary>
        /// Logical length reported to callers; the inner stream may be longer by the padding.
        /// </summary>
        private long m_reportedLength;

        public AutoGrowingStream(Stream innerStream, int paddingSize)
        {
            m_innerStream = innerStream;
            m_paddingSize = (paddingSize > 0) ? paddingSize : 0;
            // Whatever the inner stream already holds, padding included, counts as logical content
            // at the start.
            m_reportedLength = m_innerStream.Length;
        }

        public override bool CanRead
        {
            get
            {
                return m_innerStream.CanRead;
            }
        }

        public override bool CanSeek
        {
            get
            {
                return m_innerStream.CanSeek;
            }
        }

        public override bool CanWrite
        {
            get
            {
                return m_innerStream.CanWrite;
            }
        }

        public override void Flush()
        {
            m_innerStream.Flush();
        }

        public override long Length
        {
            get
            {
                return m_reportedLength;
            }
        }

        public override long Position
        {
            get
            {
                return m_innerStream.Position;
            }
            set 
            {
                // Unlike Seek, setting Position cannot move past the logical end.
                if (value > m_reportedLength)
                {
                    throw new EndOfStreamException(
                        string.Format("Attempt to position the file pointer at {0}, beyond the logical stream length {1}.", 
                        value, m_reportedLength));
                }

                m_innerStream.Position = value;
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // Shortens a read that would cross the logical end, so padding bytes are never
            // returned.
            count = (int)System.Math.Max(0, System.Math.Min(count, m_reportedLength - m_innerStream.Position));
            return m_innerStream.Read(buffer, offset, count);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            long crtPos = m_innerStream.Position;
            // The end is the logical end, not the physical end with its padding.
            if (origin == SeekOrigin.End)
            {
                offset += m_reportedLength;
                origin = SeekOrigin.Begin;
            }
            long newPos = m_innerStream.Seek(offset, origin);
            
            // Seeking past the logical end extends it. With a logical length of 100 and a physical
            // length of 150, a seek to 120 sets the logical length to 120, while a seek to 200
            // grows the inner stream to exactly 200 with no padding.
            if (newPos > m_reportedLength)
            {
                if (newPos > m_innerStream.Length)
                {
                    SetLength(newPos);
                }
                else
                {
                    m_reportedLength = newPos;
                }
            }

            return newPos;
        }

        public override void SetLength(long value)
        {
            m_innerStream.SetLength(value);
            // Re-syncs the logical length to whatever the inner stream now reports, which drops
            // any padding gap.
            m_reportedLength = m_innerStream.Length;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                m_innerStream.Dispose();
            }
            base.Dispose(disposing);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            // calc current length of the stream
            long currentLength = m_innerStream.Length;
 
            // Growth is based on the physical length, not the write end. With a length of 100,
            // position 95, 10 bytes and padding 50, the inner stream becomes 160 while the logical
            // length becomes 105.
            if (m_innerStream.Position + count > currentLength)
            {
                m_innerStream.SetLength(currentLength + count + m_paddingSize);
            }
            m_innerStream.Write(buffer, offset, count);
            long newPosition = m_innerStream.Position;
 
            // calc new reported length of the stream
            if (newPosition > m_reportedLength)
            {
                m_reportedLength = newPosition;
            }
        }
    }
}
