using System.IO;
using DLib.v2.Storage.Streams;

namespace DLib.v2.Storage
{
    /// <summary>
    /// Opens the table files of one database: file, growth padding, header and, for the files that
    /// are rewritten on encryption, the cipher layer when encryption is enabled. The setting
    /// applies to the streams created afterwards.
    /// </summary>
    internal class StreamFactory
    {
        private string m_password;

        public void EnableEncryption(string password)
        {
            m_password = password;
        }

        public void DisableDecryption()
        {
            m_password = null;
        }

        public Stream CreatePRowsStream(string fileName)
        {
            return Create(fileName, Const.AUTOGROW_SIZE_BIG, false);
        }

        public Stream CreatePRowsDynStream(string fileName)
        {
            return Create(fileName, Const.AUTOGROW_SIZE_SMALL, false);
        }

        public Stream CreateFlatNumericPosStream(string fileName)
        {
            return Create(fileName, Const.AUTOGROW_SIZE_SMALL, true);
        }

        public Stream CreateIdsStream(string fileName)
        {
            return Create(fileName, Const.AUTOGROW_SIZE_SMALL, false);
        }

        /// <summary>
        /// The values files (value dictionary and flat String values), encrypted when enabled.
        /// </summary>
        public Stream CreateValuesStream(string fileName)
        {
            return Create(fileName, Const.AUTOGROW_SIZE_SMALL, true);
        }

        /// <summary>
        /// Copies an open values file into a new one under the current encryption setting, closes
        /// the old stream and puts the new file in its place.
        /// </summary>
        public void RewriteValuesFile(Stream current, string fileName)
        {
            string tempFile = fileName + ".tmp";
            using (Stream temp = CreateValuesStream(tempFile))
            {
                HeaderStream tempHeader = ExtractHeaderStream(temp);
                tempHeader.EnsureIntegrity(temp);
                current.Seek(0, SeekOrigin.Begin);
                current.CopyTo(temp);
                tempHeader.Commit();
            }
            current.Close();
            File.Delete(fileName);
            File.Move(tempFile, fileName);
        }

        public static HeaderStream ExtractHeaderStream(Stream stream)
        {
            EncryptedStream encrypted = stream as EncryptedStream;
            return (HeaderStream)(encrypted != null ? encrypted.InnerStream : stream);
        }

        private Stream Create(string fileName, int padding, bool encryptable)
        {
            FileStream file = new FileStream(fileName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
            Stream stream = new HeaderStream(new AutoGrowingStream(file, padding));
            if (encryptable && m_password != null)
                stream = new EncryptedStream(stream, m_password);
            return stream;
        }
    }
}
