using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using zenmerio.rdr.common;

namespace zenmerio.rdr.domain.models
{
    /// <summary>
    /// Record of one job run; the database generates its id.
    /// </summary>
    public class job_session
    {
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        [Key]
        public int id { get; set; }
        public int job_id { get; set; }
        public DateTime start_time { get; set; }
        public Nullable<DateTime> end_time { get; set; }
        public JobResult result { get; set; }
        public String detail { get; set; }
        public String debug_trace { get; set; }
        public JobOperationType operation { get; set; }
        public ServerType server_type { get; set; }
    }

    /// <summary>
    /// Stored as Int16; the member order fixes the stored values (Test is 0), so new members belong
    /// at the end.
    /// </summary>
    public enum JobOperationType : Int16
    {
        /// <summary>
        /// Non-destructive test of VMs contained in Job
        /// </summary>
        Test,

        /// <summary>
        /// Failover VMs contained in Job to HyperV server
        /// </summary>
        Failover,

        /// <summary>
        /// Replicate VMs in job to HyperV lab
        /// </summary>
        InstantLab,

        /// <summary>
        /// If IR VMs exist, will undo job and return appliance to normal production mode
        /// </summary>
        Discard,

        /// <summary>
        /// Commit first failover operation performed via Failback VM 
        /// </summary>
        Commit
    }
}
