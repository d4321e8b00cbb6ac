using System;
using System.IO;

namespace Tests
{
    internal static class TestUtil
    {
        /// <summary>A new empty lower-case folder (the engine lower-cases its paths), ending in a separator.</summary>
        public static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "dlibtests", Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
