// Stand-in for vCenter (a server that commands other machines, so it is not rebuilt): a plain in-memory
// inventory behind the SDK types VimWrapper calls. The caller hands the inventory in as a JSON file, with
// VCenter.Load(host, file) or, for any host not loaded, the file named by the VIM_INVENTORY setting
// (environment variable). Calls change that state as vSphere would. Guest operations work for a Linux
// guest for real: its files live in the folder GuestDir on this machine, transfer URLs point at a loopback
// HTTP listener of this stand-in, and programs run as local processes.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;

namespace VMware.Vim
{
    public class VCenter
    {
        private const int GuestRoundTripMs = 100;
        private static readonly Dictionary<string, VCenter> centers = new Dictionary<string, VCenter>(StringComparer.OrdinalIgnoreCase);

        internal readonly Inventory State;
        private readonly Dictionary<string, TaskInfo> _tasks = new Dictionary<string, TaskInfo>();
        private readonly Dictionary<string, List<Process>> _guestProcesses = new Dictionary<string, List<Process>>();
        private int _next = 1;
        private DateTime _clock = DateTime.MinValue;
        private bool _stopped;

        private VCenter(string inventoryFile)
        {
            State = JsonConvert.DeserializeObject<Inventory>(File.ReadAllText(inventoryFile));
        }

        /// <summary>
        /// Serves the inventory in the JSON file to clients that connect to https://host/sdk.
        /// </summary>
        public static void Load(string host, string inventoryFile)
        {
            lock (centers)
                centers[host] = new VCenter(inventoryFile);
        }

        /// <summary>
        /// Stops the vCenter at host, or starts it again: while it is stopped, connections and calls fail
        /// as they do when it cannot be reached.
        /// </summary>
        public static void SetRunning(string host, bool running)
        {
            For(host)._stopped = !running;
        }

        internal void RequireRunning()
        {
            if (_stopped)
                throw new WebException("Unable to connect to the remote server", WebExceptionStatus.ConnectFailure);
        }

        internal static VCenter For(string host)
        {
            lock (centers)
            {
                VCenter center;
                if (!centers.TryGetValue(host, out center))
                {
                    string file = Environment.GetEnvironmentVariable("VIM_INVENTORY");
                    if (string.IsNullOrEmpty(file))
                        throw new WebException("Unable to connect to the remote server " + host, WebExceptionStatus.ConnectFailure);
                    centers[host] = center = new VCenter(file);
                }
                return center;
            }
        }

        internal static VimException Fault(MethodFault fault, string format, params object[] args)
        {
            return new VimException(string.Format(format, args), fault);
        }

        internal VmState Vm(string moref)
        {
            VmState vm = State.Vms.FirstOrDefault(v => v.Moref == moref);
            if (vm == null)
                throw Fault(new ManagedObjectNotFound(), "The object 'vim.VirtualMachine:{0}' has already been deleted or has not been completely created", moref);
            return vm;
        }

        internal string NextId(string prefix)
        {
            return prefix + "-" + Interlocked.Increment(ref _next);
        }

        /// <summary>
        /// Runs an operation as a task that ends in success, or in error with the fault's message.
        /// </summary>
        internal ManagedObjectReference RunTask(Action operation)
        {
            // A vCenter task starts queued or running and finishes later. Here the operation
            // completes before the reference is returned, so the first read of its info already
            // shows success or error.
            var info = new TaskInfo { State = TaskInfoState.success };
            try
            {
                lock (this)
                    operation();
            }
            catch (VimException fault)
            {
                info.State = TaskInfoState.error;
                info.Error = new LocalizedMethodFault { LocalizedMessage = fault.Message };
            }
            string id = NextId("task");
            lock (this)
                _tasks[id] = info;
            return new ManagedObjectReference("Task", id);
        }

        internal TaskInfo Task(string id)
        {
            // An id that was never issued gives null here, whereas reading the info of an unknown
            // task in vCenter faults with ManagedObjectNotFound.
            lock (this)
                return _tasks.TryGetValue(id, out TaskInfo info) ? info : null;
        }

