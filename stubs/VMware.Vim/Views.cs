// Stand-in for the vSphere SDK (VMware.Vim): the client and the managed object views VimWrapper calls, each
// acting on the in-memory vCenter of VCenter.cs. A view is a copy of the state when it was fetched;
// UpdateViewData fetches it again.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace VMware.Vim
{
    /// <summary>
    /// Gives callers a vSphere-style client whose Connect binds it to the in-memory vCenter named
    /// by the URL host, whose Login opens a session, and whose GetView and FindEntityViews build
    /// views that copy inventory state under a lock on that vCenter. Connect then Login must come
    /// before any view lookup. View methods change or query that shared vCenter directly, and guest
    /// file calls use the local file system.
    /// </summary>
    public interface VimClient
    {
        ServiceContent ServiceContent { get; }
        int ServiceTimeout { get; set; }
        VimService VimService { get; }
        ServiceContent Connect(string serviceUrl);
        UserSession Login(string username, string password);
        ViewBase GetView(ManagedObjectReference moRef, string[] properties);
        IList<EntityViewBase> FindEntityViews(Type viewType, ManagedObjectReference beginEntity, NameValueCollection filter, string[] properties);
        void WaitForTask(ManagedObjectReference task);
    }

    public class VimClientImpl : VimClient
    {
        private UserSession _session;

        public ServiceContent ServiceContent { get; private set; }
        public int ServiceTimeout { get; set; }
        public VimService VimService { get; } = new VimService();
        internal VCenter Center { get; private set; }

        public ServiceContent Connect(string serviceUrl)
        {
            Center = VCenter.For(new Uri(serviceUrl).Host);
            Center.RequireRunning();
            ServiceContent = new ServiceContent
            {
                About = new AboutInfo { Version = Center.State.Version },
                SessionManager = new ManagedObjectReference("SessionManager", "SessionManager"),
                Setting = new ManagedObjectReference("OptionManager", "VpxSettings"),
                GuestOperationsManager = new ManagedObjectReference("GuestOperationsManager", "guestOperationsManager")
            };
            return ServiceContent;
        }

        /// <summary>
        /// Answers null when the user or password is not the one the inventory accepts.
        /// </summary>
        public UserSession Login(string username, string password)
        {
            // In the vSphere SDK a rejected login throws an InvalidLogin fault rather than
            // returning null.
            if (Center == null || username != Center.State.User || password != Center.State.Password)
                return null;
            _session = new UserSession { UserName = username };
            return _session;
        }

        private void RequireSession()
        {
            Center.RequireRunning();
            if (_session == null)
                throw VCenter.Fault(new MethodFault(), "The session is not authenticated.");
        }

        /// <summary>
        /// The properties argument is ignored here, so every view property is filled, whereas the
        /// SDK fills only the properties listed.
        /// </summary>
        public ViewBase GetView(ManagedObjectReference moRef, string[] properties)
        {
            RequireSession();
            ViewBase view;
            lock (Center)
                view = NewView(moRef);
            if (view != null)
            {
                view.MoRef = moRef;
                view.Client = this;
                view.UpdateViewData();
            }
            return view;
        }

        private ViewBase NewView(ManagedObjectReference moRef)
        {
            Inventory state = Center.State;
            string id = moRef.Value;
            switch (moRef.Type)
            {
                case "Datacenter": return id == "datacenter-1" ? new Datacenter() : null;
                case "VirtualMachine": return state.Vms.Any(v => v.Moref == id) ? new VirtualMachine() : null;
                case "HostSystem": return state.Hosts.Any(h => h.Moref == id) ? new HostSystem() : null;
                case "Datastore": return state.Datastores.Any(d => d.Moref == id) ? new Datastore() : null;
                case "Network": return state.Networks.Any(n => n.Moref == id) ? new Network() : null;
                case "DistributedVirtualPortgroup": return state.Portgroups.Any(p => p.Moref == id) ? new DistributedVirtualPortgroup() : null;
                case "DistributedVirtualSwitch": return state.DvSwitches.Any(s => s.Moref == id) ? new DistributedVirtualSwitch() : null;
                case "VirtualMachineSnapshot": return Center.Snapshot(id, out _) != null ? new VirtualMachineSnapshot() : null;
                case "Task": return Center.Task(id) != null ? new Task() : null;
                case "SessionManager": return id == ServiceContent.SessionManager.Value ? new SessionManager() : null;
                case "OptionManager": return id == ServiceContent.Setting.Value ? new OptionManager() : null;
                case "GuestOperationsManager": return id == ServiceContent.GuestOperationsManager.Value ? new GuestOperationsManager() : null;
                case "GuestAuthManager": return id == "guestAuthManager" ? new GuestAuthManager() : null;
                case "GuestFileManager": return id == "guestFileManager" ? new GuestFileManager() : null;
                case "GuestProcessManager": return id == "guestProcessManager" ? new GuestProcessManager() : null;
                default: return null;
            }
        }

        /// <summary>
        /// Each filter value is a regular expression matched against the property it names; no match
        /// gives null.
        /// </summary>
        public IList<EntityViewBase> FindEntityViews(Type viewType, ManagedObjectReference beginEntity, NameValueCollection filter, string[] properties)
        {
            // beginEntity and properties are ignored in this stub, whereas the SDK searches only
            // under beginEntity and fills only the listed properties.
            RequireSession();
            List<ManagedObjectReference> found;
            lock (Center)
            {
                if (viewType == typeof(VirtualMachine))
                    found = Center.State.Vms.Where(vm => filter == null || filter.AllKeys.All(key => Regex.IsMatch(Property(vm, key) ?? string.Empty, filter[key], RegexOptions.IgnoreCase)))
                        .Select(vm => new ManagedObjectReference("VirtualMachine", vm.Moref)).ToList();
                else if (viewType == typeof(Datacenter))
                    found = new List<ManagedObjectReference> { new ManagedObjectReference("Datacenter", "datacenter-1") };
                else
                    throw VCenter.Fault(new InvalidArgument(), "Unsupported view type {0}.", viewType.Name);
            }
            if (found.Count == 0)
                return null;
            return found.Select(moRef => (EntityViewBase)GetView(moRef, properties)).ToList();
        }

        private static string Property(VmState vm, string path)
        {
            switch (path.ToLowerInvariant())
            {
                case "name": return vm.Name;
                case "config.uuid": return vm.Uuid;
                case "config.instanceuuid": return vm.InstanceUuid;
                default: throw VCenter.Fault(new InvalidArgument(), "Invalid property {0}.", path);
            }
        }

        /// <summary>
        /// The SDK's WaitForTask blocks until the task finishes and throws if the task failed. This
        /// stub only checks that the task exists and returns at once.
        /// </summary>
        public void WaitForTask(ManagedObjectReference task)
        {
            TaskInfo info = Center.Task(task.Value);
            if (info == null)
                throw VCenter.Fault(new ManagedObjectNotFound(), "Task {0} not found.", task.Value);
        }
    }

    public class ViewBase
    {
        public ManagedObjectReference MoRef { get; set; }
        public VimClient Client { get; set; }

        internal VCenter Center
        {
            get { return ((VimClientImpl)Client).Center; }
        }

        public virtual void UpdateViewData()
        {
        }

        internal static ManagedObjectReference Ref(string type, string value)
        {
            return value == null ? null : new ManagedObjectReference(type, value);
        }
    }

    public class EntityViewBase : ViewBase
    {
        public string Name { get; set; }
    }

    public class Datacenter : EntityViewBase
    {
        public override void UpdateViewData()
        {
            Name = Center.State.Datacenter;
        }
    }

    public class VirtualMachine : EntityViewBase
    {
        public VirtualMachineConfigInfo Config { get; set; }
        public VirtualMachineRuntimeInfo Runtime { get; set; }
        public VirtualMachineSummary Summary { get; set; }
        public GuestInfo Guest { get; set; }
        public VirtualMachineSnapshotInfo Snapshot { get; set; }

        public override void UpdateViewData()
        {
            lock (Center)
            {
                VmState vm = Center.Vm(MoRef.Value);
                Name = vm.Name;
                Config = ConfigOf(Center, vm);
                Config.Name = vm.Name;
                Config.Uuid = vm.Uuid;
                Config.InstanceUuid = vm.InstanceUuid;
                Config.GuestFullName = vm.GuestFullName;
                Config.ManagedBy = vm.ManagedBy == null ? null : new ManagedByInfo { ExtensionKey = vm.ManagedBy };
                Runtime = new VirtualMachineRuntimeInfo { Host = Ref("HostSystem", vm.Host), PowerState = vm.PowerState };
                Summary = new VirtualMachineSummary { Runtime = Runtime };
                bool toolsOk = vm.ToolsStatus == VirtualMachineToolsStatus.toolsOk;
                Guest = new GuestInfo
                {
                    GuestFullName = toolsOk ? vm.GuestFullName : null,
                    HostName = toolsOk ? vm.GuestHostName : null,
                    ToolsStatus = vm.ToolsStatus,
                    Net = toolsOk ? vm.Nics.Select(n => new GuestNicInfo { MacAddress = n.Mac, Network = n.Network }).ToArray() : null
                };
                Snapshot = vm.Snapshots.Count == 0 ? null : new VirtualMachineSnapshotInfo
                {
                    CurrentSnapshot = Ref("VirtualMachineSnapshot", vm.CurrentSnapshot),
                    RootSnapshotList = Trees(vm.Snapshots)
                };
            }
        }

        internal static VirtualMachineConfigInfo ConfigOf(VCenter center, VmState vm)
        {
            var devices = vm.Nics.Select(nic => (VirtualDevice)new VirtualEthernetCard
            {
                Key = nic.Key,
                MacAddress = nic.Mac,
                DeviceInfo = new Description { Label = nic.Label, Summary = nic.Network },
                Connectable = new VirtualDeviceConnectInfo { Connected = nic.Connected, StartConnected = nic.StartConnected },
                Backing = BackingOf(center, nic.Network)
            }).ToList();
            devices.Add(new VirtualSCSIController { Key = 1000, DeviceInfo = new Description { Label = "SCSI controller 0" }, SharedBus = vm.ScsiSharing });
            return new VirtualMachineConfigInfo
            {
                Hardware = new VirtualHardware { Device = devices.ToArray() },
                ExtraConfig = vm.ExtraConfig.Select(o => new OptionValue { Key = o.Key, Value = o.Value }).ToArray()
            };
        }

        private static VirtualDeviceBackingInfo BackingOf(VCenter center, string network)
        {
            PortgroupState portgroup = center.State.Portgroups.FirstOrDefault(p => p.Moref == network);
            if (portgroup != null)
            {
                NamedState dvSwitch = center.State.DvSwitches.FirstOrDefault(s => s.Moref == portgroup.DvSwitch);
                return new VirtualEthernetCardDistributedVirtualPortBackingInfo
                {
                    Port = new DistributedVirtualSwitchPortConnection { PortgroupKey = portgroup.Moref, SwitchUuid = dvSwitch == null ? null : dvSwitch.Uuid }
                };
            }
            NamedState standard = center.State.Networks.FirstOrDefault(n => n.Moref == network);
            return new VirtualEthernetCardNetworkBackingInfo { Network = Ref("Network", network), DeviceName = standard == null ? null : standard.Name };
        }

        private static VirtualMachineSnapshotTree[] Trees(List<SnapshotState> snapshots)
        {
            if (snapshots.Count == 0)
                return null;
            return snapshots.Select(s => new VirtualMachineSnapshotTree
            {
                Snapshot = Ref("VirtualMachineSnapshot", s.Moref),
                Name = s.Name,
                Description = s.Description,
                CreateTime = s.CreateTime,
                State = s.Saved.PowerState,
                ChildSnapshotList = Trees(s.Children)
            }).ToArray();
        }

        private void Act(Action<VmState> operation)
        {
            lock (Center)
                operation(Center.Vm(MoRef.Value));
        }

        public void ReconfigVM(VirtualMachineConfigSpec spec)
        {
            Act(vm => Center.Reconfigure(vm, spec));
        }

        public ManagedObjectReference PowerOnVM_Task(ManagedObjectReference host)
        {
            return Center.RunTask(() => Center.PowerOn(Center.Vm(MoRef.Value)));
        }

        public ManagedObjectReference RelocateVM_Task(VirtualMachineRelocateSpec spec, VirtualMachineMovePriority? priority)
        {
            return Center.RunTask(() => Center.Relocate(Center.Vm(MoRef.Value), spec));
        }

        public void PowerOffVM()
        {
            Act(vm => Center.PowerOff(vm));
        }

        public void ShutdownGuest()
        {
            Act(vm => Center.ShutdownGuest(vm));
        }

        public void Destroy()
        {
            Act(vm => Center.Destroy(vm));
        }

        public void Rename(string newName)
        {
            Act(vm => vm.Name = newName);
        }

        public void MountToolsInstaller()
        {
            Act(vm => vm.ToolsInstallerMounted = true);
        }

        /// <summary>
        /// Always throws here, whatever is asked, unlike the SDK, which answers a pending question
        /// on the virtual machine.
        /// </summary>
        public void AnswerVM(string questionId, string answerChoice)
        {
            throw VCenter.Fault(new InvalidArgument(), "No question {0} is pending.", questionId);
        }

        public void RevertToCurrentSnapshot(ManagedObjectReference host, bool? suppressPowerOn)
        {
            Act(vm => Center.RevertToSnapshot(vm, vm.CurrentSnapshot));
        }

        /// <summary>
        /// The quiesce flag is ignored in this stub, whereas the SDK passes it on so the guest file
        /// system is quiesced before the snapshot.
        /// </summary>
        public ManagedObjectReference CreateSnapshot(string name, string description, bool memory, bool quiesce)
        {
            ManagedObjectReference snapshot = null;
            Act(vm => snapshot = Center.CreateSnapshot(vm, name, description, memory));
            return snapshot;
        }
    }

    public class VirtualMachineSnapshot : ViewBase
    {
        public VirtualMachineConfigInfo Config { get; set; }

        public override void UpdateViewData()
        {
            lock (Center)
                Config = VirtualMachine.ConfigOf(Center, Snapshot(out _).Saved);
        }

        private SnapshotState Snapshot(out VmState owner)
        {
            SnapshotState snapshot = Center.Snapshot(MoRef.Value, out owner);
            if (snapshot == null)
                throw VCenter.Fault(new ManagedObjectNotFound(), "The object 'vim.vm.Snapshot:{0}' has already been deleted", MoRef.Value);
            return snapshot;
        }

        public void RemoveSnapshot(bool removeChildren, bool? consolidate)
        {
            lock (Center)
            {
                Snapshot(out VmState owner);
                Center.RemoveSnapshot(owner, MoRef.Value, removeChildren);
            }
        }

        public void RevertToSnapshot(ManagedObjectReference host, bool? suppressPowerOn)
        {
            lock (Center)
            {
                Snapshot(out VmState owner);
                Center.RevertToSnapshot(owner, MoRef.Value);
            }
        }
    }

    public class HostSystem : EntityViewBase
    {
        public HostConfigInfo Config { get; set; }
        public ManagedObjectReference Parent { get; set; }
        public ManagedObjectReference[] Network { get; set; }

        public override void UpdateViewData()
        {
            HostState host = Center.State.Hosts.First(h => h.Moref == MoRef.Value);
            Name = host.Name;
            Config = new HostConfigInfo { Product = new AboutProduct { Version = host.Version } };
            // A fixed parent is returned for every host, unlike the SDK, which reports the host's
            // actual parent compute resource.
            Parent = new ManagedObjectReference("ClusterComputeResource", "domain-c1");
            Network = host.Networks.Select(n => new ManagedObjectReference(n.StartsWith("dvportgroup") ? "DistributedVirtualPortgroup" : "Network", n)).ToArray();
        }
    }

    public class Task : ViewBase
    {
        public TaskInfo Info { get; set; }

        public override void UpdateViewData()
        {
            Info = Center.Task(MoRef.Value);
        }
    }

    public class Datastore : EntityViewBase
    {
        public override void UpdateViewData()
        {
            Name = Center.State.Datastores.First(d => d.Moref == MoRef.Value).Name;
        }
    }

    public class Network : EntityViewBase
    {
        public override void UpdateViewData()
        {
            Name = Center.State.Networks.First(n => n.Moref == MoRef.Value).Name;
        }
    }

    public class DistributedVirtualPortgroup : EntityViewBase
    {
        public DVPortgroupConfigInfo Config { get; set; }

        public override void UpdateViewData()
        {
            PortgroupState portgroup = Center.State.Portgroups.First(p => p.Moref == MoRef.Value);
            Name = portgroup.Name;
            Config = new DVPortgroupConfigInfo { Name = portgroup.Name, DistributedVirtualSwitch = Ref("DistributedVirtualSwitch", portgroup.DvSwitch) };
        }
    }

    public class DistributedVirtualSwitch : EntityViewBase
    {
        public string Uuid { get; set; }

        public override void UpdateViewData()
        {
            NamedState dvSwitch = Center.State.DvSwitches.First(s => s.Moref == MoRef.Value);
            Name = dvSwitch.Name;
            Uuid = dvSwitch.Uuid;
        }
    }

    public class SessionManager : ViewBase
    {
        public string AcquireCloneTicket()
        {
            return "cst-VCT-" + Guid.NewGuid();
        }
    }

    public class OptionManager : ViewBase
    {
        public OptionValue[] Setting { get; set; }

        public override void UpdateViewData()
        {
            lock (Center)
                Setting = Center.State.Settings.Select(s => new OptionValue { Key = s.Key, Value = s.Value }).ToArray();
        }
    }

    public class GuestOperationsManager : ViewBase
    {
        public ManagedObjectReference AuthManager { get; } = new ManagedObjectReference("GuestAuthManager", "guestAuthManager");
        public ManagedObjectReference FileManager { get; } = new ManagedObjectReference("GuestFileManager", "guestFileManager");
        public ManagedObjectReference ProcessManager { get; } = new ManagedObjectReference("GuestProcessManager", "guestProcessManager");
    }

    public class GuestAuthManager : ViewBase
    {
        public void ValidateCredentialsInGuest(ManagedObjectReference vm, GuestAuthentication auth)
        {
            lock (Center)
                Center.GuestVm(vm, auth);
        }
    }

    public class GuestFileManager : ViewBase
    {
        /// <summary>
        /// The guest file calls here act on the local file system of the process, not inside a
        /// guest operating system as the SDK does. Credentials are only checked against the
        /// inventory.
        /// </summary>
        public string CreateTemporaryFileInGuest(ManagedObjectReference vm, GuestAuthentication auth, string prefix, string suffix, string directoryPath)
        {
            string dir;
            lock (Center)
                dir = string.IsNullOrEmpty(directoryPath) ? Center.GuestVm(vm, auth).GuestDir : directoryPath;
            string path = Path.Combine(dir, prefix + "vmware" + Guid.NewGuid().ToString("N").Substring(0, 8) + suffix);
            File.WriteAllText(path, string.Empty);
            return path;
        }

        public string InitiateFileTransferToGuest(ManagedObjectReference vm, GuestAuthentication auth, string guestFilePath, GuestFileAttributes fileAttributes, long fileSize, bool overwrite)
        {
            lock (Center)
                Center.GuestVm(vm, auth);
            if (!overwrite && File.Exists(guestFilePath))
                throw VCenter.Fault(new MethodFault(), "File {0} already exists.", guestFilePath);
            return GuestFileTransfer.Url(guestFilePath);
        }

        public FileTransferInformation InitiateFileTransferFromGuest(ManagedObjectReference vm, GuestAuthentication auth, string guestFilePath)
        {
            lock (Center)
                Center.GuestVm(vm, auth);
            if (!File.Exists(guestFilePath))
                throw VCenter.Fault(new MethodFault(), "File {0} was not found.", guestFilePath);
            return new FileTransferInformation { Size = new FileInfo(guestFilePath).Length, Url = GuestFileTransfer.Url(guestFilePath) };
        }

        public GuestListFileInfo ListFilesInGuest(ManagedObjectReference vm, GuestAuthentication auth, string filePath, int? index, int? maxResults, string matchPattern)
        {
            lock (Center)
                Center.GuestVm(vm, auth);
            if (!Directory.Exists(filePath))
                throw VCenter.Fault(new MethodFault(), "Directory {0} was not found.", filePath);
            // Only files are listed here. The SDK's ListFilesInGuest also returns directories.
            GuestFileInfo[] files = new DirectoryInfo(filePath).GetFiles()
                .Where(f => string.IsNullOrEmpty(matchPattern) || Regex.IsMatch(f.Name, matchPattern))
                .OrderBy(f => f.Name).Select(f => new GuestFileInfo { Path = f.Name, Size = f.Length }).ToArray();
            int skip = index ?? 0;
            int take = maxResults ?? files.Length;
            return new GuestListFileInfo { Files = files.Skip(skip).Take(take).ToArray(), Remaining = Math.Max(0, files.Length - skip - take) };
        }
    }

    public class GuestProcessManager : ViewBase
    {
        private VmState GuestVm(ManagedObjectReference vm, GuestAuthentication auth)
        {
            lock (Center)
                return Center.GuestVm(vm, auth);
        }

        public long StartProgramInGuest(ManagedObjectReference vm, GuestAuthentication auth, GuestProgramSpec spec)
        {
            return Center.StartProgram(GuestVm(vm, auth), spec);
        }

        public GuestProcessInfo[] ListProcessesInGuest(ManagedObjectReference vm, GuestAuthentication auth, long[] pids)
        {
            return Center.Processes(GuestVm(vm, auth), pids);
        }

        public void TerminateProcessInGuest(ManagedObjectReference vm, GuestAuthentication auth, long pid)
        {
            Center.Terminate(GuestVm(vm, auth), pid);
        }
    }
}
