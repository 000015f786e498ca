/*
 * Starts external processes and packages their results. RunCmd runs a command, captures standard
 * output and error together and can stop it after a timeout. RunPerl runs a Perl script and parses
 * its last non-blank output line as JSON into a PerlResult. Run_Elkcollect writes a file and hands
 * its path to an elkcollect executable inside a quoted JSON trigger argument. Each method picks
 * paths by OSVersion.Platform: Unix uses the given or Unix paths, and any other platform uses
 * fixed Windows paths. GetJsonSerializerSettings builds a fresh settings object on every read and
 * sets the JSON rules used by RunPerl and the JSON extension methods.
 */
namespace zenmerio.rdr.common
{
    using System.Diagnostics;
    using System.Text;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;
    using Newtonsoft.Json.Serialization;

    public static class Helper
    {
        /// <summary>
        /// Mutable and shared: RunPerl sets it to "perl" on Unix, and the new value stays for the
        /// rest of the process.
        /// </summary>
        public static string perlFilePath = "C:\\Program Files (x86)\\VMware\\VMware vSphere CLI\\Perl\\bin\\perl.exe";

        public const string pname_rdrjob = "rdrjob.exe";

        /// <summary>
        /// Send a triggered to ELK 2.0 service logstash interface
        /// </summary>
        public static void Run_Elkcollect(string filename, string file_content, string trigger_name)
        {
            //1. first create file 
            string elk_tempdir = GetElkTempDir();
            // Plain concatenation, so filename must be a bare name; GetElkTempDir always returns a
            // path ending in a separator.
            var serverPath = elk_tempdir + filename;
            // Overwrites any existing file of the same name, and is fully written before
            // elkcollect is started to read it.
            System.IO.File.WriteAllText(serverPath, file_content);

            //2. build the trigger arguments
            dynamic expando_trigger = new System.Dynamic.ExpandoObject();
            expando_trigger.trigger = trigger_name;
            expando_trigger.file = serverPath;
            // The JSON becomes one command-line argument: inner double quotes are escaped with
            // backslashes and the whole string is wrapped in quotes. For example,
            // {"trigger":"x",...} becomes "{\"trigger\":\"x\",...}".
            string args = JsonConvert.SerializeObject(expando_trigger);
            args = args.Replace("\"", "\\\"");
            args = "\"" + args + "\"";

            // 3. execute triggered command
            string exe = "/usr/bp/bin/elk/elkcollect.exe";
            if (System.Environment.OSVersion.Platform != System.PlatformID.Unix)
                exe = @"C:\zenmerio\dev\zenmerio-elk\elkcollect\bin\Debug\elkcollect.exe";

            ProcessStartInfo start = new ProcessStartInfo(exe);
            start.Arguments = "trigger " + args; // to logstash
            start.UseShellExecute = false; // Do not use OS shell
            start.RedirectStandardInput = true;

            using Process process = Process.Start(start);
            // The method does not wait for elkcollect to finish and only logs whether it started.
            if (process != null)
                Logger.Information(string.Format("Started elkcollect.exe: {1} {2} (pid: {0})", process.Id, start.FileName, start.Arguments));
            else
                Logger.Information("Error starting elkcollect.exe");
        }

        private static string GetElkTempDir()
        {
            string temp_dir = "/tmp/";
            if (System.Environment.OSVersion.Platform != System.PlatformID.Unix)
                temp_dir = @"C:\zenmerio\dev\zenmerio-elk\elkcollect\bin\Debug\";

            return temp_dir;
        }

        /// <summary>
        /// Each non-blank output line overwrites output, so only the last one is kept; the script
        /// must print its JSON result as its final line.
        /// </summary>
        public static PerlResult RunPerl(string command)
        {
            var output = string.Empty;

            if (System.Environment.OSVersion.Platform == System.PlatformID.Unix)
            {
                perlFilePath = "perl";
            }

            ProcessStartInfo start = new ProcessStartInfo(perlFilePath);
            start.Arguments = command;
            start.UseShellExecute = false;
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            using Process process = Process.Start(start);

            // The handler is attached before BeginOutputReadLine so no line is missed. Lines
            // arrive on another thread while WaitForExit blocks.
            process.OutputDataReceived +=
                delegate(object sender, System.Diagnostics.DataReceivedEventArgs e)
                {
                    if (!string.IsNullOrWhiteSpace(e.Data))
                    {
                        output = e.Data;
                    }
                };
            process.BeginOutputReadLine();

            // With no timeout, WaitForExit also waits for the redirected output to be read to the
            // end, so output is final when it is logged.
            process.WaitForExit();
            Logger.Information(output);
            // Empty output gives a PerlResult with Success false instead of null. Otherwise a last
            // line that is not valid JSON throws from the deserializer.
            if (string.IsNullOrEmpty(output))
            {
                return new PerlResult()
                {
                    Rdrperl = new rdrperl()
                    {
                        Success = false,
                        Message = "Perl result empty",
                    },
                };
            }
            else
            {
                return output.ToJsonDeserialized<PerlResult>();
            }
        }