        // Power, rename, destroy and reconfigure.

        internal void PowerOn(VmState vm)
        {
            if (vm.PowerState == VirtualMachinePowerState.poweredOn)
                throw Fault(new InvalidPowerState(), "The attempted operation cannot be performed in the current state (Powered on).");
            vm.PowerState = VirtualMachinePowerState.poweredOn;
        }

        internal void PowerOff(VmState vm)
        {
            if (vm.PowerState == VirtualMachinePowerState.poweredOff)
                throw Fault(new InvalidPowerState(), "The attempted operation cannot be performed in the current state (Powered off).");
            vm.PowerState = VirtualMachinePowerState.poweredOff;
        }

        internal void ShutdownGuest(VmState vm)
        {
            if (vm.ToolsStatus != VirtualMachineToolsStatus.toolsOk)
                throw Fault(new MethodFault(), "Cannot complete operation because VMware Tools is not running in this virtual machine.");
            // In vSphere, ShutdownGuest only asks the guest to shut down and returns before it has
            // done so. Here the VM is powered off at once, so a caller never sees it still
            // running.
            vm.PowerState = VirtualMachinePowerState.poweredOff;
        }

        internal void Destroy(VmState vm)
        {
            if (vm.PowerState != VirtualMachinePowerState.poweredOff)
                throw Fault(new InvalidPowerState(), "The attempted operation cannot be performed in the current state (Powered on).");
            State.Vms.Remove(vm);
        }

        internal void Reconfigure(VmState vm, VirtualMachineConfigSpec spec)
        {
            if (spec.NumCPUs.HasValue && spec.NumCPUs.Value < 1)
                throw Fault(new InvalidArgument(), "A specified parameter was not correct: numCPUs");
            if (spec.MemoryMB.HasValue && spec.MemoryMB.Value < 4)
                throw Fault(new InvalidArgument(), "A specified parameter was not correct: memoryMB");
            // Only edits of existing network adapters are accepted. Adding or removing a device,
            // which vSphere's reconfigure allows, faults with InvalidArgument, as does any device
            // key that is not one of the VM's adapters.
            foreach (VirtualDeviceConfigSpec change in spec.DeviceChange ?? new VirtualDeviceConfigSpec[0])
            {
                NicState nic = vm.Nics.FirstOrDefault(n => n.Key == change.Device.Key);
                if (nic == null || change.Operation != VirtualDeviceConfigSpecOperation.edit)
                    throw Fault(new InvalidArgument(), "Invalid configuration for device '{0}'.", change.Device.Key);
                nic.Network = NetworkOf(change.Device.Backing);
                if (change.Device.Connectable != null)
                {
                    nic.Connected = change.Device.Connectable.Connected;
                    nic.StartConnected = change.Device.Connectable.StartConnected;
                }
            }

            if (spec.NumCPUs.HasValue)
                vm.NumCpu = spec.NumCPUs.Value;
            if (spec.MemoryMB.HasValue)
                vm.MemoryMB = spec.MemoryMB.Value;
            foreach (OptionValue option in spec.ExtraConfig ?? new OptionValue[0])
            {
                if (option.Value == null || option.Value.ToString() == string.Empty)
                    vm.ExtraConfig.Remove(option.Key);
                else
                    vm.ExtraConfig[option.Key] = option.Value.ToString();
            }
        }

        private string NetworkOf(VirtualDeviceBackingInfo backing)
        {
            var standard = backing as VirtualEthernetCardNetworkBackingInfo;
            if (standard != null && standard.Network != null && State.Networks.Any(n => n.Moref == standard.Network.Value))
                return standard.Network.Value;
            var distributed = backing as VirtualEthernetCardDistributedVirtualPortBackingInfo;
            if (distributed != null && State.Portgroups.Any(p => p.Moref == distributed.Port.PortgroupKey
                    && State.DvSwitches.Any(s => s.Moref == p.DvSwitch && s.Uuid == distributed.Port.SwitchUuid)))
                return distributed.Port.PortgroupKey;
            throw Fault(new InvalidArgument(), "Invalid network backing for the network adapter.");
        }

