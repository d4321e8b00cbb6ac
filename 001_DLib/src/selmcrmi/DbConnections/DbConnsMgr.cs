using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace selmcrmi.DbConnections
{
    /// <summary>
    /// A database connection: where the database lives, its name and its encryption.
    /// </summary>
    [Serializable]
    public class DbConnInfo
    {
        public Guid Id { get; set; }
        public string Path { get; set; }
        public string DbName { get; set; }
        public bool EncryptDb { get; set; }
        public string EncryptionPassword { get; set; }
    }

    /// <summary>
    /// The known database connections. The main file storage comes from the settings (DataFolder,
    /// MainDbName, EncryptDb, EncryptionPassword); others are made on first use.
    /// </summary>
    public static class DbConnsMgr
    {
        private static readonly List<DbConnInfo> m_connections = new List<DbConnInfo>();
        private static readonly DbConnInfo m_main = new DbConnInfo { Id = Guid.NewGuid() };

        public static Guid ActiveConnId { get; set; }

        /// <summary>
        /// The main storage; its name is the newest database of the configured base name, i.e. the
        /// last one made by a rotation.
        /// </summary>
        public static DbConnInfo MainFileStorage
        {
            get
            {
                lock (m_connections)
                {
                    m_main.Path = Config.DataFolder;
                    string baseName = Config.Get("MainDbName", "events");
                    long newest = GetBiggestDbNumber(GetExistingDbs(m_main.Path, baseName));
                    m_main.DbName = newest > 0 ? baseName + "#" + newest : baseName;
                    m_main.EncryptDb = Config.GetBool("EncryptDb", false);
                    m_main.EncryptionPassword = Config.Get("EncryptionPassword", "");
                    return m_main;
                }
            }
        }

        /// <summary>
        /// The name without its rotation number: "events#3" gives "events".
        /// </summary>
        public static string GetDbName(string dbName)
        {
            int hash = dbName.IndexOf('#');
            return hash < 0 ? dbName : dbName.Substring(0, hash);
        }

        /// <summary>
        /// The databases in path named baseName or baseName#N, found by their meta file.
        /// </summary>
        public static List<string> GetExistingDbs(string path, string baseName)
        {
            List<string> result = new List<string>();
            if (!Directory.Exists(path))
                return result;
            Regex name = new Regex("^" + Regex.Escape(baseName) + "(#[0-9]+)?_meta\\.xml$", RegexOptions.IgnoreCase);
            foreach (string file in Directory.GetFiles(path, "*_meta.xml"))
            {
                string fileName = System.IO.Path.GetFileName(file);
                if (name.IsMatch(fileName))
                    result.Add(fileName.Substring(0, fileName.Length - "_meta.xml".Length));
            }
            return result;
        }

        private static long GetDbNumber(string dbName)
        {
            int hash = dbName.IndexOf('#');
            long number;
            return hash >= 0 && long.TryParse(dbName.Substring(hash + 1), out number) ? number : -1;
        }

        /// <summary>
        /// The largest rotation number, 0 when there is none.
        /// </summary>
        public static long GetBiggestDbNumber(List<string> dbs)
        {
            long biggest = 0;
            foreach (string db in dbs)
                biggest = Math.Max(biggest, GetDbNumber(db));
            return biggest;
        }

        /// <summary>
        /// The smallest rotation number; negative when the database without a number exists.
        /// </summary>
        public static long GetSmallestDbNumber(List<string> dbs)
        {
            long smallest = long.MaxValue;
            foreach (string db in dbs)
                smallest = Math.Min(smallest, GetDbNumber(db));
            return smallest;
        }

        public static DbConnInfo LookupOrCreateConnInfo(string path, string name)
        {
            lock (m_connections)
            {
                DbConnInfo main = MainFileStorage;
                if (string.Equals(main.Path, path, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(GetDbName(main.DbName), GetDbName(name), StringComparison.OrdinalIgnoreCase))
                {
                    return new DbConnInfo { Id = main.Id, Path = path, DbName = name, EncryptDb = main.EncryptDb, EncryptionPassword = main.EncryptionPassword };
                }
                foreach (DbConnInfo info in m_connections)
                {
                    if (string.Equals(info.Path, path, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(info.DbName, name, StringComparison.OrdinalIgnoreCase))
                        return info;
                }
                DbConnInfo created = new DbConnInfo { Id = Guid.NewGuid(), Path = path, DbName = name, EncryptionPassword = "" };
                m_connections.Add(created);
                return created;
            }
        }

        public static DbConnInfo GetDbConnById(Guid id)
        {
            lock (m_connections)
            {
                if (id == m_main.Id)
                    return MainFileStorage;
                return m_connections.Find(c => c.Id == id);
            }
        }
    }
}
