// Stand-in for the vSphere SDK (VMware.Vim): the data objects, enums and faults that VimWrapper uses, with
// only the members it reads or sets. The views that act on them and the in-memory vCenter are in Views.cs
// and VCenter.cs.
using System;

namespace VMware.Vim
{
    public class ManagedObjectReference
    {
        public ManagedObjectReference()
        {
        }

        public ManagedObjectReference(string type, string value)
        {
            Type = type;
            Value = value;
        }

        public string Type { get; set; }
        public string Value { get; set; }
    }

    public enum TaskInfoState { queued, running, success, error }
    public enum VirtualMachinePowerState { poweredOff, poweredOn, suspended }
    public enum VirtualMachineToolsStatus { toolsNotInstalled, toolsNotRunning, toolsOld, toolsOk }
    public enum VirtualSCSISharing { noSharing, physicalSharing, virtualSharing }
    public enum VirtualDeviceConfigSpecOperation { add, remove, edit }
    public enum VirtualMachineMovePriority { lowPriority, highPriority, defaultPriority }

    public class MethodFault
    {
    }

    public class ManagedObjectNotFound : MethodFault
    {
    }

    public class InvalidPowerState : MethodFault
    {
    }

    public class InvalidGuestLogin : MethodFault
    {
    }

    public class InvalidArgument : MethodFault
    {
    }

    public class VimException : Exception
    {
        public VimException(string message, MethodFault fault) : base(message)
        {
            MethodFault = fault;
        }

        public MethodFault MethodFault { get; private set; }
    }

    public class LocalizedMethodFault
    {
        public string LocalizedMessage { get; set; }
    }

    public class TaskInfo
    {
        public TaskInfoState State { get; set; }
        public LocalizedMethodFault Error { get; set; }
    }

    public class UserSession
    {
        public string UserName { get; set; }
    }

    public class AboutInfo
    {
        public string Version { get; set; }
    }

    public class ServiceContent
    {
        public AboutInfo About { get; set; }
        public ManagedObjectReference SessionManager { get; set; }
        public ManagedObjectReference Setting { get; set; }
        public ManagedObjectReference GuestOperationsManager { get; set; }
    }

    public class VimService
    {
        public int Timeout { get; set; }
    }

    public class OptionValue
    {
        public string Key { get; set; }
        public object Value { get; set; }
    }

    public class Description
    {
        public string Label { get; set; }
        public string Summary { get; set; }
    }

    public class VirtualDeviceBackingInfo
    {
    }

    public class VirtualEthernetCardNetworkBackingInfo : VirtualDeviceBackingInfo
    {
        public ManagedObjectReference Network { get; set; }
        public string DeviceName { get; set; }
    }

    public class DistributedVirtualSwitchPortConnection
    {
        public string SwitchUuid { get; set; }
        public string PortgroupKey { get; set; }
    }

    public class VirtualEthernetCardDistributedVirtualPortBackingInfo : VirtualDeviceBackingInfo
    {
        public DistributedVirtualSwitchPortConnection Port { get; set; }
    }

    public class VirtualDeviceConnectInfo
    {
        public bool StartConnected { get; set; }
        public bool Connected { get; set; }
    }

    public class VirtualDevice
    {
        public int Key { get; set; }
        public Description DeviceInfo { get; set; }
        public VirtualDeviceBackingInfo Backing { get; set; }
        public VirtualDeviceConnectInfo Connectable { get; set; }
    }

    public class VirtualEthernetCard : VirtualDevice
    {
        public string MacAddress { get; set; }
    }

    public class VirtualSCSIController : VirtualDevice
    {
        public VirtualSCSISharing SharedBus { get; set; }
    }

    public class VirtualDeviceConfigSpec
    {
        public VirtualDeviceConfigSpecOperation Operation { get; set; }
        public VirtualDevice Device { get; set; }
    }

    public class VirtualHardware
    {
        public VirtualDevice[] Device { get; set; }
    }

