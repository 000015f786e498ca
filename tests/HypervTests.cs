/*
 * Tests HypervWrapper against a host whose whole state is one JSON file. The fixture copies two
 * helper executables to fixed paths and writes the switches and VMs into a fresh state file. It
 * then exports that file's path through BPUTIL_STATE. Each test calls the wrapper and re-reads the
 * file through VmState to see the effect. All classes in the "HyperVHost" collection share one
 * fixture instance, so they change the same VM records and xUnit runs them one after another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using zenmerio.rdr.common;
using zenmerio.rdr.hyperv;

namespace zenmerio.rdr.tests
{
    /// <summary>
    /// Puts the bputil and elkcollect stand-ins at the paths the code fixes (needs root) and gives the
    /// host a state file of its own.
    /// </summary>
    public class HyperVHostFixture
    {
        /// <summary>
        /// GUIDs of the four named VMs. The wrapper addresses VMs by these strings, and VmState
        /// finds the matching record by the same string.
        /// </summary>
        public const string Web = "11111111-0000-4000-8000-000000000001";
        public const string Db = "11111111-0000-4000-8000-000000000002";
        /// <summary>
        /// This VM's record carries poweron_delay_seconds = 30, longer than the 2-second timeout
        /// that PowerOnPastItsTimeoutThrowsWithTheHint passes.
        /// </summary>
        public const string Slow = "11111111-0000-4000-8000-000000000003";
        public const string Spare = "11111111-0000-4000-8000-000000000004";

        public HyperVHostFixture()
        {
            TestSupport.EnsureLogger();
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            // File.Copy does not create folders, so the directory comes first. The true argument
            // overwrites copies left by an earlier run.
            Directory.CreateDirectory("/usr/bp/bin/elk");
            File.Copy(Path.Combine(bin, "bputil.exe"), "/usr/bp/bin/bputil", true);
            File.Copy(Path.Combine(bin, "elkcollect.exe"), "/usr/bp/bin/elk/elkcollect.exe", true);

            // The replica-style VM names below are this host name, then an instance number, then a
            // yyyyMMdd_HHmmss stamp. GetLastReplicaScriptVmPicksTheNewest depends on that pattern.
            string host = Dns.GetHostName();
            // The slow VM is written inline because Vm() emits no poweron_delay_seconds. The
            // "_51_" entry has a later stamp than every "_5_" entry, so a lookup for instance 5
            // that matched 51 as a prefix would pick the wrong VM.
            var vms = new List<object>
            {
                Vm(Web, "web01", "Off"), Vm(Db, "db01", "Off"), Vm(Spare, "spare01", "Off"),
                new { guid = Slow, name = "slow01", state = "Off", cpu = 1, memory_mb = 1024, switch_name = "vSwitch0", storage_path = @"D:\vms", poweron_delay_seconds = 30 },
                Vm("22222222-0000-4000-8000-000000000001", host + "_5_20261201_020000", "Off"),
                Vm("22222222-0000-4000-8000-000000000002", host + "_5_20261210_023000", "Off"),
                Vm("22222222-0000-4000-8000-000000000003", host + "_51_20261211_010000", "Off"),
                Vm("22222222-0000-4000-8000-000000000004", host + "_5_20261209_230000", "Off")
            };
            // Each fixture gets a new temp directory, so runs never see each other's state.
            StatePath = Path.Combine(TestSupport.NewDir(), "host.json");
            // Anonymous-type property names become the JSON keys as written. "TestSwitch" must be
            // listed here for ReconfigureNetwork to accept it, while "NoSwitch" is left out to
            // produce the not-found error.
            File.WriteAllText(StatePath, JsonConvert.SerializeObject(new { switches = new[] { "vSwitch0", "TestSwitch" }, vms }));
            // This is set for the whole process, so child processes started later inherit it and
            // open this state file.
            Environment.SetEnvironmentVariable("BPUTIL_STATE", StatePath);
        }

        public string StatePath { get; }

        /// <summary>
        /// Defaults are 2 CPUs, 2048 MB and vSwitch0. The snapshot test relies on cpu = 2 being the
        /// value a revert brings back.
        /// </summary>
        private static object Vm(string guid, string name, string state)
        {
            return new { guid, name, state, cpu = 2, memory_mb = 2048, switch_name = "vSwitch0", storage_path = @"D:\vms" };
        }

        /// <summary>
        /// Parses the file anew on every call, so it sees writes made by other processes. It
        /// returns null when no VM has the GUID, which the delete assertions use. SingleOrDefault
        /// throws if two records share a GUID.
        /// </summary>
        public JObject VmState(string guid)
        {
            return JObject.Parse(File.ReadAllText(StatePath))["vms"].Cast<JObject>().SingleOrDefault(v => (string)v["guid"] == guid);
        }
    }

    /// <summary>
    /// Every class marked [Collection("HyperVHost")] receives the same fixture, created once before
    /// the first of them runs.
    /// </summary>
    [CollectionDefinition("HyperVHost")]
    public class HyperVHostCollection : ICollectionFixture<HyperVHostFixture>
    {
    }

    [Collection("HyperVHost")]
    public class HypervWrapperTests
    {
        private readonly HyperVHostFixture _host;
        /// <summary>
        /// xUnit builds a new test-class instance per test, so each test gets its own wrapper aimed
        /// at the loopback address.
        /// </summary>
        private readonly HypervWrapper _hv = new HypervWrapper("127.0.0.1");

        public HypervWrapperTests(HyperVHostFixture host)
        {
            _host = host;
        }

        [Fact]
        public void PowerRenameFindAndDelete()
        {
            // Power on, graceful shutdown, power on again, hard power off. Both stop paths must
            // leave the record "Off".
            _hv.PowerOn(HyperVHostFixture.Web, 60);
            Assert.Equal("Running", (string)_host.VmState(HyperVHostFixture.Web)["state"]);
            _hv.Shutdown(HyperVHostFixture.Web);
            Assert.Equal("Off", (string)_host.VmState(HyperVHostFixture.Web)["state"]);
            _hv.PowerOn(HyperVHostFixture.Web, 60);
            _hv.PowerOff(HyperVHostFixture.Web);
            Assert.Equal("Off", (string)_host.VmState(HyperVHostFixture.Web)["state"]);

            // Rename, then find by the new name, which returns the GUID. Delete removes the whole
            // record, so VmState returns null. The last two asserts pin the exact errors for
            // looking up or powering on a VM that no longer exists.
            _hv.RenameVM(HyperVHostFixture.Spare, "spare01_renamed");
            Assert.Equal(Guid.Parse(HyperVHostFixture.Spare), _hv.FindVMByName("spare01_renamed"));
            _hv.Delete(HyperVHostFixture.Spare);
            Assert.Null(_host.VmState(HyperVHostFixture.Spare));

            Assert.Equal("Virtual machine spare01_renamed not found.", Assert.Throws<Exception>(() => _hv.FindVMByName("spare01_renamed")).Message);
            Assert.Contains("unable to find a virtual machine with ID " + HyperVHostFixture.Spare, Assert.Throws<Exception>(() => _hv.PowerOn(HyperVHostFixture.Spare, 60)).Message);
        }

        [Fact]
        public void PowerOnPastItsTimeoutThrowsWithTheHint()
        {
            // The VM needs 30 s to start but only 2 s are allowed. The asserted message is the
            // timeout text followed directly by the heartbeat hint.
            var ex = Assert.Throws<Exception>(() => _hv.PowerOn(HyperVHostFixture.Slow, 2));
            Assert.Equal("runcmd_timeout: The operation has timeout after 2 seconds.PowerOn timeout. Check that VM is reporting Heartbeat as OK", ex.Message);
        }

        [Fact]
        public void SnapshotStorageNetworkCpuMemoryAndToolsDisk()
        {
            // Order matters here: the temp snapshot is taken while cpu is 2, so RevertSnapshot
            // further down must restore cpu 2 after the change to 4.
            _hv.CreateTempSnapshot(HyperVHostFixture.Db);
            _hv.ReconfigureNetwork(HyperVHostFixture.Db, "TestSwitch", "42");
            Assert.Equal("TestSwitch", (string)_host.VmState(HyperVHostFixture.Db)["switch_name"]);
            Assert.Equal("42", (string)_host.VmState(HyperVHostFixture.Db)["vlan"]);
            // Passing null for the VLAN removes the "vlan" key. Casting the missing token gives
            // null.
            _hv.ReconfigureNetwork(HyperVHostFixture.Db, "vSwitch0", null);
            Assert.Null((string)_host.VmState(HyperVHostFixture.Db)["vlan"]);
            Assert.Contains("Virtual switch NoSwitch not found", Assert.Throws<Exception>(() => _hv.ReconfigureNetwork(HyperVHostFixture.Db, "NoSwitch", null)).Message);

            _hv.ReconfigureCpuMemory(HyperVHostFixture.Db, 4, 8192);
            Assert.Equal(4, (int)_host.VmState(HyperVHostFixture.Db)["cpu"]);
            Assert.Equal(8192, (int)_host.VmState(HyperVHostFixture.Db)["memory_mb"]);

            _hv.RevertSnapshot(HyperVHostFixture.Db);
            Assert.Equal(2, (int)_host.VmState(HyperVHostFixture.Db)["cpu"]);
            // Web never gets a snapshot in these tests, so reverting it must fail.
            Assert.Contains("has no snapshot", Assert.Throws<Exception>(() => _hv.RevertSnapshot(HyperVHostFixture.Web)).Message);

            // The new path is the target folder, a fixed failover subfolder, then the VM GUID; for
            // example E:\failover\…\11111111-0000-4000-8000-000000000002.
            _hv.StorageMove(HyperVHostFixture.Db, @"E:\failover");
            Assert.Equal(@"E:\failover\Zenmerio_Failover\" + HyperVHostFixture.Db, (string)_host.VmState(HyperVHostFixture.Db)["storage_path"]);

            _hv.MountToolsDisk(HyperVHostFixture.Db);
            Assert.True((bool)_host.VmState(HyperVHostFixture.Db)["tools_disk"]);
        }

        [Fact]
        public void RunAppScriptLinuxAndWindowsForms()
        {
            // echo.sh writes its arguments into the file named by OUT, beside the script. Each
            // output file therefore shows exactly the argument list the wrapper built for the
            // guest.
            string dir = TestSupport.NewDir();
            string echo = Path.Combine(dir, "echo.sh");
            File.WriteAllText(echo, "echo \"$@\" > \"$(dirname \"$0\")/$OUT\"\n");

            // With the custom flag set, only parameter names are passed: the list ("alpha", null)
            // yields "alpha".
            _hv.RunAppScript(HyperVHostFixture.Web, false, true, "OUT=custom.out sh " + echo, 30, new List<HVParam> { new HVParam("alpha", null) }, "custom", "127.0.0.1");
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(dir, "custom.out")).Trim());

            // Standard scripts get "-name value" pairs: port 22 and host "db 01" yield "-port 22
            // -host db 01". Because echo joins its arguments with spaces, this cannot tell whether
            // "db 01" arrived as one argument or two.
            _hv.RunAppScript(HyperVHostFixture.Web, false, false, "OUT=standard.out sh " + echo, 30, new List<HVParam> { new HVParam("port", "22"), new HVParam("host", "db 01") }, "port_check", "127.0.0.1");
            Assert.Equal("-port 22 -host db 01", File.ReadAllText(Path.Combine(dir, "standard.out")).Trim());
            _hv.RunAppScript(HyperVHostFixture.Web, false, false, "OUT=bare.out sh " + echo, 30, new List<HVParam>(), "ping", "127.0.0.1");
            Assert.Equal("", File.ReadAllText(Path.Combine(dir, "bare.out")).Trim());

            // The Windows flag keeps the same "-name value" form: "-Service spooler".
            _hv.RunAppScript(HyperVHostFixture.Web, true, false, "OUT=windows.out sh " + echo, 30, new List<HVParam> { new HVParam("Service", "spooler") }, "service_check", "127.0.0.1");
            Assert.Equal("-Service spooler", File.ReadAllText(Path.Combine(dir, "windows.out")).Trim());

            // A failing script writes to stderr and exits 3. The exception message is that stderr
            // text without its trailing newline.
            var ex = Assert.Throws<Exception>(() => _hv.RunAppScript(HyperVHostFixture.Web, false, true, "echo service down >&2; exit 3", 30, new List<HVParam>(), "custom", "127.0.0.1"));
            Assert.Equal("service down", ex.Message);
        }

        [Fact]
        public void GetLastReplicaScriptVmPicksTheNewest()
        {
            // Among the three "_5_" names, the one with the latest stamp wins, and its stamp is
            // parsed into rp. The "_51_" VM is ignored although its stamp is later.
            dynamic vm = _hv.GetLastReplicaScriptVm("erp01", 5);
            Assert.Equal("22222222-0000-4000-8000-000000000002", (string)vm.vmguid);
            Assert.Equal(new DateTime(2026, 12, 10, 2, 30, 0), (DateTime)vm.rp);
        }

        [Fact]
        public void RunElkcollectHandsTheFileToTheCollector()
        {
            // A GUID in the file name keeps the log search below from matching a line left by an
            // earlier run.
            string name = "rdr_elk_" + Guid.NewGuid().ToString("N") + ".json";
            Helper.Run_Elkcollect(name, "{\"job\":\"nightly\"}", "rdr_job_finished");
            Assert.Equal("{\"job\":\"nightly\"}", File.ReadAllText("/tmp/" + name));

            string log = "/usr/bp/bin/elk/elkcollect.log";
            // The collector writes its log asynchronously. This polls up to 100 × 200 ms = 20 s
            // for a line naming this file, then lets the assertion report the outcome.
            for (int i = 0; i < 100 && !(File.Exists(log) && File.ReadAllText(log).Contains(name)); i++)
                Thread.Sleep(200);
            string text = File.ReadAllText(log);
            // The expected log entry is a trigger/file line followed by the file's contents on the
            // next line.
            Assert.Contains("trigger=rdr_job_finished file=/tmp/" + name + Environment.NewLine + "{\"job\":\"nightly\"}", text);
        }
    }
}
