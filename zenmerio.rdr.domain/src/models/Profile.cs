using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text;
using zenmerio.rdr.common;
using zenmerio.rdr.domain.dtos;

namespace zenmerio.rdr.domain.models
{
    /// <summary>
    /// Recovery profile holding RPO and RTO targets plus placement and network settings.
    /// </summary>
    public class profile
    {
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        [Key]
        public int id { get; set; }
        [Required]
        public string name { get; set; }
        public int version { get; set; }
        /// <summary>
        /// Checked by IsValid only when this is true.
        /// </summary>
        public bool is_compliance_enabled { get; set; }
        /// <summary>
        /// Read together with rpo_frequency; values of zero or less count as always met in
        /// compliance.
        /// </summary>
        public int rpo { get; set; }
        public ServiceProfileFrequency rpo_frequency { get; set; }
        public int rto { get; set; }
        public ServiceProfileFrequency rto_frequency { get; set; }
        [Required]
        public string server_id { get; set; }
        [NotMapped]
        public virtual ServerDto server { get; set; }
        [Required]
        public ServerType server_type { get; set; }
        [Required]
        public string datastore_name { get; set; }
        [Required]
        public string datastore_ref { get; set; }
        /// <summary>
        /// vSphere or HyperV test network name
        /// </summary>
        [Required]
        public string test_network_name { get; set; }
        /// <summary>
        /// vSphere network reference or HyperV vSwitch
        /// </summary>
        [Required]
        public string test_network_ref { get; set; }
        public string test_network_vlan { get; set; }
        [Required]
        public string recovery_network_name { get; set; }
        [Required]
        public string recovery_network_ref { get; set; }
        public string recovery_network_vlan { get; set; }
        public string resource_pool_name { get; set; }
        public string resource_pool_ref { get; set; }
        [Required]
        public string host_name { get; set; }
        [Required]
        public string host_ref { get; set; }
        /// <summary>
        /// Appliance network currently in the form of &lt;ip&gt;:&lt;port&gt;.  This was previously persisted on 
        /// individual jobs and this allows for centralized management when an Appliance changes addresses
        /// </summary>
        [Required]
        public String appliance_network { get; set; }

        /// <summary>
        /// New profiles start at version 1; is_compliance_enabled defaults to false.
        /// </summary>
        public profile()
        {
            this.version = 1;
        }

        /// <summary>
        /// Basic object validation to prevent invalid data flow.  First iteration, just handles
        /// Compliance values.
        /// </summary>
        public void IsValid()
        {
            var failureMessages = new StringBuilder();

            if (this.is_compliance_enabled == true)
            {
                // Bounds are inclusive, so 1 and 99 pass while 0 and 100 fail.
                if (this.rpo < 1 || this.rpo > 99)
                {
                    failureMessages.AppendLine("The field RPO must be between 1 and 99.");
                }

                if (this.rto < 1 || this.rto > 99)
                {
                    failureMessages.AppendLine("The field RTO must be between 1 and 99");
                }
            }

            // All messages are collected before one throw so the caller sees every problem
            // together.
            if (failureMessages.Length > 0)
                throw new ArgumentException(failureMessages.ToString());
        }
    }

    /// <summary>
    /// Profile variant with no extra fields.
    /// </summary>
    public  class profile_ueb : profile
    {
        public profile_ueb() : base()
        {
            
        }
    }
}
