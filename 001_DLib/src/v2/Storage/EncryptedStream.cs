using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace DLib.v2.Storage
{
    /// <summary>
    /// Encrypts the stream below it with AES in counter mode: every 16-byte block
    /// (Const.ENCRYPTED_STREAM_BLOCK_SIZE) is ciphered on its own, so any position can be read or
    /// written, and the data keeps its length. The key is derived from the password alone; the
    /// counter starts from the nonce in the file header below.
    /// </summary>
    public class EncryptedStream : Stream
    {
        private const int BLOCK = Const.ENCRYPTED_STREAM_BLOCK_SIZE;
        private static readonly byte[] SALT = Encoding.ASCII.GetBytes("DLib.v2.EncryptedStream");

        // keys already derived, by password: every table file opens its own stream
        private static readonly System.Collections.Generic.Dictionary<string, byte[]> m_keys = new System.Collections.Generic.Dictionary<string, byte[]>();

        private readonly Stream m_inner;
        private readonly byte[] m_key;
        private readonly ICryptoTransform m_blockCipher;

        public EncryptedStream(Stream inner, string password)
        {
            m_inner = inner;
            lock (m_keys)
            {
                if (!m_keys.TryGetValue(password ?? "", out m_key))
                {
                    using (Rfc2898DeriveBytes derive = new Rfc2898DeriveBytes(password ?? "", SALT, 1000))
                        m_key = derive.GetBytes(32);
                    m_keys[password ?? ""] = m_key;
                }
            }
            Aes aes = Aes.Create();
            aes.Mode = CipherMode.ECB;
            aes.Padding = PaddingMode.None;
            m_blockCipher = aes.CreateEncryptor(m_key, new byte[BLOCK]);
        }

        internal Stream InnerStream { get { return m_inner; } }

        /// <summary>
        /// Encrypts a text into a base64 form (random IV first) that fits in XML.
        /// </summary>
        public string EncryptString(string text)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = m_key;
                aes.GenerateIV();
                byte[] plain = Encoding.UTF8.GetBytes(text);
                byte[] cipher = aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
                byte[] result = new byte[aes.IV.Length + cipher.Length];
                aes.IV.CopyTo(result, 0);
                cipher.CopyTo(result, aes.IV.Length);
                return Convert.ToBase64String(result);
            }
        }

        /// <summary>
        /// The text EncryptString made with the same password; null for null input, a wrong
        /// password or damaged data.
        /// </summary>
        public string DecryptString(string data)
        {
            if (data == null)
                return null;
            try
            {
                byte[] raw = Convert.FromBase64String(data);
                using (Aes aes = Aes.Create())
                {
                    aes.Key = m_key;
                    byte[] iv = new byte[BLOCK];
                    Array.Copy(raw, iv, BLOCK);
                    aes.IV = iv;
                    byte[] plain = aes.CreateDecryptor().TransformFinalBlock(raw, BLOCK, raw.Length - BLOCK);
                    return Encoding.UTF8.GetString(plain);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// XORs buffer[offset..offset+count) with the key stream that starts at streamPos.
        /// </summary>
        private void Transform(byte[] buffer, int offset, int count, long streamPos)
        {
            byte[] counter = new byte[BLOCK];
            byte[] keyStream = new byte[BLOCK];
            long block = -1;
            for (int i = 0; i < count; i++)
            {
                long pos = streamPos + i;
                if (pos / BLOCK != block)
                {
                    block = pos / BLOCK;
                    ((HeaderStream)m_inner).Nonce.CopyTo(counter, 0);
                    BitConverter.GetBytes(block).CopyTo(counter, 8);
                    m_blockCipher.TransformBlock(counter, 0, BLOCK, keyStream, 0);
                }
                buffer[offset + i] ^= keyStream[pos % BLOCK];
            }
        }

        public override bool CanRead { get { return m_inner.CanRead; } }
        public override bool CanSeek { get { return m_inner.CanSeek; } }
        public override bool CanWrite { get { return m_inner.CanWrite; } }
        public override void Flush() { m_inner.Flush(); }
        public override long Length { get { return m_inner.Length; } }

        public override long Position
        {
            get { return m_inner.Position; }
            set { m_inner.Position = value; }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            long pos = m_inner.Position;
            int read = m_inner.Read(buffer, offset, count);
            Transform(buffer, offset, read, pos);
            return read;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            return m_inner.Seek(offset, origin);
        }

        public override void SetLength(long value)
        {
            m_inner.SetLength(value);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            byte[] cipher = new byte[count];
            Array.Copy(buffer, offset, cipher, 0, count);
            Transform(cipher, 0, count, m_inner.Position);
            m_inner.Write(cipher, 0, count);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && m_inner != null)
                m_inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