    public class ManagedByInfo
    {
        public string ExtensionKey { get; set; }
    }

    public class VirtualMachineConfigInfo
    {
        public string Name { get; set; }
        public string Uuid { get; set; }
        public string InstanceUuid { get; set; }
        public string GuestFullName { get; set; }
        public ManagedByInfo ManagedBy { get; set; }
        public VirtualHardware Hardware { get; set; }
        public OptionValue[] ExtraConfig { get; set; }
    }

    public class VirtualMachineConfigSpec
    {
        public int? NumCPUs { get; set; }
        public long? MemoryMB { get; set; }
        public OptionValue[] ExtraConfig { get; set; }
        public VirtualDeviceConfigSpec[] DeviceChange { get; set; }
    }

    public class VirtualMachineRelocateSpec
    {
        public ManagedObjectReference Datastore { get; set; }
    }

    /// <summary>
    /// Here ElementDescription stands alone. In the vSphere SDK it extends Description, so it also
    /// carries Summary and can be passed wherever a Description is expected; code relying on that
    /// does not compile against this type.
    /// </summary>
    public class ElementDescription
    {
        public string Key { get; set; }
        public string Label { get; set; }
    }

    public class ChoiceOption
    {
        public ElementDescription[] ChoiceInfo { get; set; }
    }

    public class VirtualMachineQuestionInfo
    {
        public string Id { get; set; }
        public string Text { get; set; }
        public ChoiceOption Choice { get; set; }
    }

    public class VirtualMachineRuntimeInfo
    {
        public ManagedObjectReference Host { get; set; }
        public VirtualMachinePowerState PowerState { get; set; }
        public VirtualMachineQuestionInfo Question { get; set; }
    }

    public class VirtualMachineSummary
    {
        public VirtualMachineRuntimeInfo Runtime { get; set; }
    }

    public class GuestNicInfo
    {
        public string Network { get; set; }
        public string MacAddress { get; set; }
    }

    public class GuestInfo
    {
        public string GuestFullName { get; set; }
        public string HostName { get; set; }
        public VirtualMachineToolsStatus? ToolsStatus { get; set; }
        public GuestNicInfo[] Net { get; set; }
    }

    public class VirtualMachineSnapshotTree
    {
        public ManagedObjectReference Snapshot { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public DateTime CreateTime { get; set; }
        public VirtualMachinePowerState State { get; set; }
        public VirtualMachineSnapshotTree[] ChildSnapshotList { get; set; }
    }

    public class VirtualMachineSnapshotInfo
    {
        public ManagedObjectReference CurrentSnapshot { get; set; }
        public VirtualMachineSnapshotTree[] RootSnapshotList { get; set; }
    }

    public class AboutProduct
    {
        public string Version { get; set; }
    }

    public class HostConfigInfo
    {
        public AboutProduct Product { get; set; }
    }

    public class DVPortgroupConfigInfo
    {
        public string Name { get; set; }
        public ManagedObjectReference DistributedVirtualSwitch { get; set; }
    }

    public class GuestAuthentication
    {
    }

    public class NamePasswordAuthentication : GuestAuthentication
    {
        public string Username { get; set; }
        public string Password { get; set; }
    }

    public class GuestFileAttributes
    {
    }

    public class GuestPosixFileAttributes : GuestFileAttributes
    {
        public long? Permissions { get; set; }
    }

    public class GuestProgramSpec
    {
        public string ProgramPath { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }
    }

    public class GuestProcessInfo
    {
        public string Name { get; set; }
        public long Pid { get; set; }
        public string CmdLine { get; set; }
        public int? ExitCode { get; set; }
    }

    public class GuestFileInfo
    {
        public string Path { get; set; }
        public long Size { get; set; }
    }

    public class GuestListFileInfo
    {
        public GuestFileInfo[] Files { get; set; }
        public int Remaining { get; set; }
    }

    public class FileTransferInformation
    {
        public long Size { get; set; }
        public string Url { get; set; }
    }
}
