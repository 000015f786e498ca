using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace zenmerio.rdr.domain.models
{
    // VM and the pieces of VMs (VM Network Interfaces in case of VM)
    // relate to VMs at the appliance and not to virtual environment VMs themselves.
    // VM entites at the appliance track ownership of virtual machines by jobs.

    public class vm
    {
        /// <summary>
        /// The database generates the id.
        /// </summary>
        [Key]
        [DatabaseGenerated(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.Identity)]
        public int id { get; set; }
        /// <summary>
        /// Instance id is used to link a down-streamed vm to an existing one
        /// The current implementation will look up the range of instance ids allowed by a job and
        /// set the MaxRecoveryPoint ONLY when this vm is new or has never had a recovery point.  
        /// </summary>
        [Required]
        public int instance_id { get; set; }
        [Required]
        public string name { get; set; }
        /// <summary>
        /// Defaults keep a new VM powered on, not failed over, with 3 restore points.
        /// </summary>
        public string vm_ref { get; set; }
        public int num_cpu { get; set; }
        public int memory_mb { get; set; }
        public VirtualMachineType vm_type { get; set; }

        public bool is_poweron { get; set; }
        public string failover_id { get; set; }

        /// <summary>
        /// Win numbering starts from 2 (x:\). Set to 1 incase your started vms are not starting in correct order
        /// Lower the number higher the priority
        /// </summary>
        [Required]
        public int boot_order { get; set; }

        /// <summary>
        /// number of restore points (1-30)
        /// </summary>
        [Range(1, 30)]
        public short max_recovery_point { get; set; }
        /// <summary>
        /// Every VM belongs to exactly one job.
        /// </summary>
        [Required]
        public int job_id { get; set; }
        [ForeignKey("job_id")]
        public virtual job job { get; set; }
        public int guest_credential_id { get; set; }
        public string guest_os { get; set; }
        public int delay { get; set; }
        public virtual ICollection<vm_ip> vm_ips { get; set; }
        public virtual ICollection<vm_test> vm_tests { get; set; }
        /// <summary>
        /// Time of the last recovery point; null leaves RPO status Failed unless the target is zero
        /// or less.
        /// </summary>
        public DateTime? last_rp { get; set; }
        /// <summary>
        /// Last recovery time in minutes, turned into a TimeSpan by job compliance.
        /// </summary>
        public long? last_rt { get; set; }

        public bool is_failover { get; set; }
        public string datastore_name { get; set; }
        public string datastore_ref { get; set; }

        public string recovery_network_name { get; set; }
        public string recovery_network_ref { get; set; }
        public string recovery_network_vlan { get; set; }

        public string resource_pool_name { get; set; }
        public string resource_pool_ref { get; set; }

        /// <summary>
        /// Runtime state only; it is not stored.
        /// </summary>
        [NotMapped]
        public VirtualMachineState vm_state { get; set; }

        public vm()
        {
            this.failover_id = null;
            this.is_poweron = true;
            this.max_recovery_point = 3;
        }
    }


    /// <summary>
    /// VM variant with no extra fields.
    /// </summary>
    public class vm_ueb : vm
    {
        public vm_ueb() : base() { }
    }
}
