/*
 * Wraps one static Serilog logger, and Init must run before any other method because each of them
 * uses _logger directly. Init always writes to a colored console and to a file, either rolling or
 * single, with a 1 GiB (1024^3 bytes) size limit, and records the path in FileName.
 * Error(Exception) uses caller attributes to put the source file name, line and member before the
 * full exception chain and stack trace. The string overloads pass text straight through.
 */
using System;
using System.Runtime.CompilerServices;
using Serilog;

namespace zenmerio.rdr.common
{
    // https://github.com/serilog/serilog/wiki/Getting-Started
    public static class Logger
    {
         /// <summary>
         /// Public and settable, and null until Init assigns it.
         /// </summary>
         public static ILogger _logger;

        public static string FileName { get; private set; }

        public static void Init(string logfile, bool is_use_rollingfile = true)
        {
            if (is_use_rollingfile)
            {
                FileName = logfile;
                // The rolling sink keeps at most 31 files; the console template shows no
                // milliseconds or offset, while the file template does.
                _logger = new LoggerConfiguration()
                    .WriteTo.ColoredConsole(
                    outputTemplate:
                            "{Timestamp:yyyy-MM-dd HH:mm:ss} [{Level}] {Message}{NewLine}{Exception}").WriteTo.RollingFile(
                        logfile,
                        outputTemplate:
                            "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level}] {Message}{NewLine}{Exception}",
                        fileSizeLimitBytes: 1024L * 1024L * 1024L,
                        retainedFileCountLimit: 31)
                    .CreateLogger();
            }
            else
            {
                FileName = logfile;
                _logger = new LoggerConfiguration()
                    .WriteTo.File(
                        logfile,
                        outputTemplate:
                            "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level}] {Message}{NewLine}{Exception}",
                        fileSizeLimitBytes: 1024L * 1024L * 1024L)
                    .WriteTo.ColoredConsole(
                        outputTemplate:
                            "{Timestamp:yyyy-MM-dd HH:mm:ss} [{Level}] {Message}{NewLine}{Exception}")
                    .CreateLogger();
            }
        }



        public static void Information(string msg)
        {
            _logger.Information(msg);
        }

        public static void ErrorEx(Exception ex)
        {
            _logger.Error(ex, "exception", ex);
        }


        public static void Error(Exception exception, [CallerFilePath] string sourceFile = null, 
            [CallerMemberName] string sourceMember = null, [CallerLineNumber] int sourceLine = 0)
        {
            Exception ex = exception.InnerException;
            if (ex != null && ex.InnerException != null)
            {
                ex = ex.InnerException;
            }

            var nameFile = sourceFile;
            try
            {
                // Keeps the part after the last backslash, so "C:\src\Job.cs" gives "Job.cs". A
                // path with no backslash is kept whole (LastIndexOf gives -1), and a null path
                // throws, is swallowed and leaves nameFile null.
                nameFile = sourceFile.Substring(sourceFile.LastIndexOf('\\') + 1);
            }
            catch
            {
            }

            // Source file, member and line are attached as structured properties and are also
            // written into the message text.
            _logger.ForContext("SourceFile", sourceFile)
                .ForContext("SourceMember", sourceMember)
                .ForContext("SourceLine", sourceLine)
                .Error($"{nameFile}({sourceLine}): {sourceMember}(): {exception.GetFullMessage()} {Environment.NewLine}{exception.StackTrace}");
        }


        public static void Error(string msg)
        {
            _logger.Error(msg);
        }

        public static void Warning(string msg)
        {
            _logger.Warning(msg);
        }
    }
}
