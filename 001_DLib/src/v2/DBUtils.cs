namespace DLib.v2
{
    public static class DBUtils
    {
        /// <summary>
        /// Function that returns true if the database already exists
        /// </summary>
        /// <param name="path">Database storage path</param>
        /// <param name="name">Database name</param>
        /// <returns>True if database exists in the specified path</returns>
        public static bool DoesDbExists(string path, string name)
        {
            DBase db = new DBase(path, name);
            db.LoadMeta();
            return db.ArleadyCreated();
        }

        public static bool IsDbEncrypted(string path, string name)
        {
            DBase db = new DBase(path, name);
            db.LoadMeta();
            return db.Metadata.Encrypted;
        }

        /// <summary>
        /// A database that does not exist yet passes the check, so any password is accepted for a
        /// new one.
        /// </summary>
        public static bool IsPasswordOK(string path, string name, string password)
        {
            DBase db = new DBase(path, name);
            db.LoadMeta();

            // be sure that the DB exists that we check for pass...
            if (!db.ArleadyCreated())
            {
                return true;                          // ok
            }

            // set the password
            db.Metadata.Password = password;
            return db.Metadata.TestEncryptedData();
        }

        /// <summary>
        /// The password is set before Initialize so the encrypted data can be read. The flag is
        /// then cleared and decryption disabled before EncryptDecrypt rewrites the data, and the
        /// metadata is saved last.
        /// </summary>
        public static bool DecryptDatabase(string path, string name, string password)
        {
            DBase db = new DBase(path, name);
            db.LoadMeta();

            db.Metadata.Password = password;
            // a database that does not open (another process holds it) is left as it is
            if (!db.Initialize())
                return false;
            db.Metadata.Encrypted = false;
            db.StreamFactory.DisableDecryption();
            db.EncryptDecrypt();         // decrypt stuff
            db.SaveMeta();
            db.ShutDown();

            return true;
        }

        public static bool EncryptDatabase(string path, string name, string password)
        {
            DBase db = new DBase(path, name);
            db.LoadMeta();

            // Opens the data as currently stored, before the new password is applied.
            if (!db.Initialize())
                return false;

            db.Metadata.Encrypted = true;
            db.Metadata.Password = password;
            // Encrypts the test data with the new password so that IsPasswordOK can check it
            // later.
            db.Metadata.EncryptTestData();
            db.StreamFactory.EnableEncryption(password);  // setup encryption with new password

            db.EncryptDecrypt();         // encrypt stuff

            db.SaveMeta();
            db.ShutDown();

            return true;
        }

    }
}
