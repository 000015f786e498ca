/*
 * Wraps one vSphere connection through the VMware.Vim client so callers can find virtual machines,
 * change their power state, reconfigure, relocate and snapshot them, run scripts inside the guest
 * and build a web console URL. Every public method, and the constructor, first calls
 * CheckConnection. That call reuses the shared VimClient while a Datacenter query still answers,
 * and otherwise connects and logs in again. Object lookups go through FindObjectById and
 * FindEntityViews, which serialize client calls on one static lock. A guest script run flows from
 * VMGuestAuth to GetGuestProgram (upload), then StartProcessInGuest (poll for the exit code), then
 * ReadOutputFileScript (download the .out file).
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Dynamic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web.Services.Protocols;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using VMware.Vim;
using zenmerio.rdr.common;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;

namespace zenmerio.rdr.vmware 
{
    /// <summary>
    /// One instance serves one vCenter or host address and holds one client, which is replaced
    /// whenever a connection probe or a SOAP call fails.
    /// </summary>
    public class VimWrapper 
    {
        #region [Constants]
        private const ushort _port = 443;
        /// <summary>
        /// Absolute path inside a Windows guest; on Windows guests the uploaded script is run
        /// through this executable, not started directly.
        /// </summary>
        private const string POWERSHELL_PATH = @"C:\windows\System32\WindowsPowerShell\v1.0\powershell.exe";
        /// <summary>
        /// -EncodedCommand takes base64 of UTF-16LE text, which is why GetGuestProgram encodes with
        /// Encoding.Unicode.
        /// </summary>
        private const string POWERSHELL_PARAMS = "-ExecutionPolicy ByPass -EncodedCommand";
        /// <summary>
        /// Milliseconds: the pause after a power-on task finishes and the delay between
        /// RetryExecution attempts.
        /// </summary>
        private const int TIME_AMONG_RETRIES = 10000;
        /// <summary>
        /// Name of the snapshot that CreateTempSnapshot takes and BackToWinPE reverts to and then
        /// deletes.
        /// </summary>
        private const string SNAPSHOTTEMPNAME = "Zenmerio_Rdr_temp";
        /// <summary>
        /// Name given to every snapshot made by CreateVMSnapshot; both fixed names count toward its
        /// retention limit.
        /// </summary>
        private const string SNAPSHOTFINALNAME = "Zenmerio_Rdr";
        #endregion

        #region [Attributes]
        // Security object to block the service call for multiples threads at the same time
        private static readonly object lockObject = new Object();

        // Data needed with the WMware
        private readonly string _ip;
        /// <summary>
        /// The credentials are kept so that ConnectionWrapper can log in again each time it has to
        /// build a new client.
        /// </summary>
        private readonly string _username;
        private readonly string _password;

        // Links the code with the hypervisor
        VimClient vimClient;
        #endregion

        /// <summary>
        /// Connects and logs in right away, so a bad address or bad credentials make the
        /// constructor throw; after a failure the client field is left null.
        /// </summary>
        public VimWrapper(string ip, string username, string password) 
        {
            this._ip = ip;
            this._username = username;
            this._password = password;

            CheckConnection();
        }

        #region [API Methods]

        /// <summary>
        /// Looks for a VM whose config.uuid matches vmId and returns the MoRef value of the first
        /// match; vmName is used only in the not-found message. Both a null result and an empty one
        /// throw.
        /// </summary>
        public string GetVmMorefByGuidId(string vmName, string vmId) 
        {
            CheckConnection();

            NameValueCollection filter = new NameValueCollection();
            filter.Add("config.uuid", vmId);

            // Only the name property is loaded, because only the MoRef of the result is read.
            IEnumerable<EntityViewBase> vms = FindEntityViews(typeof(VirtualMachine), null, filter, new string[] { "name" });
            if(vms == null) {
                throw new Exception(string.Format(Resources.Messages.exceptionVMNotFound, vmName));
            }

            VirtualMachine vm = vms.Cast<VirtualMachine>().FirstOrDefault();
            if(vm == null) {
                throw new Exception(string.Format(Resources.Messages.exceptionVMNotFound, vmName));
            }

            return vm.MoRef.Value;
        }

        /// <summary>
        /// Same as GetVmMorefByGuidId but matches config.instanceuuid, so the two methods search
        /// different UUID fields of the same VM.
        /// </summary>
        public string GetVmMorefByInstanceUuid(string vmName, string vmId) 
        {
            CheckConnection();

            NameValueCollection filter = new NameValueCollection();
            filter.Add("config.instanceuuid", vmId);

            IEnumerable<EntityViewBase> vms = FindEntityViews(typeof(VirtualMachine), null, filter, new string[] { "name" });
            if (vms == null) {
                throw new Exception(string.Format(Resources.Messages.exceptionVMNotFound, vmName));
            }

            VirtualMachine vm = vms.Cast<VirtualMachine>().FirstOrDefault();
            if (vm == null) {
                throw new Exception(string.Format(Resources.Messages.exceptionVMNotFound, vmName));
            }

            return vm.MoRef.Value;
        }

        /// <summary>
        /// Powers on a VM and blocks until the guest reports a host name with tools running, or
        /// until timeoutsec seconds pass, then checks the tools status. The fixed sleeps add about
        /// 40 seconds before that wait begins.
        /// </summary>
        public void PowerOn(string vmMoref, string vmName, bool mountTools, int timeoutsec) 
        {
            bool fullCheckGuest = false;

            CheckConnection();

            VirtualMachine vm = FindObjectById<VirtualMachine>(vmMoref);
            if(vm == null) {
                throw new Exception(string.Format(Resources.Messages.exceptionVMNotFound, vmName));
            }

            // The key is compared exactly and the value without regard to case, so the VM is
            // reconfigured only when no entry with the value keep is present yet. Note that
            // vm.Config is not reloaded after this ReconfigVM.
            if (!vm.Config.ExtraConfig.Any(o => o.Key.Equals("uuid.action") && o.Value.ToString().ToLower().Equals("keep"))) {
                
                OptionValue keepConfig = new OptionValue {
                    Key = "uuid.action",
                    Value = "Keep"
                };

                VirtualMachineConfigSpec vmConfig = new VirtualMachineConfigSpec();
                vmConfig.ExtraConfig = new OptionValue[] { keepConfig };

                vm.ReconfigVM(vmConfig);
            }

            // A VM whose ManagedBy is set is refused, but only after the uuid.action
            // reconfiguration above has already been applied.
            if(vm.Config.ManagedBy != null) {
                throw new Exception(Resources.Messages.exceptionVMCannotPowerOnVapp);
            }

            // Passing null as the host lets the server choose where the VM runs.
            ManagedObjectReference taskMoRef = vm.PowerOnVM_Task(null);

            // The task view is read once: a task that has already failed throws its localized
            // message, and any other task is waited on until it finishes.
            VMware.Vim.Task task = FindObjectById<VMware.Vim.Task>(taskMoRef.Value);
            if (task.Info.State == TaskInfoState.error) {
                throw new Exception(task.Info.Error.LocalizedMessage);
            }

            task.Client.WaitForTask(task.MoRef);

            Thread.Sleep(TIME_AMONG_RETRIES);

            if(mountTools) {
                // Gives the VM 60 seconds to report poweredOn before the tools installer is
                // mounted; if it never does, nothing is mounted and no error is raised.
                MountToolsInstaller(vm, 60);
            }

            // Wait for answer the question
            Thread.Sleep(30000);
            // Each pass reloads the view. While a pending question whose text contains
            // msg.uuid.altered remains, it is answered with the key of its third choice and
            // checked again. No question, or any other question, ends the loop.
            while (true) {
                vm.UpdateViewData();
                if (vm.Runtime.Question != null && vm.Runtime.Question.Text.Contains("msg.uuid.altered")) {
                    vm.AnswerVM(vm.Runtime.Question.Id, vm.Runtime.Question.Choice.ChoiceInfo[2].Key);
                } else {
                    break;
                }
            }

            // Check if the VM must wait for complete start
            HostSystem vmHost = FindObjectById<HostSystem>(vm.Runtime.Host.Value, new string[] { "config.product" });
            // fullCheckGuest is false on every path, so the wait only needs a guest host name and
            // running tools, not guest network data.
            if (vmHost != null && vmHost.Config.Product.Version.StartsWith("4")) {
                fullCheckGuest = false;
            }
            // timeoutsec is measured from this point; the earlier fixed sleeps are not counted
            // against it.
            WaitForVirtualMachinePowerOn(vm, timeoutsec, fullCheckGuest);
            
            // Runs after the wait and throws if the VM is not powered on or its tools are reported
            // as not installed or not running.
            CheckVMTools(vm);

            Logger.Information($"  [{vmName}] VMware Tools heartbeat OK");
        }

        /// <summary>
        /// Uses the summary power state, so a VM that is already off returns at once without any
        /// call.
        /// </summary>
        public void PowerOff(string vmMoref, string vmName) 
        {
            CheckConnection();

            VirtualMachine vm = FindObjectById<VirtualMachine>(vmMoref);
            if(vm == null) {
                throw new Exception(string.Format(Resources.Messages.exceptionVMNotFound, vmName));
            }

            if(vm.Summary.Runtime.PowerState == VirtualMachinePowerState.poweredOff) {
                return;
            }

            // Feature: 10496 - [Linux-Win*]Restore & ISOer replicas: Power Off
            if(VMHasNoSharedDisk(vm) && vm.Snapshot != null) {
                // When every SCSI controller is unshared and the VM has at least one snapshot, the
                // VM reverts to its current snapshot instead of being powered off. Changes since
                // that snapshot are discarded, and the resulting power state is the one the
                // snapshot holds.
                vm.RevertToCurrentSnapshot(null, false);
                return;
            }

            // Hard power off, used when there is no snapshot or when some SCSI bus is shared.
            vm.PowerOffVM();
        }

        /// <summary>
        /// Asks the guest OS to shut down and blocks until vSphere reports poweredOff. The poll
        /// runs every 2 seconds with no timeout, so a guest that never shuts down keeps this call
        /// waiting.
        /// </summary>
        public void Shutdown(string vmMoref, string vmName) 
        {
            CheckConnection();

            VirtualMachine vm = FindObjectById<VirtualMachine>(vmMoref);
            if (vm == null) { 
                throw new Exception(string.Format(Resources.Messages.exceptionVMNotFound, vmName));
            }

            if(vm.Runtime.PowerState != VirtualMachinePowerState.poweredOff) {

                // The first check above uses the view as loaded, and the loop reloads the view
                // before each later check.
                vm.ShutdownGuest();
                while (vm.Runtime.PowerState != VirtualMachinePowerState.poweredOff) {
                    vm.UpdateViewData();
                    Thread.Sleep(2000);
                }
            }
        }

        /// <summary>
        /// Destroys the VM whatever its power state; vmName is used only in the not-found message.
        /// </summary>
        public void Delete(string vmMoref, string vmName) 
        {
            CheckConnection();

            VirtualMachine vm = FindObjectById<VirtualMachine>(vmMoref);
            if (vm == null) {
                throw new Exception(string.Format(Resources.Messages.exceptionVMNotFound, vmName));
            }

            vm.Destroy();
        }

        /// <summary>
        /// Finds the VM whose name starts with this machine's host name, an underscore, instance_id
        /// and another underscore, and returns a dynamic object with moref and rp (restore point)
        /// taken from the newest match.
        /// </summary>
        public object GetLastReplicaScriptVm(string name, int instance_id) 
        {
            CheckConnection();

            var hostName = System.Net.Dns.GetHostName();
            if (System.Environment.OSVersion.Platform != System.PlatformID.Unix) {
                // WCF testing only
                hostName = "testhost.example";
            }

            NameValueCollection filter = new NameValueCollection();
            // The leading ^ anchors the match at the start of the VM name, so for instance 7 only
            // names beginning with the host name followed by _7_ match, and _70_ does not.
            filter.Add("name", string.Format("^{0}_{1}_", hostName, instance_id));

            IEnumerable<EntityViewBase> vms = FindEntityViews(typeof(VirtualMachine), null, filter, new string[] { "name" });
            if (vms == null) {
                throw new Exception(string.Format(Resources.Messages.exceptionVMNotFound, name));
            }

            // Names are sorted descending as strings; because the timestamp in the name is written
            // most significant field first, the last restore point sorts first.
            VirtualMachine vm = vms.Cast<VirtualMachine>()
                                    .OrderByDescending(x => x.Name)
                                    .FirstOrDefault();
            if (vm == null) {
                throw new Exception(string.Format(Resources.Messages.exceptionVMNotFound, name));
            }

            // The inner LastIndexOf finds the underscore before the time and the outer one finds
            // the underscore before the date, so the name must end in underscore, 8 date digits,
            // underscore, 6 time digits and a dot. Any other tail makes ParseExact throw.
            DateTime restorePoint = DateTime.ParseExact(vm.Name.Substring(vm.Name.Substring(0, vm.Name.LastIndexOf('_')).LastIndexOf('_')), "_yyyyMMdd_HHmmss.", null);
            dynamic response = new ExpandoObject();
            response.moref = vm.MoRef.Value;
            response.rp = restorePoint;

            return response;
        }

        /// <summary>
        /// Moves matching NICs to one network and changes CPU and memory in a single ReconfigVM
        /// call. A NIC matches when its MAC equals nicMacAddress, when its label equals nicLabel
        /// ignoring case, or when nicLabel is "*". A value of 0 or less for MemoryMB or NumCpu
        /// leaves that setting unchanged.
        /// </summary>
        public void ReconfigureResources(string vmMoref, string vmName, string netMoref, string netName, string nicMacAddress, string nicLabel, int MemoryMB, int NumCpu) 
        {
            CheckConnection();

            VirtualMachine vm = FindObjectById<VirtualMachine>(vmMoref);
            if(vm == null) {
                throw new Exception(string.Format(Resources.Messages.exceptionVMNotFound, vmName));
            }

            // Loads the host's network list so that VirtualNetworkSelector can refuse a network
            // the host cannot reach.
            HostSystem host = FindObjectById<HostSystem>(vm.Runtime.Host.Value, new string[] { "name", "parent", "network" });
            if(host == null) {
                throw new Exception(string.Format(Resources.Messages.exceptionHostNotFound, vm.Runtime.Host.Value));
            }

            // Modify nic view networks
            VirtualMachineConfigInfo vmConfigInfo = vm.Config;
            // When the VM has a current snapshot whose config can be read, the NIC devices are
            // taken from that snapshot's config and not from the live config.
            if(vm.Snapshot != null && vm.Snapshot.CurrentSnapshot != null) {
                VirtualMachineSnapshot currentSnapshot = FindObjectById<VirtualMachineSnapshot>(vm.Snapshot.CurrentSnapshot.Value);
                if(currentSnapshot != null && currentSnapshot.Config != null) {
                    vmConfigInfo = currentSnapshot.Config;
                }
            }
            
            List<VirtualDeviceConfigSpec> speclist = new List<VirtualDeviceConfigSpec>();
            // Only devices backed by a standard network or a distributed port group are edited;
            // other devices are never added to the change list.
            foreach(VirtualDevice device in vmConfigInfo.Hardware.Device.Where(w => w.Backing != null)
                                                                    .Where(h => h.Backing is VirtualEthernetCardDistributedVirtualPortBackingInfo || h.Backing is VirtualEthernetCardNetworkBackingInfo)) {
                VirtualDeviceConfigSpec nicspec = new VirtualDeviceConfigSpec {
                    Device = device,
                    Operation = VirtualDeviceConfigSpecOperation.edit
                };

                VirtualEthernetCard nic = (VirtualEthernetCard)device;
                if(nic != null) {
                    if(nic.MacAddress == nicMacAddress || (nic.DeviceInfo.Label.ToLower() == nicLabel.ToLower()) || (nicLabel == "*")) {
                        // The same network is applied to every matching NIC, and each edited NIC
                        // is appended to speclist.
                        VirtualNetworkSelector(netMoref, netName, host, ref nicspec, ref speclist);
                    }
                }
            }

            // Re-Config general VM
            VirtualMachineConfigSpec vmspec = new VirtualMachineConfigSpec();

            OptionValue keepConfig = new OptionValue {
                Key = "uuid.action",
                Value = "Keep"
            };
            // uuid.action Keep is sent on every call, so this reconfiguration also sets that
            // option.
            vmspec.ExtraConfig = new OptionValue[] { keepConfig };

            if (NumCpu > 0) vmspec.NumCPUs = NumCpu;
            if (MemoryMB > 0) vmspec.MemoryMB = MemoryMB;
            // When no NIC matched, DeviceChange stays unset and only the CPU, memory and extra
            // config are sent.
            if (speclist.Count > 0) { vmspec.DeviceChange = speclist.ToArray(); }

            vm.ReconfigVM(vmspec);
        }

        /// <summary>
        /// Starts a storage relocation of the VM to the given datastore and blocks until the task
        /// leaves the queued or running state, re-reading the task every 1.5 seconds with no
        /// overall timeout.
        /// </summary>
        public void StorageVmotion(string vmMoref, string vmName, string dsMoref, string dsName) 
        {
            CheckConnection();

            VirtualMachine vm = FindObjectById<VirtualMachine>(vmMoref);
            if (vm == null) {
                throw new Exception(string.Format(Resources.Messages.exceptionVMNotFound, vmName));
            }

            Datastore datastore = FindObjectById<Datastore>(dsMoref);
            if(datastore == null) {
                throw new Exception(string.Format(Resources.Messages.exceptionDatastoreNotFound, dsName));
            }

            VirtualMachineRelocateSpec vmspec = new VirtualMachineRelocateSpec();
            vmspec.Datastore = datastore.MoRef;

            ManagedObjectReference taskMoRef = vm.RelocateVM_Task(vmspec, VirtualMachineMovePriority.defaultPriority);
            VMware.Vim.Task task = FindObjectById<VMware.Vim.Task>(taskMoRef.Value);
            if (task == null) {
                throw new Exception(string.Format(Resources.Messages.exceptionTaskVmotionLost, vm.Name));
            }
               
            // A task view that cannot be found while polling is reported as a lost vMotion task,
            // not as a success.
            while (task.Info.State == TaskInfoState.queued || task.Info.State == TaskInfoState.running) {
                task = FindObjectById<VMware.Vim.Task>(taskMoRef.Value);
                if (task == null) {
                    throw new Exception(string.Format(Resources.Messages.exceptionTaskVmotionLost, vm.Name));
                }
                Thread.Sleep(1500);
            }

            // Only the error state throws; success, or any other final state, returns normally.
            if (task.Info.State == TaskInfoState.error) {
                throw new Exception(string.Format(Resources.Messages.exceptionVmotionError, vm.Name, task.Info.Error.LocalizedMessage));
            }
        }

        /// <summary>
        /// Runs a script in the guest with the given guest OS credentials and throws on a non-zero
        /// exit code, putting the script's .out file content into the message. The output is
        /// downloaded even when the exit code is 0.
        /// </summary>
        public void RunAppScript(string vmMoref, string vmName, string vmOsUser, string vmOsPwd, bool isCustom, int apTimeout, string apCommand, string apArguments, string apScriptpath) 
        {
            CheckConnection();

            VirtualMachine vm = FindObjectById<VirtualMachine>(vmMoref);
            if(vm == null) {
                throw new Exception(string.Format(Resources.Messages.exceptionVMNotFound, vmName));
            }

            // The configured guest name is used first and the name reported by tools second, and a
            // case-insensitive "windows" anywhere in it selects the Windows path.
            bool osIsWindows = (string.IsNullOrEmpty(vm.Config.GuestFullName)? (vm.Guest.GuestFullName??string.Empty) : vm.Config.GuestFullName).ToLower().Contains("windows");

            GuestFileManager gFile = null;
            GuestProcessManager gProcess;
            NamePasswordAuthentication npAuthentication = new NamePasswordAuthentication {
                Username = vmOsUser,
                Password = vmOsPwd ?? string.Empty
            };
            VMGuestAuth(vm.Client, vm.MoRef, npAuthentication, out gFile, out gProcess);

            string tmpRemoteFile;
            // tmpRemoteFile comes back as the guest path of the program that runs, and
            // ReadOutputFileScript looks for its .out file next to it.
            GuestProgramSpec ps = GetGuestProgram(vm.MoRef, osIsWindows, apScriptpath, isCustom, apCommand, apArguments, npAuthentication, gFile, out tmpRemoteFile);
            int exitCode = StartProcessInGuest(vm.MoRef, osIsWindows, apTimeout, npAuthentication, ps, gProcess);

            string output = ReadOutputFileScript(vm.MoRef, osIsWindows, tmpRemoteFile, npAuthentication, gFile);
            if (exitCode != 0) {
                throw new Exception($"ERROR: Exitcode ({exitCode}) message ({output})");
            }
        }

        /// <summary>
        /// Wraps the descriptor in braces, so the descriptor must be the inside of a JSON object,
        /// for example a backup_date key and value. Any parse failure returns an empty string.
        /// </summary>
        private string GetSnapshotDate(string descriptor) 
        {
            try {
                dynamic descriptorjson = JsonConvert.DeserializeObject("{"+descriptor+"}");
                return descriptorjson.backup_date;
            } catch {
                return "";
            }
        }

        /// <summary>
        /// Removes older snapshots with the same backup_date as the new descriptor, takes a new
        /// final-named snapshot without memory or quiescing, and then keeps only the newest
        /// maxRecoreryPoint snapshots that carry either fixed name.
        /// </summary>
        public void CreateVMSnapshot(string vmMoref, string vmName, string descriptor, int maxRecoreryPoint) 
        {
            CheckConnection();

            VirtualMachine vm = FindObjectById<VirtualMachine>(vmMoref,new string[] { "snapshot" });
            if (vm == null) {
                throw new Exception(string.Format(Resources.Messages.exceptionVMNotFound, vmName));
            }

            string compareDate = GetSnapshotDate(descriptor);

            List<InternalUseVMSnapshot> snaps = new List<InternalUseVMSnapshot>();
            bool createSnapshot = true;

            // Clear all snapshots taken in the same day as the restore point. A new descriptor
            // without a date removes nothing.
            if (!string.IsNullOrEmpty(compareDate) && vm.Snapshot != null && vm.Snapshot.RootSnapshotList != null) {
                // The tree is flattened depth-first, with each parent listed before its children.
                VMSnapshotToList(vm.Snapshot.RootSnapshotList, ref snaps);

                // Only descriptions longer than 20 characters are compared.
                snaps.Where(s => s.Description.Length > 20)
                    .Select(s => new { s, currDate = GetSnapshotDate(s.Description) })
                    .Where(a => a.currDate == compareDate)
                    .Select(x => x.s)
                    .ToList()
                    .ForEach(snap => {
                        VirtualMachineSnapshot vmSnapshot = FindObjectById<VirtualMachineSnapshot>(snap.Moref);
                        if (vmSnapshot != null) {
                            // The first argument removes the snapshot together with all its
                            // children.
                            vmSnapshot.RemoveSnapshot(true, false);
                        }
                    });
            }

            if (createSnapshot) {
                vm.CreateSnapshot(SNAPSHOTFINALNAME, descriptor, false, false);

                // The VM view is reloaded, so the list built below includes the snapshot just
                // created.
                vm = FindObjectById<VirtualMachine>(vmMoref, new string[] { "snapshot" });
                if (vm == null) {
                    throw new Exception(string.Format(Resources.Messages.exceptionVMNotFound, vmName));
                }
                snaps = new List<InternalUseVMSnapshot>();
                VMSnapshotToList(vm.Snapshot.RootSnapshotList, ref snaps);
            }

            // Only the two fixed names are counted, newest first, so snapshots with other names
            // are never removed here.
            snaps = snaps.Where(w => w.Name.Equals(SNAPSHOTFINALNAME) || w.Name.Equals(SNAPSHOTTEMPNAME))
                        .OrderByDescending(o => o.CreateDatetime).ToList();
            // Example: with maxRecoreryPoint 3 and five matching snapshots, the three newest are
            // flagged and the two oldest are removed. A value of 0 or less flags none, so every
            // matching snapshot is removed, the new one included.
            snaps.Take(maxRecoreryPoint).ToList().ForEach(f => f.Flag = true);
            snaps.Where(f => !f.Flag).ToList().ForEach(f => {
                VirtualMachineSnapshot vmSnapshot = FindObjectById<VirtualMachineSnapshot>(f.Moref);
                if (vmSnapshot != null) {
                    // Removes only this snapshot; its children stay.
                    vmSnapshot.RemoveSnapshot(false, null);
                }
            });
        }

        /// <summary>
        /// Reverts a VM to a snapshot given by MoRef, but only after checking that the snapshot
        /// appears in that VM's own snapshot tree. A snapshot that exists but belongs to another VM
        /// throws.
        /// </summary>
        public void RevertToSnapshot(string vmMoref, string vmName, string snapshotMoref) 
        {
            CheckConnection();

            VirtualMachine vm = FindObjectById<VirtualMachine>(vmMoref);
            if(vm == null) {
                throw new Exception(string.Format(Resources.Messages.exceptionVMNotFound, vmName));
            }

            VirtualMachineSnapshot snap = FindObjectById<VirtualMachineSnapshot>(snapshotMoref);
            if(snap == null) {
                throw new Exception(string.Format(Resources.Messages.exceptionVMSnapshotNotFound, snapshotMoref, vmName));
            }

            if(CheckSnapshotById(vm.Snapshot?.RootSnapshotList, snapshotMoref) == null) {
                throw new Exception(string.Format(Resources.Messages.exceptionSnapshotOwner, vm.Name));
            }

            snap.RevertToSnapshot(null, false);
        }

        /// <summary>
        /// Reverts the VM to the temporary snapshot and then deletes that snapshot along with its
        /// children. A missing VM throws ApplicationException, and the other failures throw plain
        /// Exception.
        /// </summary>
        public void BackToWinPE(string vmMoref, string vmName) 
        {
            CheckConnection();

            VirtualMachine vm = FindObjectById<VirtualMachine>(vmMoref);
            if(vm == null) {
                throw new ApplicationException(string.Format(Resources.Messages.exceptionVMNotFound, vmName));
            }

            // The name is searched level by level as FindSnapshot does, so when the name appears
            // more than once, the match closer to the root wins.
            VirtualMachineSnapshotTree vmSnapshot = FindSnapshot(vm.Snapshot?.RootSnapshotList, SNAPSHOTTEMPNAME);
            if(vmSnapshot == null) {
                throw new Exception(string.Format(Resources.Messages.exceptionVMSnapshotNotFound, SNAPSHOTTEMPNAME, vmName));
            }
            
            VirtualMachineSnapshot snapshot = FindObjectById<VirtualMachineSnapshot>(vmSnapshot.Snapshot.Value);
            if(snapshot == null) {
                throw new Exception(string.Format(Resources.Messages.exceptionVMSnapshotNotFound, vmSnapshot.Snapshot.Value, vmName));
            }

            snapshot.RevertToSnapshot(null, false);
            // The deletion follows the revert, so the VM's state comes from the temporary snapshot
            // and the snapshot itself is gone afterwards.
            snapshot.RemoveSnapshot(true, null);
        }

        public void CreateTempSnapshot(string vmMoref, string vmName) 
        {
            CheckConnection();

            VirtualMachine vm = FindObjectById<VirtualMachine>(vmMoref, new string[] { "name" });
            if(vm == null) {
                throw new Exception(string.Format(Resources.Messages.exceptionVMNotFound, vmName));
            }

            // Taken without memory and without quiescing, and with an empty description, so
            // CreateVMSnapshot's date matching never selects it.
            vm.CreateSnapshot(SNAPSHOTTEMPNAME, string.Empty, false, false);
        }

        /// <summary>
        /// The not-found message uses the MoRef, because this method has no VM name.
        /// </summary>
        public void RenameVM(string vmMoref, string newName)
        {
            CheckConnection();

            VirtualMachine vm = FindObjectById<VirtualMachine>(vmMoref);
            if (vm == null) {
                throw new Exception(string.Format(Resources.Messages.exceptionVMNotFound, vmMoref));
            }

            vm.Rename(newName);
        }

        /// <summary>
        /// Loads the names of all VMs and returns the first that equals name exactly, with case
        /// counting. When several VMs share the name, the first one the server lists wins.
        /// </summary>
        public string FindVMByName(string name)
        {
            CheckConnection();

            IEnumerable<EntityViewBase> vms = FindEntityViews(typeof(VirtualMachine), null, null, new string[] { "name" });
            if(vms == null) {
                throw new Exception(string.Format(Resources.Messages.exceptionVMNotFound, name));
            }

            VirtualMachine vm = vms.Cast<VirtualMachine>()
                                    .FirstOrDefault(f => f.Name.Equals(name));
            if (vm == null) {
                throw new Exception(string.Format(Resources.Messages.exceptionVMNotFound, name));
            }

            return vm.MoRef.Value;
        }

        /// <summary>
        /// Sends a spec that holds only this one extra config entry.
        /// </summary>
        public void SetVMExtraConfigValue(string vmMoref, string vmName, string configName, string value) 
        {
            CheckConnection();

            VirtualMachine vm = FindObjectById<VirtualMachine>(vmMoref);
            if (vm == null) {
                throw new Exception(string.Format(Resources.Messages.exceptionVMNotFound, vmName));
            }

            VirtualMachineConfigSpec vmConfig = new VirtualMachineConfigSpec();
            OptionValue configValue = new OptionValue {
                Key = configName,
                Value = value
            };

            vmConfig.ExtraConfig = new OptionValue[] { configValue };
            vm.ReconfigVM(vmConfig);
        }

        /// <summary>
        /// Builds a web console URL from a clone ticket, the server's FQDN setting and the TLS
        /// certificate thumbprint. When a lookup fails, it returns a message string and does not
        /// throw.
        /// </summary>
        public string GetVmConsole(string vmMoref, string vmName) 
        {
            CheckConnection();

            // Read the shared token
            SessionManager sessionManager = FindObjectById<SessionManager>(vimClient.ServiceContent.SessionManager.Value);
            if (sessionManager == null) {
                return Resources.Messages.exceptionSessionMgr;
            }

            // Read the fqdn
            OptionManager settingsManager = FindObjectById<OptionManager>(vimClient.ServiceContent.Setting.Value);
            if (settingsManager == null) {
                return Resources.Messages.exceptionSettings;
            }

            OptionValue fqdn = settingsManager.Setting.FirstOrDefault(f => f.Key == "VirtualCenter.FQDN");
            if (fqdn == null) {
                return Resources.Messages.exceptionFQDN;
            }

            // The clone ticket is a one-time credential that lets the console join this session.
            string sessionTicket = sessionManager.AcquireCloneTicket();

            // Read the certificate thumbprint
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(string.Format("https://{0}:{1}", _ip, _port));
            // The response is discarded, because only the certificate from the TLS handshake is
            // needed. GetResponse throws on an error status, so the root URL must answer with
            // success.
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) { response.Close(); }

            X509Certificate ssl = request.ServicePoint.Certificate;
            if (ssl == null) {
                return Resources.Messages.exceptionCertificate;
            }

            X509Certificate2 certificate = new X509Certificate2(ssl);

            string certificateThumbprint = certificate.Thumbprint;
            if(certificateThumbprint == null) {
                return Resources.Messages.exceptionCertificate;
            }

            StringBuilder certificateThumbprintSb = new StringBuilder();
            // Puts a colon between each pair of hex digits, for example AB12CD becomes AB:12:CD,
            // with no colon after the last pair.
            for (int i = 0; i < certificateThumbprint.Length; i += 2) {
                certificateThumbprintSb.Append(certificateThumbprint.Substring(i, 2) + (i + 2 < certificateThumbprint.Length ? ":" : ""));
            }

            // Servers with a version starting with 5. get the console path on port 7343, and every
            // other version gets the web client page on port 9443. Only vmName is URL-escaped.
            if (vimClient.ServiceContent.About.Version.StartsWith("5.")) {
                return string.Format("https://{0}:{1}/console/?vmId={2}&vmName={3}&host={4}&sessionTicket={5}&thumbprint={6}",
                                        _ip, 7343, vmMoref, Uri.EscapeDataString(vmName), fqdn.Value, sessionTicket, certificateThumbprintSb);
            }
            return string.Format("https://{0}:{1}/vsphere-client/webconsole.html?vmId={2}&vmName={3}&host={4}&sessionTicket={5}&thumbprint={6}",
                                    _ip, 9443, vmMoref, Uri.EscapeDataString(vmName), fqdn.Value, sessionTicket, certificateThumbprintSb);
        }
        #endregion

        #region [Util Methods]
        /// <summary>
        /// Sends the device changes with uuid.action Keep; with an empty list no ReconfigVM call is
        /// made at all.
        /// </summary>
        private static void ReconfigureDevicesVM(VirtualMachine vm, List<VirtualDeviceConfigSpec> speclist) 
        {
            VirtualMachineConfigSpec vmspec = new VirtualMachineConfigSpec();
            OptionValue keepConfig = new OptionValue {
                Key = "uuid.action",
                Value = "Keep"
            };
            vmspec.ExtraConfig = new OptionValue[] { keepConfig };

            if (speclist.Count > 0) {
                vmspec.DeviceChange = speclist.ToArray();
                vm.ReconfigVM(vmspec);
            }
        }

        /// <summary>
        /// Points the NIC in nicspec at the target network. A MoRef starting with dvportgroup gets
        /// a distributed port backing tied to its switch UUID, and any other MoRef gets a standard
        /// network backing. The NIC is marked connected and connected at start, and nicspec is
        /// appended to speclist.
        /// </summary>
        private void VirtualNetworkSelector(string netMoref, string netName, HostSystem host, ref VirtualDeviceConfigSpec nicspec, ref List<VirtualDeviceConfigSpec> speclist) 
        {
            string toNetworkId, networkName;

            if (netMoref.StartsWith("dvportgroup")) {
                DistributedVirtualPortgroup dvpg = FindObjectById<DistributedVirtualPortgroup>(netMoref);
                if(dvpg == null) {
                    throw new Exception(string.Format(Resources.Messages.exceptionNetworkCardNotFound, netName));
                }
                toNetworkId = dvpg.MoRef.Value;
                networkName = dvpg.Config.Name;

                DistributedVirtualSwitch dvSwitch = FindObjectById<DistributedVirtualSwitch>(dvpg.Config.DistributedVirtualSwitch.Value);
                if(dvSwitch == null) {
                    throw new Exception(string.Format(Resources.Messages.exceptionVirtualswitchNotFound, dvpg.Config.Name));
                }

                nicspec.Device.Backing = new VirtualEthernetCardDistributedVirtualPortBackingInfo() {
                     Port = new DistributedVirtualSwitchPortConnection {
                        PortgroupKey = dvpg.MoRef.Value,
                        SwitchUuid = dvSwitch.Uuid
                    }
                };
                // The device object is changed in place, so the NIC's Connectable must not be
                // null.
                nicspec.Device.Connectable.StartConnected = true;
                nicspec.Device.Connectable.Connected = true;
            } else {
                VMware.Vim.Network network = FindObjectById<VMware.Vim.Network>(netMoref);
                if(network == null) {
                    throw new Exception(string.Format(Resources.Messages.exceptionNetworkCardNotFound, netName));
                }

                nicspec.Device.Backing = new VirtualEthernetCardNetworkBackingInfo() {
                    Network = network.MoRef,
                    DeviceName = network.Name
                };
                nicspec.Device.Connectable.StartConnected = true;
                nicspec.Device.Connectable.Connected = true;

                toNetworkId = network.MoRef.Value;
                networkName = network.Name;
            }

            // The check is skipped when the host or its network list is missing. Otherwise a
            // network that is not in the host's list throws before the spec is added.
            if (host != null && host.Network != null && host.Network.All(a => a.Value != toNetworkId)) {
                throw new Exception(string.Format(Resources.Messages.exceptionNotNetworkForHost, host.Name, networkName + " - " + toNetworkId));
            }

            if (speclist != null) { speclist.Add(nicspec); }
        }

        /// <summary>
        /// Appends every node of the tree in depth-first pre-order, so a parent always comes before
        /// its children.
        /// </summary>
        private static void VMSnapshotToList(IEnumerable<VirtualMachineSnapshotTree> snapTree, ref List<InternalUseVMSnapshot> snapshots) 
        {
            foreach(VirtualMachineSnapshotTree snap in snapTree) {
                snapshots.Add(new InternalUseVMSnapshot(snap.Snapshot.Value, snap.Name, snap.CreateTime, snap.Description));

                if (snap.ChildSnapshotList != null) {
                    VMSnapshotToList(snap.ChildSnapshotList, ref snapshots);
                }
            }
        }

        /// <summary>
        /// Returns the first node named name. Matches among the nodes at this level are tried
        /// first, and only then each subtree in order, so a shallower match beats a deeper one. A
        /// null tree gives null.
        /// </summary>
        private static VirtualMachineSnapshotTree FindSnapshot(VirtualMachineSnapshotTree[] tree, string name) 
        {
            if (tree == null) {
                return null;
            }

            foreach (VirtualMachineSnapshotTree vmSnapshot in tree.Where(s => s.Name == name)) {
                return vmSnapshot;
            }

            return tree.Select(s => FindSnapshot(s.ChildSnapshotList, name)).FirstOrDefault(temp => temp != null);
        }

        /// <summary>
        /// Depth-first pre-order search by snapshot MoRef value; a null tree or no match gives
        /// null.
        /// </summary>
        private static VirtualMachineSnapshotTree CheckSnapshotById(IEnumerable<VirtualMachineSnapshotTree> snapTree, string snapId) 
        {
            if (snapTree == null) {
                return null;
            }

            VirtualMachineSnapshotTree snap = null;
            foreach (VirtualMachineSnapshotTree snapTemp in snapTree) {
                if (snapTemp.Snapshot.Value.Equals(snapId)) {
                    snap = snapTemp;
                    break;
                }
                snap = CheckSnapshotById(snapTemp.ChildSnapshotList, snapId);
                if(snap != null) {
                    break;
                }
            }
            return snap;
        }

        /// <summary>
        /// Decides which file runs in the guest and uploads what is needed. Custom mode uploads
        /// toolsPath/apcommand when that file exists locally, and otherwise treats apcommand as a
        /// path already in the guest. Non-custom mode always uploads. A matching .zip under
        /// apptests/tools is uploaded next to it when present.
        /// </summary>
        private GuestProgramSpec GetGuestProgram(ManagedObjectReference vmMoref, bool osIsWindows, string toolsPath, bool apcustom, string apcommand, string aparguments, NamePasswordAuthentication npAuthentication, GuestFileManager guestFileManager, out string tmpRemoteFile) 
        {
            bool deployTool = true;
            FileInfo localFile;
            if (apcustom) {
                localFile = new FileInfo(Path.Combine(toolsPath, apcommand));
                if (localFile.Exists) {
                    // An empty directory lets the guest choose its temp folder, and the suffix is
                    // the file name, so the temp path ends with the original name and extension.
                    tmpRemoteFile = guestFileManager.CreateTemporaryFileInGuest(vmMoref, npAuthentication, String.Empty, localFile.Name, String.Empty);
                } else {
                    tmpRemoteFile = apcommand;
                    deployTool = false;
                }
            } else {
                tmpRemoteFile = guestFileManager.CreateTemporaryFileInGuest(vmMoref, npAuthentication, String.Empty, apcommand, String.Empty);
                localFile = new FileInfo(Path.Combine(toolsPath, apcommand));
            }

            // Non-Windows guests get POSIX attributes for the uploaded file.
            GuestFileAttributes guestFileAttributes = osIsWindows ? new GuestFileAttributes() : new GuestPosixFileAttributes();

            if (deployTool) {
                // Overwrite is true. The transfer URL can name the host as *, which is replaced
                // with the address this client connected to.
                string url = guestFileManager.InitiateFileTransferToGuest(vmMoref, npAuthentication, tmpRemoteFile, guestFileAttributes, localFile.Length, true)
                                            .Replace(@"https://*", string.Format(@"https://{0}", _ip));

                Logger.Information("     Copying " + apcommand + " to guestos " + tmpRemoteFile + "...");
                Uri uriFile = new Uri(url);
                // Up to 3 upload attempts, 10 seconds apart.
                RetryExecution(() => {
                    using (WebClient client = new WebClient()) {
                        string uri = uriFile.GetComponents(UriComponents.AbsoluteUri, UriFormat.UriEscaped);
                        client.UploadFile(uri, "PUT", Path.Combine(toolsPath, apcommand));
                    }
                }, 3);
            }

            string zipfile = Path.GetFileNameWithoutExtension(apcommand) + ".zip";
            string zippath = Path.Combine($"{Environment.CurrentDirectory}/apptests/tools/", zipfile);
            if (File.Exists(zippath)) {
                // Only the directory part of this created temporary file is used below.
                string zipremotefile = guestFileManager.CreateTemporaryFileInGuest(vmMoref, npAuthentication, String.Empty, zipfile, String.Empty);
                // The zip goes into the same guest directory as the temp file but keeps its plain
                // name.
                zipremotefile = zipremotefile.Substring(0, zipremotefile.LastIndexOf(osIsWindows ? '\\' : '/')) + (osIsWindows ? "\\" : "/") + zipfile;

                Logger.Information("     Copying " + zippath + " to guestos " + zipremotefile + "...");

                localFile = new FileInfo(zippath);
                string url = guestFileManager.InitiateFileTransferToGuest(vmMoref, npAuthentication, zipremotefile, guestFileAttributes, localFile.Length, true)
                                            .Replace(@"https://*", string.Format(@"https://{0}", _ip));
                Uri uriFile = new Uri(url);
                // A single attempt with a one-hour timeout; TimeoutWebClient streams the file
                // without buffering it in memory.
                RetryExecution(() => {
                    using (TimeoutWebClient client = new TimeoutWebClient()) {
                        string uri = uriFile.GetComponents(UriComponents.AbsoluteUri, UriFormat.UriEscaped);
                        client.Timeout = 3600000;
                        client.UploadFile(uri, "PUT", zippath);
                    }
                }, 1);
            }

            string programPath = osIsWindows ? POWERSHELL_PATH : tmpRemoteFile;
            string arguments;
            if (osIsWindows) {
                // On Windows, PowerShell runs the script path followed by aparguments, passed as
                // base64 of UTF-16LE text, so quoting in the arguments needs no extra escaping
                // here.
                arguments = POWERSHELL_PARAMS + " \"" + Convert.ToBase64String(Encoding.Unicode.GetBytes($"{tmpRemoteFile} {aparguments}")) + "\"";
                Logger.Information("     Running: " + POWERSHELL_PARAMS + " \"" + tmpRemoteFile + " " + aparguments + "\"");
            } else {
                if (apcustom) {
                    // Split() breaks on whitespace. With more than two tokens, every occurrence of
                    // the second token is removed from the string, for example "-a x -b" becomes
                    // "-a  -b". With one or two tokens, the arguments are kept as they are.
                    arguments = (aparguments.Split().Length > 2) ? aparguments.Replace(aparguments.Split(new char[] { }) [1], "") : aparguments;
                } else {
                    arguments = aparguments;
                }
                Logger.Information("     Running: "+programPath+" "+arguments);
            }

            return new GuestProgramSpec {
                ProgramPath = programPath,
                Arguments = arguments
            };
        }

        /// <summary>
        /// Reads the file named after the script plus .out from the script's guest directory. The
        /// content is returned when found; a message string is returned when the file is empty or
        /// missing.
        /// </summary>
        private string ReadOutputFileScript(ManagedObjectReference vmMoref, bool osIsWindows, string tmpRemoteFile, NamePasswordAuthentication npAuthentication, GuestFileManager guestFileManager) 
        {
            // The name is the last path segment, and the directory is what remains after that name
            // is removed.
            string tmpRemoteFileName = tmpRemoteFile.Split(osIsWindows ? '\\' : '/').Last();
            string path = tmpRemoteFile.Replace(tmpRemoteFileName, "");

            // Lists at most 50 entries from index 0 that match the .out name, and the first entry
            // is the one read.
            GuestListFileInfo file = guestFileManager.ListFilesInGuest(vmMoref, npAuthentication, path, 0, 50, tmpRemoteFileName + ".out");

            if ((file.Files != null) && (file.Files.Length != 0)) {
                // Makes sure the directory ends with the guest's separator before the file name is
                // appended.
                path = (osIsWindows) ? ((path.EndsWith("\\")) ? path : path + "\\") : ((path.EndsWith("/")) ? path : path + "/");

                string fileWithPath = path + file.Files.First().Path;
                FileTransferInformation fti = guestFileManager.InitiateFileTransferFromGuest(vmMoref, npAuthentication, fileWithPath);
                fti.Url = fti.Url.Replace(@"https://*", string.Format(@"https://{0}", _ip));
                string outString = string.Empty;

                // Up to 3 download attempts, 10 seconds apart.
                RetryExecution(() => {
                    using (WebClient client = new WebClient()) {
                        outString = client.DownloadString(fti.Url);
                    }
                }, 3);
                if (string.IsNullOrEmpty(outString)) {
                    return Resources.Messages.warningOutScriptEmpty;
                } 
                return outString;
            }
            
            return Resources.Messages.exceptionNotOutScript;
        }

        /// <summary>
        /// Starts the program and polls every 2 seconds until the guest reports an exit code, which
        /// is then returned. timeOut is in seconds. When it is reached, the process is asked to
        /// terminate, with errors ignored, and a timeout exception is thrown.
        /// </summary>
        private static int StartProcessInGuest(ManagedObjectReference vmMoref, bool osIsWindows, int timeOut, NamePasswordAuthentication npAuthentication, GuestProgramSpec guestProgramSpec, GuestProcessManager guestProcessManager) 
        {
            var timer = Stopwatch.StartNew();
            if (!osIsWindows) {
                // On non-Windows guests the uploaded file is first made executable; this call does
                // not wait for chmod to finish.
                guestProcessManager.StartProgramInGuest(vmMoref, npAuthentication, new GuestProgramSpec() {
                    Arguments = $"700 {guestProgramSpec.ProgramPath}",
                    ProgramPath = "/bin/chmod"
                });
            }

            long pid = guestProcessManager.StartProgramInGuest(vmMoref, npAuthentication, guestProgramSpec);

            // First throws when the process list no longer contains the pid.
            GuestProcessInfo guestProcess = guestProcessManager.ListProcessesInGuest(vmMoref, npAuthentication, null).First(d => d.Pid == pid);
            while (!guestProcess.ExitCode.HasValue) {
                Thread.Sleep(2000);
                guestProcess = guestProcessManager.ListProcessesInGuest(vmMoref, npAuthentication, null).First(d => d.Pid == pid);

                var ts = timer.Elapsed;
                // The timeout is checked after each refresh, even when that refresh has just
                // reported an exit code.
                if (ts.TotalSeconds >= timeOut) {
                    try {
                        guestProcessManager.TerminateProcessInGuest(vmMoref, npAuthentication, guestProcess.Pid);
                    }
                    catch {}
                    
                    // The message shows whole minutes: a 90-second timeout shows 1.
                    throw new Exception(String.Format(Resources.Messages.exceptionScriptTimeOut, timeOut / 60));
                }
            }
            timer.Stop();
            return guestProcess.ExitCode.Value;
        }

        /// <summary>
        /// Resolves the guest operations managers through the client, checks the credentials with
        /// up to 3 attempts 10 seconds apart, and returns the file and process managers. Any
        /// manager that cannot be resolved throws.
        /// </summary>
        private static void VMGuestAuth(VimClient vmVimClient, ManagedObjectReference vmMoref, NamePasswordAuthentication npAuthentication, out GuestFileManager guestFileManager, out GuestProcessManager guestProcessManager) 
        {
            guestFileManager = null;

            GuestOperationsManager gOpManager = vmVimClient.GetView(vmVimClient.ServiceContent.GuestOperationsManager, null) as GuestOperationsManager;
            if(gOpManager == null) {
                throw new Exception(string.Format(Resources.Messages.exceptionCannotRunScriptTest, "GuestOperationManager"));
            }

            GuestAuthManager gAuthManager = vmVimClient.GetView(gOpManager.AuthManager, null) as GuestAuthManager;
            if(gAuthManager == null) {
                throw new Exception(string.Format(Resources.Messages.exceptionCannotRunScriptTest, "GuestAuthManager"));
            }
            // Raises the SOAP timeout to 120 seconds on the client behind the auth manager before
            // the guest calls are made.
            gAuthManager.Client.VimService.Timeout = 120000;

            RetryExecution(() => gAuthManager.ValidateCredentialsInGuest(vmMoref, npAuthentication), 3);

            guestFileManager = vmVimClient.GetView(gOpManager.FileManager, null) as GuestFileManager;
            if(guestFileManager == null) {
                throw new Exception(string.Format(Resources.Messages.exceptionCannotRunScriptTest, "GuestFileManager"));
            }

            guestProcessManager = vmVimClient.GetView(gOpManager.ProcessManager, null) as GuestProcessManager;
            if(guestProcessManager == null) {
                throw new Exception(string.Format(Resources.Messages.exceptionCannotRunScriptTest, "GuestProcessManager"));
            }
        }
        #endregion

        #region [Connection methods]

        /// <summary>
        /// Keeps the shared client usable. An existing client is probed with a Datacenter query,
        /// and a result that is not null keeps it. Otherwise a new client is connected with a
        /// 60-second limit and logged in. On any failure the field is set back to null so that the
        /// next call tries again from scratch.
        /// </summary>
        private void ConnectionWrapper() 
        {
            try {
                try {
                    if (vimClient != null) {
                        // A null result, or any exception from the probe, discards the client.
                        IEnumerable<EntityViewBase> items = vimClient.FindEntityViews(typeof(Datacenter), null, null, null);
                        if (items == null) {
                            throw new Exception();
                        }
                        return;
                    }
                } catch {
                    vimClient = null;
                }

                // Clears the default proxy for the whole process, so every later web request also
                // connects directly.
                WebRequest.DefaultWebProxy = null;

                if(vimClient == null) {
                    vimClient = new VimClientImpl();
                }
                else if (vimClient.ServiceContent == null) {
                    vimClient = new VimClientImpl();
                }
                else return;

                vimClient.ServiceTimeout = 30000;

                // These ServicePointManager settings are process-wide and affect every HTTP
                // connection the process makes.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                ServicePointManager.Expect100Continue = false;

                // Connect runs on a worker task so that it can be bounded by the 60-second wait
                // below.
                System.Threading.Tasks.Task connectTask = System.Threading.Tasks.Task.Factory.StartNew(() => {
                    vimClient.Connect(String.Format("https://{0}/sdk", _ip.Trim()));
                });

                connectTask.Wait(60000);
                // A connect that has not finished is reported as a timeout and the task is left
                // running. A connect that failed makes Wait throw AggregateException, which is
                // handled below.
                if (!connectTask.IsCompleted) {
                    throw new Exception(Resources.Messages.exceptionVimClientTimeout);
                }

                // After connecting, the client's service timeout is raised to 100 seconds and the
                // SOAP timeout is set to 30 seconds.
                vimClient.ServiceTimeout = 100000;
                vimClient.VimService.Timeout = 30000;

                if (vimClient.Login(_username, _password) == null) {
                    throw new Exception(string.Format(Resources.Messages.exceptionVimClientLoginFail, _ip, _port, _username));
                }

                vimClient.VimService.Timeout = 30000;
            }catch (AggregateException ae) {
                // Rethrows the innermost useful cause. For example, an AggregateException wrapping
                // a WebException that wraps a SocketException rethrows the SocketException, and
                // without a second level the first inner exception is used.
                Exception ex = ae.InnerException.InnerException;
                if(ex == null) {
                    ex = ae.InnerException;
                }
                vimClient = null;
                throw ex;
            }catch(Exception) {
                vimClient = null;
                throw;
            }
        }

        private void CheckConnection() 
        {
            ConnectionWrapper();
        }

        /// <summary>
        /// Loads the view of one managed object. T's CLR type name is used as the managed object
        /// type, so T must be a VMware.Vim view class with the same name, such as VirtualMachine,
        /// HostSystem or Task. A null view gives default(T). Null properties load all of them.
        /// </summary>
        private T FindObjectById<T>(string objectId, string[] properties = null) 
        {
            string objType = typeof(T).Name;
            if (string.IsNullOrEmpty(objectId) || string.IsNullOrEmpty(objType)) {
                throw new Exception(string.Format("The value of the object {0} is null or empty", typeof(T)));
            }

            try {
                ManagedObjectReference mObject = new ManagedObjectReference {
                    Type = objType,
                    Value = objectId
                };

                ViewBase entityView;

                // Client calls are serialized across all instances through one static lock.
                lock (lockObject) {
                    entityView = vimClient.GetView(mObject, properties);
                }

                if (entityView != null) {
                    return (T)(object)entityView;
                }
            }catch (Exception e) {
                throw e;
            }

            return default(T);
        }

        /// <summary>
        /// Runs a filtered search under the shared lock. A SOAP fault clears the client so that the
        /// next CheckConnection builds a new one, and then the fault is rethrown.
        /// </summary>
        private IEnumerable<EntityViewBase> FindEntityViews(Type entityType, ManagedObjectReference mor, NameValueCollection filter, string[] properties) 
        {
            try {
                lock (lockObject) {
                    return vimClient.FindEntityViews(entityType, mor, filter, properties);
                }
            } catch(SoapException) {
                // Reset connection
                vimClient = null;
                throw;
            }
            catch (VimException e) {
                // A missing managed object gives an empty list, and callers report it as not
                // found.
                if (e.MethodFault.GetType() == typeof(ManagedObjectNotFound)) {
                    return new Collection<EntityViewBase>();
                }
                throw;
            }
        }
        #endregion

        #region [VM state check methods (power on/off and check)]
        /// <summary>
        /// Spins without sleeping, reloading the view until the VM reports poweredOn, and then
        /// mounts the tools installer once. The integer division lets the loop run until the
        /// elapsed time reaches tout + 1 seconds, for example just under 61 seconds for 60.
        /// </summary>
        private static void MountToolsInstaller(VirtualMachine vm, int tout) 
        {
            Stopwatch stopWatch = new Stopwatch();
            stopWatch.Start();
            while (stopWatch.ElapsedMilliseconds/1000 <= tout) {
                if (vm.Runtime.PowerState == VirtualMachinePowerState.poweredOn) {
                    vm.MountToolsInstaller();
                    break;
                }
                vm.UpdateViewData();
            }
            stopWatch.Stop();
        }

        /// <summary>
        /// Throws when the VM is not powered on, or when tools are reported as not installed or not
        /// running. A null status or any other status passes.
        /// </summary>
        private static void CheckVMTools(VirtualMachine vm) 
        {
            if (vm.Runtime.PowerState != VirtualMachinePowerState.poweredOn) {
                throw new Exception(Resources.Messages.messageVMNotPowerOn);
            }

            if (vm.Guest.ToolsStatus == null || vm.Guest.ToolsStatus != VirtualMachineToolsStatus.toolsOk) {
                switch (vm.Guest.ToolsStatus) {
                    case VirtualMachineToolsStatus.toolsNotInstalled:
                        throw new Exception(Resources.Messages.exceptionVMwareToolsNotInstalled);
                    case VirtualMachineToolsStatus.toolsNotRunning:
                        throw new Exception(Resources.Messages.exceptionVMwareToolsNotRunning);
                }
            }
        }

        /// <summary>
        /// Polls every 1.5 seconds on a worker task until the guest reports a host name and tools
        /// are neither not installed nor not running. fullCheck also requires guest network data. A
        /// timeout becomes an exception with code 102, and a worker failure is rethrown unwrapped.
        /// </summary>
        private static void WaitForVirtualMachinePowerOn(VirtualMachine vm, int timeOutSec, bool fullCheck) 
        {
            try {
                using (CancellationTokenSource source = new CancellationTokenSource()) {
                    CancellationToken ct = source.Token;
                    System.Threading.Tasks.Task waitTask = System.Threading.Tasks.Task.Factory.StartNew(() => {
                        // Failures of the view reload are counted in total, not in a row: the
                        // first three are tolerated and the fourth is rethrown.
                        int retry = 3;
                        while (true) {
                            ct.ThrowIfCancellationRequested();

                            Thread.Sleep(1500);
                            try {
                                vm.UpdateViewData();
                            }catch(Exception) {
                                retry--;
                                if (retry < 0) {
                                    throw; 
                                }
                            }
                            
                            // Uses the data from the last successful reload, so a failed reload
                            // repeats the previous check.
                            if (!string.IsNullOrEmpty(vm.Guest.HostName) && (vm.Guest.ToolsStatus != VirtualMachineToolsStatus.toolsNotInstalled &&
                                vm.Guest.ToolsStatus != VirtualMachineToolsStatus.toolsNotRunning)) {
                                if (!fullCheck || vm.Guest.Net != null) {
                                    break;
                                }
                            }
                        }
                    }, ct);

                    // On timeout the token is cancelled and the background loop ends at its next
                    // check, which makes the wait below throw the timeout.
                    bool completed = waitTask.Wait(timeOutSec * 1000);
                    if (!completed) {
                        source.Cancel();
                        waitTask.Wait();
                    }
                }
            }catch(AggregateException ae) {
                // Cancelling makes the task end as canceled, and Wait reports that as
                // TaskCanceledException, which is an OperationCanceledException.
                if (ae.InnerException is OperationCanceledException) {
                    throw new Exception($"ERROR: {Resources.Messages.exceptionTimeoutExceeded}, code: 102");
                }
                throw ae.InnerException.InnerException ?? ae.InnerException;
            }
        }

        private static bool VMHasNoSharedDisk(VirtualMachine vm) 
        {
            // True when every SCSI controller has noSharing; a VM with no SCSI controller also
            // gives true.
            return vm.Config.Hardware.Device.OfType<VirtualSCSIController>().All(w => w.SharedBus == VirtualSCSISharing.noSharing);
        }
        #endregion

        #region [UtilMethods]
        /// <summary>
        /// Runs command, sleeping TIME_AMONG_RETRIES after each failure, and rethrows when retries
        /// are used up. With retries 3 the command gets 3 attempts; with 1 or 0 it gets just 1.
        /// </summary>
        private static void RetryExecution(Action command, short retries) 
        {
            while (retries >= 0) {
                try {
                    --retries;
                    command();
                }catch(Exception) {
                    if(retries <= 0) {
                        throw;
                    }
                    Thread.Sleep(TIME_AMONG_RETRIES);
                    continue;
                }
                break;
            }
        }
        #endregion
        /// <summary>
        /// WebClient that applies one Timeout value, in milliseconds, to both the request and its
        /// reads and writes. Timeout must be set before the request, and the cast means the URI
        /// must be HTTP or HTTPS.
        /// </summary>
        private class TimeoutWebClient : WebClient {
            public int Timeout { get; set; }

            protected override WebRequest GetWebRequest(Uri uri) {
                WebRequest request = base.GetWebRequest(uri);
                // Write buffering is turned off so that a large upload streams from disk rather
                // than being held in memory.
                request.Timeout = Timeout;
                ((HttpWebRequest)request).ReadWriteTimeout = Timeout;
                ((HttpWebRequest)request).AllowWriteStreamBuffering = false;
                return request;
            }
        }

    }
}
