using System;
using System.IO;
using zenmerio.rdr.common;

namespace zenmerio.rdr.tests
{
    /// <summary>
    /// Gives every test a logger, since the libraries log through the static Logger.
    /// </summary>
    public static class TestSupport
    {
        private static readonly object initLock = new object();

        public static string NewDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "rdrtests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static void EnsureLogger()
        {
            lock (initLock)
            {
                if (Logger._logger == null)
                    Logger.Init(Path.Combine(NewDir(), "tests.log"), false);
            }
        }

        public static string ReadShared(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }
    }
}
