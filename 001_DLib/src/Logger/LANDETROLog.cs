/*
 * Formats messages and appends each as one line, with a millisecond local timestamp and its level
 * tag, to a file and to standard error. Every public method goes through Format and then Write,
 * whose single lock keeps lines from different threads apart; I/O errors are swallowed, so a
 * failing file still leaves the stderr copy.
 */
using System;
using System.IO;

namespace Logger
{
    /// <summary>
    /// The one logger of the product: timestamped lines with their level, written to a log file beside the program and to stderr.
    /// </summary>
    public static class LANDETROLog
    {
        private static readonly object m_lock = new object();

        public static string LogFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LANDETRO.log");

        public static void LogInfo(string format, params object[] args) { Write("INFO", Format(format, args)); }

        public static void LogWarning(string format, params object[] args) { Write("WARNING", Format(format, args)); }

        public static void LogError(string format, params object[] args) { Write("ERROR", Format(format, args)); }

        public static void LogException(Exception e) { Write("EXCEPTION", e == null ? "" : e.ToString()); }

        public static void LogExceptionEx(string message, Exception e) { Write("EXCEPTION", message + " " + (e == null ? "" : e.ToString())); }

        private static string Format(string format, object[] args)
        {
            // Without arguments the text is used as is, so braces in a plain message do not make
            // string.Format throw.
            if (args == null || args.Length == 0)
                return format;
            // Placeholders that do not fit the arguments fall back to the format followed by the
            // arguments joined with commas.
            try { return string.Format(format, args); }
            catch (FormatException) { return format + " " + string.Join(", ", args); }
        }

        private static void Write(string level, string text)
        {
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}", DateTime.Now, level, text);
            lock (m_lock)
            {
                try { File.AppendAllText(LogFile, line + Environment.NewLine); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                try { Console.Error.WriteLine(line); }
                catch (NotSupportedException) { }   // stderr is closed at process exit
                catch (IOException) { }
            }
        }
    }
}
