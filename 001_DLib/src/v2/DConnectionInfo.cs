/*
 * Carries the path, name and encryption settings used to open a database, built from field values
 * or copied from a DbConnInfo (DbName becomes Name, EncryptDb becomes IsEncrypted). The private
 * parameterless constructor throws, so only the public constructors produce instances.
 */
using selmcrmi.DbConnections;
using System;

namespace DLib.v2
{
    [Serializable]
    public class DConnectionInfo
    {
        public string Path { get; set; }
        public string Name { get; set; }

        public bool IsEncrypted { get; set; }
        public string EncryptionPassword { get; set; }

        private DConnectionInfo( )
        {
            throw new NotImplementedException("Do not call this function directly!");
        }

        public DConnectionInfo( DbConnInfo info)
        {
            this.Path = info.Path;
            this.Name = info.DbName;
            this.IsEncrypted = info.EncryptDb;
            this.EncryptionPassword = info.EncryptionPassword;
        }

        public DConnectionInfo( string path, string name, bool isEncrpted, string encryptionPassword = "")
        {
            this.Path = path;
            this.Name = name;
            this.IsEncrypted = isEncrpted;
            this.EncryptionPassword = encryptionPassword;
        }
    }
}
