// Stand-in for the ELK collector that Helper.Run_Elkcollect starts at /usr/bp/bin/elk/elkcollect.exe.
// `elkcollect.exe trigger "<json>"` reads the file the JSON names and appends the trigger name and the
// file's content to its own log, elkcollect.log beside the program, instead of sending them to logstash.
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace zenmerio.stubs.elkcollect
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2 || args[0] != "trigger")
            {
                Console.Error.WriteLine("usage: elkcollect.exe trigger \"{\\\"trigger\\\":...,\\\"file\\\":...}\"");
                return 2;
            }

            var trigger = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(args[1]);
            string content = File.ReadAllText(trigger["file"]);
            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "elkcollect.log");
            File.AppendAllText(log, string.Format("{0:o} trigger={1} file={2}{3}{4}{3}", DateTime.Now, trigger["trigger"], trigger["file"], Environment.NewLine, content));
            return 0;
        }
    }
}