        internal void Relocate(VmState vm, VirtualMachineRelocateSpec spec)
        {
            DatastoreState datastore = State.Datastores.FirstOrDefault(d => spec.Datastore != null && d.Moref == spec.Datastore.Value);
            if (datastore == null)
                throw Fault(new ManagedObjectNotFound(), "The object 'vim.Datastore:{0}' has already been deleted or has not been completely created", spec.Datastore == null ? null : spec.Datastore.Value);
            if (!datastore.Accessible)
                throw Fault(new MethodFault(), "The datastore '{0}' is not accessible.", datastore.Name);
            vm.Datastore = datastore.Moref;
        }

        // Snapshots.

        internal ManagedObjectReference CreateSnapshot(VmState vm, string name, string description, bool memory)
        {
            DateTime now = DateTime.Now;
            _clock = now > _clock ? now : _clock.AddMilliseconds(1);
            var snapshot = new SnapshotState
            {
                Moref = NextId("snapshot"),
                Name = name,
                Description = description,
                CreateTime = _clock,
                Saved = vm.Copy()
            };
            // Without memory there is no running guest to return to: the snapshot is of a powered-off VM.
            if (!memory)
                snapshot.Saved.PowerState = VirtualMachinePowerState.poweredOff;
            SnapshotState current = Locate(vm.Snapshots, vm.CurrentSnapshot, out _, out _);
            (current == null ? vm.Snapshots : current.Children).Add(snapshot);
            vm.CurrentSnapshot = snapshot.Moref;
            return new ManagedObjectReference("VirtualMachineSnapshot", snapshot.Moref);
        }

        internal SnapshotState Snapshot(string moref, out VmState owner)
        {
            foreach (VmState vm in State.Vms)
            {
                SnapshotState found = Locate(vm.Snapshots, moref, out _, out _);
                if (found != null)
                {
                    owner = vm;
                    return found;
                }
            }
            owner = null;
            return null;
        }

        internal static SnapshotState Locate(List<SnapshotState> roots, string moref, out List<SnapshotState> siblings, out SnapshotState parent)
        {
            var pending = new Stack<Tuple<List<SnapshotState>, SnapshotState>>();
            pending.Push(Tuple.Create(roots, (SnapshotState)null));
            while (pending.Count > 0)
            {
                var level = pending.Pop();
                foreach (SnapshotState snapshot in level.Item1)
                {
                    if (snapshot.Moref == moref)
                    {
                        siblings = level.Item1;
                        parent = level.Item2;
                        return snapshot;
                    }
                    pending.Push(Tuple.Create(snapshot.Children, snapshot));
                }
            }
            siblings = null;
            parent = null;
            return null;
        }

        internal void RemoveSnapshot(VmState vm, string moref, bool removeChildren)
        {
            List<SnapshotState> siblings;
            SnapshotState parent;
            SnapshotState snapshot = Locate(vm.Snapshots, moref, out siblings, out parent);
            int index = siblings.IndexOf(snapshot);
            siblings.RemoveAt(index);
            if (!removeChildren)
                siblings.InsertRange(index, snapshot.Children);
            bool currentGone = vm.CurrentSnapshot == moref
                || (removeChildren && Locate(snapshot.Children, vm.CurrentSnapshot, out _, out _) != null);
            if (currentGone)
                vm.CurrentSnapshot = parent == null ? null : parent.Moref;
        }

        internal void RevertToSnapshot(VmState vm, string moref)
        {
            if (moref == null)
                throw Fault(new MethodFault(), "The virtual machine has no current snapshot.");
            SnapshotState snapshot = Locate(vm.Snapshots, moref, out _, out _);
            // Only power state, CPU count, memory, extra config and adapters come back. The files
            // in GuestDir are left as they are, unlike a vSphere revert, which also returns the
            // disks to the snapshot's content.
            vm.Restore(snapshot.Saved);
            vm.CurrentSnapshot = moref;
        }

