/*
 * Declares the enumerations shared by the job code: interval units, job status, run results,
 * server types, job step actions and service profile frequencies. RunJobResult and JobStepAction
 * carry Description attributes. The GetStringValue extensions read those attributes by reflection
 * to produce display text, so editing an attribute changes what callers show. JobStatus,
 * JobStepAction and ServiceProfileFrequency pin explicit numbers, so their stored values stay the
 * same if members are reordered. IntervalUnit, RunJobResult and ServerType are numbered implicitly
 * from zero in declaration order.
 */
namespace zenmerio.rdr.common
{
    using System.ComponentModel;

    /// <summary>
    /// Backed by short, so Minutes is 0 and Hours is 1.
    /// </summary>
    public enum IntervalUnit : short
    {
        Minutes,
        Hours
    }

    public enum JobStatus
    {
        Normal = 0,
        Failover = 1,
        InstantLab = 2
    }

    public enum RunJobResult
    {
        [Description("OK")]
        Ok,
        [Description("Fatal error")]
        Error,
        [Description("The Job is already running")]
        AlreadyRunning,
        [Description("Copy Data Managment is not licensed for this system")]
        InvalidLicense,
        [Description("The Job is not running")]
        NotRunning
    }

    public enum ServerType
    {
        Unknown,
        VMware,
        HyperV,
        WindowsAgent
    }

    public enum JobStepAction
    {
        [Description("Job")]
        Job = 0,
        [Description("Get Job Properties")]
        GetJobData = 1,
        [Description("Finish Job")]
        FinishJob = 2,
        [Description("Virtual Machine")]
        VirtualMachine = 3,
        [Description("Pause")]
        Pause = 4,
        [Description("Post Script")]
        PostScript = 5,
        [Description("Boot Order")]
        BootOrder = 6,
        [Description("Power On VM")]
        PowerOnVM = 7,
        [Description("Power Off VM")]
        PowerOffVM = 8,
        [Description("Shutdown VM")]
        ShutdownVM = 9,
        [Description("Guest OS Script")]
        GuestOSScript = 10,
        [Description("Reconfigure VM")]
        ReconfigureResources = 11,
        [Description("Start Instant Recovery")]
        StartIR = 12,
        [Description("Stop Instant Recovery")]
        StopIR = 13,
        [Description("Storage Move")]
        StorageMove = 14,
        [Description("Create VM Snapshot")]
        CreateVMSnapshot = 15,
        [Description("Revert VM Snapshot")]
        RevertToSnapshot = 16,
        [Description("Remove VM")]
        RemoveAllVms = 17,
        [Description("Reconfigure IP")]
        ReconfigureIP = 18,
        [Description("RPO Compliance")]
        CheckRPO = 19
    }

    public enum ServiceProfileFrequency
    {
        MINUTE = 0,
        HOUR = 1,
        DAY = 2,
        MONTH = 3,
    }
}
