/*
 * Holds the server connection settings (hostname, URI, port) and the helpers that persist them. On
 * first use of SettingsMgr its static constructor reads dlibsrv.ini beside the executing assembly
 * as XML through ObjectUtils; if the file is absent it writes one with the defaults and logs them.
 * ObjectUtils also offers gzip-compressed BinaryFormatter round trips for arbitrary objects.
 */
using System;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO.Compression;
using DLib;

namespace DLib.Settings
{
    public class DLibSrvSettings
    {
        public string Hostname { get; set; }
        public string Uri { get; set; }
        public Int32 Port { get; set; }
    }

    public static class ObjectUtils
    {
        /// <summary>
        /// Serializes with XmlSerializer into a string; on any failure the exception is logged and
        /// an empty string is returned.
        /// </summary>
        public static string ObjectToXMLStr<T>(T obj)
        {
            string result = string.Empty;
            try
            {
                StringWriter sw = new StringWriter();
                XmlSerializer xs = new XmlSerializer(typeof(T));
                xs.Serialize(sw, obj);
                result = sw.GetStringBuilder().ToString();
                sw.Close();
            }
            catch (Exception e)
            {
                LANDETROLog.LogException(e);
            }

            return result;
        }
        /// <summary>
        /// Parses with DTD processing prohibited and no XmlResolver, so a document carrying a DTD
        /// fails and external resources are not resolved; any failure is logged and default(T)
        /// returned, which is null for class types such as DLibSrvSettings.
        /// </summary>
        public static T ObjectFromXMLStr<T>(string str)
        {
            T result = default(T);
            try
            {
                StringReader sr = new StringReader(str);
                XmlSerializer xs = new XmlSerializer(typeof(T));
                XmlReaderSettings readerSettings = new XmlReaderSettings();
                readerSettings.DtdProcessing = DtdProcessing.Prohibit;
                readerSettings.XmlResolver = null;
                using (XmlReader xr = XmlReader.Create(sr, readerSettings))
                {
                    result = (T)xs.Deserialize(xr);
                }
                sr.Close();
            }
            catch (Exception e)
            {
                LANDETROLog.LogException(e);
            }

            return result;
        }

        public static byte[] CompressObj<T>(T obj)
        {
            MemoryStream ms = new MemoryStream();
            GZipStream gzip = new GZipStream(ms, CompressionMode.Compress);

            BinaryFormatter bf = new BinaryFormatter();
            bf.Serialize(gzip, obj);
            // Closing the gzip stream writes the final compressed block, so ToArray must come
            // after it; MemoryStream.ToArray still works on a closed stream.
            gzip.Close();

            return ms.ToArray();
        }

        /// <summary>
        /// Reverses CompressObj; the bytes must hold a gzip stream of a BinaryFormatter graph whose
        /// root casts to T, otherwise this throws.
        /// </summary>
        public static T UncompressObj<T>(byte[] obj)
        {
            MemoryStream ms = new MemoryStream(obj);
            GZipStream gzip = new GZipStream(ms, CompressionMode.Decompress);

            BinaryFormatter bf = new BinaryFormatter();
            return (T)bf.Deserialize(gzip);
        }
    }

    public static class SettingsMgr
    {
        public const string DEFAULT_HOSTNAME = "localhost";
        public const string DEFAULT_URI = "DLibSrv";
        public const int DEFAULT_PORT = 9191;

        public static DLibSrvSettings Settings { get; set; }

        private static string m_settingsPath;

        static SettingsMgr()
        {
            var appLoc = System.Reflection.Assembly.GetExecutingAssembly().Location;
            m_settingsPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(appLoc), "dlibsrv.ini");
            
            if (System.IO.File.Exists(m_settingsPath) == true)
            {                
                Settings = ObjectUtils.ObjectFromXMLStr<DLibSrvSettings>(System.IO.File.ReadAllText(m_settingsPath));
            }
            else
            {
                Settings = new DLibSrvSettings();
                Settings.Hostname = DEFAULT_HOSTNAME;
                Settings.Port = DEFAULT_PORT;
                Settings.Uri = DEFAULT_URI;

                // Writing the defaults means the next start reads the file instead of taking this
                // branch again.
                SaveSettings();

                LANDETROLog.LogError("Null settings file found, using defaults: hostname - {0}, port - {1}, uri - {2}",
                    Settings.Hostname,
                    Settings.Port,
                    Settings.Uri);
            }
        }

        public static void SaveSettings()
        {
            System.IO.File.WriteAllText(m_settingsPath, ObjectUtils.ObjectToXMLStr<DLibSrvSettings>(Settings));
        }
    }
}
