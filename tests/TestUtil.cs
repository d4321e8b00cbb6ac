using System;
using System.IO;

namespace Tests
{
    internal static class TestUtil
    {
        // the folders of this run; each table pre-grows an index of about 128 MiB
        private static readonly string m_root = Path.Combine(Path.GetTempPath(), "dlibtests", Guid.NewGuid().ToString("N"));

        static TestUtil()
        {
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => Delete(m_root);
        }

        private static void Delete(string dir)
        {
            try { Directory.Delete(dir, true); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// A new empty lower-case folder (the engine lower-cases its paths), ending in a separator;
        /// the folders of the tests before go (tests run one at a time).
        /// </summary>
        public static string NewFolder()
        {
            if (Directory.Exists(m_root))
                foreach (string old in Directory.GetDirectories(m_root))
                    Delete(old);
            string dir = Path.Combine(m_root, Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Points the settings (selmcrmi.Config) of this process at a file of these lines in dir.</summary>
        public static void UseSettings(string dir, params string[] lines)
        {
            File.WriteAllLines(dir + "selmcrmi.ini", lines);
            Environment.SetEnvironmentVariable(selmcrmi.Config.SETTINGS_VARIABLE, dir + "selmcrmi.ini");
        }

        /// <summary>True when the bytes of text stand in a file of dir.</summary>
        public static bool OnDisk(string dir, string text)
        {
            byte[] needle = System.Text.Encoding.UTF8.GetBytes(text);
            foreach (string file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
            {
                byte[] data = File.ReadAllBytes(file);
                for (int i = 0; i + needle.Length <= data.Length; i++)
                {
                    int j = 0;
                    while (j < needle.Length && data[i + j] == needle[j]) j++;
                    if (j == needle.Length) return true;
                }
            }
            return false;
        }
    }
}