        // Guest operations.

        internal VmState GuestVm(ManagedObjectReference moref, GuestAuthentication auth)
        {
            VmState vm = Vm(moref.Value);
            if (vm.ToolsStatus != VirtualMachineToolsStatus.toolsOk)
                throw Fault(new MethodFault(), "The guest operations agent could not be contacted.");
            var login = auth as NamePasswordAuthentication;
            if (login == null || login.Username != vm.GuestUser || login.Password != vm.GuestPassword)
                throw Fault(new InvalidGuestLogin(), "Failed to authenticate with the guest operating system using the supplied credentials.");
            return vm;
        }

        internal long StartProgram(VmState vm, GuestProgramSpec spec)
        {
            // A request takes a round trip through vCenter, the host and the guest's tools before the
            // program starts; like the guest tools on Linux, they start it through /bin/sh -c.
            Thread.Sleep(GuestRoundTripMs);
            string command = "\"" + spec.ProgramPath + "\" " + spec.Arguments;
            var start = new ProcessStartInfo("/bin/sh", "-c '" + command.Replace("'", "'\\''") + "'")
            {
                UseShellExecute = false,
                WorkingDirectory = string.IsNullOrEmpty(spec.WorkingDirectory) ? vm.GuestDir : spec.WorkingDirectory
            };
            Process process;
            try
            {
                process = Process.Start(start);
            }
            catch (Exception ex)
            {
                throw Fault(new MethodFault(), "Cannot start {0} in the guest: {1}", spec.ProgramPath, ex.Message);
            }
            lock (_guestProcesses)
            {
                if (!_guestProcesses.ContainsKey(vm.Moref))
                    _guestProcesses[vm.Moref] = new List<Process>();
                _guestProcesses[vm.Moref].Add(process);
            }
            return process.Id;
        }

        internal GuestProcessInfo[] Processes(VmState vm, long[] pids)
        {
            lock (_guestProcesses)
            {
                List<Process> started;
                if (!_guestProcesses.TryGetValue(vm.Moref, out started))
                    return new GuestProcessInfo[0];
                // Only processes started through StartProgram are listed; vSphere also lists the
                // guest's other running processes. Name is always sh, and the command line is the
                // quoted shell string without its leading -c.
                return started.Where(p => pids == null || pids.Contains(p.Id))
                    .Select(p => new GuestProcessInfo
                    {
                        Pid = p.Id,
                        Name = "sh",
                        CmdLine = p.StartInfo.Arguments.Substring(3),
                        ExitCode = p.HasExited ? p.ExitCode : (int?)null
                    }).ToArray();
            }
        }

        internal void Terminate(VmState vm, long pid)
        {
            lock (_guestProcesses)
            {
                Process process = _guestProcesses[vm.Moref].FirstOrDefault(p => p.Id == pid);
                if (process == null)
                    throw Fault(new MethodFault(), "Process {0} not found in the guest.", pid);
                if (!process.HasExited)
                    process.Kill();
            }
        }
    }

    /// <summary>
    /// The loopback HTTP listener that guest file transfer URLs point at: a PUT writes the guest file, a GET
    /// reads it.
    /// </summary>
    internal static class GuestFileTransfer
    {
        private static readonly Dictionary<string, string> files = new Dictionary<string, string>();
        private static HttpListener listener;
        private static int port;

        public static string Url(string path)
        {
            lock (files)
            {
                if (listener == null)
                    Start();
                string token = Guid.NewGuid().ToString("N");
                files[token] = path;
                // The URL is plain http on the loopback address, whereas vSphere hands out https
                // URLs that lead to the ESXi host.
                return string.Format("http://127.0.0.1:{0}/guestFile?id={1}", port, token);
            }
        }

