// Stand-in for the appliance's bputil as a Hyper-V host answers it (the host itself is not rebuilt here).
// It takes the arguments HypervWrapper builds (`--wincmd <ip> RunCScript.bat rdr_hyperv.ps1 ... --cmd X`, and
// the single-dash options of apptest) and keeps the host's VMs in a JSON state file: $BPUTIL_STATE, or
// hyperv-host.json beside the program. Its answer stands between the client-message markers: nothing on
// success, the error text on failure, a GUID for findvmbyname, {"Name":...,"Id":...} for
// get_last_replica_script_vm and an HVAppScriptResult XML document for apptest.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Xml;
using System.Xml.Linq;

namespace zenmerio.stubs.bputil
{
    public class HostState
    {
        public List<string> switches { get; set; }
        public List<HostVm> vms { get; set; }
    }

    public class HostVm
    {
        public string guid { get; set; }
        public string name { get; set; }
        public string state { get; set; }
        public int cpu { get; set; }
        public int memory_mb { get; set; }
        public string switch_name { get; set; }
        public string vlan { get; set; }
        public string storage_path { get; set; }
        public bool tools_disk { get; set; }
        /// <summary>How long the guest takes to report its heartbeat after a power on.</summary>
        public int poweron_delay_seconds { get; set; }
        public HostVm snapshot { get; set; }
    }

    public class Refused : Exception
    {
        public Refused(string message) : base(message)
        {
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            Dictionary<string, string> options = ParseOptions(args);
            string statePath = Environment.GetEnvironmentVariable("BPUTIL_STATE")
                ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "hyperv-host.json");
            var serializer = new JavaScriptSerializer();
            HostState host = serializer.Deserialize<HostState>(File.ReadAllText(statePath));

            string answer;
            int exitCode = 0;
            try
            {
                answer = Run(host, options);
                File.WriteAllText(statePath, serializer.Serialize(host));
            }
            catch (Refused refused)
            {
                answer = refused.Message;
                exitCode = 1;
            }

            Console.WriteLine("----- Client Messages -----");
            if (!string.IsNullOrEmpty(answer))
                Console.WriteLine(answer);
            Console.WriteLine("----- End Client Messages -----");
            return exitCode;
        }

