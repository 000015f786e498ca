/*
 * Defines fixed numeric codes for job outcomes, virtual machine kinds, virtual machine
 * certification states and job kinds, with each member pinned to an explicit value so that stored
 * or exchanged numbers keep their meaning.
 */
namespace zenmerio.rdr.domain.models
{
    /// <summary>
    /// VSphere job result. 
    /// </summary>
    public enum JobResult : short
    {
        Created = 0,
        Successful = 1,
        Failed = 2,
        Running = 3,
        Warning = 4,
        Skip = 5,
        Cancelled = 6,
        Paused = 7,
        AlreadyRunning = 8
    }

    /// <summary>
    /// Virtual machine type.
    /// </summary>
    public enum VirtualMachineType : short
    {
        vm_backup = 0,
        vm_wir = 1,
        vm_replica = 2
    }

    /// <summary>
    /// Virtual machine state.
    /// </summary>
    public enum VirtualMachineState : short
    {
        /// <summary>
        /// The only negative member, placed below None.
        /// </summary>
        ClearCertificationBit = -1,
        None = 0,
        Error = 1,
        NotCertified = 2,
        Certified = 3,
        CertifiedWithWarning = 4,
    }

    /// <summary>
    /// No underlying type is given, so this enum is int-backed, unlike the short-backed enums above
    /// it.
    /// </summary>
    public enum JobType
    {
        Ueb = 0,
        San = 1,
    }
}
