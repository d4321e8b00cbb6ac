using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace selmcrmi
{
    /// <summary>
    /// The product's settings, read from one plain "key = value" file: the file named by the
    /// environment variable SELMCRMI_SETTINGS, or selmcrmi.ini beside the program. A missing file
    /// or key gives the default. The file is read again when it changes, so a change applies at
    /// once.
    /// </summary>
    public static class Config
    {
        public const string SETTINGS_VARIABLE = "SELMCRMI_SETTINGS";

        public static string HomeFolder
        {
            // the assembly's own folder, also when it runs from a shadow copy
            get { return Path.GetDirectoryName(new Uri(typeof(Config).Assembly.CodeBase).LocalPath); }
        }

        public static string SettingsFile
        {
            get { return Environment.GetEnvironmentVariable(SETTINGS_VARIABLE) ?? Path.Combine(HomeFolder, "selmcrmi.ini"); }
        }

        /// <summary>
        /// The data root: the databases, extended_tags.xml and computers.txt. The databases
        /// lower-case their paths, so it is a lower-case path (by default ~/.local/share/dlib).
        /// </summary>
        public static string DataFolder
        {
            get { return Get("DataFolder", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "dlib")); }
        }

        public static string DataFolder_OperationalDashboard
        {
            // by default the program's folder, where the build puts the blank cache database
            get { return Get("DataFolder_OperationalDashboard", HomeFolder); }
        }

        public static string DashboardDbName
        {
            get { return Get("DashboardDbName", "dashboard_cache.db"); }
        }

        public static string DashboardBlankDbName
        {
            get { return Get("DashboardBlankDbName", "dashboard_cache_blank.db"); }
        }

        public static string DashboardCacheConnectionString
        {
            get { return string.Format("Data Source={0}\\{1}", DataFolder_OperationalDashboard, DashboardDbName); }
        }

        internal static string Get(string key, string defaultValue)
        {
            string value;
            return Read().TryGetValue(key, out value) ? value : defaultValue;
        }

        internal static bool GetBool(string key, bool defaultValue)
        {
            bool value;
            return bool.TryParse(Get(key, ""), out value) ? value : defaultValue;
        }

        internal static long GetLong(string key, long defaultValue)
        {
            long value;
            return long.TryParse(Get(key, ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }

        // the last file read, with its time and size, and its values
        private static string m_readFile;
        private static DateTime m_readTime;
        private static long m_readLength;
        private static Dictionary<string, string> m_values;

        private static Dictionary<string, string> Read()
        {
            string file = SettingsFile;
            FileInfo info = new FileInfo(file);
            long length = info.Exists ? info.Length : -1;
            lock (typeof(Config))
            {
                if (m_values != null && file == m_readFile && info.LastWriteTimeUtc == m_readTime && length == m_readLength)
                    return m_values;
                Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (info.Exists)
                {
                    foreach (string line in File.ReadAllLines(file))
                    {
                        int eq = line.IndexOf('=');
                        if (eq > 0 && !line.TrimStart().StartsWith("#"))
                            values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                    }
                }
                m_readFile = file;
                m_readTime = info.LastWriteTimeUtc;
                m_readLength = length;
                m_values = values;
                return values;
            }
        }
    }

    public static class EncryptionSettings
    {
        /// <summary>
        /// Hide personal fields (setting AnonymizeData).
        /// </summary>
        public static bool AnonymizeData
        {
            get { return Config.GetBool("AnonymizeData", false); }
        }
    }
}
