/*
 * Helpers shared by the test fixtures: a unique temp directory per call, a one-time logger setup,
 * a way to run an external program and require exit code 0, and a reader for files that another
 * process may still hold open.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;
using zenmerio.rdr.common;

namespace zenmerio.rdr.tests
{
    /// <summary>
    /// Gives every test a logger, since the libraries log through the static Logger.
    /// </summary>
    public static class TestSupport
    {
        /// <summary>
        /// Guards the one-time logger setup when collections build their fixtures in parallel.
        /// </summary>
        private static readonly object initLock = new object();

        public static string NewDir()
        {
            // The "N" format gives 32 hex digits without hyphens, so each call creates a new
            // folder under rdrtests. Nothing here deletes these folders.
            string dir = Path.Combine(Path.GetTempPath(), "rdrtests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static void EnsureLogger()
        {
            lock (initLock)
            {
                // The check sits inside the lock, so Init runs at most once per process even when
                // two fixtures start together.
                if (Logger._logger == null)
                    Logger.Init(Path.Combine(NewDir(), "tests.log"), false);
            }
        }

        /// <summary>
        /// Runs a program to its end and returns its output; it must exit with 0.
        /// </summary>
        public static string Run(string file, string arguments)
        {
            using (Process process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                // Reading stderr asynchronously while stdout is read to the end keeps either pipe
                // from filling and stalling the child. On a nonzero exit, the stderr text becomes
                // the assertion message.
                Task<string> error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, error.Result);
                return output;
            }
        }

        public static string ReadShared(string path)
        {
            // FileShare.ReadWrite lets this open a file that another process still has open for
            // writing.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }
    }
}
