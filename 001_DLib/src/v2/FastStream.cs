/*
 * A Stream wrapper that caches position and length so that most calls skip the inner stream. It
 * extends the file ahead of writes by appending blocks of a fill byte called reserved zones. With
 * autoGrow, a write that would reach the cached length first appends further zones, so Length
 * reports the reserved end rather than the end of the written data. IsCurrentZoneMarked reads a
 * block and checks that it is all fill byte, which lets a reader tell reserved, unwritten space
 * from data. FastSeekStream turns growth off.
 */
using System.IO;

namespace DLib
{
    namespace v2
    {
        internal class FastStream : Stream
        {
            /// <summary>
            /// 16 MiB (2^24 bytes). Growth writes at most this many bytes per call to the inner
            /// stream and never allocates a bigger fill buffer.
            /// </summary>
            private const int PAGE_SIZE = 16777216;

            private bool m_autoGrow;
            private Stream m_innerStream;
            private long m_position;
            private long m_length;
            private int m_reservedZoneSize;
            private byte m_reservedZoneFillByte;

            public FastStream(Stream innerStream, int reservedZoneSize, byte reservedZoneFillByte)
                : this(innerStream, reservedZoneSize, reservedZoneFillByte, true)
            {
            }

            public FastStream(Stream innerStream, int reservedZoneSize, byte reservedZoneFillByte, bool autoGrow)
            {
                m_innerStream = innerStream;
                // The cache is taken once here. Nothing else may move or resize the inner stream
                // afterwards, because later calls trust the cache.
                m_position = innerStream.Position;
                m_length = innerStream.Length;
                m_reservedZoneSize = reservedZoneSize;
                m_reservedZoneFillByte = reservedZoneFillByte;
                m_autoGrow = autoGrow;
                // An empty inner stream gets one reserved zone at once, even when autoGrow is
                // false. With a zone size of 0 this writes nothing.
                if (0 == m_length)
                    GrowFile();
            }

            public override bool CanRead
            {
                get { return m_innerStream.CanRead; }
            }

            public override bool CanSeek
            {
                get { return m_innerStream.CanSeek; }
            }

            public override bool CanWrite
            {
                get { return m_innerStream.CanWrite; }
            }

            public override void Flush()
            {
                m_innerStream.Flush();
            }

            public override long Length
            {
                get { return m_length; }
            }

            public override long Position
            {
                get { return m_position; }
                set
                {
                    // Skipping the inner call when the value is unchanged is where the caching
                    // saves work.
                    if (value != m_position)
                    {
                        m_innerStream.Position = value;
                        m_position = value;
                    }
                }
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                int bytesRead = m_innerStream.Read(buffer, offset, count);
                // The position advances by the bytes actually read, which may be fewer than count.
                m_position += bytesRead;
                return bytesRead;
            }

            public override long Seek(long offset, SeekOrigin origin)
            {
                switch (origin)
                {
                    case SeekOrigin.Begin:
                        // Begin and Current skip the inner call when the position would not
                        // change. End always goes to the inner stream.
                        if (offset != m_position)
                            m_position = m_innerStream.Seek(offset, origin);
                        break;
                    case SeekOrigin.Current:
                        if (offset != 0)
                            m_position = m_innerStream.Seek(offset, origin);
                        break;
                    case SeekOrigin.End:
                        m_position = m_innerStream.Seek(offset, SeekOrigin.End);
                        break;
                }
                return m_position;
            }

            public override void SetLength(long value)
            {
                // Only grows: a request at or below the cached length is ignored. Growth fills the
                // difference with the fill byte.
                if (value <= m_length)
                    return;
                GrowFile(value - m_length);
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                bool grown = false;
                if (m_autoGrow)
                {
                    // The loop stops only when the write ends strictly before the length. For
                    // example, with a 1000-byte zone, length 1000, position 990 and count 20: 1010
                    // >= 1000 grows the length to 2000, and 1010 < 2000 ends the loop.
                    while (m_position + count >= m_length)
                        GrowFile();
                }
                else
                    grown = m_position + count >= m_length;

                m_innerStream.Write(buffer, offset, count);
                m_position += count;
                if (grown)
                    m_length = m_innerStream.Length;
            }

            public override void Close()
            {
                m_innerStream.Close();
            }

            /// <summary>
            /// Reads zoneSize bytes from the current position and advances past them. Returns false
            /// on a short read or on the first byte that differs from markValue.
            /// </summary>
            public bool IsCurrentZoneMarked(int zoneSize, byte markValue)
            {
                byte[] zone = new byte[zoneSize];
                int bytesRead = Read(zone, 0, zoneSize);
                if (bytesRead < zoneSize)
                    return false;
                for (int i = 0; i < zoneSize; i++)
                {
                    if (zone[i] != markValue)
                        return false;
                }
                return true;
            }

            public void GrowFile()
            {
                GrowFile(m_reservedZoneSize);
            }

            /// <summary>
            /// Saves the position, appends growthSize fill bytes at the end, then restores both the
            /// inner and the cached position. For example, 2 * PAGE_SIZE + 100 gives a PAGE_SIZE
            /// buffer, two full-page writes and one 100-byte write. A growth below PAGE_SIZE
            /// allocates only the remainder.
            /// </summary>
            private void GrowFile(long growthSize)
            {
                long pos = m_position;
                long length = m_length;
                m_innerStream.Seek(0, SeekOrigin.End);

                // Grow in whole pages, then the remainder
                long pageCount = growthSize / PAGE_SIZE;
                long remainder = growthSize % PAGE_SIZE;
                long bufferSize = pageCount > 0 ? PAGE_SIZE : remainder;
                byte[] fill = new byte[bufferSize];
                for (long i = 0; i < bufferSize; i++)
                    fill[i] = m_reservedZoneFillByte;
                for (long i = 0; i < pageCount; i++)
                    m_innerStream.Write(fill, 0, PAGE_SIZE);
                if (remainder > 0)
                    m_innerStream.Write(fill, 0, (int)remainder);

                m_position = pos;
                m_innerStream.Seek(m_position, SeekOrigin.Begin);
                // The new length is the old cached length plus growthSize, not a reread of the
                // inner stream, so it is right only if the cache matched the real end.
                m_length = length + growthSize;
            }
        }

        /// <summary>
        /// A FastStream that neither grows nor reserves: appends, short reads and Close pass
        /// straight to the inner stream.
        /// </summary>
        internal class FastSeekStream : FastStream
        {
            public FastSeekStream(Stream innerStream)
                : base(innerStream, 0, 0, false)
            {
            }
        }
    }
}
