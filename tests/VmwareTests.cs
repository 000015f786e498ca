/*
 * Tests VimWrapper against the vCenter that VCenter.Load registers for one address. The fixture
 * serialises an inventory of a host, networks, a distributed switch, datastores and VMs to JSON,
 * loads it, and logs a VimWrapper in. Tests act through the wrapper, then read the VmState objects
 * from VCenter.For(address) to check results. Some tests also write to those objects to set up a
 * case. VimWrapperTests share one loopback fixture and run one after another. VimPowerOnTests
 * builds a separate inventory under "localhost" so its slow power-ons are not tied to that
 * collection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Newtonsoft.Json;
using VMware.Vim;
using Xunit;
using zenmerio.rdr.vmware;

namespace zenmerio.rdr.tests
{
    /// <summary>
    /// Hands the vSphere stand-in an inventory for one address and connects a VimWrapper to it.
    /// </summary>
    public class VCenterFixture
    {
        /// <summary>
        /// Credentials the inventory accepts. Any other password makes the VimWrapper constructor
        /// throw.
        /// </summary>
        public const string User = "administrator@vsphere.local";
        public const string Password = "vc-pass";

        public VCenterFixture(string address)
        {
            TestSupport.EnsureLogger();
            Address = address;
            GuestDir = TestSupport.NewDir();
            string host = Dns.GetHostName();
            // Host esx01 sees network-20, network-21 and the port group, but not network-22; that
            // gap produces the "has no network" error. Datastore ds3 is marked inaccessible for
            // the failing storage vMotion.
            var inventory = new
            {
                user = User,
                password = Password,
                version = "6.7.0",
                settings = new { VirtualCenter_FQDN = "vcenter.rdr.test" },
                hosts = new[] { new { moref = "host-10", name = "esx01", networks = new[] { "network-20", "network-21", "dvportgroup-30" } } },
                networks = new[] { new { moref = "network-20", name = "VM Network" }, new { moref = "network-21", name = "Isolated" }, new { moref = "network-22", name = "Lab" } },
                dvSwitches = new[] { new { moref = "dvs-40", name = "DSwitch", uuid = "50 2a 9f 11" } },
                portgroups = new[] { new { moref = "dvportgroup-30", name = "DPortGroup", dvSwitch = "dvs-40" } },
                datastores = new object[] { new { moref = "datastore-50", name = "ds1" }, new { moref = "datastore-51", name = "ds2" }, new { moref = "datastore-52", name = "ds3", accessible = false } },
                vms = new[]
                {
                    Vm("vm-101", "web01", "poweredOff"), Vm("vm-102", "db01", "poweredOn"), Vm("vm-103", "app01", "poweredOff"),
                    Vm("vm-104", "old01", "poweredOff"), Vm("vm-105", "lnx01", "poweredOn"),
                    Vm("vm-201", host + "_5_20261201_020000.", "poweredOff"), Vm("vm-202", host + "_5_20261210_023000.", "poweredOff"),
                    Vm("vm-203", host + "_51_20261211_010000.", "poweredOff")
                }
            };
            string file = Path.Combine(TestSupport.NewDir(), "inventory.json");
            // A C# identifier cannot contain a dot, so the key is written with an underscore and
            // rewritten in the JSON text.
            File.WriteAllText(file, JsonConvert.SerializeObject(inventory).Replace("VirtualCenter_FQDN", "VirtualCenter.FQDN"));
            // The inventory is registered under this address. The VimWrapper constructor logs in
            // immediately, so a wrong password surfaces here.
            VCenter.Load(address, file);
            Vim = new VimWrapper(address, User, Password);
        }

        public string Address { get; }
        public string GuestDir { get; }
        public VimWrapper Vim { get; }

        /// <summary>
        /// Both UUIDs are a prefix plus the moref: vm-101 gives "4211vm-101" and "5011vm-101",
        /// which FindVms looks up. The MAC takes characters 3–4 of the moref: "vm-101".Substring(3,
        /// 2) = "10", so the MAC is 00:50:56:00:10:01. guestDir sends guest-side files into this
        /// fixture's folder.
        /// </summary>
        private object Vm(string moref, string name, string power)
        {
            return new
            {
                moref,
                name,
                uuid = "4211" + moref,
                instanceUuid = "5011" + moref,
                guestFullName = "Ubuntu Linux (64-bit)",
                host = "host-10",
                datastore = "datastore-50",
                powerState = power,
                numCpu = 2,
                memoryMB = 2048,
                guestHostName = name + ".lab",
                guestUser = "root",
                guestPassword = "guest-pass",
                guestDir = GuestDir,
                nics = new[] { new { key = 4000, label = "Network adapter 1", mac = "00:50:56:00:" + moref.Substring(3, 2) + ":01", network = "network-20" } }
            };
        }

        /// <summary>
        /// Returns the object the registered vCenter holds, so later changes show through a kept
        /// reference and writes affect what the wrapper sees. Returns null once the VM is deleted.
        /// </summary>
        internal VmState State(string moref)
        {
            return VCenter.For(Address).State.Vms.SingleOrDefault(v => v.Moref == moref);
        }
    }

    /// <summary>
    /// xUnit needs a parameterless constructor for a collection fixture, so this fixes the address
    /// to loopback.
    /// </summary>
    public class LoopbackVCenter : VCenterFixture
    {
        public LoopbackVCenter() : base("127.0.0.1")
        {
        }
    }

    [CollectionDefinition("VCenter")]
    public class VCenterCollection : ICollectionFixture<LoopbackVCenter>
    {
    }

    [Collection("VCenter")]
    public class VimWrapperTests
    {
        private readonly LoopbackVCenter _vc;

        public VimWrapperTests(LoopbackVCenter vc)
        {
            _vc = vc;
        }

        [Fact]
        public void LoginRefusesAWrongPassword()
        {
            var ex = Assert.Throws<Exception>(() => new VimWrapper("127.0.0.1", VCenterFixture.User, "wrong"));
            // The message names the address with port 443 and the user.
            Assert.Equal("Login to vCenter 127.0.0.1:443 as administrator@vsphere.local failed.", ex.Message);
        }

        [Fact]
        public void FindVms()
        {
            Assert.Equal("vm-101", _vc.Vim.GetVmMorefByGuidId("web01", "4211vm-101"));
            Assert.Equal("vm-102", _vc.Vim.GetVmMorefByInstanceUuid("db01", "5011vm-102"));
            Assert.Equal("vm-103", _vc.Vim.FindVMByName("app01"));
            // Name lookup and UUID lookup both fail with the same message for an unknown VM.
            Assert.Equal("VM ghost not found.", Assert.Throws<Exception>(() => _vc.Vim.FindVMByName("ghost")).Message);
            Assert.Equal("VM ghost not found.", Assert.Throws<Exception>(() => _vc.Vim.GetVmMorefByGuidId("ghost", "0000")).Message);
        }

        [Fact]
        public void PowerOffShutdownAndDelete()
        {
            // The temp snapshot is taken first. The test then expects PowerOff to bring back its
            // values: cpu set to 8 afterwards returns to 2.
            _vc.Vim.CreateTempSnapshot("vm-102", "db01");
            _vc.Vim.Shutdown("vm-102", "db01");
            Assert.Equal(VirtualMachinePowerState.poweredOff, _vc.State("vm-102").PowerState);

            _vc.State("vm-102").PowerState = VirtualMachinePowerState.poweredOn;
            _vc.State("vm-102").NumCpu = 8;
            _vc.Vim.PowerOff("vm-102", "db01");
            Assert.Equal(VirtualMachinePowerState.poweredOff, _vc.State("vm-102").PowerState);
            Assert.Equal(2, _vc.State("vm-102").NumCpu);

            // vm-104 has no temp snapshot. After deletion its state is gone, and a second Delete
            // fails.
            _vc.State("vm-104").PowerState = VirtualMachinePowerState.poweredOn;
            _vc.Vim.PowerOff("vm-104", "old01");
            Assert.Equal(VirtualMachinePowerState.poweredOff, _vc.State("vm-104").PowerState);
            _vc.Vim.Delete("vm-104", "old01");
            Assert.Null(_vc.State("vm-104"));
            Assert.Equal("VM old01 not found.", Assert.Throws<Exception>(() => _vc.Vim.Delete("vm-104", "old01")).Message);
        }

        [Fact]
        public void GetLastReplicaScriptVmPicksTheNewest()
        {
            // Same rule as on Hyper-V: the latest "_5_" stamp wins, here for names that end in a
            // dot. The "_51_" VM is ignored.
            dynamic vm = _vc.Vim.GetLastReplicaScriptVm("erp01", 5);
            Assert.Equal("vm-202", (string)vm.moref);
            Assert.Equal(new DateTime(2026, 12, 10, 2, 30, 0), (DateTime)vm.rp);
        }

        [Fact]
        public void ReconfigureResourcesMovesTheNicAndSetsCpuAndMemory()
        {
            // The NIC is chosen by MAC, with the label "none". Memory 4096 and cpu 4 are applied,
            // and uuid.action is set to "Keep".
            _vc.Vim.ReconfigureResources("vm-101", "web01", "network-21", "Isolated", "00:50:56:00:10:01", "none", 4096, 4);
            VmState web = _vc.State("vm-101");
            Assert.Equal("network-21", web.Nics.Single().Network);
            Assert.Equal(4, web.NumCpu);
            Assert.Equal(4096, web.MemoryMB);
            Assert.Equal("Keep", web.ExtraConfig["uuid.action"]);

            // This time the MAC is "none" and the label is matched regardless of case ("NETWORK
            // ADAPTER 1"). Zero memory and cpu leave the earlier values, so cpu stays 4.
            _vc.Vim.ReconfigureResources("vm-101", "web01", "dvportgroup-30", "DPortGroup", "none", "NETWORK ADAPTER 1", 0, 0);
            Assert.Equal("dvportgroup-30", _vc.State("vm-101").Nics.Single().Network);
            Assert.Equal(4, _vc.State("vm-101").NumCpu);

            // A network that exists but that esx01 cannot see fails with a host error. An unknown
            // network fails with a not-found error.
            var ex = Assert.Throws<Exception>(() => _vc.Vim.ReconfigureResources("vm-101", "web01", "network-22", "Lab", "none", "*", 0, 0));
            Assert.Equal("Host esx01 has no network Lab - network-22.", ex.Message);
            Assert.Equal("Network Nowhere not found.", Assert.Throws<Exception>(() => _vc.Vim.ReconfigureResources("vm-101", "web01", "network-99", "Nowhere", "none", "*", 0, 0)).Message);
        }

        [Fact]
        public void ExtraConfigRenameAndStorageVmotion()
        {
            // The extra-config key is written as given and read back from the VM's ExtraConfig.
            _vc.Vim.SetVMExtraConfigValue("vm-103", "app01", "guestinfo.rdr", "on");
            Assert.Equal("on", _vc.State("vm-103").ExtraConfig["guestinfo.rdr"]);

            _vc.Vim.RenameVM("vm-103", "app01_rdr");
            Assert.Equal("vm-103", _vc.Vim.FindVMByName("app01_rdr"));

            // The move lands on datastore-51. The inaccessible ds3 and the unknown ds9 each fail
            // with the exact messages shown.
            _vc.Vim.StorageVmotion("vm-103", "app01_rdr", "datastore-51", "ds2");
            Assert.Equal("datastore-51", _vc.State("vm-103").Datastore);
            Assert.Equal("Storage vMotion of VM app01_rdr failed: The datastore 'ds3' is not accessible.", Assert.Throws<Exception>(() => _vc.Vim.StorageVmotion("vm-103", "app01_rdr", "datastore-52", "ds3")).Message);
            Assert.Equal("Datastore ds9 not found.", Assert.Throws<Exception>(() => _vc.Vim.StorageVmotion("vm-103", "app01_rdr", "datastore-59", "ds9")).Message);
        }

        [Fact]
        public void SnapshotRetentionRevertAndBackToWinPE()
        {
            // Builds a snapshot description from a backup_date and a job. The last
            // CreateVMSnapshot argument is how many to keep. For the dates 01, 02, 03, 03 with
            // keep 2, the result is 02 and 03, so a second snapshot of the same date replaces the
            // first rather than pushing out 02.
            Func<string, string> day = d => "\"backup_date\":\"" + d + "\",\"job\":\"nightly\"";
            _vc.Vim.CreateVMSnapshot("vm-201", "rp", day("2026-12-01"), 2);
            _vc.Vim.CreateVMSnapshot("vm-201", "rp", day("2026-12-02"), 2);
            _vc.Vim.CreateVMSnapshot("vm-201", "rp", day("2026-12-03"), 2);
            _vc.Vim.CreateVMSnapshot("vm-201", "rp", day("2026-12-03"), 2);
            VmState vm = _vc.State("vm-201");
            var kept = Flatten(vm.Snapshots).ToList();
            Assert.Equal(2, kept.Count);
            Assert.Equal(new[] { day("2026-12-02"), day("2026-12-03") }, kept.OrderBy(s => s.CreateTime).Select(s => s.Description));

            // Revert to the oldest kept snapshot: cpu changed to 6 returns to 2, and
            // CurrentSnapshot points at it. Reverting another VM to this snapshot, or using an
            // unknown id, fails.
            string first = kept.OrderBy(s => s.CreateTime).First().Moref;
            vm.NumCpu = 6;
            _vc.Vim.RevertToSnapshot("vm-201", "rp", first);
            Assert.Equal(2, vm.NumCpu);
            Assert.Equal(first, vm.CurrentSnapshot);
            Assert.Equal("The snapshot does not belong to VM " + _vc.State("vm-203").Name + ".", Assert.Throws<Exception>(() => _vc.Vim.RevertToSnapshot("vm-203", "other", first)).Message);
            Assert.Equal("Snapshot snapshot-999 of VM rp not found.", Assert.Throws<Exception>(() => _vc.Vim.RevertToSnapshot("vm-201", "rp", "snapshot-999")).Message);

            // The temp snapshot records 2048 MB before memory is raised. BackToWinPE restores 2048
            // and leaves no snapshots at all.
            _vc.Vim.CreateTempSnapshot("vm-202", "winpe");
            VmState winpe = _vc.State("vm-202");
            winpe.MemoryMB = 16384;
            _vc.Vim.CreateVMSnapshot("vm-202", "winpe", day("2026-12-05"), 3);
            _vc.Vim.BackToWinPE("vm-202", "winpe");
            Assert.Equal(2048, winpe.MemoryMB);
            Assert.Empty(winpe.Snapshots);

            // With keep 3, the temp snapshot and the two snapshots without a backup_date all
            // remain.
            _vc.Vim.CreateTempSnapshot("vm-203", "undated");
            _vc.Vim.CreateVMSnapshot("vm-203", "undated", "\"job\":\"an administrator's own snapshot\"", 3);
            _vc.Vim.CreateVMSnapshot("vm-203", "undated", "\"job\":\"nightly without a date\"", 3);
            Assert.Equal(3, Flatten(_vc.State("vm-203").Snapshots).Count());

            // A call while vCenter cannot be reached drops the session; the temp snapshot connects again.
            VCenter.SetRunning(_vc.Address, false);
            Assert.Throws<WebException>(() => _vc.Vim.FindVMByName("rp"));
            VCenter.SetRunning(_vc.Address, true);
            _vc.Vim.CreateTempSnapshot("vm-201", "rp");
            // Reconnecting is checked by the temp snapshot's name appearing in vm-201's tree.
            Assert.Contains(Flatten(vm.Snapshots), s => s.Name == "Zenmerio_Rdr_temp");
        }

        /// <summary>
        /// Walks the snapshot tree depth-first, each node before its children, so nested snapshots
        /// count.
        /// </summary>
        private static IEnumerable<SnapshotState> Flatten(IEnumerable<SnapshotState> tree)
        {
            return tree.SelectMany(s => new[] { s }.Concat(Flatten(s.Children)));
        }

        [Fact]
        public void RunAppScriptOnALinuxGuest()
        {
            // Scripts live in a tools folder and run in the guest with the given argument. Their
            // output files land in GuestDir and are found by suffix pattern.
            string tools = TestSupport.NewDir();
            File.WriteAllText(Path.Combine(tools, "check.sh"), "#!/bin/sh\necho \"checked $1 as $(id -un)\" > \"$0.out\"\n");
            File.WriteAllText(Path.Combine(tools, "fail.sh"), "#!/bin/sh\necho \"service $1 is down\" > \"$0.out\"\nexit 4\n");

            _vc.Vim.RunAppScript("vm-105", "lnx01", "root", "guest-pass", false, 60, "check.sh", "sshd", tools);
            string output = File.ReadAllText(Directory.GetFiles(_vc.GuestDir, "*check.sh.out").Single());
            Assert.StartsWith("checked sshd", output);

            // Exit code 4 is reported with the script's output, trailing newline included.
            var ex = Assert.Throws<Exception>(() => _vc.Vim.RunAppScript("vm-105", "lnx01", "root", "guest-pass", false, 60, "fail.sh", "httpd", tools));
            Assert.Equal("ERROR: Exitcode (4) message (service httpd is down\n)", ex.Message);

            // The test expects a zip in apptests/tools under the working directory to be available
            // beside the script in the guest. The file is removed after the run.
            string zips = Directory.CreateDirectory(Path.Combine(Environment.CurrentDirectory, "apptests", "tools")).FullName;
            File.WriteAllText(Path.Combine(zips, "unpack.zip"), "archive bytes");
            File.WriteAllText(Path.Combine(tools, "unpack.sh"), "#!/bin/sh\ncat \"$(dirname \"$0\")/unpack.zip\" > \"$0.out\"\n");
            _vc.Vim.RunAppScript("vm-105", "lnx01", "root", "guest-pass", false, 60, "unpack.sh", "", tools);
            File.Delete(Path.Combine(zips, "unpack.zip"));
            Assert.Equal("archive bytes", File.ReadAllText(Directory.GetFiles(_vc.GuestDir, "*unpack.sh.out").Single()));
        }

        [Fact]
        public void GetVmConsoleCarriesFqdnTicketAndThumbprint()
        {
            string dir = TestSupport.NewDir();
            string cert = Path.Combine(dir, "cert.pem"), key = Path.Combine(dir, "key.pem"), der = Path.Combine(dir, "cert.der");
            // The certificate's CN matches the inventory's VirtualCenter.FQDN, which the console
            // URL carries as host.
            TestSupport.Run("openssl", $"req -x509 -newkey rsa:2048 -nodes -keyout {key} -out {cert} -days 1 -subj /CN=vcenter.rdr.test");
            TestSupport.Run("openssl", $"x509 -in {cert} -outform der -out {der}");
            // Thumbprint is 40 hex characters (a SHA-1 hash), split into 20 pairs joined by
            // colons, for example "AB:CD:…".
            string thumbprint = string.Join(":", Enumerable.Range(0, 20).Select(i => new X509Certificate2(der).Thumbprint.Substring(i * 2, 2)));

            // openssl serves the certificate on port 443, where GetVmConsole reads its thumbprint.
            // Redirecting stdin keeps s_server off the test runner's console.
            using (Process server = Process.Start(new ProcessStartInfo("openssl", $"s_server -accept 127.0.0.1:443 -cert {cert} -key {key} -www -quiet") { UseShellExecute = false, RedirectStandardInput = true }))
            {
                try
                {
                    WaitForPort(443);
                    // Makes every TLS certificate check in this process pass, so the self-signed
                    // certificate is accepted. It stays set after this test.
                    ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
                    string url = _vc.Vim.GetVmConsole("vm-101", "web01");

                    // The URL is expected on port 9443 with vmId, vmName, the FQDN as host and a
                    // session ticket, with the thumbprint last.
                    Assert.StartsWith("https://127.0.0.1:9443/vsphere-client/webconsole.html?vmId=vm-101&vmName=web01&host=vcenter.rdr.test&sessionTicket=cst-VCT-", url);
                    Assert.EndsWith("&thumbprint=" + thumbprint, url);
                }
                finally
                {
                    // Killing in finally frees port 443 even when an assertion fails.
                    server.Kill();
                }
            }
        }

        /// <summary>
        /// Tries up to 100 connects 100 ms apart, about 10 s, and returns on the first that
        /// succeeds.
        /// </summary>
        private static void WaitForPort(int port)
        {
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (var client = new TcpClient("127.0.0.1", port))
                        return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }

    /// <summary>
    /// Each PowerOn waits 40 s by design, so it has its own vCenter and runs beside the other tests.
    /// </summary>
    public class VimPowerOnTests
    {
        [Fact]
        public void PowerOnStartsTheGuestAndItsTools()
        {
            // A second inventory under "localhost" gets its own VM states, so this test changes
            // nothing the loopback collection uses.
            var vc = new VCenterFixture("localhost");
            // The true flag mounts the tools installer. PowerOn also sets uuid.action to "Keep",
            // and powering on a running VM fails with the current-state message.
            vc.Vim.PowerOn("vm-103", "app01", true, 120);
            VmState vm = vc.State("vm-103");
            Assert.Equal(VirtualMachinePowerState.poweredOn, vm.PowerState);
            Assert.True(vm.ToolsInstallerMounted);
            Assert.Equal("Keep", vm.ExtraConfig["uuid.action"]);
            Assert.Equal("The attempted operation cannot be performed in the current state (Powered on).", Assert.Throws<Exception>(() => vc.Vim.PowerOn("vm-103", "app01", false, 120)).Message);

            // Without a guest host name, the 5-second PowerOn fails with code 102.
            vc.State("vm-101").GuestHostName = null;
            Assert.Equal("ERROR: Timeout exceeded, code: 102", Assert.Throws<Exception>(() => vc.Vim.PowerOn("vm-101", "web01", false, 5)).Message);
        }
    }
}