        private static void Start()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private static void Serve()
        {
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string path;
                lock (files)
                    files.TryGetValue(context.Request.QueryString["id"] ?? string.Empty, out path);
                try
                {
                    if (path == null)
                        context.Response.StatusCode = 404;
                    else if (context.Request.HttpMethod == "PUT")
                    {
                        using (FileStream file = File.Create(path))
                            context.Request.InputStream.CopyTo(file);
                    }
                    else
                    {
                        byte[] content = File.ReadAllBytes(path);
                        context.Response.ContentLength64 = content.Length;
                        context.Response.OutputStream.Write(content, 0, content.Length);
                    }
                }
                catch (IOException)
                {
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }
    }

    // The inventory, as the JSON file gives it.

    internal class Inventory
    {
        public string User;
        public string Password;
        public string Version = "6.7.0";
        public string Datacenter = "Datacenter";
        public Dictionary<string, string> Settings = new Dictionary<string, string>();
        public List<HostState> Hosts = new List<HostState>();
        public List<NamedState> Networks = new List<NamedState>();
        public List<NamedState> DvSwitches = new List<NamedState>();
        public List<PortgroupState> Portgroups = new List<PortgroupState>();
        public List<DatastoreState> Datastores = new List<DatastoreState>();
        public List<VmState> Vms = new List<VmState>();
    }

    internal class NamedState
    {
        public string Moref;
        public string Name;
        public string Uuid;
    }

    internal class HostState : NamedState
    {
        public string Version = "6.7.0";
        public List<string> Networks = new List<string>();
    }

    internal class PortgroupState : NamedState
    {
        public string DvSwitch;
    }

    internal class DatastoreState : NamedState
    {
        public bool Accessible = true;
    }

    internal class NicState
    {
        public int Key;
        public string Label;
        public string Mac;
        public string Network;
        public bool Connected = true;
        public bool StartConnected = true;

        public NicState Clone()
        {
            return (NicState)MemberwiseClone();
        }
    }

    internal class SnapshotState
    {
        public string Moref;
        public string Name;
        public string Description;
        public DateTime CreateTime;
        public VmState Saved;
        public List<SnapshotState> Children = new List<SnapshotState>();
    }

    internal class VmState
    {
        public string Moref;
        public string Name;
        public string Uuid;
        public string InstanceUuid;
        public string GuestFullName;
        public string Host;
        public string Datastore;
        public VirtualMachinePowerState PowerState;
        public int NumCpu = 1;
        public long MemoryMB = 1024;
        public bool ToolsInstalled = true;
        public string GuestHostName;
        public string GuestUser;
        public string GuestPassword;
        public string GuestDir;
        public string ManagedBy;
        public VirtualSCSISharing ScsiSharing;
        public bool ToolsInstallerMounted;
        public Dictionary<string, string> ExtraConfig = new Dictionary<string, string>();
        public List<NicState> Nics = new List<NicState>();
        public List<SnapshotState> Snapshots = new List<SnapshotState>();
        public string CurrentSnapshot;

        public VirtualMachineToolsStatus ToolsStatus
        {
            get
            {
                if (!ToolsInstalled)
                    return VirtualMachineToolsStatus.toolsNotInstalled;
                // Tools count as running the moment the VM is powered on. In vSphere they report
                // toolsNotRunning until the guest has booted far enough to start them.
                return PowerState == VirtualMachinePowerState.poweredOn ? VirtualMachineToolsStatus.toolsOk : VirtualMachineToolsStatus.toolsNotRunning;
            }
        }

        /// <summary>
        /// The part of the VM a snapshot keeps: power state and configuration.
        /// </summary>
        public VmState Copy()
        {
            return new VmState
            {
                PowerState = PowerState,
                NumCpu = NumCpu,
                MemoryMB = MemoryMB,
                ExtraConfig = new Dictionary<string, string>(ExtraConfig),
                Nics = Nics.Select(n => n.Clone()).ToList()
            };
        }

        public void Restore(VmState saved)
        {
            VmState copy = saved.Copy();
            PowerState = copy.PowerState;
            NumCpu = copy.NumCpu;
            MemoryMB = copy.MemoryMB;
            ExtraConfig = copy.ExtraConfig;
            Nics = copy.Nics;
        }
    }
}