        /// <summary>
        /// Returns standard output and error merged in arrival order, with lines joined without
        /// separators, so lines "a" and "b" give "ab".
        /// </summary>
        public static string RunCmd(string command, string arguments, int timeoutsec = 0)
        {
            var output = new StringBuilder();

            //
            // Quick hack for Windows.
            // The TargetOS is UNIX. It doesn't make sense we execute with bash on Windows OS.
            // It will be better that we use put the best path at the caller.
            //
            string process_command = command;
            string process_args = arguments;
            // On non-Unix platforms command has no effect: arguments are placed inside a
            // single-quoted bash -c string that runs bputil.
            if (System.Environment.OSVersion.Platform != System.PlatformID.Unix)
            {
                process_command = @"c:\zenmerio\bashwrapper\bashwrapper.exe";

                process_args = " -c '/mnt/c/zenmerio/bputil/bputil ";
                process_args += arguments + "'";
            }

            ProcessStartInfo start = new ProcessStartInfo(process_command);
            start.Arguments = process_args;
            start.UseShellExecute = false; // Do not use OS shell
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true; // Any output, generated by application will be redirected back
            start.RedirectStandardError = true;
            using Process process = Process.Start(start);

            process.OutputDataReceived +=
                delegate(object sender, System.Diagnostics.DataReceivedEventArgs e)
                {
                    if (e.Data != null)
                    {
                        // Both streams' handlers run on their own threads.
                        lock (output) output.Append(e.Data);
                    }
                };

            process.ErrorDataReceived +=
                delegate(object sender, System.Diagnostics.DataReceivedEventArgs e)
                {
                    if (e.Data != null)
                    {
                        lock (output) output.Append(e.Data);
                    }
                };
            // Both asynchronous reads start only after their handlers are attached.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            bool exited;
            // Zero or a negative timeout waits with no limit.
            if (timeoutsec <= 0) //not success on powershell testcode.
            {
                process.WaitForExit();
            }
            else
            {
                // Seconds are turned into milliseconds; above about 2,147,483 seconds the product
                // overflows int.
                exited = process.WaitForExit(timeoutsec * 1000);
                if (!exited)
                {
                    // After the kill, a notice and the timeout text are added to whatever was
                    // captured. The poweron and apptest checks search process_args, which on
                    // Windows is the wrapped bash string.
                    process.Kill();
                    output.Append("----- Client Messages -----");
                    output.Append(string.Format("runcmd_timeout: The operation has timeout after {0} seconds.", timeoutsec));
                    if (process_args.Contains("poweron"))
                    {
                        output.Append("PowerOn timeout. Check that VM is reporting Heartbeat as OK");
                    }
                    else if (process_args.Contains("apptest"))
                    {
                        output.Append("Execute Script timeout, check VM has Hyper-v Guest Service Interface enabled and is reporting as OK");
                    }
                }
                else
                {
                    // The timed wait can return before the last lines are read; this one waits for them.
                    process.WaitForExit();
                }
            }

            return output.ToString();
        }

        /// <summary>
        /// Camel-case property names, enum names written as declared (JobStepAction.PowerOnVM
        /// becomes "PowerOnVM"), reference loops skipped instead of throwing, and no $type
        /// metadata.
        /// </summary>
        public static JsonSerializerSettings GetJsonSerializerSettings
        {
            get
            {
                var jsonSerializerSettings = new JsonSerializerSettings
                {
                    ContractResolver = new CamelCasePropertyNamesContractResolver(),
                    ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                    TypeNameHandling = TypeNameHandling.None
                };

                jsonSerializerSettings.Converters.Add(new StringEnumConverter { CamelCaseText = false });

                return jsonSerializerSettings;
            }
        }
    }
}