        private static Dictionary<string, string> ParseOptions(string[] args)
        {
            var options = new Dictionary<string, string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "-xmlkvp")
                {
                    // Like the script's own parameter, it takes the next word whatever it is; a test's
                    // parameters run on to -command.
                    var kvp = new List<string>();
                    do
                        kvp.Add(args[++i]);
                    while (i + 1 < args.Length && args[i + 1] != "-command");
                    options["xmlkvp"] = string.Join(" ", kvp);
                }
                else if (args[i].StartsWith("-") && i + 1 < args.Length)
                {
                    options[args[i].TrimStart('-')] = args[++i];
                }
            }
            return options;
        }

        private static string Option(Dictionary<string, string> options, string name)
        {
            string value;
            if (!options.TryGetValue(name, out value))
                throw new Refused("Missing parameter --" + name);
            return value;
        }

        private static HostVm FindVm(HostState host, Dictionary<string, string> options)
        {
            string id = Option(options, "vmid");
            HostVm vm = host.vms.FirstOrDefault(v => string.Equals(v.guid, id, StringComparison.OrdinalIgnoreCase));
            if (vm == null)
                throw new Refused(string.Format("Hyper-V was unable to find a virtual machine with ID {0}.", id));
            return vm;
        }

        private static string Run(HostState host, Dictionary<string, string> options)
        {
            string cmd = Option(options, "cmd");
            HostVm vm;
            switch (cmd)
            {
                case "poweron":
                    vm = FindVm(host, options);
                    Thread.Sleep(vm.poweron_delay_seconds * 1000);
                    vm.state = "Running";
                    return null;
                case "poweroff":
                case "shutdown":
                    FindVm(host, options).state = "Off";
                    return null;
                case "delete":
                    host.vms.Remove(FindVm(host, options));
                    return null;
                case "create_snapshot":
                    vm = FindVm(host, options);
                    vm.snapshot = Copy(vm);
                    return null;
                case "revert_snapshot":
                    vm = FindVm(host, options);
                    if (vm.snapshot == null)
                        throw new Refused(string.Format("Virtual machine {0} has no snapshot to revert to.", vm.name));
                    HostVm saved = vm.snapshot;
                    vm.state = saved.state;
                    vm.cpu = saved.cpu;
                    vm.memory_mb = saved.memory_mb;
                    vm.switch_name = saved.switch_name;
                    vm.vlan = saved.vlan;
                    return null;
                case "movestorage":
                    vm = FindVm(host, options);
                    vm.storage_path = Option(options, "storagepath");
                    return null;
                case "changenetwork":
                    vm = FindVm(host, options);
                    string vswitch = Option(options, "vswitchid");
                    if (!host.switches.Contains(vswitch))
                        throw new Refused(string.Format("Virtual switch {0} not found on the host.", vswitch));
                    vm.switch_name = vswitch;
                    vm.vlan = options.ContainsKey("vlanid") ? options["vlanid"] : null;
                    return null;
                case "changecpumemory":
                    vm = FindVm(host, options);
                    int cpu = int.Parse(Option(options, "cpu"));
                    int memory = int.Parse(Option(options, "memoryMB"));
                    if (vm.state == "Running")
                        throw new Refused(string.Format("Cannot change processors or memory of {0} while it is running.", vm.name));
                    if (cpu < 1 || memory < 32)
                        throw new Refused(string.Format("Invalid processor count {0} or memory {1} MB.", cpu, memory));
                    vm.cpu = cpu;
                    vm.memory_mb = memory;
                    return null;
                case "mounttoolsdisk":
                    FindVm(host, options).tools_disk = true;
                    return null;
                case "renamevm":
                    FindVm(host, options).name = Option(options, "vmname");
                    return null;
                case "findvmbyname":
                    string name = Option(options, "vmname");
                    vm = host.vms.FirstOrDefault(v => v.name == name);
                    if (vm == null)
                        throw new Refused(string.Format("Virtual machine {0} not found.", name));
                    return vm.guid;
                case "get_last_replica_script_vm":
                    string prefix = Option(options, "vmname").TrimEnd('*');
                    vm = host.vms.Where(v => v.name.StartsWith(prefix) && Regex.IsMatch(v.name.Substring(prefix.Length), @"^\d{8}_\d{6}$"))
                        .OrderByDescending(v => v.name, StringComparer.Ordinal).FirstOrDefault();
                    if (vm == null)
                        throw new Refused(string.Format("No replica script VM named {0}*.", prefix));
                    return new JavaScriptSerializer().Serialize(new Dictionary<string, string> { { "Name", vm.name }, { "Id", vm.guid } });
                case "apptest":
                    FindVm(host, options);
                    return AppTest(options);
                default:
                    throw new Refused("Unknown command " + cmd);
            }
        }

        private static HostVm Copy(HostVm vm)
        {
            return new HostVm { state = vm.state, cpu = vm.cpu, memory_mb = vm.memory_mb, switch_name = vm.switch_name, vlan = vm.vlan };
        }

        /// <summary>
        /// Runs the decoded command in a shell, with the test's parameters for a standard test.
        /// </summary>
        private static string AppTest(Dictionary<string, string> options)
        {
            string command = Encoding.UTF8.GetString(Convert.FromBase64String(Option(options, "command")));
            // "-" stands for no parameters.
            string parameters = options.ContainsKey("xmlkvp") && options["xmlkvp"] != "-" ? options["xmlkvp"] : string.Empty;
            if (Option(options, "isCustom") != "1")
            {
                if (Option(options, "isWindows") == "1")
                {
                    XDocument script = XDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(parameters)).TrimStart('\uFEFF'));
                    parameters = string.Join(" ", script.Descendants("HVParam").Select(p => string.Format("-{0} '{1}'", (string)p.Attribute("Name"), (string)p.Attribute("Value"))));
                }
                command = command + " " + parameters;
            }

            var start = new ProcessStartInfo("/bin/sh")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            start.Arguments = "-c \"" + command.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            var watch = Stopwatch.StartNew();
            using (Process process = Process.Start(start))
            {
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();
                if (!process.WaitForExit(int.Parse(Option(options, "timeout")) * 1000))
                {
                    process.Kill();
                    return "runapptest_error_timeout_expired";
                }
                process.WaitForExit();

                string failure = null;
                if (process.ExitCode != 0)
                    failure = string.IsNullOrWhiteSpace(error.Result)
                        ? string.Format("Script exited with code {0}: {1}", process.ExitCode, output.Result.Trim())
                        : error.Result.Trim();
                return ResultDocument(output.Result.Trim(), failure, (long)watch.Elapsed.TotalSeconds);
            }
        }

        private static string ResultDocument(string result, string error, long seconds)
        {
            var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), NewLineHandling = NewLineHandling.Entitize };
            using (var stream = new MemoryStream())
            {
                using (XmlWriter writer = XmlWriter.Create(stream, settings))
                {
                    writer.WriteStartDocument();
                    writer.WriteStartElement("HVAppScriptResult");
                    writer.WriteAttributeString("ElapsedTime", seconds.ToString());
                    writer.WriteAttributeString("Date", XmlConvert.ToString(DateTime.Now, XmlDateTimeSerializationMode.RoundtripKind));
                    writer.WriteElementString("Result", result);
                    if (error != null)
                        writer.WriteElementString("Error", error);
                    writer.WriteEndElement();
                }
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }
    }
}
